using System;
using System.Collections;
using System.IO;
using System.Text;
using GalreTix;
using JSONAdaptor;
using Microsoft.Win32;

namespace Tests.GalreTix
{
    /// <summary>
    /// What the outside agent gives the app-monitoring service: a fresh install folder with the
    /// stand-in helper exe and backup script, the registry values Global.Init reads and the app
    /// lists; then Global.Init and the app details as DataCollection loads them.
    /// </summary>
    static class AppAgent
    {
        /// <summary>
        /// The powershell.exe stand-in goes on PATH.
        /// </summary>
        static AppAgent()
        {
            Environment.SetEnvironmentVariable("PATH", Path.Combine(TestEnvironment.RepoDir, "stubs", "Commands") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>
        /// Sets up an agent whose APPDetails.txt and AppConfDetails.txt hold the given JSON and
        /// whose Monitoring key holds the given "name=value" settings; returns the install dir.
        /// </summary>
        internal static string Setup(string appDetails, string appConf, params string[] settings)
        {
            string install = TestEnvironment.NewFolder("agent");
            string mon = install + "Monitoring/";
            foreach (string folder in new[] { "Apps", "bin/AppData", "bin/DBData", "bin/AppBin", "bin/WinCommunicationExtBin", "conf/scripts", "logs/Details" })
            {
                Directory.CreateDirectory(mon + folder);
            }
            File.Copy(Path.Combine(TestEnvironment.RepoDir, "stubs/AgentHelper/S247WinCommunincationExt.exe"), mon + "bin/WinCommunicationExtBin/S247WinCommunincationExt.exe");
            File.Copy(Path.Combine(TestEnvironment.RepoDir, "stubs/WindowsBackup/GetWindowsBackup.ps1"), mon + "conf/scripts/GetWindowsBackup.ps1");
            File.WriteAllText(mon + "Apps/APPDetails.txt", appDetails, Encoding.Unicode);
            File.WriteAllText(mon + "Apps/AppConfDetails.txt", appConf, Encoding.Unicode);
            using (RegistryKey agent = Registry.LocalMachine.CreateSubKey(Global.regKeyName_64))
            using (RegistryKey monitoring = agent.CreateSubKey("Monitoring"))
            {
                agent.SetValue("AgentInstallDir", install);
                agent.SetValue("AgentLogLevel", "4");
                monitoring.SetValue("MonitoringAgentKey", "agent-key");
                monitoring.SetValue("AppDCInterval", "1");
                foreach (string setting in settings)
                {
                    string[] pair = setting.Split(new[] { '=' }, 2);
                    if (pair.Length == 1)
                    {
                        monitoring.DeleteValue(pair[0], false);
                        agent.DeleteValue(pair[0], false);
                    }
                    else
                    {
                        monitoring.SetValue(pair[0], pair[1]);
                    }
                }
            }
            new Global().Init();
            DataCollection.configJSONObj = JSONFormatter.Instance.ToObject(appDetails) as ArrayList;
            Global.AppConfiguration = JSONFormatter.Instance.ToObject(appConf) as Hashtable;
            return install;
        }

        internal static string App(string name, string element, string keys)
        {
            return "{\"NAME\":\"" + name + "\",\"Elements\":[{\"ELEMENTNAME\":\"" + element + "\",\"MONKEY\":\"" + name.ToLower() + "-key\",\"LastCreatedJSONNum\":\"0\",\"MONITORACTIVATED\":\"TRUE\"" + keys + "}]}";
        }

        /// <summary>
        /// The data files (UTF-16 JSON) of a folder whose names start with prefix, by name.
        /// </summary>
        internal static Hashtable[] DataFiles(string folder, string prefix)
        {
            string[] files = Directory.GetFiles(folder, prefix + "*");
            Array.Sort(files, string.CompareOrdinal);
            return Array.ConvertAll(files, f => JSONFormatter.Instance.ToObject(File.ReadAllText(f, Encoding.Unicode)) as Hashtable);
        }
    }
}
