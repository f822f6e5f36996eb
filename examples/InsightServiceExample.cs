using System;
using InsightService;

namespace Examples
{
    /// <summary>
    /// InsightService: starts the service, records the pairing of the IIS stand-in's applications
    /// with the agent's monitors (settings under the common application data folder's DotNetAgent)
    /// and prints the export.
    /// </summary>
    static class InsightServiceExample
    {
        public static void Run(string[] args)
        {
            IAPMInsightService service = new APMInsightService();
            service.Start();
            service.Record();
            string json = service.Export();
            Console.WriteLine(json.Length == 0 ? "(no mapping)" : json);
            service.Stop();
        }
    }
}
