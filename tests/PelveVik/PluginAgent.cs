using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using PelveVik;
using PelveVik.Utils;

namespace Tests.PelveVik
{
    /// <summary>
    /// Sets up what the outside agent gives the plugin service: an install folder, the registry
    /// values Global.Init reads and the plugin key, then runs Global.Init.
    /// </summary>
    static class PluginAgent
    {
        /// <summary>
        /// Returns the install dir; the python.exe/powershell.exe stand-ins go on PATH.
        /// </summary>
        internal static string Setup(bool init = true)
        {
            string commands = Path.Combine(TestEnvironment.RepoDir, "stubs", "Commands");
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(commands))
            {
                Environment.SetEnvironmentVariable("PATH", commands + ":" + Environment.GetEnvironmentVariable("PATH"));
            }
            string install = TestEnvironment.NewFolder("agent");
            foreach (string folder in new[] { "Plugins", "bin/PluginRegister", "bin/PluginData", "bin/Pluginbin/x64", "conf/script-output", "logs/Details" })
            {
                Directory.CreateDirectory(install + "monitoring/" + folder);
            }
            // as setup.py: the code also names the folder Monitoring (python.exe starts in bin\Pluginbin\x64)
            Directory.CreateDirectory(install + "Monitoring/bin/Pluginbin/x64");
            File.WriteAllText(install + "monitoring/conf/script-output/conf.txt", "plugin-key");
            using (RegistryKey agent = Registry.LocalMachine.CreateSubKey(RegistryUtil.GetRegKey()))
            using (RegistryKey monitoring = agent.CreateSubKey("Monitoring"))
            {
                agent.SetValue("AgentInstallDir", install);
                agent.SetValue("AgentLogLevel", "1");
                monitoring.SetValue("PluginDCInterval", "20");
                monitoring.SetValue("MonitoringAgentKey", "agent-key");
            }
            if (init)
            {
                new Global().Init();
                Global.seckey = "plugin-key";
            }
            return install;
        }

        /// <summary>
        /// Writes monitoring\Plugins\name\name.ext, executable, and the config beside it when given.
        /// </summary>
        internal static void AddPlugin(string name, string extension, string script, string cfg = null)
        {
            string dir = Global.agentInstallDir + "monitoring/Plugins/" + name + "/";
            Directory.CreateDirectory(dir);
            File.WriteAllText(dir + name + extension, script);
            Process.Start("chmod", "+x " + dir + name + extension).WaitForExit();
            if (cfg != null)
            {
                File.WriteAllText(dir + name + ".cfg", cfg);
            }
        }

        internal static string ReadUnicode(string path)
        {
            return File.ReadAllText(path, System.Text.Encoding.Unicode);
        }
    }
}
