using System;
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
        private static string Values => System.Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") + "/LocalMachine/software/wow6432node/welrerel/evsavowindowsagent/values.xml";

        [Fact]
        public void StartsUnderMonoServiceAndStopsOnSigterm()
        {
            string install = PluginAgent.Setup(false);
            // the agent has not written a log level
            using (RegistryKey agent = Registry.LocalMachine.OpenSubKey(RegistryUtil.GetRegKey(), true))
            {
                agent.DeleteValue("AgentLogLevel");
            }
            StartAndStop(install, () => File.ReadAllText(Values).Contains(">FALSE<"), 100, () =>
            {
                Assert.Contains("PLUGIN LOGGING STARTED", File.ReadAllText(install + "monitoring/logs/Details/PluginLog.log"));
                Assert.Contains(">FALSE<", File.ReadAllText(Values));
            });
        }

        [Fact]
        public void StopsWhileStartingBeforeThePluginKeyCame()
        {
            string install = PluginAgent.Setup(false);
            File.Delete(install + "monitoring/conf/script-output/conf.txt");
            // stopped as soon as the start has begun
            StartAndStop(install, () => File.Exists(install + "monitoring/logs/Details/PluginLog.log"), 10, () => { });
        }

        /// <summary>
        /// Starts the service, waits (30 s at most) until started holds, checks running, then stops
        /// it with SIGTERM: it must end and write IsValidPluginStop=TRUE.
        /// </summary>
        private static void StartAndStop(string install, Func<bool> started, int pollMilliseconds, Action running)
        {
            string exe = Path.Combine(TestEnvironment.RepoDir, "006_PelveVik", "bin", "Debug", "net48", "PelveVik.exe");
            Process service = Process.Start(new ProcessStartInfo("mono-service", "--no-daemon -l:" + install + "PelveVik.lock " + exe) { UseShellExecute = false });
            try
            {
                for (int i = 0; i < 30000 / pollMilliseconds && !started(); i++)
                {
                    Thread.Sleep(pollMilliseconds);
                }
                running();

                Process.Start("kill", "-TERM " + service.Id).WaitForExit();

                Assert.True(service.WaitForExit(60000));
                Assert.Contains(">TRUE<", File.ReadAllText(Values));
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
