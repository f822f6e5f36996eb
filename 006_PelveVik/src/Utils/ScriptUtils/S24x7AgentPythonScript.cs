/*
 * Runs a plugin through an external helper executable under the agent install directory, rather
 * than starting an interpreter itself. Init packs the action, plugin name and path, timeout,
 * parsed parameters and result-file location into a JSON object. It Base64-encodes that object as
 * the helper's only command-line argument, and records in the registry whether the helper needs
 * installing or upgrading. RunPlugin starts the helper, waits for it, then reads and deletes the
 * JSON result file in the script-output folder. RunPlugin uses and closes the Process created in
 * Init, so each Init allows one run.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace PelveVik.Utils.ScriptUtils
{
    class S24x7AgentPythonScript : PelveVik.Interface.IPlugins
    {
        private string output = null;
        private string error = null;
        private string outputname = null;
        private string outputfilepath = null;
        private string exepath = null;
        private string pluginName = null;
        private string argumentlist = null;
        int scripttimeout = 0;
        private Process scriptProcess = null;
        private Hashtable argHash = null;

        public bool Init(string pluginFilePath, int timeout, string instanceName = null, string arguments = null, bool register = false)
        {
            try
            {
                output = string.Empty;
                error = string.Empty;
                scriptProcess = new Process();

                exepath = Global.agentInstallDir + "Monitoring\\bin\\WinCommunicationExtBin\\S247WinCommunincationExt.exe";
                Hashtable version = GetAgentPythonVersion();
                // A major version below 2, including the 1.0.0 default used when version.txt is
                // absent, writes PluginStatus: UPGRADE_EXE if the helper exists, INSTALL_EXE if
                // not. Init carries on either way.
                if (int.Parse(version["major"].ToString()) < 2)
                {
                    if (File.Exists(exepath))
                    {
                        RegistryUtil.WriteReg(Global.monAgentKeyPath, "PluginStatus", "UPGRADE_EXE");
                        Global.log.PrintText("UPGRADE_EXE", false);
                    }
                    else
                    {
                        RegistryUtil.WriteReg(Global.monAgentKeyPath, "PluginStatus", "INSTALL_EXE");
                        Global.log.PrintText("INSTALL_EXE", false);
                    }
                }
                outputfilepath = Global.agentInstallDir + "monitoring\\conf\\script-output";
                // The file name is instanceName_<current milliseconds>.txt, which keeps result
                // files of successive runs of one instance apart.
                outputname = instanceName + "_" + Utils.Util.GetCurrentTimeinMillis() + ".txt";

                argHash = new Hashtable();
                pluginName = Path.GetFileNameWithoutExtension(pluginFilePath);
                // The wait is 10 seconds longer than the timeout given to the helper. For a
                // timeout of 30, the JSON carries 30 and the wait is 40000 ms.
                scripttimeout = (timeout + 10) * 1000;

                argHash.Add("action", "plugin");
                argHash.Add("filename", pluginName);
                argHash.Add("filepath", pluginFilePath);
                argHash.Add("timeout", timeout);
                // params holds the parsed form of arguments, which is serialised again with the
                // rest of argHash below.
                argHash.Add("params", JSONAdaptor.JSONFormatter.Instance.ToObject(arguments));
                argHash.Add("outputfile_path", outputfilepath);
                argHash.Add("outputfile_name", outputname);

                // Only the path test can fail here, since scriptProcess was just created and
                // argHash already holds seven entries.
                if (pluginFilePath != null && pluginFilePath != string.Empty && scriptProcess != null && argHash.Count > 0)
                {
                    argumentlist = Utils.Base64.Base64EncodeUTF8(JSONAdaptor.JSONFormatter.Instance.ToJSON(argHash));
                    Global.log.PrintText(argumentlist, false);
                    return true;
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("S24x7AgentPythonScript Init " + e.ToString(), register);
            }
            return false;
        }

        public void RunPlugin(bool register = false)
        {
            try
            {
                Boolean timedOut = false;

                scriptProcess.StartInfo.WorkingDirectory = Global.agentInstallDir + "Monitoring\\bin";
                scriptProcess.StartInfo.FileName = exepath;
                scriptProcess.StartInfo.Arguments = argumentlist;
                scriptProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                scriptProcess.StartInfo.CreateNoWindow = true;
                scriptProcess.StartInfo.UseShellExecute = false;
                scriptProcess.StartInfo.RedirectStandardError = true;
                scriptProcess.StartInfo.RedirectStandardOutput = true;

                scriptProcess.Start();
                // Both streams are read while the helper runs, so a full pipe cannot stall it;
                // its standard error is not used.
                Task<string> outputTask = scriptProcess.StandardOutput.ReadToEndAsync();
                scriptProcess.StandardError.ReadToEndAsync();
                // Priority is raised only after Start, because it applies to a running process.
                scriptProcess.PriorityClass = ProcessPriorityClass.High;
                // On timeout the helper's whole process tree is killed and timedOut is recorded
                // for the message below.
                if (!scriptProcess.WaitForExit(scripttimeout))
                {
                    Utils.Util.KillProcessTree(scriptProcess, true);
                    timedOut = true;
                }

                // The helper's standard output is kept as error text. Anything it prints there
                // makes the run report an Execution Error below, even when the result file holds
                // output.
                error = outputTask.Result;

                if (File.Exists(outputfilepath + "\\" + outputname))
                {
                    string tempoutput = File.ReadAllText(outputfilepath + "\\" + outputname);
                    Hashtable result = JSONAdaptor.JSONFormatter.Instance.ToObject(tempoutput) as Hashtable;

                    // The result file is JSON with a boolean result field. True takes output
                    // serialised back to JSON; false takes the error field. A result that is
                    // neither true nor false throws in bool.Parse and lands in the catch.
                    if (bool.Parse(result["result"].ToString()))
                    {
                        output = JSONAdaptor.JSONFormatter.Instance.ToJSON(result["output"]);
                    }
                    else if (!bool.Parse(result["result"].ToString()))
                    {
                        error = result["error"].ToString();
                    }
                    else
                    {
                        Global.log.PrintText("S247WinCommunincationExt :: " + tempoutput, false);
                    }
                    File.Delete(outputfilepath + "\\" + outputname);
                }
                // Error text outranks output: any error replaces output with a msg object.
                if (error.Length > 0) // if any error
                {
                    Global.log.PrintText("S247WinCommunincationExt RunPlugin error for " + exepath + " is " + error, register);
                    Hashtable outputdict = new Hashtable();
                    outputdict.Add("msg", "Execution Error :: " + error);
                    output = JSONAdaptor.JSONFormatter.Instance.ToJSON(outputdict);                    
                }

                else if (output.Length == 0 && error.Length == 0)
                {

                    // With neither output nor error, timedOut decides between a timeout message
                    // and a no-output message. Both messages name the helper executable, not the
                    // plugin.
                    if (timedOut)
                    {
                        Global.log.PrintText("S247WinCommunincationExt RunPlugin timeout for " + exepath, register);
                        output = "{\"msg\":\"Timeout while executing Plugin " + Path.GetFileName(exepath) + "\"}";

                    }
                    else
                    {
                        Global.log.PrintText("S247WinCommunincationExt RunPlugin no output or error for " + exepath, register);
                        output = "{\"msg\":\"No output or error while executing Plugin " + Path.GetFileName(exepath) + "\"}";
                    }
                }
                else
                {
                    Global.log.PrintText("S247WinCommunincationExt RunPlugin output is ::" + output, register);
                    Global.log.PrintDebugText("S247WinCommunincationExt RunPlugin output is ::" + output, register);
                }


            }
            catch (Exception e)
            {
                Global.log.PrintText("Powershell RunPlugin " + e.ToString(), register);
            }
            finally
            {
                // Runs after every path, including a normal exit or an exception, so any leftover
                // process tree is killed and the Process is released.
                Utils.Util.KillProcessTree(scriptProcess, true);
                scriptProcess.Close();
            }
        }

        public string Export()
        {
            if (output == null)
            {
                return string.Empty;
            }

            return output;
        }
        /// <summary>
        /// Reads version.txt beside the helper and defaults to 1.0.0 when it is absent. The text
        /// needs at least three dot-separated parts, otherwise indexing throws and Init returns
        /// false. For 2.1.4, major is 2, minor 1 and fix 4.
        /// </summary>
        private Hashtable GetAgentPythonVersion()
        {
            Hashtable version = new Hashtable();
            string strVersion = "1.0.0";
            string versionFile = Path.GetDirectoryName(exepath) + "\\version.txt";
            Global.log.PrintText(versionFile, false);
            if (File.Exists(versionFile))
            {
                strVersion = File.ReadAllText(versionFile);
                Global.log.PrintText("Version :: " + strVersion, false);
            }
            string[] strVerArray = strVersion.Split('.');
            version.Add("version", strVersion);
            version.Add("major", strVerArray[0]);
            version.Add("minor", strVerArray[1]);
            version.Add("fix", strVerArray[2]);

            return version;
        }
    }
}
