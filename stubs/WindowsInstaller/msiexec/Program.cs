// Stand-in for msiexec.exe, the command of Windows Installer, which only Windows has. It installs
// nothing: it appends what it was asked (its arguments, one call a line) to the file that the setting
// MSIEXEC_LOG names and exits with the code that MSIEXEC_EXITCODE gives (0 when unset; on Linux only
// its low 8 bits reach the caller).
using System;
using System.IO;

namespace MsiExec
{
    static class Program
    {
        static int Main(string[] args)
        {
            string log = Environment.GetEnvironmentVariable("MSIEXEC_LOG");
            if (!string.IsNullOrEmpty(log))
                File.AppendAllText(log, string.Join(" ", args) + Environment.NewLine);

            int code;
            int.TryParse(Environment.GetEnvironmentVariable("MSIEXEC_EXITCODE"), out code);
            return code;
        }
    }
}
