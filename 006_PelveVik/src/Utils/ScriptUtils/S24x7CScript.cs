/*
 * Runs a script through the Windows cscript host as a child process in the script's own folder,
 * with the same result rules as the batch runner. Standard error becomes a msg object, empty
 * output becomes a timeout or no-output message, and otherwise raw standard output is kept. Init
 * stores the path, argument text and timeout in milliseconds and creates the Process that
 * RunPlugin uses and closes, so Init must run before each RunPlugin.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace PelveVik.Utils.ScriptUtils
{
    class S24x7CScript : PelveVik.Interface.IPlugins
    {

        private string output = null;
        private string pluginPath = null;
        private string argumentlist;
        int scripttimeout = 0;
        private Process scriptProcess = null;

        public bool Init(string pluginFilePath, int timeout, string instanceName = null, string arguments = null, bool register = false)
        {
            try
            {
                output = string.Empty;
                scriptProcess = new Process();
                pluginPath = pluginFilePath;
                argumentlist = arguments;
                // Seconds become milliseconds, so 30 becomes 30000; 0 makes WaitForExit return at
                // once and a still-running script is killed.
                scripttimeout = timeout * 1000;
                if (pluginPath != null && pluginPath != string.Empty && scriptProcess != null)
                {
                    return true;
                }

            }
            catch (Exception e)
            {
                Global.log.PrintText("CScript Init " + e.ToString(),register);
            }
            return false;
        }

        public void RunPlugin(bool register=false)
        {

            try
            {                
                Boolean timedOut = false;
                scriptProcess.StartInfo.FileName = "cscript";
                scriptProcess.StartInfo.WorkingDirectory = Path.GetDirectoryName(pluginPath);
                if (!string.IsNullOrEmpty(argumentlist))
                {
                    // //Nologo keeps the cscript banner out of the captured output. The script
                    // path is quoted so spaces survive, and the arguments follow unquoted: for
                    // C:\p\a.vbs and x y the line is //Nologo "C:\p\a.vbs" x y.
                    scriptProcess.StartInfo.Arguments = @"//Nologo """ + pluginPath + @""" " + argumentlist;
                }
                else
                {
                    scriptProcess.StartInfo.Arguments = @"//Nologo """ + pluginPath + @"""";
                }
                scriptProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                scriptProcess.StartInfo.CreateNoWindow = true;
                scriptProcess.StartInfo.UseShellExecute = false;
                scriptProcess.StartInfo.RedirectStandardError = true;
                scriptProcess.StartInfo.RedirectStandardOutput = true;

                scriptProcess.Start();
                // Both streams are read while the script runs, so a full pipe cannot stall it.
                Task<string> outputTask = scriptProcess.StandardOutput.ReadToEndAsync();
                Task<string> errorTask = scriptProcess.StandardError.ReadToEndAsync();
                // On timeout the whole process tree is killed, including anything the script
                // launched, and timedOut picks the message below.
                if (!scriptProcess.WaitForExit(scripttimeout))
                {
                    Utils.Util.KillProcessTree(scriptProcess,true);
                    timedOut = true;
                }

                output = outputTask.Result;
                string error = errorTask.Result;

                // Any standard error text wins over standard output, even when the script exited
                // normally with output.
                if (error.Length > 0) // if any error
                {
                    Global.log.PrintText("CScript RunPlugin error for "+pluginPath+" is "+error, register);
                    Hashtable outputdict = new Hashtable();
                    outputdict.Add("msg", "Execution Error :: " + error);
                    output= JSONAdaptor.JSONFormatter.Instance.ToJSON(outputdict);
                }

                else if (output.Length == 0 && error.Length == 0)
                {
                    if (timedOut)
                    {
                        Global.log.PrintText("CScript RunPlugin timeout for " + pluginPath, register);
                        output = "{\"msg\":\"Timeout while executing Plugin " + Path.GetFileName(pluginPath) + "\"}";
                    }
                    else
                    {
                        Global.log.PrintText("CScript RunPlugin no output or error for " + pluginPath, register);
                        output = "{\"msg\":\"No output or error while executing Plugin " + Path.GetFileName(pluginPath) + "\"}";
                    }
                }
                else
                {
                    // Successful output is passed on unchanged and is not checked to be JSON.
                    Global.log.PrintDebugText("CScript RunPlugin output is ::" + output, false);
                }


            }
            catch (Exception e)
            {
                Global.log.PrintText("CScript RunPlugin " + e.ToString(), register);
            }
            finally
            {
                // Runs after every path, so the Process is released and another Init is needed
                // before the next run.
                Utils.Util.KillProcessTree(scriptProcess, true);
                scriptProcess.Close();
            }
        }

        /// <summary>
        /// Returns an empty string when output is null, for example when Init was never called.
        /// </summary>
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
