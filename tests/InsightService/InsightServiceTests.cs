using System;
using System.Collections;
using System.IO;
using System.Linq;
using InsightService;
using Microsoft.Web.Administration;
using Xunit;

namespace Tests.InsightService
{
    /// <summary>
    /// I1 through APMInsightService: the agent's settings files under the common application data
    /// folder (/usr/share on Mono), the IIS stand-in's file and the msi.dll stand-in's setting.
    /// </summary>
    public class InsightServiceTests : IDisposable
    {
        private const string UpgradeCode = "{DD8AD364-0E1E-4D40-97C3-1B83C9315A3D}";
        private readonly string temp = Path.Combine(Path.GetTempPath(), "issue6-" + Guid.NewGuid().ToString("N"));
        private readonly string agent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DotNetAgent");

        public InsightServiceTests()
        {
            Directory.CreateDirectory(temp);
            if (Directory.Exists(agent)) Directory.Delete(agent, true);
            Directory.CreateDirectory(agent);
            Environment.SetEnvironmentVariable("MSI_INSTALLED_PRODUCTS", UpgradeCode + "={6F1C1E2A-93B5-4C61-A1D6-0E5B2C7A9D10}");
            WriteIIS(true);
            // One monitor at the root (single-monitor mode), one folder per monitor (multi-monitor
            // mode), and the log folder, which is never a monitor.
            WriteMonitor(agent, "Agent", "R");
            WriteMonitor(Path.Combine(agent, "a"), "default_web_site", "A");
            WriteMonitor(Path.Combine(agent, "b"), "default_web_site_shop", "B");
            WriteMonitor(Path.Combine(agent, "c"), "Shop", "C");
            WriteMonitor(Path.Combine(agent, "AgentLogs"), "default_web_site", "L");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("MSI_INSTALLED_PRODUCTS", null);
            Environment.SetEnvironmentVariable(ServerManager.CONFIG_VARIABLE, null);
            Directory.Delete(agent, true);
            Directory.Delete(temp, true);
        }

        [Fact]
        public void MapsEachApplicationToTheMonitorOfItsDefaultName()
        {
            WriteSettings(true, null);
            IAPMInsightService service = new APMInsightService();
            service.Start();
            service.Record();
            service.Record();   // records again, in place of the first
            string json = service.Export();
            service.Stop();

            Assert.StartsWith("{\"InsightMappingData\":[{", json);
            Assert.Equal(new[] { "Default Web Site|/|default_web_site|A", "Default Web Site|/shop|default_web_site_shop|B" }, Mappings(json));
            Assert.Equal(string.Empty, service.Export());
        }

        [Theory]
        [InlineData(true, "{\"Default Web Site/shop\":\"Shop\"}", "Default Web Site|/shop|Shop|C")]
        [InlineData(false, null, "Default Web Site|/|Agent|R,Default Web Site|/shop|Agent|R")]
        [InlineData(false, "{\"default web site/\":\"Shop\"}", "Default Web Site|/|Agent|R")]
        public void AppFilterAndMonitorModeChooseTheMonitor(bool multiMonitor, string appFilter, string expected)
        {
            WriteSettings(multiMonitor, appFilter);
            Assert.Equal(expected.Split(','), Mappings(Export()));
        }

        [Theory]
        [InlineData("{00000000-0000-0000-0000-000000000000}={6F1C1E2A-93B5-4C61-A1D6-0E5B2C7A9D10}", true)]
        [InlineData(null, true)]
        [InlineData(UpgradeCode + "={6F1C1E2A-93B5-4C61-A1D6-0E5B2C7A9D10}", false)]
        public void ExportsNothingWithoutTheAgentOrIISApplications(string installedProducts, bool withSites)
        {
            Environment.SetEnvironmentVariable("MSI_INSTALLED_PRODUCTS", installedProducts);
            WriteIIS(withSites);
            WriteSettings(true, null);
            Assert.Equal(string.Empty, Export());
        }

        private static string Export()
        {
            APMInsightService service = new APMInsightService();
            service.Start();
            service.Record();
            return service.Export();
        }

        private static string[] Mappings(string json)
        {
            Hashtable data = (Hashtable)JSONAdaptor.JSONFormatter.Instance.ToObject(json);
            return ((ArrayList)data["InsightMappingData"]).Cast<Hashtable>()
                .Select(m => m["site"] + "|" + m["path"] + "|" + m["name"] + "|" + m["id"]).ToArray();
        }

        private void WriteSettings(bool multiMonitor, string appFilter)
        {
            File.WriteAllText(Path.Combine(agent, "service.conf"), "multimonitor=" + multiMonitor.ToString().ToLower() + "\n");
            File.WriteAllText(Path.Combine(agent, "appfilter.conf"), appFilter == null
                ? "use.app.filters=false\n" : "use.app.filters=true\ninclude.app.names=" + appFilter + "\n");
        }

        private static void WriteMonitor(string folder, string name, string id)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "apminsight.conf"), "application.name=" + name + "\n");
            File.WriteAllText(Path.Combine(folder, "apminsight.net.info"), "instance_id=" + id + "\ninstanceshutdown=false\ninstancemanaged=true\n");
        }

        private void WriteIIS(bool withSites)
        {
            string file = Path.Combine(temp, "applicationHost.config");
            File.WriteAllText(file, "<configuration><system.applicationHost><applicationPools><add name='DefaultAppPool' /></applicationPools><sites>"
                + (withSites ? "<site name='Default Web Site' id='1'><application path='/' applicationPool='DefaultAppPool' />"
                    + "<application path='/shop' applicationPool='DefaultAppPool' /></site>" : "")
                + "</sites></system.applicationHost></configuration>");
            Environment.SetEnvironmentVariable(ServerManager.CONFIG_VARIABLE, file);
        }
    }
}
