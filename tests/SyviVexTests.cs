/*
 * Drives SyviVex.exe end to end under mono, with one fresh temporary directory for each test. The
 * constructor creates dir/app and starts update_server.py on proxyPort with dir/www as its folder,
 * and Dispose kills every started script and deletes the directory. Each test first lays out files
 * with Publish or WriteConstants, then calls SyviVex with the message-box button it expects and
 * the program's arguments: option, version, program path and an optional server. Results are read
 * from files in dir/app, from rows in cache.db, or from the lines the stub executables append to
 * stubs.log. Tests that need a SQL server start sql_server.py on a fresh port, handing it
 * cache.db.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Mono.Data.Sqlite;
using Xunit;

namespace LorriVel.Tests
{
    // Each test starts SyviVex.exe as README.md does, against the stand-ins of stubs/ that it needs.
    public class SyviVexTests : IDisposable
    {
        /// <summary>
        /// Four folders up from the test assembly's folder is the folder holding src and stubs,
        /// which SyviVex and StartStub resolve paths from.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own folder named with 32 hex
        /// digits.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "syvivex-" + Guid.NewGuid().ToString("N"));
        readonly List<Process> stubs = new List<Process>();
        readonly int proxyPort = FreePort();
        readonly string cache;

        public SyviVexTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "app"));
            cache = Path.Combine(dir, "cache.db");
            StartStub("update_server.py", proxyPort, Path.Combine(dir, "www"));
        }

        public void Dispose()
        {
            // Only the Python scripts are killed here, because SyviVex waits for or kills its own
            // process.
            stubs.ForEach(p => p.Kill());
            Directory.Delete(dir, true);
        }

        string App(string name)
        {
            return Path.Combine(dir, "app", name);
        }

        [Fact]
        public void Option1_DownloadsTheVersionFromTheFirstMirrorThatAnswers()
        {
            byte[] program = PublishMirror("www.updates-b.example", 7);

            // The server argument is a port where nothing was started, and only one mirror is
            // published, so the program must come from that mirror.
            SyviVex(null, "1", "7", App("WProg.afs"), "localhost," + FreePort());

            Assert.Equal(program, File.ReadAllBytes(App("_temp_WProg.afs")));
        }

        [Fact]
        public void Option1_VersionThatNoMirrorHolds_LeavesNoTempFileNorZipBehind()
        {
            PublishMirror("www.updates-b.example", 7);
            File.WriteAllText(App("_temp_WProg.afs"), "an earlier download");
            File.WriteAllText(App("WProg_99.zip"), "an earlier download");

            // Version 99 was never zipped on the mirror, so the run ends at an OK box, and the
            // earlier files planted above must be gone afterwards.
            SyviVex("OK", "1", "99", App("WProg.afs"), "localhost," + FreePort());

            Assert.False(File.Exists(App("_temp_WProg.afs")));
            Assert.False(File.Exists(App("WProg_99.zip")));
        }

        [Fact]
        public void Option1_KeepsTheVersionInSqlServer_ThenDownloadsItFromThere()
        {
            int sqlPort = StartSqlServer();
            byte[] program = PublishMirror("www.updates-a.example", 7);

            SyviVex(null, "1", "7", App("WProg.afs"), "localhost," + sqlPort);

            // The first run stores the downloaded bytes in ProgramasDescargados inside cache.db,
            // the file sql_server.py was given.
            Assert.Equal(program, Query(cache, "select Programa from ProgramasDescargados where VersionProg = 7"));

            // With the zip deleted from the mirror, the second run can succeed only from the
            // stored copy, and a count of 1 shows it added no second row.
            File.Delete(Path.Combine(dir, "www", "www.updates-a.example", "actualizaciones", "PROGRAMAS", "WProg_7.zip"));
            string otherApp = Path.Combine(dir, "other");
            Directory.CreateDirectory(otherApp);

            SyviVex(null, "1", "7", Path.Combine(otherApp, "WProg.afs"), "localhost," + sqlPort);

            Assert.Equal(program, File.ReadAllBytes(Path.Combine(otherApp, "_temp_WProg.afs")));
            Assert.Equal(1L, Query(cache, "select count(*) from ProgramasDescargados"));
        }

        [Fact]
        public void Option1_WithoutServer_TakesTheServerFromConstant10OfTheProgram()
        {
            int sqlPort = StartSqlServer();
            // No server argument is passed below, so the row found in cache.db shows that the live
            // server was read from constant 10.
            WriteConstants(App("WProg.afs"), "4", "localhost,1", "10", "localhost," + sqlPort);
            byte[] program = PublishMirror("www.updates-a.example", 7);

            SyviVex(null, "1", "7", App("WProg.afs"));

            Assert.Equal(program, Query(cache, "select Programa from ProgramasDescargados where VersionProg = 7"));
        }

        [Fact]
        public void Option2_CopiesTheConstantsIntoTheNewProgram_AndSwapsTheFiles()
        {
            WriteConstants(App("WProg.afs"), "4", "old four", "10", "server", "31", "0", "7", "old seven");
            WriteConstants(App("_temp_WProg.afs"), "4", "new four", "7", "new seven", "12", "new twelve");
            byte[] oldProgram = File.ReadAllBytes(App("WProg.afs"));

            // Under Mono the Access runtime does not start, and General says so.
            SyviVex("OK", "2", "7", App("WProg.afs"), "localhost," + FreePort());

            // The old file is kept as WProg.afs.old and the temp file is gone, so WProg.afs is now
            // the new program.
            Assert.Equal(oldProgram, File.ReadAllBytes(App("WProg.afs.old")));
            Assert.False(File.Exists(App("_temp_WProg.afs")));
            // Traced from the rows above: 10 and 7 keep the old values, 31 becomes -1 from 0, 4
            // takes the new value, and 12, held only by the new file, is dropped.
            Assert.Equal(new[] { "10=server", "31=-1", "4=new four", "7=old seven" }, ReadConstants(App("WProg.afs")));
        }

        [Fact]
        public void Option3_DownloadsTheRuntimePackage_AndInstallsItWhenAnsweredYes()
        {
            byte[] package = PublishRuntimePackage();

            // The package takes longer than five seconds (STUBS_SECONDS), as a real extraction does.
            SyviVex("Yes", "3", "0", App("WProg.afs"), "localhost," + FreePort());

            string updates = App("Actualizaciones");
            Assert.Equal(package, File.ReadAllBytes(Path.Combine(updates, "ACCESS_2007_RUNTIME_SP2.exe")));
            // The three launches are expected in this order: the package with its own path,
            // msiexec with /X, then msiexec installing AccessRT.msi from the extracted folder.
            // Backslashes become slashes so the lines compare with paths built on Linux.
            Assert.Equal(new[]
            {
                "ACCESS_2007_RUNTIME_SP2.exe " + updates + "/ACCESS_2007_RUNTIME_SP2.exe",
                "msiexec /q /X{90120000-001C-0C0A-0000-0000000FF1CE}",
                "msiexec.exe /passive /i " + updates + "/ACCESS_2007_RUNTIME_SP2/AccessRT.msi",
            }, Array.ConvertAll(File.ReadAllLines(Path.Combine(dir, "stubs.log")), line => line.Replace('\\', '/')));
        }

        [Fact]
        public void Option3_AnsweredNo_LeavesTheRunningProgramAlone()
        {
            PublishRuntimePackage();
            string access = Path.Combine(dir, "MSACCESS");
            // /bin/sleep copied under the name MSACCESS gives a process with that name that runs
            // for 600 seconds. Answering No must leave it alive and launch nothing that writes
            // stubs.log.
            File.Copy("/bin/sleep", access);
            using (Process running = Process.Start(access, "600"))
            {
                try
                {
                    SyviVex("No", "3", "0", App("WProg.afs"), "localhost," + FreePort());

                    Assert.False(running.HasExited);
                    Assert.False(File.Exists(Path.Combine(dir, "stubs.log")));
                }
                finally
                {
                    // Killed in finally so that a failed assertion does not leave it running.
                    running.Kill();
                }
            }
        }

        byte[] PublishRuntimePackage()
        {
            // An absolute path outside dir, so this file must exist on the test machine.
            byte[] package = File.ReadAllBytes("/Microsoft Office/AccessRT2007/MSACCESS.EXE");
            // This is the same one-byte file that PublishMirror writes for a mirror that is up.
            Publish("www.updates-c.example", "actualizaciones/SyviVex.exe.htm", new byte[] { 1 });
            Publish("www.updates-c.example", "soporteInterno/recursos/ACCESS_2007_RUNTIME_SP2.exe", package);
            return package;
        }

        void Publish(string host, string path, byte[] content)
        {
            string file = Path.Combine(dir, "www", host, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, content);
        }

        // A mirror that is up, holding a new program of over 8000 bytes zipped as VERSION; returns the program.
        byte[] PublishMirror(string host, int version)
        {
            Publish(host, "actualizaciones/SyviVex.exe.htm", new byte[] { 1 });
            byte[] program = new byte[20000];
            // Seeding with the version gives the same 20000 bytes for a version on every run, and
            // random bytes barely compress, so the zip stays over 8000 bytes.
            new Random(version).NextBytes(program);
            // Built in dir rather than dir/app, whose contents the tests check.
            string zip = Path.Combine(dir, "WProg_" + version + ".zip");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (Stream entry = archive.CreateEntry("_aaaa_WProgNew.afs").Open())
            {
                entry.Write(program, 0, program.Length);
            }
            Publish(host, "actualizaciones/PROGRAMAS/WProg_" + version + ".zip", File.ReadAllBytes(zip));
            return program;
        }

        // Runs SyviVex.exe to its end; where a message box is awaited, clicks its button.
        void SyviVex(string button, params string[] args)
        {
            // Quote wraps each argument in double quotes so that paths stay single arguments.
            ProcessStartInfo info = new ProcessStartInfo("mono", Quote(Path.Combine(Root, "src", "bin", "Debug", "net48", "SyviVex.exe")) + " " + Quote(args));
            info.UseShellExecute = false;
            // MONO_IOMAP=all makes Mono map backslashes and file-name case as Windows would.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Child processes inherit these variables: HTTP goes through the update server, and
            // stub executables log to dir/stubs.log after sleeping 6 seconds.
            info.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + proxyPort;
            info.EnvironmentVariables["STUBS_LOG"] = Path.Combine(dir, "stubs.log");
            info.EnvironmentVariables["STUBS_SECONDS"] = "6";
            using (Process program = Process.Start(info))
            {
                if (button != null)
                {
                    // Waits (--sync) for a visible window whose name is exactly the button text,
                    // moves the mouse to 5,5 inside it and clicks.
                    Process click = Process.Start("xdotool", "search --sync --onlyvisible --name ^" + button + "$ mousemove --window %1 5 5 click 1");
                    if (!click.WaitForExit(60000))
                    {
                        click.Kill();
                    }
                }
                // Sixty seconds for each run; a hung run is killed and fails the test instead of
                // blocking it.
                if (!program.WaitForExit(60000))
                {
                    program.Kill();
                    Assert.True(false, "SyviVex.exe did not end");
                }
            }
        }

        void StartStub(string script, int port, string path)
        {
            ProcessStartInfo info = new ProcessStartInfo("python3", Quote(Path.Combine(Root, "stubs", script), port.ToString(), path));
            info.UseShellExecute = false;
            stubs.Add(Process.Start(info));
            // Polls up to 100 times at 100 ms, about ten seconds, until the port accepts a
            // connection, and returns anyway after the last try.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        int StartSqlServer()
        {
            int port = FreePort();
            StartStub("sql_server.py", port, cache);
            return port;
        }

        static SqliteConnection Sqlite(string file)
        {
            // Without FailIfMissing, SQLite creates a missing file, which lets WriteConstants
            // build program files from nothing.
            SqliteConnection connection = new SqliteConnection("Data Source=" + file);
            connection.Open();
            return connection;
        }

        static object Query(string file, string sql)
        {
            using (SqliteConnection connection = Sqlite(file))
            {
                return new SqliteCommand(sql, connection).ExecuteScalar();
            }
        }

        // WProg.afs and its new version are SQLite files here, holding table aConstantes.
        static void WriteConstants(string file, params string[] pairs)
        {
            using (SqliteConnection connection = Sqlite(file))
            {
                new SqliteCommand("create table aConstantes (TipoConstante text, strConstante text)", connection).ExecuteNonQuery();
                // Arguments alternate type and value, so ("4", "x", "10", "y") inserts two rows.
                for (int i = 0; i < pairs.Length; i += 2)
                {
                    SqliteCommand insert = new SqliteCommand("insert into aConstantes values (?, ?)", connection);
                    insert.Parameters.Add(new SqliteParameter { Value = pairs[i] });
                    insert.Parameters.Add(new SqliteParameter { Value = pairs[i + 1] });
                    insert.ExecuteNonQuery();
                }
            }
        }

        static List<string> ReadConstants(string file)
        {
            List<string> constants = new List<string>();
            using (SqliteConnection connection = Sqlite(file))
            using (SqliteDataReader reader = new SqliteCommand("select TipoConstante, strConstante from aConstantes", connection).ExecuteReader())
            {
                while (reader.Read())
                {
                    constants.Add(reader.GetString(0) + "=" + reader.GetString(1));
                }
            }
            // An ordinal sort makes the result independent of row order: "10=…" comes before
            // "31=…", which comes before "4=…", by first character.
            constants.Sort(StringComparer.Ordinal);
            return constants;
        }

        static string Quote(params string[] words)
        {
            return string.Join(" ", Array.ConvertAll(words, w => "\"" + w + "\""));
        }

        static int FreePort()
        {
            // Port 0 makes the OS choose an unused loopback port, and the listener stops at once
            // so that the caller can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
