/*
 * Runs a batch file as a child process, with its own folder as working directory, and captures its
 * standard output and error. Init stores the path, raw argument string and timeout and creates the
 * Process. RunPlugin uses and closes that Process, so each Init covers one run. Plain standard
 * output is returned unchanged, while errors, timeouts and empty runs become a JSON object with a
 * msg field.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;


namespace PelveVik.Utils.ScriptUtils
{
    class S24x7BatchScript : PelveVik.Interface.IPlugins
    {

        private string output = null;
        private string pluginPath = null;
        int scripttimeout = 0;
        private string argumentlist;
        private Process batProcess = null;

        public bool Init(string pluginFilePath, int timeout, string instanceName = null, string arguments = null, bool register = false)
        {
            try
            {
                output = string.Empty;
                batProcess = new Process();
                pluginPath = pluginFilePath;
                argumentlist = arguments;
                // Seconds become milliseconds, so 30 becomes 30000. A timeout of 0 makes
                // WaitForExit return at once, so a file that is still running is killed.
                scripttimeout = timeout * 1000;
                if (pluginPath != null && pluginPath != string.Empty && batProcess != null)
                {
                    return true;
                }

            }
            catch (Exception e)
            {
                Global.log.PrintText("BatchScript Init " + e.ToString(), register);
            }
            return false;
        }

        public void RunPlugin(bool register = false)
        {

            try
            {                
                Boolean timedOut = false;
                Hashtable outputdict = new Hashtable();
                batProcess.StartInfo.FileName = pluginPath;
                batProcess.StartInfo.WorkingDirectory = Path.GetDirectoryName(pluginPath);
                batProcess.StartInfo.CreateNoWindow = true;
                batProcess.StartInfo.UseShellExecute = false;
                batProcess.StartInfo.RedirectStandardError = true;
                batProcess.StartInfo.RedirectStandardOutput = true;
                if (!string.IsNullOrEmpty(argumentlist))
                {
                    // The arguments text is passed as is, with no quoting added.
                    batProcess.StartInfo.Arguments = argumentlist;
                }

                batProcess.Start();
                // Both streams are read while the batch file runs, so a full pipe cannot stall it.
                Task<string> outputTask = batProcess.StandardOutput.ReadToEndAsync();
                Task<string> errorTask = batProcess.StandardError.ReadToEndAsync();

                // On timeout the whole process tree is killed, so processes the batch file started
                // are ended too.
                if (!batProcess.WaitForExit(scripttimeout))
                {
                    Utils.Util.KillProcessTree(batProcess,true);
                    timedOut = true;
                }

                output= outputTask.Result;
                string error = errorTask.Result;

                // Any standard error text wins over standard output, even when the file also wrote
                // output and exited normally.
                if (error.Length > 0) // if any error

                {
                    Global.log.PrintText("BatchScript RunPlugin error for " + pluginPath + " is " + error, register);
                    outputdict.Add("msg", "Execution Error :: " + error);
                    output = JSONAdaptor.JSONFormatter.Instance.ToJSON(outputdict);
                }

                else if (output.Length == 0 && error.Length == 0)
                {

                    if (timedOut)
                    {
                        Global.log.PrintText("BatchScript RunPlugin timeout for " + pluginPath, register);
                        output = "{\"msg\":\"Timeout while executing Plugin " + Path.GetFileName(pluginPath) + "\"}";
                    }
                    else
                    {
                        Global.log.PrintText("BatchScript RunPlugin no output or error for " + pluginPath, register);
                        output = "{\"msg\":\"No output or error while executing Plugin " + Path.GetFileName(pluginPath) + "\"}";
                    }
                }
                else
                {
                    // Successful output is passed on unchanged and is not checked to be JSON.
                    Global.log.PrintDebugText("BatchScript RunPlugin output is ::"+output, false);
                }


            }
            catch (Exception e)
            {
                Global.log.PrintText("BatchScript RunPlugin " + e.ToString(), register);
            }
            finally
            {
                // Runs after every path, including a normal exit, so the Process is released and
                // cannot be reused without another Init.
                Utils.Util.KillProcessTree(batProcess, true);
                batProcess.Close();
            }
        }

        public string Export()
        {
            if (output==null)
            {
                return string.Empty;
            }
            return output;
        }
    }
}
