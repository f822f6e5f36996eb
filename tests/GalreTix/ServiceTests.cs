using System;
using System.IO;
using System.Reflection;
using System.Threading;
using GalreTix;
using Xunit;

namespace Tests.GalreTix
{
    /// <summary>
    /// G1: the service as mono-service runs it, OnStart to OnStop.
    /// </summary>
    public class ServiceTests
    {
        [Fact]
        public void ServicePollsTheListedAppsAndStops()
        {
            string install = AppAgent.Setup("[" + AppAgent.App("WINBACKUP", "WINBACKUP", ",\"VERSION\":\"windowsServerBackup\"") + "," +
                AppAgent.App("ORACLE", "ORCL", ",\"VERSION\":\"19c\"") + "," + AppAgent.App("SHAREPOINT", "SHAREPOINT", "") + "]",
                "{\"ORACLE\":{\"ORCL\":{\"host\":\"127.0.0.1\",\"port\":\"1\"}}}");
            Type serviceType = typeof(Global).Assembly.GetType("GalreTix.EvsavoAPPMonitoring");
            object service = Activator.CreateInstance(serviceType);
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            serviceType.GetMethod("OnStart", flags).Invoke(service, new object[] { new string[0] });
            string appData = install + "Monitoring/bin/AppData/", dbData = install + "Monitoring/bin/DBData/";
            for (int i = 0; i < 120 && (AppAgent.DataFiles(appData, "WINBACKUP_").Length < 2 || AppAgent.DataFiles(dbData, "ORACLE_oracle-key_0").Length < 2); i++)
            {
                Thread.Sleep(500);
            }
            serviceType.GetMethod("OnStop", flags).Invoke(service, null);

            Assert.Equal("winbackup-key", AppAgent.DataFiles(appData, "WINBACKUP_")[0]["mid"]);
            Assert.Equal(2, AppAgent.DataFiles(dbData, "ORACLE_oracle-key_0").Length);
            Assert.False(Global.onStart);
            Assert.NotEqual(DateTime.MinValue, Global.dctime);
            string log = File.ReadAllText(Global.logFilePath);
            Assert.Contains("DataCollection :: polling WINBACKUP", log);
            Assert.Contains("DataCollection :: polling ORACLE", log);
            Assert.Contains("DataCollection :: no monitor for SHAREPOINT", log);
            Assert.Contains("DataCollection :: stopped", log);
        }
    }
}
