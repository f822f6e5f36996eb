using System.Collections.Generic;

namespace PerfMonitor.Model
{
	/// <summary>
	/// Collection settings handed to a monitoring service's Start.
	/// </summary>
	public class PerfMonServiceConfig 
	{
		/// <summary>
		/// Determine whether start the auto collection mode.
		/// </summary>
		private bool bAutoCollection;
		internal bool IsAutoCollection {get {return bAutoCollection;} }
		
		/// <summary>
		/// Specify the collected data format.
		/// </summary>
		internal string ExportFormat { get; set; }
		
		/// <summary>
		/// Set the auto collection interval in milliseconds.
		/// </summary>
		public int CollectionInterval { get; internal set; }

		/// <summary>
		/// Indicate the metric config file to initialize Performance Monitor service.
		/// </summary>
		public string MetricsConfigFile {get;set;}

		/// <summary>
		/// Replace dynamic variable with actual value in MetricsConfig.xml.
		/// </summary>
		public IDictionary<string, string> ReplacePatterns { get; internal set; }
		
		/// <summary>
		/// Host name of machine to be monitored.
		/// </summary>
		public string HostName { get; set; }
		
		/// <summary>
		/// Define monitor related configuration.
		/// </summary>
		public string MonitorConfigFile { get; protected set; }

        public PerfMonServiceConfig(string metricsConfigFile, IDictionary<string, string> replacePatterns, string hostName = null, string monitorConfigFile = null)
		{
			this.MetricsConfigFile = metricsConfigFile;
			this.ReplacePatterns = replacePatterns;
			this.ExportFormat = "json";
			this.HostName = hostName;
			this.MonitorConfigFile = monitorConfigFile;
		}

		/// <summary>
		/// Any interval of zero or less turns auto collection off but is still stored as the
		/// interval.
		/// </summary>
		public void SetAutoCollectionInterval(int milliSecond)
		{
			bAutoCollection = milliSecond > 0;
			this.CollectionInterval = milliSecond;
		}
	}
	
	/// <summary>
	/// Perf Mon Service Configuration for IIS monitor
	/// </summary>
	public class IISMonServiceConfig : PerfMonServiceConfig
	{
		public int? MonitorsMaxLength { get; set; }

		/// <summary>
		/// When no IIS config file is given, "iis.conf" replaces the null the base constructor
		/// stored.
		/// </summary>
		public IISMonServiceConfig(string configFile = "MetricsConfig.xml", IDictionary<string, string> replacePatterns = null, 
		                           string hostName = null, string iisConfFile = null, int? maxApps = null)
			:base(configFile, replacePatterns, hostName, iisConfFile)
		{
			this.MonitorsMaxLength = maxApps;
			this.MonitorConfigFile = iisConfFile ?? "iis.conf";
		}
	}
}
