using System;
using PerfMonitor;
using PerfMonitor.Model;
using PerfMonitor.Services;

namespace Examples
{
    /// <summary>PerfMonitor [METRICS.xml]: collects the counters the metrics file names (default: the shipped
    /// MetricsConfig.xml), prints the JSON and the CPU value, then collects twice more on a 1 s timer.</summary>
    static class PerfMonitorExample
    {
        public static void Run(string[] args)
        {
            var config = new PerfMonServiceConfig(args.Length > 0 ? args[0] : "MetricsConfig.xml", null);
            IPerformanceMonitorService service = PerfMonServiceFactory.GetService("PerfMon");
            Console.WriteLine("Start: " + service.Start(config));
            service.RecordData();
            Console.WriteLine(service.Export());
            Console.WriteLine("CPU: " + service.QueryData("Total", "Processor", "Processor", "CPU"));
            service.Stop();

            int collected = 0;
            config.SetAutoCollectionInterval(1000);
            service.OnDataCollected += (sender, e) => { collected++; Console.WriteLine("timed: " + service.Export()); };
            service.Start(config);
            while (collected < 2) System.Threading.Thread.Sleep(100);
            service.Stop();
        }
    }
}
