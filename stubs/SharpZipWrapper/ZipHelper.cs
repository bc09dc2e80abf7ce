// Stand-in for KellermanSoftware.SharpZipWrapper.ZipHelper, which no registry serves:
// only the two members that LorriVel calls, handing the work on to SharpZipLib.
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace KellermanSoftware.SharpZipWrapper
{
    public class ZipHelper
    {
        public void ExtractFilesFromZip(string zipFile, string outputFolder, string password)
        {
            FastZip fastZip = new FastZip();
            if (password.Length > 0)
            {
                fastZip.Password = password;
            }
            fastZip.ExtractZip(zipFile, outputFolder, null);
        }

        public void AddFilesToZip(string zipFile, string sourceFolder, string fileName, bool recurse, string password)
        {
            using (ZipFile zip = File.Exists(zipFile) ? new ZipFile(zipFile) : ZipFile.Create(zipFile))
            {
                if (password.Length > 0)
                {
                    zip.Password = password;
                }
                zip.BeginUpdate();
                foreach (string file in Directory.GetFiles(sourceFolder, fileName, recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                {
                    zip.Add(file, file.Substring(sourceFolder.Length).TrimStart('\\', '/'));
                }
                zip.CommitUpdate();
            }
        }
    }
}
