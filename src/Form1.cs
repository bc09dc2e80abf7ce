/*
 * A small form whose parameterised constructor copies the program path and version into a General
 * instance and starts the download synchronously, before the constructor returns. The second
 * button passes a fixed source zip and a destination .afs path to the zip helper and reports when
 * it is done; the first button does nothing.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace LorriVel
{
    public partial class Form1 : Form
    {
        
        General dw = new General();

        public Form1()
        {
            InitializeComponent();
            
        }

        public Form1 (string rutaProg,string version)
        {
              InitializeComponent();
              dw.RutaPrograma = rutaProg;
              dw.Version = version;
              dw.StartDownload();
        }

        private void button2_Click(object sender, EventArgs e)
        {
        }

        private void button4_Click(object sender, EventArgs e)
        {
            KellermanSoftware.SharpZipWrapper.ZipHelper zip = new KellermanSoftware.SharpZipWrapper.ZipHelper();
            string source = @"D:\Usuario\LorriVelInstaller\recursos\WProg_9.zip";
            string destination = @"D:\Usuario\LorriVelInstaller\recursos\_aaaa_WProgNew.afs";
            zip.AddFilesToZip(source, Path.GetDirectoryName(destination), Path.GetFileName(destination), false, "");
            MessageBox.Show("Finished");
        }
    }
}
