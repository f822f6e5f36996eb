/*
 * Runs a PowerShell script as a plugin and turns what it prints into a result string. Init stores
 * the script path, arguments, instance name and a timeout in milliseconds, and creates the Process
 * that RunPlugin later starts, so Init must come first. RunPlugin picks pwsh.exe or powershell.exe
 * from global flags, and ConfigurePowerShellProcess builds the command line, going through cmd.exe
 * when stdout and stderr should land in files. After the wait, text from those files is preferred
 * over the piped streams, stderr text is wrapped as a JSON msg, and Export hands back the final
 * string.
 */
using System;
using System.Diagnostics;
using System.IO;
using PelveVik.Interface;
using JSONAdaptor;
using System.ServiceProcess;
using System.Collections;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace PelveVik.Utils.ScriptUtils
{
    /// <summary>
    /// RunPlugin closes the Process created by Init in its finally block.
    /// </summary>
    class S24x7PowerShell : IPlugins
    {
        /// <summary>
        /// Result handed out by Export; Init and the start of RunPlugin reset it to empty, so
        /// Export before any run gives an empty string.
        /// </summary>
        private string output;
        private string pluginPath;
        private string argumentlist;
        /// <summary>
        /// Milliseconds: Init multiplies its seconds argument by 1000, so 30 becomes 30000.
        /// </summary>
        private int scripttimeout;
        private Process scriptProcess;
        private string instanceName;
        /// <summary>
        /// Returns true only when the path is neither null nor empty; the Process is created either
        /// way. An exception is logged and gives false.
        /// </summary>
        public bool Init(string pluginFilePath, int timeout, string instanceName = null, string arguments = null, bool register = false)
        {
            try
            {
                this.output = String.Empty;
                scriptProcess = new Process();
                this.pluginPath = pluginFilePath; 
                this.argumentlist = arguments;          
                scripttimeout = timeout * 1000;
                this.instanceName = instanceName;

                if (this.pluginPath != null && this.pluginPath != string.Empty && scriptProcess != null)
                {
                    return true;
                }

            }
            catch (Exception e)
            {
                Global.log.PrintText("PowerShell Init " + e.ToString(), register);
            }
            return false;
        }

        /// <summary>
        /// Throws nothing: any exception is logged, and output keeps whatever it held at that
        /// moment.
        /// </summary>
        public void RunPlugin(bool register = false)
        {
            try
            {
                this.output = String.Empty;
                bool isTimeout = false;
                string outputfile = string.Empty;
                string outputfilename = string.Empty;
                string errorfile = string.Empty;
                // Either flag turns on file redirection; the config flag is cleared here, so it
                // covers this one run, while isredirectoutput stays set.
                if (Global.isredirectoutput || Global.isredirectoutputconfig)
                {
                    Global.log.PrintText("Redirect output is enabled for " + pluginPath, register);
                    // Both file names share one base built from the plugin path and instance name,
                    // with _output.txt and _error.txt appended.
                    outputfilename = Util.GeneratePluginOutputFileName(pluginPath, instanceName);
                    outputfile = outputfilename + "_output.txt";
                    errorfile = outputfilename + "_error.txt";
                    Global.isredirectoutputconfig = false;
                }

                // Either flag chooses pwsh.exe; powershell6andabove is cleared after use, so later
                // runs use powershell.exe unless ps7Default is set or the flag is raised again.
                if (Global.ps7Default || Global.powershell6andabove)
                {
                    Global.log.PrintText("Run plugin in latest version of powershell " + pluginPath, register);
                    // The script's own folder becomes the working directory, so relative paths
                    // inside the script resolve there.
                    this.scriptProcess.StartInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(pluginPath);
                    ConfigurePowerShellProcess(this.scriptProcess, pluginPath, argumentlist, outputfile, errorfile, true);
                    Global.powershell6andabove = false;
                }
                else
                {
                    Global.log.PrintText("Run plugin in powershell version less than 5 " + pluginPath, register);
                    this.scriptProcess.StartInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(pluginPath);
                    ConfigurePowerShellProcess(this.scriptProcess, pluginPath, argumentlist, outputfile, errorfile, false);
                }

                this.scriptProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                this.scriptProcess.StartInfo.CreateNoWindow = true;
                // UseShellExecute must be false for Process to redirect the standard streams.
                this.scriptProcess.StartInfo.UseShellExecute = false;
                this.scriptProcess.StartInfo.RedirectStandardError = true;
                this.scriptProcess.StartInfo.RedirectStandardOutput = true;
                this.scriptProcess.Start();
                // Both streams are read while the script runs, so a full pipe cannot stall it.
                Task<string> outputTask = this.scriptProcess.StandardOutput.ReadToEndAsync();
                Task<string> errorTask = this.scriptProcess.StandardError.ReadToEndAsync();

                // Set only after Start, because the priority belongs to the running process.
                this.scriptProcess.PriorityClass = ProcessPriorityClass.High;

                // WaitForExit with the millisecond value set in Init; a timeout of 0 returns at
                // once, so an unfinished script is killed at once.
                if (!this.scriptProcess.WaitForExit(scripttimeout))
                {
                    // The tree goes too, so no shell left behind holds the streams open.
                    Util.KillProcessTree(this.scriptProcess, true);
                    Util.KillProcess(this.scriptProcess);
                    isTimeout = true;
                }

                // File output wins when redirection is on; each file is deleted after reading, so
                // a later run cannot pick up stale text.
                if (!string.IsNullOrEmpty(outputfile))
                {
                    Global.log.PrintText("Powershell RunPlugin outputfile is " + outputfile, register);
                    if (File.Exists(outputfile))
                    {
                        output = File.ReadAllText(outputfile);
                        Global.log.PrintText("Powershell :: output from file  instanceName :: " + instanceName + "  Plugin Path :: " + pluginPath, register);
                        File.Delete(outputfile);
                    }
                    else
                    {
                        output = string.Empty;
                        Global.log.PrintText("No output file created :: " + outputfile, register);
                    }
                }

                // With redirection, cmd.exe sends the script's stdout to the file, so the pipe is
                // usually empty; this fallback mainly serves runs without redirection or with an
                // empty file. Result blocks until the stream closes.
                if (output.Length == 0)
                {
                    output = outputTask.Result;
                    Global.log.PrintText("Powershell :: output from file  instanceName :: " + instanceName + "  Plugin Path :: " + pluginPath, register);
                }


                string errorstr = string.Empty;
                if (!string.IsNullOrEmpty(errorfile))
                {
                    if (File.Exists(errorfile))
                    {
                        errorstr = File.ReadAllText(errorfile);
                        File.Delete(errorfile);
                    }
                    else
                    {
                        errorstr = string.Empty;
                        Global.log.PrintText("No error file created :: " + errorfile, register);
                    }
                }

                // Same fallback for errors: the stderr pipe is read only when no error file text
                // was found.
                if (errorstr.Length == 0)
                {
                    errorstr = errorTask.Result;
                }

                // return error
                if (errorstr.Length > 0)
                {
                    Global.log.PrintText("Powershell RunPlugin error for " + pluginPath + " is " + errorstr, register);
                    // Any stderr text wins: output is replaced by a JSON object whose msg is
                    // "Execution Error :: " plus that text, so stdout from the same run is
                    // dropped.
                    Hashtable outputdict = new Hashtable();
                    outputdict.Add("msg", "Execution Error :: " + errorstr);
                    this.output = JSONFormatter.Instance.ToJSON(outputdict);
                }
                else if (output.Length == 0 && errorstr.Length == 0)
                {
                    // The timeout message appears only when nothing at all was produced; a script
                    // that printed before being killed keeps its text.
                    if (isTimeout)
                    {
                        Global.log.PrintText("Powershell RunPlugin timeout for " + pluginPath, register);
                        this.output = "{\"msg\":\"Timeout while executing Plugin " + Path.GetFileName(pluginPath) + "\"}";
                    }
                    else
                    {
                        Global.log.PrintText("Powershell RunPlugin no output or error for " + pluginPath, register);
                        this.output = "{\"msg\":\"No output or error while executing Plugin " + Path.GetFileName(pluginPath) + "\"}";
                    }
                }
                else
                {
                    Global.log.PrintDebugText("Powershell RunPlugin output is ::" + output, register);
                }

            }
            catch (Exception e)
            {
                Global.log.PrintText("Powershell RunPlugin " + e.ToString(), register);
            }
            finally
            {
                // Runs on every path, also after a normal exit, so processes the script started
                // are ended too; Close then frees the Process.
                Util.KillProcessTree(this.scriptProcess, true);
                this.scriptProcess.Close();
            }
        }

        /// <summary>
        /// Gives the last result, or an empty string when output is null.
        /// </summary>
        public string Export()
        {
            if (output == null)
            {
                return String.Empty;
            }

            return output;
        }

        private void ConfigurePowerShellProcess(Process process, string pluginPath, string argumentlist, string outputfile, string errorfile, bool isModernPowerShell)
        {
            // Only a file name is given, so the executable is looked up on the PATH.
            string shell = isModernPowerShell ? "pwsh.exe" : "powershell.exe";
            
            if (!String.IsNullOrEmpty(argumentlist))
            {
                // Without an output file the shell starts directly and both streams come back
                // through the pipes; with one, cmd.exe /c runs the shell with -File for either
                // version and redirects its streams with > and 2>.
                if (String.IsNullOrEmpty(outputfile))
                {
                    process.StartInfo.FileName = shell;
                    if (isModernPowerShell)
                    {
                        // Modern PowerShell uses strict -File syntax for script execution
                        process.StartInfo.Arguments = "-File \"" + pluginPath + "\" " + argumentlist;
                    }
                    else
                    {
                        // Legacy PowerShell uses & operator with quotes
                        process.StartInfo.Arguments = "\"&'" + pluginPath + "'\" " + argumentlist;
                    }
                }
                else
                {
                    process.StartInfo.FileName = "cmd.exe";
                    // For example, path a.ps1, arguments x, files o and e give: /c powershell.exe
                    // -File "a.ps1" x > "o" 2> "e".
                    process.StartInfo.Arguments = "/c " + shell + " -File \"" + pluginPath + "\" " + argumentlist + " > \"" + outputfile + "\" 2> \"" + errorfile + "\"";
                }
            }
            else
            {
                if (String.IsNullOrEmpty(outputfile))
                {
                    process.StartInfo.FileName = shell;
                    if (isModernPowerShell)
                    {
                        // Modern PowerShell uses strict -File syntax for script execution
                        process.StartInfo.Arguments = "-File \"" + pluginPath + "\" ";
                    }
                    else
                    {
                        // Legacy PowerShell uses & operator with quotes
                        process.StartInfo.Arguments = "\"&'" + pluginPath + "'\" ";
                    }
                }
                else
                {
                    process.StartInfo.FileName = "cmd.exe";
                    // Same cmd.exe line as above without arguments, e.g. /c pwsh.exe -File "a.ps1"
                    // > "o" 2> "e".
                    process.StartInfo.Arguments = "/c " + shell + " -File \"" + pluginPath + "\" > \"" + outputfile + "\" 2> \"" + errorfile + "\"";
                }
            }
        }
        

    }
}
