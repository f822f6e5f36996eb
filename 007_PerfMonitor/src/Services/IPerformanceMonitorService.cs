/*
 * Lifecycle and data contract for a performance monitor: start from a config file (default
 * MetricsConfig.xml) or a config object, stop, record, reset, export, and query a single counter
 * value.
 */
using System;
using System.ServiceProcess;
using PerfMonitor.Model;

namespace PerfMonitor.Services
{
    public interface IPerformanceMonitorService
    {
        event EventHandler<DataCollectionEventArgs> OnDataCollected;

        bool Start(string configFile = "MetricsConfig.xml");

        bool Start(PerfMonServiceConfig config);

        bool Stop();

        bool RecordData();

        void ResetData();

        string Export();

        double QueryData(string instanceName, string groupName, string categoryName, string counterName);
    }
}
