using System;
using System.Diagnostics;

namespace GalreTix.Script
{
    internal class ScriptUtil
    {
        /// <summary>
        /// Runs a PowerShell script through powershell.exe and returns what it printed; its error
        /// output, or a timeout after Global.scriptTimeout seconds, goes to stdError.
        /// </summary>
        internal static string ExecuteScript(string scriptPath, string arguments, string workingDirectory, ref string stdError)
        {
            string output = string.Empty;
            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = "powershell.exe";
                    process.StartInfo.Arguments = "\"&'" + scriptPath + "'\" " + arguments;
                    if (!string.IsNullOrEmpty(workingDirectory))
                    {
                        process.StartInfo.WorkingDirectory = workingDirectory;
                    }
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.Start();
                    System.Threading.Tasks.Task<string> reading = process.StandardOutput.ReadToEndAsync();
                    System.Threading.Tasks.Task<string> readingError = process.StandardError.ReadToEndAsync();
                    if (process.WaitForExit(Global.scriptTimeout * 1000))
                    {
                        output = reading.Result.Trim();
                        stdError = readingError.Result.Trim();
                    }
                    else
                    {
                        process.Kill();
                        stdError = "Script timeout has happened!";
                    }
                }
            }
            catch (Exception e)
            {
                stdError = e.Message;
            }
            return output;
        }
    }
}
