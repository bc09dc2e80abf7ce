/*
 * Fetches a given version of the program and stages it as a _temp_ file beside the current
 * program, then swaps it in and launches it. StartDownload prefers a copy stored as a binary row,
 * keyed by version, in a SQL Server table. Otherwise it downloads a zip from the first reachable
 * update server, extracts it and renames the extracted .afs to the _temp_ name. It also stores
 * that file in the database when the server is reachable and lacks that version. ReplaceAllWProg
 * copies constants from the old program database into the temp one, retries the file swap and
 * starts the program. Version, RutaPrograma and ServidorSql must be set beforehand, because every
 * path and connection string is built from them.
 */
using System;
using System.Diagnostics;
using System.IO;
using KellermanSoftware.SharpZipWrapper;
using System.Net;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Data.OleDb;
using System.Data;

namespace LorriVel
{
    class General
    {
        private string _version;
        private string _rutaPrograma;
        private string _licencia;
        /// <summary>
        /// Set only by downloadWProgFromInternet and read by unzipWProg, so the download must run
        /// first.
        /// </summary>
        private string _fileZipLocal;
        /// <summary>
        /// Empty by default; an empty name makes checkConnection report no database, which sends
        /// StartDownload down the internet path.
        /// </summary>
        private string _servidorSql = "";


        /// <summary>
        /// Switch named traceWO, whose configured level decides which of the Info and Error trace
        /// lines below are written.
        /// </summary>
        public static TraceSwitch ts = new TraceSwitch("traceWO", "Description for myTraceSwitch");

       
        #region propiedades

        public string Version { get => _version; set => _version = value; }
        public string RutaPrograma { get => _rutaPrograma; set => _rutaPrograma = value; }
        public string Licencia { get => _licencia; set => _licencia = value; }
        public string ServidorSql { get => _servidorSql; set => _servidorSql = value; }


        #endregion


        /// <summary>
        /// Extracts the zip into its own folder and expects it to contain _aaaa_WProgNew.afs. That
        /// file is renamed to _temp_ plus the program's file name, replacing any older temp file;
        /// for example, program C:\App\prog.x gives C:\App\_temp_prog.x. The renamed file is
        /// uploaded only when the database is reachable and has no row for this version. Errors are
        /// traced and rethrown to StartDownload.
        /// </summary>
        private void unzipWProg()
        {
            try
            {


                Trace.WriteLineIf(ts.TraceInfo, "unzipWProg: Descomprimiendo el archivo...");


                string nomInFile;
                string nomOutFile;



                ZipHelper zip = new ZipHelper();
                zip.ExtractFilesFromZip(_fileZipLocal, Path.GetDirectoryName(_fileZipLocal), "");

                nomInFile = Path.GetDirectoryName(_fileZipLocal) + @"\_aaaa_WProgNew.afs";
                nomOutFile = Path.GetDirectoryName(_fileZipLocal) + @"\_temp_" + Path.GetFileName(_rutaPrograma);

                if (File.Exists(nomOutFile))
                {
                    File.Delete(nomOutFile);
                }
                File.Move(nomInFile, nomOutFile);
                File.Delete(nomInFile);
                //GUARDAR EL ARCHIVO EN BASE DE DATOS
                if (checkConnection() && existsVersionWProg() == false)
                {
                    writeProgInDatabase(nomOutFile);
                }
            }
            #region trycatch
            catch (Exception e)
            {
                Trace.WriteLineIf(ts.TraceError, "unzipWProg: Ocurrio Error : " + e.ToString());
                throw;

            }
            #endregion trycatch
        }


        /// <summary>
        /// Reads the whole file into a byte array sized from the stream length; the int cast limits
        /// this to files under 2 GB.
        /// </summary>
        private byte[] StreamToByteArray(String filename)
        {
            StreamReader sr = new StreamReader(filename);  //Init Stream reader  
            Stream fs = sr.BaseStream;                     //get Base Strem
                                                           //Streams are more efficient than dealing with bytes
            int fileLength = (int)fs.Length;               //Get File length
            Byte[] buffer = new Byte[fileLength];          //Create a Array of Bytes with Total File Length 
            fs.Read(buffer, 0, fileLength);                //Read Stream here..   
            fs.Close();                                    //Close File 
            return buffer;
        }


        /// <summary>
        /// Creates or overwrites fileName with the bytes. Any exception, including one from a null
        /// array, is written to the console and reported as false instead of being thrown.
        /// </summary>
        public bool ByteArrayToFile(string fileName, byte[] bytesWProg)
        {
            try
            {
                FileStream fs = new FileStream(fileName, FileMode.Create, System.IO.FileAccess.Write);
                fs.Write(bytesWProg, 0, bytesWProg.Length);
                fs.Close();
                return true;
            }
            catch (Exception exp)
            {
                Console.WriteLine("Exception caught in process: {0}", exp.ToString());
            }

            return false;
        }


        /// <summary>
        /// Reports whether a connection to ServidorSql opens. An empty server name returns false
        /// without trying, any error is traced and returns false, and the finally block closes the
        /// connection in every case.
        /// </summary>
        private bool checkConnection()
        {
            SqlConnection sqlCon = null;
            string sql = "";

            try
            {
                Trace.WriteLineIf(ts.TraceInfo, "checkConnection: Verificando la conexion...");
                if (_servidorSql.Length ==0)
                {
                    Trace.WriteLineIf(ts.TraceInfo, "checkConnection: El nombre del servidor esta vacio...");
                    return false;
                }
                // The server name is prepended as Data Source to the stored ConexionSql string;
                // every database method here builds its connection string the same way.
                sql = "Data Source=" + ServidorSql + ";" + Properties.Settings.Default.ConexionSql;
                sqlCon = new SqlConnection(sql);
                sqlCon.Open();
                return true;
            }
            #region trycatch
            catch (Exception e)
            {
                Trace.WriteLineIf(ts.TraceError, "checkConnection: Ocurrio Error : " + e.ToString());
                return false;
            }
            #endregion trycatch
            finally
            {
                if (sqlCon != null)
                {
                    sqlCon.Close();
                }
            }

        }

        /// <summary>
        /// Counts rows for Version in master..[ProgramasDescargados] and returns true only when
        /// exactly one matches. Version must parse as an integer: Convert.ToInt32 throws on other
        /// text and turns a null Version into 0. Errors propagate after the connection is closed.
        /// </summary>
        private bool existsVersionWProg()
        {
            SqlConnection sqlCon = null;
            SqlCommand cmd;
            string sql = "";
            int rowCount;

            try
            {

                sql = "Data Source=" + ServidorSql + ";" + Properties.Settings.Default.ConexionSql;
                sqlCon = new SqlConnection(sql);
                cmd = new SqlCommand();
                cmd.Connection = sqlCon;
                cmd.CommandText = "select count(*) as NumReg from master..[ProgramasDescargados] where VersionProg = @VersionProg";
                SqlParameter parVersionProg = new SqlParameter("@VersionProg", SqlDbType.Int);
                parVersionProg.Value = Convert.ToInt32(Version);
                cmd.Parameters.Add(parVersionProg);
                sqlCon.Open();
                rowCount = Convert.ToInt32(cmd.ExecuteScalar());
                if (rowCount == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            #region trycatch
            catch
            {

                throw;
            }
            #endregion trycatch
            finally
            {
                if (sqlCon != null)
                {
                    sqlCon.Close();
                }
            }
        }

        /// <summary>
        /// Returns 0 without touching the database when the staged file does not exist. Otherwise
        /// it inserts the whole file as VarBinary under Version, with a 180-second command timeout
        /// for the large payload, and returns the number of rows inserted. Exceptions propagate
        /// after the connection closes.
        /// </summary>
        private int writeProgInDatabase(string rutaWProg)
        {
            SqlConnection sqlCon = null;

            try
            {
                if (File.Exists(rutaWProg) == false)
                {
                    return 0;
                }
                SqlCommand cmd;
                string sql = "Data Source=" + ServidorSql + ";" + Properties.Settings.Default.ConexionSql;
                sqlCon = new SqlConnection(sql);
                cmd = new SqlCommand();
                Byte[] fichero = StreamToByteArray(rutaWProg);
                cmd.CommandTimeout = 180;
                cmd.Connection = sqlCon;
                cmd.CommandText = "insert into master..[ProgramasDescargados](VersionProg,Programa)values(@VersionProg,@Programa)";
                SqlParameter parVersionProg = new SqlParameter("@VersionProg", SqlDbType.Int);
                SqlParameter parPrograma = new SqlParameter("@Programa", SqlDbType.VarBinary);
                parVersionProg.Value = Convert.ToInt32(Version);
                parPrograma.Value = fichero;
                cmd.Parameters.Add(parVersionProg);
                cmd.Parameters.Add(parPrograma);
                sqlCon.Open();
                //Tiempo suficiente para que descargue
                int rowInserted = cmd.ExecuteNonQuery();
                return rowInserted;
            }
            #region trycatch
            catch
            {

                throw;
            }
            #endregion trycatch
            finally
            {
                if (sqlCon != null)
                {
                    sqlCon.Close();
                }
            }
        }


        /// <summary>
        /// Uses the database copy when the server is reachable and holds this version; otherwise it
        /// downloads the zip from the internet and extracts it. Both paths leave the new program at
        /// _temp_ plus its file name beside the program. Any error is traced and shown in a message
        /// box rather than rethrown, so callers get no exception.
        /// </summary>
        public void StartDownload()
        {
            try
            {

                Trace.WriteLineIf(ts.TraceInfo, "Iniciando la descarga...");




                //En todo caso descargamos el programa de la base de datos, sino de internet
                if (checkConnection() && existsVersionWProg())
                {
                    Trace.WriteLineIf(ts.TraceInfo, "Descargando de sql server...");
                    downloadWProgFromSqlServer();
                }
                else
                {
                    Trace.WriteLineIf(ts.TraceInfo, "Descargando la version de internet...");
                    downloadWProgFromInternet();
                    unzipWProg();
                }


            }
            #region trycatch
            catch (Exception e)
            {
                Trace.WriteLineIf(ts.TraceError, "StartDownload: Error " + e.ToString());
                System.Windows.Forms.MessageBox.Show("Ocurrio un error:" + e.ToString());
            }
            #endregion trycatch
        }

        /// <summary>
        /// When the staged _temp_ file exists, copies constants into it and swaps it in, keeping
        /// the previous program as name.old. The program is launched afterwards whether or not a
        /// temp file was found.
        /// </summary>
        public void ReplaceAllWProg()
        {
            string fileOld;
            string fileTemp;
            bool res = false;
            int cont = 0;
            try

            {

                cont = 0;
                fileOld = Path.GetDirectoryName(_rutaPrograma) + "\\" + Path.GetFileName(_rutaPrograma) + ".old";
                fileTemp = Path.GetDirectoryName(_rutaPrograma) + "\\_temp_" + Path.GetFileName(_rutaPrograma);
                if (File.Exists(fileTemp))
                {
                    copyInfoFromWProg(_rutaPrograma, fileTemp);
                    // replaceWProg returns false on any file error, for example while the program
                    // file is still in use, so the swap is retried every 500 ms. cont exceeds 30
                    // on the 32nd try, which ends the loop after about 16 seconds, and the program
                    // is launched even if no attempt succeeded.
                    while (res == false)
                    {
                        res = replaceWProg(_rutaPrograma, fileOld, fileTemp);
                        System.Threading.Thread.Sleep(500);
                        if (cont > 30)
                        {
                            res = true;
                        }
                        cont++;
                    }
                }
                runWProg();
            }
            catch (Exception e)
            {
                Trace.Write("Ocurrio un error:" + e.ToString());
                System.Windows.Forms.MessageBox.Show("Ocurrio un error:" + e.ToString());
            }
        }

        /// <summary>
        /// Starts MsAccess.exe from the AccessRT2007 folder under Program Files with /runtime on
        /// the program file. It uses the WGroup.afw workgroup file from the program's folder, user
        /// cliente and an empty password, and quotes every path so spaces survive.
        /// </summary>
        private void runWProg()
        {
            string progDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
            string nomFile = "\"" + progDir + @"\Microsoft Office\AccessRT2007\MsAccess.exe" + "\"";
            string par = "/runtime " + "\"" + _rutaPrograma + "\"" + " /wrkgrp" + " \"" + Path.GetDirectoryName(_rutaPrograma) + "\\WGroup.afw\" /user \"cliente\" /pwd \"\"";
            Process.Start(nomFile, par);
        }


        /// <summary>
        /// Renames the current file to nomOldFile, deleting an earlier old copy first, then moves
        /// the temp file into place. Any exception returns false so the caller can retry. If only
        /// the second move failed, the next try finds nothing at nomFile and repeats just the temp
        /// move.
        /// </summary>
        private bool replaceWProg(string nomFile, string nomOldFile, string nomTempFile)
        {
            try
            {
                if (File.Exists(nomFile))
                {
                    if (File.Exists(nomOldFile))
                    {
                        File.Delete(nomOldFile);
                    }
                    File.Move(nomFile, nomOldFile);
                }
                if (File.Exists(nomFile))
                {
                    File.Delete(nomFile);
                }
                File.Move(nomTempFile, nomFile);
                return true;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Copies every aConstantes row except type '4' from the old program database into the new
        /// one, first deleting the new file's rows of that same selection. It then forces type '31'
        /// to '-1'. Both connections use the ACE OLE DB provider with the source folder's
        /// WGroup.afw and user cliente. The OLE DB parameters are positional, so the AddWithValue
        /// order must match the column list.
        /// </summary>
        private void copyInfoFromWProg(string source, string destination)
        {
            string conStrSource;
            string conStrDestination;
            string nomBd = "";
            string query;
            OleDbConnection conSource = null;
            OleDbConnection conDest = null;

            try
            {
                DataSet ds = new DataSet();
                nomBd = Path.GetDirectoryName(source) + "\\WGroup.afw";
                conStrSource = "Provider=Microsoft.ACE.OLEDB.12.0;" +
                                 "Data Source='" + source + "'" +
                                 ";Jet OLEDB:System Database = '" + nomBd + "'" +
                                 ";User Id = cliente";

                conStrDestination = "Provider=Microsoft.ACE.OLEDB.12.0;" +
                                                  "Data Source='" + destination + "'" +
                                                   ";Jet OLEDB:System Database = '" + nomBd + "'" +
                                                   ";User Id = cliente";

                conSource = new OleDbConnection(conStrSource);
                conDest = new OleDbConnection(conStrDestination);
                OleDbCommand cmdOle = new OleDbCommand();
                cmdOle.Connection = conSource;
                cmdOle.CommandText = "select * from aConstantes where TipoConstante <> '4'";
                OleDbDataAdapter da = new OleDbDataAdapter(cmdOle);
                //copiar aconstantes
                da.Fill(ds);
                OleDbCommand cmdOle1 = new OleDbCommand();
                cmdOle1.Connection = conDest;
                conDest.Open();
                query = "delete from aConstantes where TipoConstante <> '4'";
                cmdOle1.CommandText = query;
                cmdOle1.ExecuteNonQuery();
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    query = "insert into aConstantes (TipoConstante, strConstante) values (?, ?)";
                    cmdOle1.CommandText = query;
                    cmdOle1.Parameters.Clear();
                    cmdOle1.Parameters.AddWithValue("@TipoConstante", Convert.ToString(row["TipoConstante"]));
                    cmdOle1.Parameters.AddWithValue("@strConstante", Convert.ToString(row["strConstante"]));
                    cmdOle1.ExecuteNonQuery();
                }
                cmdOle1.Parameters.Clear();
                // Removes the type 31 rows just copied from the source, so the fixed row inserted
                // below is the only one.
                query = "delete from aConstantes where TipoConstante = '31'";
                cmdOle1.CommandText = query;
                cmdOle1.ExecuteNonQuery();
                query = "insert into aConstantes (TipoConstante, strConstante) values ('31','-1')";
                cmdOle1.CommandText = query;
                cmdOle1.ExecuteNonQuery();

            }
            #region trycatch
            catch
            {
                throw;
            }
            #endregion trycatch
            finally
            {
                conSource.Close();
                conDest.Close();
            }
        }


        /// <summary>
        /// Reads the aConstantes rows of type '10' from the program database and returns
        /// strConstante from the last row read, or an empty string when there is none. Program.Main
        /// uses the result as the SQL server name when no server argument is given.
        /// </summary>
        public string getServerName()
        {
            string conStr;
            string nomBd = "";
            string strConst = "";

            OleDbConnection conSource = null;
            OleDbCommand cmdOle;
            DataSet ds;
            OleDbDataAdapter da;

            try
            {
                ds = new DataSet();
                nomBd = Path.GetDirectoryName(_rutaPrograma) + "\\WGroup.afw";
                conStr = "Provider=Microsoft.ACE.OLEDB.12.0;" +
                        "Data Source='" + _rutaPrograma + "'" +
                        ";Jet OLEDB:System Database = '" + nomBd + "'" +
                        ";User Id = cliente";
                conSource = new OleDbConnection(conStr);
                cmdOle = new OleDbCommand();
                cmdOle.Connection = conSource;
                cmdOle.CommandText = "select * from aConstantes where TipoConstante = '10'";
                da = new OleDbDataAdapter(cmdOle);
                da.Fill(ds);
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    strConst = Convert.ToString(row["strConstante"]);
                }
                return strConst;
            }
            #region trycatch
            catch
            {
                throw;
            }
            #endregion trycatch
            finally
            {
                if (conSource != null)
                {
                    conSource.Close();
                }
            }
        }

        /// <summary>
        /// Requests the same marker page from three update servers in order and returns the base
        /// address of the first that answers without error; if all three fail it falls back to the
        /// first address. Only reachability is checked; the response body is never read.
        /// </summary>
        public static string GetWebServerDownload()
        {
            string download;
            string link = "";
            bool error = false;
            try
            {
                link = "http://www.updates-a.example";
                download = link + "/actualizaciones/SyviVex.exe.htm";
                WebRequest req;
                req = HttpWebRequest.Create(download);
                WebResponse response = req.GetResponse();
                response.Close();


            }
            catch { error = true; }
            if (!error) { return link; }


            error = false;
            try
            {
                link = "http://www.updates-b.example";
                download = link + "/actualizaciones/SyviVex.exe.htm";
                WebRequest req;
                req = HttpWebRequest.Create(download);
                WebResponse response = req.GetResponse();
                response.Close();


            }
            catch { error = true; }
            if (!error) { return link; }

            error = false;
            try
            {
                link = "http://www.updates-c.example";
                download = link + "/actualizaciones/SyviVex.exe.htm";
                WebRequest req;
                req = HttpWebRequest.Create(download);
                WebResponse response = req.GetResponse();
                response.Close();


            }
            catch { error = true; }
            if (!error) { return link; }
            return "http://www.updates-a.example";
        }

        /// <summary>
        /// Builds WProg_&lt;version&gt;.zip under the server's PROGRAMAS folder and saves it beside
        /// the program, so version 9 gives WProg_9.zip. It first deletes any existing zip and
        /// _temp_ file, so no earlier file is left in their place. On failure it traces the error,
        /// deletes the partial zip and rethrows.
        /// </summary>
        private void downloadWProgFromInternet()
        {
            
            byte[] buffer = new byte[4096];
            
            try
            {
                string link = GetWebServerDownload();
                string download = link + "/actualizaciones/PROGRAMAS/WProg_" + _version + ".zip";
                _fileZipLocal = Path.GetDirectoryName(_rutaPrograma) + "\\WProg_" + _version + ".zip";
                string fileTemp = Path.GetDirectoryName(_rutaPrograma) + "\\_temp_" + Path.GetFileName(_rutaPrograma);

                if (File.Exists(_fileZipLocal) == true)
                {
                    File.Delete(_fileZipLocal);
                }
                if (File.Exists(fileTemp) == true)
                {
                    File.Delete(fileTemp);
                }
                WebRequest req;
                req = HttpWebRequest.Create(download);
                req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                using (WebResponse response = req.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (FileStream fileline = new FileStream(_fileZipLocal, FileMode.Create))
                {
                    int read = 0;
                    do
                    {
                        read = stream.Read(buffer, 0, buffer.Length);
                        fileline.Write(buffer, 0, read);
                    } while (read != 0);
                }
                Trace.WriteLineIf(ts.TraceInfo, "downloadWProgFromInternet: Finalizo la descarga del programa...");
            }
            #region trycatch
            catch (Exception e)
            {
                Trace.WriteLineIf(ts.TraceError, "downloadWProgFromInternet: Ocurrio Error : " + e.ToString());
                if (File.Exists(_fileZipLocal))
                {
                    File.Delete(_fileZipLocal);
                }
                throw;
                
            }
            #endregion trycatch
        }


        /// <summary>
        /// Reads the Programa blob for Version and writes it to the _temp_ file beside the program;
        /// if several rows match, the last one read wins. When no row exists, fileWrite stays null,
        /// ByteArrayToFile returns false and an IOException is thrown. The finally block closes the
        /// reader before the connection.
        /// </summary>
        private void downloadWProgFromSqlServer()
        {
            SqlConnection sqlCon = null;
            SqlCommand cmd;
            string sql;
            SqlDataReader sqlRead=null;
            string fileTemp;
            Byte[] fileWrite=null;
            
            try
            {

                Trace.WriteLineIf(ts.TraceInfo, "downloadWProgFromSqlServer: Iniciando la descarga desde sql server...");
                sql = "Data Source=" + ServidorSql + ";" + Properties.Settings.Default.ConexionSql;
                sqlCon = new SqlConnection(sql);
                cmd = new SqlCommand();
                cmd.CommandTimeout = 180;
                cmd.Connection = sqlCon;
                cmd.CommandText = "select VersionProg,Programa from master..[ProgramasDescargados]" +
                                  "where VersionProg = @VersionProg";
                SqlParameter parVersionProg = new SqlParameter("@VersionProg", SqlDbType.Int);
                parVersionProg.Value = Convert.ToInt32(Version);
                cmd.Parameters.Add(parVersionProg);
                sqlCon.Open();
                sqlRead = cmd.ExecuteReader();
                //Tiempo suficiente para que descargue
                while (sqlRead.Read())
                {
                    fileWrite = (byte[])sqlRead.GetValue(sqlRead.GetOrdinal("Programa"));
                }
                fileTemp = Path.GetDirectoryName(_rutaPrograma) + "\\_temp_" + Path.GetFileName(_rutaPrograma);
                if (ByteArrayToFile(fileTemp, fileWrite) == false)
                {
                    throw new IOException("downloadWProgFromSqlServer: No se pudo escribir " + fileTemp);
                }
            }
            #region trycatch
            catch (Exception e)
            {
                Trace.WriteLineIf(ts.TraceError, "downloadWProgFromSqlServer: Error " + e.ToString());
                throw;
            }

            #endregion trycatch
            finally
            {
                Trace.WriteLineIf(ts.TraceInfo, "downloadWProgFromSqlServer: Finalizo la descarga del programa...");
                if (sqlRead != null)
                {
                    sqlRead.Close();
                }
                sqlCon.Close();

            }
        }


        /// <summary>
        /// Returns true only when more than one process has this name, so a caller running under
        /// that name counts itself and a single match gives false.
        /// </summary>
        public static bool IsAlreadyOpen(string app)
        {



            Process[] proc;

            proc = Process.GetProcessesByName(app);
            //exe already running (or another with the same name!)
            if (proc.Length > 1)
                return true;
            else
                return false;

        }




    }

}
