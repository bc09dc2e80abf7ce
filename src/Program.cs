/*
 * Takes an option, a version, a program path and an optional SQL server name. Option 1 downloads,
 * 2 replaces the program and launches it, and 3 updates the runtime. It exits early when another
 * instance is running or fewer than three arguments are given.
 */
using System;
using System.Windows.Forms;

namespace LorriVel
{
    static class Program
    {
        /// <summary>
        /// Punto de entrada principal para la aplicación.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {

            string opc = "";
            string version = "";
            string rutaProg = "";
         
            string servSql = "";

            // Two or more processes named SyviVex must exist for this early exit.
            if (LorriVel.General.IsAlreadyOpen("SyviVex"))
            {
                Application.Exit();
                return;
            }

             LorriVel.General req = new LorriVel.General();
            if (args.Length < 3) 
            {
                Application.Exit();
                return;
            }

            opc = args[0];
            version = args[1];
            rutaProg = args[2];
            if (args.Length > 3)
            {
                servSql = args[3];
            }
          

            req.Version = version;
            req.RutaPrograma = rutaProg;
            // Without a fourth argument the server name is read from the program database, whose
            // errors are not caught here.
            if (servSql.Length == 0)
            {
                servSql = req.getServerName();
            }
            
            req.ServidorSql = servSql;

            // Any other option value falls through without doing anything.
            switch (opc)
            {
                case "1":
                    req.StartDownload();
                    break;

                case "2":

                    req.ReplaceAllWProg();
                    break;

                case "3":
                    AccessRuntime rt = new AccessRuntime(rutaProg);
                    rt.Initiate();
                    break;

            }
            
            Application.Exit();
        }
    }
}
