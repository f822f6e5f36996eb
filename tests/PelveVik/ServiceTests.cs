using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using PelveVik.Utils;
using Xunit;

namespace Tests.PelveVik
{
    /// <summary>
    /// P1: the service under mono-service, as the README starts it.
    /// </summary>
    public class ServiceTests
    {
        [Fact]
        public void StartsUnderMonoServiceAndStopsOnSigterm()
        {
            string install = PluginAgent.Setup(false);
            // the agent has not written a log level
            using (RegistryKey agent = Registry.LocalMachine.OpenSubKey(RegistryUtil.GetRegKey(), true))
            {
                agent.DeleteValue("AgentLogLevel");
            }
            string values = System.Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") + "/LocalMachine/software/wow6432node/welrerel/evsavowindowsagent/values.xml";
            string exe = Path.Combine(TestEnvironment.RepoDir, "006_PelveVik", "bin", "Debug", "net48", "PelveVik.exe");
            Process service = Process.Start(new ProcessStartInfo("mono-service", "--no-daemon -l:" + install + "PelveVik.lock " + exe) { UseShellExecute = false });
            try
            {
                for (int i = 0; i < 300 && !File.ReadAllText(values).Contains(">FALSE<"); i++)
                {
                    Thread.Sleep(100);
                }
                Assert.Contains("PLUGIN LOGGING STARTED", File.ReadAllText(install + "monitoring/logs/Details/PluginLog.log"));
                Assert.Contains(">FALSE<", File.ReadAllText(values));

                Process.Start("kill", "-TERM " + service.Id).WaitForExit();

                Assert.True(service.WaitForExit(60000));
                Assert.Contains(">TRUE<", File.ReadAllText(values));
            }
            finally
            {
                if (!service.HasExited)
                {
                    service.Kill();
                }
            }
        }

        [Fact]
        public void StopsWhileStartingBeforeThePluginKeyCame()
        {
            string install = PluginAgent.Setup(false);
            string values = System.Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") + "/LocalMachine/software/wow6432node/welrerel/evsavowindowsagent/values.xml";
            File.Delete(install + "monitoring/conf/script-output/conf.txt");
            string exe = Path.Combine(TestEnvironment.RepoDir, "006_PelveVik", "bin", "Debug", "net48", "PelveVik.exe");
            Process service = Process.Start(new ProcessStartInfo("mono-service", "--no-daemon -l:" + install + "PelveVik.lock " + exe) { UseShellExecute = false });
            try
            {
                // stopped as soon as the start has begun
                for (int i = 0; i < 3000 && !File.Exists(install + "monitoring/logs/Details/PluginLog.log"); i++)
                {
                    Thread.Sleep(10);
                }
                Process.Start("kill", "-TERM " + service.Id).WaitForExit();

                Assert.True(service.WaitForExit(60000));
                Assert.Contains(">TRUE<", File.ReadAllText(values));
            }
            finally
            {
                if (!service.HasExited)
                {
                    service.Kill();
                }
            }
        }
    }
}
