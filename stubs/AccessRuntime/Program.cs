// Stand-in for the Access 2007 runtime (MSACCESS.EXE, file version 12.0.6304.5000) and, copied under
// that name, for its package ACCESS_2007_RUNTIME_SP2.exe: it takes the seconds given by the variable
// STUBS_SECONDS, as a package's extraction does, then appends its file name and its arguments to the
// file named by the variable STUBS_LOG, so that a run can be read.
using System;
using System.IO;
using System.Reflection;
using System.Threading;

static class Program
{
    static void Main(string[] args)
    {
        string seconds = Environment.GetEnvironmentVariable("STUBS_SECONDS");
        if (!string.IsNullOrEmpty(seconds))
        {
            Thread.Sleep(int.Parse(seconds) * 1000);
        }
        string log = Environment.GetEnvironmentVariable("STUBS_LOG");
        if (!string.IsNullOrEmpty(log))
        {
            File.AppendAllText(log, Path.GetFileName(Assembly.GetEntryAssembly().Location) + " " + string.Join(" ", args) + Environment.NewLine);
        }
    }
}
