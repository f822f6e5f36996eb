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

        /// <summary>
        /// A new element written by the agent is polled; the service's own write of the app
        /// details file (as Office365's UpdateAppConfig makes after each poll) is no change.
        /// </summary>
        [Fact]
        public void RunningServiceTakesANewElementButNotItsOwnWrite()
        {
            string oracle = AppAgent.App("ORACLE", "ORCL", ",\"VERSION\":\"19c\"");
            string unknown = "," + AppAgent.App("NOSUCHAPP", "X", "") + "]";
            string install = AppAgent.Setup("[" + oracle + unknown,
                "{\"ORACLE\":{\"ORCL\":{\"host\":\"127.0.0.1\",\"port\":\"1\"},\"NEWDB\":{\"host\":\"127.0.0.1\",\"port\":\"2\"}}}");
            Type serviceType = typeof(Global).Assembly.GetType("GalreTix.EvsavoAPPMonitoring");
            object service = Activator.CreateInstance(serviceType);
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            serviceType.GetMethod("OnStart", flags).Invoke(service, new object[] { new string[0] });
            string dbData = install + "Monitoring/bin/DBData/";
            for (int i = 0; i < 120 && AppAgent.DataFiles(dbData, "ORACLE_oracle-key_0").Length == 0; i++)
            {
                Thread.Sleep(500);
            }
            DataCollection.SetJSONElementKey("ORACLE", "ORCL", "LastCreatedJSONNum", "1");
            Thread.Sleep(2500);
            string newDb = "},{\"ELEMENTNAME\":\"NEWDB\",\"MONKEY\":\"newdb-key\",\"LastCreatedJSONNum\":\"0\",\"MONITORACTIVATED\":\"TRUE\",\"VERSION\":\"19c\"}]}";
            File.WriteAllText(Global.appDetailsFilePath, "[" + oracle.Replace("}]}", newDb) + unknown, System.Text.Encoding.Unicode);
            for (int i = 0; i < 120 && AppAgent.DataFiles(dbData, "ORACLE_newdb-key_0").Length == 0; i++)
            {
                Thread.Sleep(500);
            }
            serviceType.GetMethod("OnStop", flags).Invoke(service, null);

            Assert.NotEmpty(AppAgent.DataFiles(dbData, "ORACLE_newdb-key_0"));
            string log = File.ReadAllText(Global.logFilePath);
            Assert.Equal(2, log.Split(new[] { "DataCollection :: app details loaded" }, StringSplitOptions.None).Length - 1);
            Assert.Equal(2, log.Split(new[] { "DataCollection :: no monitor for NOSUCHAPP" }, StringSplitOptions.None).Length - 1);
        }
    }
}
