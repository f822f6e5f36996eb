/*
 * Runs one command synchronously, with no shell and no window, and returns its exit code, which
 * the MSI controller compares against ERROR_SUCCESS.
 */
using System;
using System.Diagnostics;

namespace AutoUpdate
{
    public static class ExecuteProcess
    {
        public static int StartProcess(string cmd, string commandLineArgs = "")
        {
            int exitCode = Constants.ERROR_INVALID_COMMAND;
            try
            {
                var process = Process.Start(new ProcessStartInfo(cmd, commandLineArgs)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                // Blocks the calling thread until the process ends.
                process.WaitForExit();
                exitCode = process.ExitCode;
            }
            catch (Exception)
            {
                // Any launch failure, such as a missing executable, maps to ERROR_INVALID_COMMAND
                // (1), which a caller cannot tell apart from a process that itself exits with 1.
                exitCode = Constants.ERROR_INVALID_COMMAND;
            }

            return exitCode;
        }
    }
}
