/*
 * Holds an instance name and an initially empty dictionary of IMetricNamespace entries, exposed as
 * the same object through MetricNSData so callers add to it directly.
 */
namespace PerfMonitor.Model
{
	using System.Collections.Generic;
	using PerfMonitor.Interfaces;

	public class MetricsBase : IMetricInstances
	{
		private Dictionary<string, IMetricNamespace> metricNSData;
		public string Instance { get; private set; }
		public IDictionary<string, IMetricNamespace> MetricNSData {
			get { return this.metricNSData; }
		}

		public MetricsBase(string instanceName)
		{
			this.Instance = instanceName;
			this.metricNSData = new Dictionary<string, IMetricNamespace>();
		}
	}
}
