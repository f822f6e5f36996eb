using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Web.Administration;
using WebServerManager;
using WebServerManager.Util;
using Xunit;

namespace Tests.WebServerManager
{
    /// <summary>
    /// Runs IISManager on an IIS stand-in file written fresh for each test.
    /// </summary>
    public class IISManagerTests : IDisposable
    {
        private const string Config = @"<configuration><system.applicationHost>
  <applicationPools>
    <add name='DefaultAppPool'><processModel idleTimeout='01:30:00' maxProcesses='2' /></add>
    <add name='ShopPool' enable32BitAppOnWin64='true' />
    <add name='OldPool' state='Stopped' />
  </applicationPools>
  <sites>
    <site name='Default Web Site' id='1'>
      <application path='/' applicationPool='DefaultAppPool' />
      <application path='/shop' applicationPool='ShopPool'>
        <appSettings><add key='currency' value='EUR' /></appSettings>
      </application>
      <bindings><binding protocol='http' bindingInformation='127.0.0.1:8080:shop' /><binding protocol='net.tcp' bindingInformation='808:*' /></bindings>
    </site>
    <site name='Intranet' id='2' state='Stopped'><application path='/' applicationPool='OldPool' /></site>
  </sites>
  <workerProcesses>
    <workerProcess processId='4100' appPoolName='DefaultAppPool'><applicationDomain id='/LM/W3SVC/1/ROOT' /></workerProcess>
    <workerProcess processId='4200' appPoolName='ShopPool'><applicationDomain id='/LM/W3SVC/1/ROOT/shop' /></workerProcess>
  </workerProcesses>
</system.applicationHost></configuration>";

        private readonly string dir = Path.Combine(Path.GetTempPath(), "issue4-iis-" + Guid.NewGuid().ToString("N"));
        private readonly string file;

        public IISManagerTests()
        {
            Directory.CreateDirectory(dir);
            file = Path.Combine(dir, "applicationHost.config");
            File.WriteAllText(file, Config);
            Environment.SetEnvironmentVariable(ServerManager.CONFIG_VARIABLE, file);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(ServerManager.CONFIG_VARIABLE, null);
            Directory.Delete(dir, true);
        }

        private int Recycles(string pool)
        {
            var add = XDocument.Load(file).Descendants("add").First(p => (string)p.Attribute("name") == pool);
            return (int?)add.Attribute("recycles") ?? 0;
        }

        [Fact]
        public void LoadsInventoryAndAnswersLookups()
        {
            using (var manager = new IISManager())
            {
                manager[IISManager.ConfigurationConstants.BINDINGS_INFO] = true;
                manager.LoadIIS();
                Assert.Equal(new[] { "Default Web Site/", "Default Web Site/shop", "Intranet/" }, manager.GetApplications().Select(p => p.FullPath));
                Assert.Equal(3, manager.ApplicationPools.Count());
                Assert.Equal(new[] { 4100, 4200 }, manager.WorkerProcesses.Keys.OrderBy(p => p));
                Assert.Equal(3, manager.GetSite("intranet").State);
                Assert.Equal("shop", manager.GetApplication("default web site/SHOP").Name);
                Assert.Equal(4200, manager.GetWorkerProcess("Default Web Site/shop").ProcessId);
                Assert.Null(manager.GetWorkerProcess("Intranet/"));
                Assert.Equal("/", manager.GetApplications(4100).Single().Path);
                Assert.Equal(new[] { "Default Web Site/shop" }, manager.GetApplications("ShopPool"));
                Assert.Equal("Default Web Site/shop", manager.GetApplications(true).Single().FullPath);
                var pool = manager.GetAppPool("defaultapppool");
                Assert.Equal(90, pool.IdleTimeout);
                Assert.Equal(2, pool.MaxProcesses);
                var binding = manager.GetSite("Default Web Site").Bindings.Single();
                Assert.Equal(new object[] { "127.0.0.1", 8080, "shop" }, new object[] { binding.IP, binding.Port, binding.Host });
                Assert.Equal(new[] { "Default Web Site/", "Default Web Site/shop" }, manager.GetActiveApps().Select(p => p.FullPath));
            }
            Assert.Equal(new[] { 2, 3, 3 }, new[] { IISManager.GetSitesCount(), IISManager.GetAppPoolsCount(), IISManager.GetApplicationsCount(".") });
        }

        [Fact]
        public void FilteredLoadKeepsOnlyListedApplicationsAndTheirPools()
        {
            using (var manager = new IISManager())
            {
                manager.LoadIIS(new List<string> { "default web site/shop" });
                Assert.Equal("Default Web Site/shop", manager.GetApplications().Single().FullPath);
                Assert.Equal("ShopPool", manager.ApplicationPools.Single().Name);
                manager.LoadIIS(new List<string> { "no such site/" });
                Assert.Empty(manager.Sites);
                Assert.Empty(manager.ApplicationPools);
            }
        }

        [Fact]
        public void WithoutIISNothingLoadsAndRemoteHostsAreRefused()
        {
            Assert.Throws<InvalidOperationException>(() => new IISManager("otherhost").LoadIIS());
            Assert.Throws<InvalidOperationException>(() => new IISManager("otherhost").Save());
            Environment.SetEnvironmentVariable(ServerManager.CONFIG_VARIABLE, null);
            Assert.Throws<InvalidOperationException>(() => RecycleUtility.RecycleAllAppPools());
            Assert.Throws<InvalidOperationException>(() => RecycleUtility.RecycleAppPools(new List<string> { "default web site/shop" }, true));
            Assert.False(IISManager.IsIISCompatible());
            Assert.False(new IISManager().LoadSites());
            Assert.Equal(0, IISManager.GetSitesCount());
        }

        [Fact]
        public void RecyclesStartedPoolsOnly()
        {
            Assert.True(IISManager.RecycleAppPool("ShopPool"));
            Assert.False(IISManager.RecycleAppPool("OldPool"));
            Assert.False(IISManager.RecycleAppPool("NoSuchPool"));
            Assert.Equal(new[] { 1, 0 }, new[] { Recycles("ShopPool"), Recycles("OldPool") });
        }

        [Fact]
        public void RecycleUtilityRecyclesTheListedAppsPoolsOrAllOthers()
        {
            // ShopPool also serves Intranet/, which is not listed: except mode still spares it
            File.WriteAllText(file, Config.Replace("applicationPool='OldPool'", "applicationPool='ShopPool'"));
            var listed = new List<string> { "default web site/SHOP" };
            Assert.Equal(1, RecycleUtility.RecycleAppPools(listed, false));
            Assert.Equal(new[] { 0, 1 }, new[] { Recycles("DefaultAppPool"), Recycles("ShopPool") });
            Assert.Equal(1, RecycleUtility.RecycleAppPools(listed, true));
            Assert.Equal(new[] { 1, 1, 0 }, new[] { Recycles("DefaultAppPool"), Recycles("ShopPool"), Recycles("OldPool") });
        }

        [Fact]
        public void AppSettingsAreAddedQueriedRemovedAndSaved()
        {
            const string site = "Default Web Site", app = "/shop";
            using (var manager = new IISManager())
            {
                manager.LoadIIS();
                manager.AddConfiguration("theme", "dark", IISManager.APPSETTINGS, app, site);
                manager.AddConfiguration("currency", "USD", IISManager.APPSETTINGS, app, site);
                Assert.Equal("dark", manager.QueryConfigurationValue("theme", IISManager.APPSETTINGS, app, site));
                Assert.Equal(2, manager.Save());
            }
            var settings = XDocument.Load(file).Descendants("appSettings").Single().Elements()
                .ToDictionary(p => (string)p.Attribute("key"), p => (string)p.Attribute("value"));
            Assert.Equal(new Dictionary<string, string> { { "currency", "USD" }, { "theme", "dark" } }, settings);

            using (var manager = new IISManager())
            {
                manager.LoadIIS();
                Assert.Equal("USD", manager.QueryConfigurationValue("currency", IISManager.APPSETTINGS, app, site));
                manager.AddConfiguration("theme", "light", IISManager.APPSETTINGS, app, site);
                manager.ResetConfigurationValue("theme", IISManager.APPSETTINGS, app, site);
                manager.RemoveConfiguration("currency", IISManager.APPSETTINGS, app, site);
                Assert.Null(manager.QueryConfigurationValue("currency", IISManager.APPSETTINGS, app, site));
                // a Save that cannot reach the configuration keeps the edits for the next one
                Environment.SetEnvironmentVariable(ServerManager.CONFIG_VARIABLE, file + ".missing");
                Assert.Throws<FileNotFoundException>(() => manager.Save());
                Environment.SetEnvironmentVariable(ServerManager.CONFIG_VARIABLE, file);
                Assert.Equal(1, manager.Save());
            }
            var left = XDocument.Load(file).Descendants("appSettings").Single().Elements().Single();
            Assert.Equal(new[] { "theme", "dark" }, new[] { (string)left.Attribute("key"), (string)left.Attribute("value") });

            // of two settings without a key, the one asked for is removed
            File.WriteAllText(file, Config.Replace("<add key='currency' value='EUR' />", "<add name='a' value='1' /><add name='b' value='2' />"));
            using (var manager = new IISManager())
            {
                manager.LoadIIS();
                manager.RemoveConfiguration("b", IISManager.APPSETTINGS, app, site);
                Assert.Equal(new[] { "1", null }, new[] { manager.QueryConfigurationValue("a", IISManager.APPSETTINGS, app, site), manager.QueryConfigurationValue("b", IISManager.APPSETTINGS, app, site) });
            }
        }
    }
}
