using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using GalreTix;
using GalreTix.APPInterfaces;
using GalreTix.Model;
using JSONAdaptor;
using Microsoft.Win32;
using Xunit;

namespace Tests.GalreTix
{
    /// <summary>
    /// G9 and G10: the OFFICE365 app over PowerShell (Office365, the stand-in scripts) and over
    /// REST (Office365Rest, the stand-in server), both on a tenant data file written here.
    /// </summary>
    public class Office365Tests
    {
        /// <summary>
        /// Services, domains, users (licences: exchange 2, SharePoint 1), groups; the reports of
        /// the sample tenant file.
        /// </summary>
        static string WriteTenant()
        {
            string sample = Path.Combine(TestEnvironment.RepoDir, "stubs/Office365/tenant.json");
            Hashtable tenant = JSONFormatter.Instance.ToObject("{\"tenant\":\"t-1\",\"admin\":\"admin@t1.onmicrosoft.com\"," +
                "\"services\":[{\"Id\":\"Exchange\",\"FeatureStatus\":[{\"FeatureName\":\"Mail\",\"FeatureDisplayName\":\"Mail flow\",\"FeatureServiceStatus\":\"Investigating\"}," +
                "{\"FeatureName\":\"Cal\",\"FeatureDisplayName\":\"Calendar\",\"FeatureServiceStatus\":\"ServiceOperational\"}]}]," +
                "\"domains\":[{\"id\":\"t1.com\",\"isVerified\":true},{\"id\":\"t1.net\",\"isVerified\":false}]," +
                "\"users\":[{\"id\":\"1\",\"accountEnabled\":true,\"assignedLicenses\":[{}],\"assignedPlans\":[{\"service\":\"exchange\",\"capabilityStatus\":\"Enabled\"},{\"service\":\"SharePoint\",\"capabilityStatus\":\"Enabled\"}]}," +
                "{\"id\":\"2\",\"accountEnabled\":true,\"assignedLicenses\":[{}],\"assignedPlans\":[{\"service\":\"exchange\",\"capabilityStatus\":\"Enabled\"},{\"service\":\"SharePoint\",\"capabilityStatus\":\"Deleted\"}]}," +
                "{\"id\":\"3\",\"accountEnabled\":false,\"assignedLicenses\":[],\"assignedPlans\":[]}]," +
                "\"groups\":[{\"id\":\"g\",\"mailEnabled\":false,\"securityEnabled\":true}]}") as Hashtable;
            Hashtable reports = JSONFormatter.Instance.ToObject(File.ReadAllText(sample)) as Hashtable;
            tenant["reports"] = reports["reports"];
            tenant["dailyReport"] = reports["dailyReport"];
            string file = Path.Combine(Path.GetTempPath(), "o365-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(file, JSONFormatter.Instance.ToJSON(tenant));
            Environment.SetEnvironmentVariable("O365_TENANT_FILE", file);
            return file;
        }

        static string Setup(string keys)
        {
            string install = AppAgent.Setup("[" + AppAgent.App("OFFICE365", "OFFICE365", keys) + "]", "{}");
            foreach (string script in Directory.GetFiles(Path.Combine(TestEnvironment.RepoDir, "stubs/Office365/scripts")))
            {
                File.Copy(script, install + "Monitoring/conf/scripts/" + Path.GetFileName(script));
            }
            Directory.CreateDirectory(install + "monitoring/conf/script-output");
            Registry.LocalMachine.CreateSubKey(Global.regKeyName).SetValue("IsOffice365added", "ADD");
            return install + "Monitoring/bin/AppData/";
        }

        /// <summary>
        /// Starts the REST stand-in on a free port and points the agent at it.
        /// </summary>
        static Process StartServer(string tenantFile)
        {
            Process server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(TestEnvironment.RepoDir, "stubs/Office365/server.py") + "\" \"" + tenantFile + "\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true
            });
            string port = server.StandardOutput.ReadLine().Split(' ')[1];
            Registry.LocalMachine.CreateSubKey(Global.regKeyName + "\\ServerInfo").SetValue("O365ApiUrl", "http://127.0.0.1:" + port);
            return server;
        }

        static Hashtable Licences(Hashtable report)
        {
            Hashtable licence = report["Licence"] as Hashtable;
            return new Hashtable { { "exchange", (licence["exchange"] as Hashtable)["LicenceCount"] }, { "SharePoint", (licence["SharePoint"] as Hashtable)["LicenceCount"] } };
        }

        static void AssertTenantData(Hashtable data)
        {
            Hashtable service = (data["Service"] as Hashtable)["Exchange_Mail flow"] as Hashtable;
            Assert.Equal(4.0, service["SS"]);
            Assert.Equal(1.0, ((data["Service"] as Hashtable)["Exchange_Calendar"] as Hashtable)["SS"]);
            Hashtable sites = data["SitesandDomains"] as Hashtable;
            Assert.Equal("Verified", (sites["t1.com"] as Hashtable)["Status"]);
            Assert.Equal("Unverified", (sites["t1.net"] as Hashtable)["Status"]);
            Assert.Equal("Inactive", (sites["https://contoso.sharepoint.com/sites/old"] as Hashtable)["Status"]);
            Assert.Equal(2.0, data["ULT"]);
            Assert.Equal(1.0, data["ULF"]);
            Assert.Equal(1.0, data["GS"]);
        }

        [Fact]
        public void RestPollsWriteServicesDomainsAndTheSameLicenceCounts()
        {
            string tenantFile = WriteTenant();
            string appData = Setup(",\"TENANTID\":\"t-1\"");
            int dailyPollsAtLeast = 0, dailyPollsAtMost = 0;
            using (Process server = StartServer(tenantFile))
            {
                try
                {
                    IAPPMonitor app = new Office365Rest();
                    Assert.True(app.Init());
                    // a poll also writes the daily report inside the code's own window (00:05 to 00:10)
                    MethodInfo dailyWindow = typeof(Office365Rest).GetMethod("IsDailyPollingInterval", BindingFlags.NonPublic | BindingFlags.Static);
                    for (int i = 0; i < 2; i++)
                    {
                        bool before = (bool)dailyWindow.Invoke(null, null);
                        app.CollectData();
                        bool after = (bool)dailyWindow.Invoke(null, null);
                        dailyPollsAtLeast += before && after ? 1 : 0;
                        dailyPollsAtMost += before || after ? 1 : 0;
                    }
                    ((Office365Rest)app).RunAndWriteReport();
                    app.UpdateAppConfig();
                }
                finally
                {
                    server.Kill();
                }
            }

            Hashtable[] files = AppAgent.DataFiles(appData, "OFFICE365_");
            Assert.Equal(true, files[0]["discovery"]);
            Hashtable[] daily = AppAgent.DataFiles(appData, "OFFICE365_ONETIME_");
            // the start-up report and RunAndWriteReport's, and the polls' inside the window
            Assert.InRange(daily.Length, 2 + dailyPollsAtLeast, 2 + dailyPollsAtMost);
            Assert.Equal(new Hashtable { { "exchange", 2.0 }, { "SharePoint", 1.0 } }, Licences(daily[0]));
            Assert.Equal(Licences(daily[0]), Licences(daily[1]));
            // the report rows: a group deleted ("True"), one Skype for Business active user
            Assert.Equal(1.0, (daily[0]["ExchangeOnline"] as Hashtable)["GroupDeleted"]);
            Assert.Equal(1.0, (daily[0]["LyncOnline"] as Hashtable)["ActiveUsers"]);
            Hashtable[] polls = Array.FindAll(files, f => f.ContainsKey("Service"));
            Assert.Equal(4, polls.Length);
            foreach (Hashtable poll in polls)
            {
                AssertTenantData(poll);
                Assert.Empty(poll["DCError"] as Hashtable);
            }
            Assert.Equal((5 + daily.Length).ToString(), DataCollection.GetJSONElementKey("OFFICE365", "OFFICE365", "LastCreatedJSONNum"));
        }

        [Fact]
        public void PowerShellPollWritesServicesDomainsAndLicenceCounts()
        {
            WriteTenant();
            string appData = Setup(",\"USERNAME\":\"admin@t1.onmicrosoft.com\",\"PASS\":\"\"");
            IAPPMonitor app = new Office365();
            Assert.True(app.Init());
            // the driver polls a new app right after Init; the poll waits for the start-up report
            app.CollectData();
            for (int i = 0; i < 120 && AppAgent.DataFiles(appData, "OFFICE365_ONETIME_").Length == 0; i++)
            {
                Thread.Sleep(500);
            }

            Hashtable[] files = AppAgent.DataFiles(appData, "OFFICE365_");
            Assert.Equal(true, files[0]["discovery"]);
            Hashtable daily = AppAgent.DataFiles(appData, "OFFICE365_ONETIME_")[0];
            Assert.Equal(new Hashtable { { "exchange", 2.0 }, { "SharePoint", 1.0 } }, Licences(daily));
            Assert.Equal(45.0, ((daily["ExchangeOnline"] as Hashtable)["Sent"] as Hashtable)["MessageCount"]);
            AssertTenantData(Array.Find(files, f => f.ContainsKey("Service")));
        }

        /// <summary>
        /// A wrong user: the sign-in script's refusal gives the code's credential error 10001.
        /// A wrong tenant: the stand-in's 404 for the service status is that provider's DC error,
        /// the rest of the poll is still written; once the tenant answers, the next poll holds no error.
        /// </summary>
        [Fact]
        public void ErrorsGiveTheCodesErrorRecords()
        {
            WriteTenant();
            string appData = Setup(",\"USERNAME\":\"intruder@t1.onmicrosoft.com\",\"PASS\":\"\"");
            Assert.False(((IAPPMonitor)new Office365()).Init());
            Hashtable refused = AppAgent.DataFiles(appData, "OFFICE365_")[0];
            Assert.Equal(0.0, refused["ST"]);
            Assert.Equal("10001", refused["EC"]);

            string tenantFile = WriteTenant();
            appData = Setup(",\"TENANTID\":\"other\"");
            using (Process server = StartServer(tenantFile))
            {
                try
                {
                    IAPPMonitor app = new Office365Rest();
                    app.Init();
                    File.WriteAllText(tenantFile, File.ReadAllText(tenantFile).Replace("\"t-1\"", "\"other\""));
                    app.CollectData();
                }
                finally
                {
                    server.Kill();
                }
            }
            Hashtable poll = AppAgent.DataFiles(appData, "OFFICE365_")[1];
            Assert.Contains("(404)", (string)(poll["DCError"] as Hashtable)["FillStatusReport"]);
            Assert.Empty(poll["Service"] as Hashtable);
            Assert.Equal("Verified", ((poll["SitesandDomains"] as Hashtable)["t1.com"] as Hashtable)["Status"]);
            Hashtable next = AppAgent.DataFiles(appData, "OFFICE365_")[2];
            Assert.Empty(next["DCError"] as Hashtable);
            Assert.NotEmpty(next["Service"] as Hashtable);
        }

        /// <summary>
        /// Both report converters (Office365 and Office365Rest's DataFormatter) with the shipped
        /// Office365MetricsConfig.xml: rows summed per Type, single values per group, a section that
        /// the report lacks left out.
        /// </summary>
        [Fact]
        public void ReportsAreConvertedByTheMetricsFile()
        {
            Setup("");
            string report = "[{\"ExchangeOnline\":{\"MailUsage\":{\"TotalMailboxCount\":5,\"MailboxesOverWarningSize\":2}," +
                "\"MailTraffic\":[{\"EventType\":\"Sent\",\"MessageCount\":3},{\"EventType\":\"Sent\",\"MessageCount\":4},{\"EventType\":\"Recieved\",\"MessageCount\":9}]}}," +
                "{\"Licence\":{\"UserLicence\":[{\"Name\":\"exchange\",\"LCC\":2},{\"Name\":\"exchange\",\"LCC\":1},{\"Name\":\"Teams\",\"LCC\":6}]}}]";
            Type formatterType = typeof(Office365Rest).GetNestedType("DataFormatter", BindingFlags.NonPublic);
            object formatter = Activator.CreateInstance(formatterType, new App());
            string[] converted = {
                new Office365().ParseAndConvertFormat(report),
                (string)formatterType.GetMethod("ParseAndConvertFormat").Invoke(formatter, new object[] { report })
            };
            foreach (string json in converted)
            {
                Hashtable data = JSONFormatter.Instance.ToObject(json) as Hashtable;
                Hashtable exchange = data["ExchangeOnline"] as Hashtable;
                Assert.Equal(5.0, exchange["TotalMailboxCount"]);
                Assert.Equal(2.0, exchange["MailboxesOverWarningSize"]);
                Assert.Equal(7.0, (exchange["Sent"] as Hashtable)["MessageCount"]);
                Assert.Equal(9.0, (exchange["Recieved"] as Hashtable)["MessageCount"]);
                Assert.Equal(3.0, ((data["Licence"] as Hashtable)["exchange"] as Hashtable)["LicenceCount"]);
                Assert.Equal(6.0, ((data["Licence"] as Hashtable)["Teams"] as Hashtable)["LicenceCount"]);
                Assert.Empty(data["LyncOnline"] as Hashtable);
                Assert.Equal("office365-key", data["mid"]);
                Assert.Equal(1.0, data["ST"]);
            }
        }
    }
}
