/*
 * Holds the plugin subsystem's process-wide settings as static fields and fills them in Init from
 * the registry. The agent install directory comes first, and every plugin, log, data and output
 * path is built from it by plain concatenation. Init also reads the log level, the poll interval
 * and the PowerShell 7 and output-redirect switches. Init must run before any code reads these
 * fields or writes through Global.log, because the log and the derived paths are only assigned
 * when an install directory is found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PelveVik.Utils;
using System.IO;

namespace PelveVik {
    class Global
    {
        internal static string regKeyName;
        internal static string agentInstallDir;
        internal static string logFileDirectory;
        internal static string logFilePath;
        internal static string binPluginDir;
        internal static string reglogFilePath;
        internal static string pythonPath;
        internal static string pluginfileDir;
        internal static string pluginRegDir;
        internal static string pluginRegPath;
        internal static string pluginDataDir;
        internal static string pluginDetailsPath;
        internal static string pluginfilepath;
        internal static string pluginInfoPath;
        internal static string cryptoUtildllPath;
        internal static string pluginoutputDir;
        internal static string monAgentKey;
        internal static string monAgentKeyPath;
        /// <summary>
        /// Poll interval in seconds, kept as the registry text; Init falls back to "300" when the
        /// value is missing or empty.
        /// </summary>
        internal static string pollInterval;
        internal static string disablePlugin;
        internal static int maxplugins;
        internal static int scripttimeout;
        internal static int dlltimeout;
        internal static int maxthreads;
        internal static Log log;
        internal static Dictionary<String, int> pluginFiles;
        internal static Hashtable pluginDetails;
        internal static ArrayList pluginReg;
        internal static ArrayList logList;
        internal static DateTime pluginDirLastChange;
        internal static Hashtable pluginConfig;
        internal static String pluginEncConfig;
        internal static Hashtable pluginGlobalConfig;
        /// <summary>
        /// True only when AgentLogLevel parses as an integer at or above Constants.debuglevel; Init
        /// reassigns it on every call.
        /// </summary>
        internal static bool isdebug = false;        
        internal static bool isagentstop = false;
        internal static String seckey;
        internal static Scheduler pluginScheduler;
        internal static bool powershell6andabove = false;
        internal static long timeDiff;
        /// <summary>
        /// Init sets this only to true, when PluginPowershell7 is exactly "TRUE", and never clears
        /// it; isredirectoutput follows the same rule.
        /// </summary>
        internal static bool ps7Default = false;
        internal static bool isredirectoutput = false;
        internal static bool isredirectoutputconfig = false;
        

        /// <summary>
        /// An instance method that writes only static fields, so each call overwrites the shared
        /// settings for the whole process.
        /// </summary>
        internal void Init()
        {
            regKeyName = RegistryUtil.GetRegKey();
            agentInstallDir = RegistryUtil.ReadReg(regKeyName, "AgentInstallDir");
            pluginConfig = new Hashtable();
            pluginEncConfig = "";
            pluginGlobalConfig = new Hashtable();
            
            // The plugin binary folder follows the bitness of the running process. This runs
            // before the null check, so with no install directory the path is only the relative
            // suffix, because concatenating null gives the empty string.
            if (DotNetAgent.Util.ProcessUtility.Is64BitProcess)
            {
                binPluginDir = agentInstallDir + @"Monitoring\bin\Pluginbin\x64\";
            }
            else
            {
                binPluginDir = agentInstallDir + @"Monitoring\bin\Pluginbin\x86\";
            }

            // With no AgentInstallDir value, every path below, the monitoring key and the log stay
            // null.
            if (agentInstallDir != null)
            {
                monAgentKeyPath = regKeyName + @"\Monitoring";
                pluginDirLastChange = DateTime.MinValue;
                monAgentKey = RegistryUtil.ReadReg(monAgentKeyPath, "MonitoringAgentKey");               
                // The install directory must end in a separator because names are appended
                // directly: D:\Agent\ gives D:\Agent\monitoring\logs\Details\PluginLog.log.
                logFileDirectory = agentInstallDir + @"monitoring\logs\Details\";
                logFilePath = logFileDirectory + @"PluginLog.log";
                reglogFilePath = logFileDirectory + @"PluginRegisterLog.log";
                pluginfileDir = agentInstallDir + @"monitoring\Plugins\";
                pluginDataDir = agentInstallDir + @"monitoring\bin\PluginData\";
                pluginRegDir = agentInstallDir + @"monitoring\bin\PluginRegister\";
                pluginRegPath = pluginRegDir + @"PluginRegister.txt";
                pluginDetailsPath = agentInstallDir + @"monitoring\Plugins\PluginDetails\PluginDetails.txt";
                pluginInfoPath = agentInstallDir + @"monitoring\bin\Pluginbin\info.config";
                pluginfilepath = agentInstallDir + @"monitoring\bin\Pluginbin\Plugins";
                cryptoUtildllPath = agentInstallDir + @"monitoring\bin\EvsavoCryptoUtil\EvsavoCryptoUtilHigher.dll";
                pluginoutputDir = agentInstallDir + @"monitoring\bin\PluginOutput\";
                // CreateDirectory also builds any missing parent folders.
                if (!(Directory.Exists(pluginoutputDir)))
                {
                    Directory.CreateDirectory(pluginoutputDir);
                }
                String agentloglevel = RegistryUtil.ReadReg(regKeyName, "AgentLogLevel");
                int loglevel;
                // A missing or non-numeric level fails TryParse and leaves debug off, as does a
                // level below Constants.debuglevel.
                if (int.TryParse(agentloglevel, out loglevel) && loglevel >= Constants.debuglevel)
                {
                    isdebug = true;
                }
                else
                {
                    isdebug = false;
                }
                log = new Log();
                log.PrintHeader(" PLUGIN LOGGING STARTED ", false);
                log.PrintHeader(" PLUGIN REGISTER LOGGING STARTED ", true);
                
                log.PrintText("RegKeyName is " + regKeyName, false );
                seckey = string.Empty;
                pollInterval = RegistryUtil.ReadReg(monAgentKeyPath, "PluginDCInterval");
                if (string.IsNullOrEmpty(pollInterval))
                {
                    pollInterval = "300";
                    log.PrintText("Init :: PollValue is null..... Hence Default Value is Assigned ",false);
                }

                String powershell7 = RegistryUtil.ReadReg(monAgentKeyPath, "PluginPowershell7");

                // The comparison is case-sensitive, so a value of "true" leaves the earlier
                // setting in place.
                if (!string.IsNullOrEmpty(powershell7) && powershell7.Equals("TRUE"))
                {
                    ps7Default = true;
                    log.PrintText("Init :: Setting ps7 Default to TRUE",false);
                }

                String output_redirect = RegistryUtil.ReadReg(monAgentKeyPath, "PluginOutputRedirect");

                if (!string.IsNullOrEmpty(output_redirect) && output_redirect.Equals("TRUE"))
                {
                    isredirectoutput = true;
                    log.PrintText("Init :: Setting Output Redirect to TRUE", false);
                }
                
                // These helpers run only after the paths, the flags and the log above are
                // assigned.
                Util.GetMaxThread();
                log.PrintText("Poll Interval of agent ..... " + pollInterval + "sec", false);

                Util.ReadPluginInfo();
                pythonPath = Util.GetPythonPath();
                timeDiff = 0;
            }
          
            
            
        }

    }
}
