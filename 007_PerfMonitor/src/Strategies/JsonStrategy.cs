using JSONAdaptor;
using PerfMonitor.Interfaces;
using System;

namespace PerfMonitor.Strategies
{
    /// <summary>
    /// Strategy to export metric data in JSON format
    /// </summary>
    public class JsonStrategy : IStrategy
    {
        public string Export(IMetricManager metricManager, String instanceName)
        {
            // A null manager yields an empty string rather than throwing, so callers always get
            // text.
            if (metricManager == null) return string.Empty;

            return JSONFormatter.Instance.ToJSON(metricManager.ToJson(instanceName));
        }
    }
}
