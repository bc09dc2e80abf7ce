/*
 * Checks the version of the installed runtime executable and, when it equals one specific value,
 * downloads a runtime installer into an Actualizaciones folder beside the program. For an
 * administrator who confirms, it then kills running MSACCESS processes and runs three external
 * steps in order: the downloaded executable, a quiet msiexec removal of one product code, and a
 * passive msiexec install of AccessRT.msi. The constructor fixes the installer path that the
 * download and install steps share, so it must run first; Initiate drives the sequence.
 */
using System;
using System.Net;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Security.Principal;

namespace LorriVel
{
    public class AccessRuntime
    {

   
        /// <summary>
        /// Full path of the installer, set once by the constructor. The download is skipped when
        /// this file exists, and the install step locates the MSI relative to its folder.
        /// </summary>
        string _fileRTLocal;

        private string _rutaPrograma;
        public string RutaPrograma
        {
            get { return _rutaPrograma; }
            set { _rutaPrograma = value; }
        }



        /// <summary>
        /// Creates the Actualizaciones folder beside the program file if it is missing, so the
        /// download has somewhere to write. Example: RutaProg C:\App\prog.x gives
        /// C:\App\Actualizaciones\ACCESS_2007_RUNTIME_SP2.exe.
        /// </summary>
        public AccessRuntime(string RutaProg)
        {
            string dirActualizacion = "";
                    this._rutaPrograma = RutaProg;
            dirActualizacion = Path.GetDirectoryName(_rutaPrograma) + "\\Actualizaciones";
            if (Directory.Exists(dirActualizacion) == false)
            {
                Directory.CreateDirectory(dirActualizacion);
            }
            _fileRTLocal = dirActualizacion + "\\ACCESS_2007_RUNTIME_SP2.exe";
        }

        /// <summary>
        /// Reports whether the current Windows identity is in the built-in Administrators role. Any
        /// exception is shown in a message box and yields false instead of propagating.
        /// </summary>
        public bool IsUserAdministrator()
        {
            //bool value to hold our return value
            bool isAdmin;
            try
            {
                //get the currently logged in user
                WindowsIdentity user = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(user);
                isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (UnauthorizedAccessException ex)
            {
                isAdmin = false;
                MessageBox.Show(ex.Message);
            }
            catch (Exception ex)
            {
                isAdmin = false;
                MessageBox.Show(ex.Message);
            }
            return isAdmin;
        }




        /// <summary>
        /// The download runs before the administrator check, so a non-administrator still gets the
        /// installer cached but nothing is installed. Both No and Cancel skip installation.
        /// </summary>
        public void Initiate()
        {
            if (mustUpdate() == true)
            {
                downloadAccessRT2007SP2();
                if (IsUserAdministrator() == true)
                {
                    DialogResult res = MessageBox.Show("Desea actualizar el runtime del programa? Esto demorará 5 minutos aproximadamente.", "LorriVel", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                    if (res == DialogResult.Yes)
                    {
                        // Every MSACCESS process is killed without asking, so the runtime files
                        // are not in use during removal and install.
                        System.Diagnostics.Process[] process = System.Diagnostics.Process.GetProcessesByName("MSACCESS");

                        foreach (System.Diagnostics.Process p in process)
                        {
                            p.Kill();
                        }
                        unzipAccessRT2007();
                    }
                }
            }
        }

        /// <summary>
        /// Returns at once when the installer is already on disk, so it is fetched at most once.
        /// Otherwise it asks General.GetWebServerDownload for a reachable server and streams the
        /// file in 4 KB chunks with caching disabled; the loop ends when Read returns 0.
        /// </summary>
        private void downloadAccessRT2007SP2()
        {
            byte[] buffer = new byte[4096];
            try
            {
                if (File.Exists(_fileRTLocal) == true)
                {
                    return;
                }

                string link = General.GetWebServerDownload();
                string download = link + "/soporteInterno/recursos/ACCESS_2007_RUNTIME_SP2.exe";
                WebRequest req;

                req = HttpWebRequest.Create(download);
                req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                using (WebResponse response = req.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (FileStream fileline = new FileStream(_fileRTLocal, FileMode.Create))
                {
                    int read = 0;
                    do
                    {
                        read = stream.Read(buffer, 0, buffer.Length);
                        fileline.Write(buffer, 0, read);
                    } while (read != 0);
                }
            }
            #region trycatch
            catch
            {
                // Deletes the partial file before rethrowing, so the File.Exists shortcut above
                // never treats a truncated download as complete.
                if (File.Exists(_fileRTLocal))
                {
                    File.Delete(_fileRTLocal);
                }
                throw;
            }
            #endregion trycatch
        }

        /// <summary>
        /// Runs three child processes one after another, waiting for each to finish before starting
        /// the next. First it runs the downloaded executable with its own quoted path as the
        /// argument. Then msiexec quietly removes the given product code, and finally msiexec
        /// installs AccessRT.msi from the ACCESS_2007_RUNTIME_SP2 subfolder beside the installer.
        /// </summary>
        private void unzipAccessRT2007()
        {
            string nomArchivo = "";
            string par = "";
            string dir = "";

            Process proc = null;
            StreamReader strOut = null;

            nomArchivo = _fileRTLocal;
            par = "\"" + _fileRTLocal + "\"";
            dir = Path.GetDirectoryName(_fileRTLocal);

            proc = new Process();
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.UseShellExecute = false;
            proc.EnableRaisingEvents = true;
            proc.StartInfo.WorkingDirectory = dir;
            proc.StartInfo.FileName = nomArchivo;
            proc.StartInfo.Arguments = par;
            proc.Start();
            proc.WaitForExit();
            if (!proc.HasExited)
            {
                proc.Kill();
            }
            proc.Close();

            nomArchivo = "msiexec";
            par = "/q /X{90120000-001C-0C0A-0000-0000000FF1CE}";
            dir = "";

            proc = new Process();
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.UseShellExecute = false;
            proc.EnableRaisingEvents = true;
            proc.StartInfo.WorkingDirectory = dir;
            proc.StartInfo.FileName = nomArchivo;
            proc.StartInfo.Arguments = par;
            proc.Start();
            // Output is redirected, so it is read to the end before WaitForExit; reading first
            // keeps the child from blocking on a full pipe.
            strOut = proc.StandardOutput;
            strOut.ReadToEnd();
            proc.WaitForExit();
            if (!proc.HasExited)
            {
                proc.Kill();
            }
            strOut.Close();
            proc.Close();

            nomArchivo = "msiexec.exe";
            par = "/passive /i \"" + Path.GetDirectoryName(_fileRTLocal) + "\\ACCESS_2007_RUNTIME_SP2\\AccessRT.msi\"";
            dir = Path.GetDirectoryName(_fileRTLocal);

            proc = new Process();
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.UseShellExecute = false;
            proc.EnableRaisingEvents = true;
            proc.StartInfo.WorkingDirectory = dir;
            proc.StartInfo.FileName = nomArchivo;
            proc.StartInfo.Arguments = par;
            proc.Start();
            strOut = proc.StandardOutput;
            strOut.ReadToEnd();
            proc.WaitForExit();
            if (!proc.HasExited)
            {
                proc.Kill();
            }
            strOut.Close();
            proc.Close();

        }

        /// <summary>
        /// Returns true only when MSACCESS.EXE in the AccessRT2007 folder under Program Files
        /// reports exactly this version string. Any other version returns false, and so does a
        /// missing file, whose exception is caught, so no update is attempted in either case.
        /// </summary>
        private bool mustUpdate()
        {


            try
            {
                string rutaMsAccess = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Microsoft Office\AccessRT2007";


                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(rutaMsAccess + @"\MSACCESS.EXE");
                if (fvi.FileVersion == "12.0.6304.5000")
                {
                    return true;
                }
                else { return false; }
            }
            catch
            {
                return false;
            }
        }
    }
}
