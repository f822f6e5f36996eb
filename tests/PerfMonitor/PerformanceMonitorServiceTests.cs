using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using JSONAdaptor;
using PerfMonitor;
using PerfMonitor.Model;
using PerfMonitor.Services;
using PerfMonitor.Services.IIS;
using Xunit;

namespace Tests.PerfMonitor
{
    /// <summary>
    /// Runs the monitoring services on metrics files (Host ".") and an IIS stand-in file written
    /// fresh for each test.
    /// </summary>
    public class PerformanceMonitorServiceTests : IDisposable
    {
        private const string Cpu = @"<Group Name='Processor'><Category Name='Processor' HasInstances='true'>
  <Instances><Instance Type='Global' Name='_Total' /></Instances>
  <Counter Name='% Processor Time' DisplayName='CPU' Type='float' /></Category></Group>";

        private const string Iis = @"<configuration><system.applicationHost>
  <applicationPools><add name='WebPool' /><add name='IdlePool' /><add name='ApiPool' state='Stopped' /></applicationPools>
  <sites>
    <site name='Web' id='1'><application path='/' applicationPool='WebPool' /><application path='/api' applicationPool='ApiPool' />
      <bindings><binding protocol='http' bindingInformation='127.0.0.1:8081:' /></bindings></site>
    <site name='Idle' id='2'><application path='/' applicationPool='IdlePool' /></site>
  </sites>
  <workerProcesses><workerProcess processId='5100' appPoolName='WebPool'><applicationDomain id='/LM/W3SVC/1/ROOT' /></workerProcess></workerProcesses>
</system.applicationHost></configuration>";

        private readonly string dir = Path.Combine(Path.GetTempPath(), "issue5-perfmon-" + Guid.NewGuid().ToString("N"));
        private IPerformanceMonitorService service;

        public PerformanceMonitorServiceTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            if (service != null) service.Stop();
            Environment.SetEnvironmentVariable("IIS_APPLICATIONHOST_CONFIG", null);
            Directory.Delete(dir, true);
        }

        private string Write(string name, string text)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        private string Metrics(string attributes, string groups)
        {
            return Write("metrics.xml", "<Metrics Host='.' " + attributes + ">" + groups + "</Metrics>");
        }

        private static Hashtable Json(string json)
        {
            return (Hashtable)JSONFormatter.Instance.ToObject(json);
        }

        private static object At(Hashtable json, params string[] keys)
        {
            object value = json;
            foreach (string key in keys) value = ((Hashtable)value)[key];
            return value;
        }

        private Hashtable Collect(string metricsFile)
        {
            service = new PerformanceMonitorService();
            Assert.True(service.Start(new PerfMonServiceConfig(metricsFile, null)));
            Assert.True(service.RecordData());
            return Json(service.Export());
        }

        [Fact]
        public void M1_CollectsTheCountersTheMetricsFileNames()
        {
            int pid = Process.GetCurrentProcess().Id;
            var json = Collect(Metrics("ShowNode='false'", Cpu + @"<Group Name='Self'>
  <Category Name='Process' DisplayName='Proc' HasInstances='true'><Instances><Instance Pattern='^" + pid + @"/' /><Instance Type='Global' Name='_Total' Enabled='false' /></Instances>
    <Counter Name='Working Set' DisplayName='WS' Factor='1048576' Type='float' /><Counter Name='Thread Count' DisplayName='Threads' /></Category>
  <Category Name='.NET CLR Exceptions' DisplayName='Exc' HasInstances='true'><Instances><Instance Pattern='^" + pid + @"/' /></Instances>
    <Counter Name='# of Exceps Thrown/Sec' DisplayName='Thrown' /></Category>
  <Category Name='Mono Memory'><Counter Name='Total Physical Memory' DisplayName='Phys' Type='long' /></Category></Group>"));

            double cpu = (double)At(json, "Processor", "Total", "Processor", "CPU");
            Assert.InRange(cpu, 0, 100);
            var self = (Hashtable)json["Self"];
            string instance = self.Keys.Cast<string>().Single(k => k.StartsWith(pid + "/"));
            Assert.InRange((double)At(self, instance, "Proc", "WS"), 1, 100000);
            Assert.True((double)At(self, instance, "Proc", "Threads") >= 1);
            Assert.True((double)At(self, "Total", "Mono Memory", "Phys") > 0);
            Assert.Equal(2, self.Count);
            Assert.Null(json["Err"]);

            // the next poll's rate covers the time since this one
            service.ResetData();
            for (int i = 0; i < 20; i++) try { throw new InvalidOperationException(); } catch (InvalidOperationException) { }
            Assert.True(service.RecordData());
            Assert.True((double)At(Json(service.Export()), "Self", instance, "Exc", "Thrown") > 0);
        }

        [Fact]
        public void M1_ShowFlagsAndInfoFileShapeTheJson()
        {
            Write("ids.info", "{\"Host1\":\"node-7\",\"Processor\":{\"Total\":\"cpu-1\"}}");
            var groups = Cpu.Replace("<Group Name='Processor'>", "<Group Name='Processor' InfoGroup='cid'>");
            var json = Collect(Metrics("Name='Host1' InfoGroup='mid' InfoFile='" + Path.Combine(dir, "ids.info") + "' ShowCategories='false'", groups));

            var total = (Hashtable)At(json, "Host1", "Processor", "Total");
            Assert.Equal("cpu-1", total["cid"]);
            Assert.InRange((double)total["CPU"], 0, 100);
            Assert.Equal("node-7", At(json, "Host1", "mid"));
        }

        [Fact]
        public void M1_VolatileCounterPicksUpInstancesStartedLater()
        {
            string sleep = Path.Combine(dir, "issue5sleep");
            File.Copy("/bin/sleep", sleep);
            Process.Start("chmod", "+x " + sleep).WaitForExit();
            service = new PerformanceMonitorService();
            Assert.True(service.Start(new PerfMonServiceConfig(Metrics("ShowNode='false'", @"<Group Name='P'><Category Name='Process' HasInstances='true'>
  <Instances><Instance Pattern='/issue5sleep$' /></Instances><Counter Name='Thread Count' IsVolatile='true' /></Category></Group>"), null)));

            using (Process child = Process.Start(sleep, "30"))
            {
                Thread.Sleep(300);
                service.RecordData();
                child.Kill();
                Assert.Equal(1.0, At(Json(service.Export()), "P", child.Id + "/issue5sleep", "Process", "Thread Count"));
            }
        }

        [Fact]
        public void M2_TimedCollectionRaisesOnDataCollectedEveryInterval()
        {
            service = new PerformanceMonitorService();
            var config = new PerfMonServiceConfig(Metrics("ShowNode='false'", Cpu), null);
            config.SetAutoCollectionInterval(200);
            var exports = new System.Collections.Concurrent.ConcurrentQueue<string>();
            service.OnDataCollected += (sender, e) => exports.Enqueue(service.Export());
            Assert.True(service.Start(config));

            var watch = Stopwatch.StartNew();
            while (exports.Count < 3 && watch.ElapsedMilliseconds < 20000) Thread.Sleep(50);

            Assert.True(exports.Count >= 3);
            foreach (string export in exports.Take(3))
            {
                Assert.InRange((double)At(Json(export), "Processor", "Total", "Processor", "CPU"), 0, 100);
            }
        }

        [Fact]
        public void M3_QueryDataReadsOneRecordedValue()
        {
            var json = Collect(Metrics("ShowNode='false'", Cpu));

            Assert.Equal((double)At(json, "Processor", "Total", "Processor", "CPU"), service.QueryData("Total", "Processor", "Processor", "CPU"));
            Assert.Equal(0, service.QueryData("Total", "Processor", "Processor", "% Processor Time"));
            service.ResetData();
            Assert.Equal("{}", service.Export());
        }

        [Fact]
        public void Parser_UnknownCategoryIsReportedAndTheRestCollected()
        {
            var json = Collect(Metrics("ShowNode='false'", Cpu + "<Group Name='G'><Category Name='No Such Category' HasInstances='false' /></Group>"));

            var error = (Hashtable)((ArrayList)json["Err"])[0];
            Assert.Equal(-201.0, error["ErrCode"]);
            Assert.Contains("No Such Category", (string)error["Msg"]);
            Assert.NotNull(At(json, "Processor", "Total", "Processor", "CPU"));
        }

        [Fact]
        public void Parser_BadXmlIsWrittenToErrorsLogAndNothingIsCollected()
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Errors.log");
            File.Delete(log);
            service = new PerformanceMonitorService();

            Assert.True(service.Start(new PerfMonServiceConfig(Write("bad.xml", "<Metrics Host='.'><Group>"), null)));

            Assert.False(service.RecordData());
            Assert.Contains("Group", File.ReadAllText(log));
            File.Delete(log);
        }

        private IIISMonitorService StartIis(string conf)
        {
            Environment.SetEnvironmentVariable("IIS_APPLICATIONHOST_CONFIG", Write("applicationHost.config", Iis));
            var iis = (IIISMonitorService)PerfMonServiceFactory.GetService("IIS");
            service = iis;
            Assert.True(iis.Start(new IISMonServiceConfig(Metrics("ShowNode='false'", Cpu), null, ".", Write("iis.conf", conf))));
            return iis;
        }

        [Fact]
        public void M4_IISMonitoringExportsCountersAndIISState()
        {
            var iis = StartIis("max.instances=50\n");
            Assert.True(iis.RecordData());
            var json = Json(iis.Export());

            Assert.InRange((double)At(json, "Processor", "Total", "Processor", "CPU"), 0, 100);
            Assert.Equal(new[] { "Idle", "Web" }, ((Hashtable)json["Sites"]).Keys.Cast<string>().OrderBy(k => k));
            Assert.Equal("http-127.0.0.1:8081:;", At(json, "Sites", "Web", "B"));
            Assert.Equal(1.0, At(json, "ApplicationPools", "WebPool", "ST"));
            Assert.Equal(5100.0, ((ArrayList)At(json, "ApplicationPools", "WebPool", "PIDs"))[0]);
            Assert.Equal(20007.0, At(json, "Applications", "Web/api", "EC"));

            var config = Json(iis.ExportConfig());
            Assert.Null(config["Processor"]);
            Assert.Equal("ApiPool", At(config, "Applications", "Web/api", "ApplicationPools"));

            Assert.Equal("ApiPool", iis.GetAppPool("Web/api").Name);
            Assert.Equal("Web", iis.GetSite("Web/api").Name);
            iis.ResetData();
            Assert.True(iis.RecordData("Web/api"));
            var app = Json(iis.Export("Web/api"));
            Assert.Equal(new[] { "ApiPool" }, ((Hashtable)app["ApplicationPools"]).Keys.Cast<string>());
            Assert.Null(app["Processor"]);
        }

        [Fact]
        public void M4_SmartAppFilterMonitorsTheActiveAppsAndSavesThem()
        {
            var iis = StartIis("use.app.filters=true\nuse.smart.filter=true\n");
            Assert.True(iis.RecordData());
            var json = Json(iis.Export());

            Assert.Equal(new[] { "Web" }, ((Hashtable)json["Sites"]).Keys.Cast<string>());
            var saved = File.ReadAllLines(Path.Combine(dir, "iis.conf")).Single(l => l.StartsWith("include.app.names"));
            Assert.Contains("web/", saved);
            Assert.DoesNotContain("idle/", saved);
        }

        [Fact]
        public void M5_FactoryGivesTheServiceNamedByItsAttribute()
        {
            Assert.IsType<IISMonitorService>(PerfMonServiceFactory.GetService("IIS"));
            Assert.IsType<PerformanceMonitorService>(PerfMonServiceFactory.GetService("PerfMon"));
            Assert.IsType<PerformanceMonitorService>(PerfMonServiceFactory.GetService("none"));
        }
    }
}
