using System;
using PerfMonitor;
using PerfMonitor.Model;
using PerfMonitor.Services;
using PerfMonitor.Services.IIS;

namespace Examples
{
    /// <summary>PerfMonitor [METRICS.xml]: collects the counters the metrics file names (default: the shipped
    /// MetricsConfig.xml), prints the JSON and the CPU value, collects twice more on a 1 s timer, then
    /// monitors IIS (the stand-in file IIS_APPLICATIONHOST_CONFIG names) and prints its exports.</summary>
    static class PerfMonitorExample
    {
        public static void Run(string[] args)
        {
            string metricsFile = args.Length > 0 ? args[0] : "MetricsConfig.xml";
            var config = new PerfMonServiceConfig(metricsFile, null);
            IPerformanceMonitorService service = PerfMonServiceFactory.GetService("PerfMon");
            Console.WriteLine("Start: " + service.Start(config));
            if (!service.RecordData())
            {
                Console.WriteLine("Nothing recorded: the metrics file could not be read (see Errors.log beside the program)");
                return;
            }
            Console.WriteLine(service.Export());
            Console.WriteLine("CPU: " + service.QueryData("Total", "Processor", "Processor", "CPU"));
            service.Stop();

            int collected = 0;
            config.SetAutoCollectionInterval(1000);
            service.OnDataCollected += (sender, e) => { collected++; Console.WriteLine("timed: " + service.Export()); };
            service.Start(config);
            while (collected < 2) System.Threading.Thread.Sleep(100);
            service.Stop();

            var iis = (IIISMonitorService)PerfMonServiceFactory.GetService("IIS");
            Console.WriteLine("IIS Start: " + iis.Start(new IISMonServiceConfig(metricsFile, null, ".")));
            iis.RecordData();
            Console.WriteLine("IIS: " + iis.Export());
            Console.WriteLine("IIS config: " + iis.ExportConfig());
            Console.WriteLine("status " + iis.GetStatus() + ", pool of Default Web Site/shop: " + iis.GetAppPool("Default Web Site/shop")?.Name);
            iis.ResetData();
            iis.RecordData("Default Web Site/shop");
            Console.WriteLine("Default Web Site/shop: " + iis.Export("Default Web Site/shop"));
            iis.Stop();
        }
    }
}
