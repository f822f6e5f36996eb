/*
 * Runs counter collection. Start reads a key=value monitor config into configDict, creates or
 * reuses a MetricManager, copies configDict into it, and parses the metrics config into
 * PerformanceMetrics bound to that manager. With a positive collection interval, a repeating timer
 * calls RecordData, which records all counters, raises OnDataCollected and then clears the
 * collected values. Export hands the manager to the strategy, and QueryData reads one value from
 * it. Start and Stop swallow exceptions and report failure only through their bool result.
 */
using PerfMonitor.Model;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using System.Timers;
using DotNetAgent.Util;
using PerfMonitor.Interfaces;
using PerfMonitor.Strategies;

namespace PerfMonitor.Services
{
	/// <summary>
	/// Generic service to monitor performance counter. It reads counters defined in MetricsConfig.xml
	/// </summary>
	[PerfMonService("PerfMon")]
	public class PerformanceMonitorService : IPerformanceMonitorService
	{
		/// <summary>
		/// Enable to raise notification after performance counter collection
		/// </summary>
		public event EventHandler<DataCollectionEventArgs> OnDataCollected;

		/// <summary>
		/// Predefined metrics created based on configuration, each service has appropriate pre-defined metrics
		/// </summary>
		protected PerformanceMetrics metrics;

		protected IStrategy strategy;
		private bool isScheduledCollection;
		/// <summary>
		/// Created only in scheduled mode. Elapsed is raised on a thread-pool thread, not on the
		/// caller's thread.
		/// </summary>
		private System.Timers.Timer dataCollectionTimer;
		internal MetricManager metricManager;
		private PerfMonServiceConfig config;
		/// <summary>
		/// Keys are lower-cased when read, and the entries are copied into the manager each time it
		/// is initialized.
		/// </summary>
		protected IDictionary<string, string> configDict = new Dictionary<string, string>();

		/// <summary>
		/// Initialize PerfMonitorService
		/// </summary>
		public PerformanceMonitorService()
		{
			this.strategy = new JsonStrategy();
		}

		/// <summary>
		/// Start counter collection with batch configuration.
		/// </summary>
		/// <param name="configFile"></param>
		public virtual bool Start(string configFile = "MetricsConfig.xml")
		{
			// No replace patterns or host; a null MonitorConfigFile falls back to default.conf
			// when the monitor config is read.
			return Start(new PerfMonServiceConfig(configFile, null, null));
		}

		public virtual bool Start(PerfMonServiceConfig config)
		{
			bool bSuccess = false;
			try
			{
				this.config = config;
				// The monitor config must be read before Initialize, because
				// InitializMetricManagerConfig copies configDict into the manager there.
				this.InitializeMonitorConfig(config.MonitorConfigFile);
				Initialize(config.MetricsConfigFile, config.ReplacePatterns, config.HostName);
				this.isScheduledCollection = config.IsAutoCollection;
				if (this.isScheduledCollection)
				{
					this.dataCollectionTimer = new System.Timers.Timer();
					this.dataCollectionTimer.AutoReset = true;
					// IsAutoCollection is true only for a positive interval, so the timer never
					// gets a zero or negative interval from here.
					this.dataCollectionTimer.Interval = config.CollectionInterval;
					this.dataCollectionTimer.Elapsed += new ElapsedEventHandler(dataCollectionTimer_Elapsed);
					this.dataCollectionTimer.Start();
				}

				// Any exception above leaves this false, possibly with the manager and metrics
				// already built.
				bSuccess = true;
			}
			catch (Exception)
			{
			}

			return bSuccess;
		}

		public bool Stop()
		{
			bool bSuccess = false;
			try
			{
				if (this.dataCollectionTimer != null)
				{
					// Removing a fresh delegate for the same method works because delegates
					// compare equal by target and method.
					this.dataCollectionTimer.Elapsed -= new ElapsedEventHandler(dataCollectionTimer_Elapsed);
					this.dataCollectionTimer.Enabled = false;
					this.dataCollectionTimer.Stop();
				}
				if (this.metricManager != null)
				{
					this.metricManager.ClearAll();
					// With the manager gone, QueryData returns 0 until Start builds a new one.
					this.metricManager = null;
				}

				if (this.metrics != null)
				{
					this.metrics.Clear();
				}
				// The manager is already null here, so this call only schedules the delayed GC.
				ResetData(true);
				bSuccess = true;
			}
			catch (Exception)
			{
			}

			return bSuccess;
		}

		/// <summary>
		/// Start to collect performance counters defined in MetricsConfig.xml to initiate and monitor performance
		/// </summary>
		/// <returns></returns>
		public virtual bool RecordData()
		{
			bool res = false;
			try
			{
				// False before Start, or when parsing produced no metrics.
				if (this.metrics != null)
				{
					metrics.RecordData();
					res = true;
					// Only scheduled collection raises the event and then clears the data. A
					// manual caller keeps the values until it calls ResetData.
					if (this.isScheduledCollection)
					{
						RaiseDataCollectedEvent();
					}
				}
			}
			catch (Exception)
			{
			}

			return res;
		}

		/// <summary>
		/// Clear collected metric data
		/// </summary>
		public void ResetData()
		{
			ResetData(false);
		}

		public string Export()
		{
			return ExportStrategy(string.Empty);
		}

		/// <summary>
		/// Returns 0 when there is no manager or no matching metric, which reads the same as a real
		/// zero.
		/// </summary>
		public double QueryData(string instanceName, string groupName, string categoryName, string counterName)
		{
			double value = 0.0;
			if (this.metricManager != null)
			{
				IMetricData metricData = this.metricManager.GetMetricData(groupName, instanceName, categoryName, counterName);
				if (metricData != null)
				{
					value = metricData.Value;
				}
			}

			return value;
		}

		protected virtual string ExportStrategy(string instanceName)
		{
			string data = string.Empty;
			try
			{
				if (this.strategy != null)
				{
					data = this.strategy.Export(this.metricManager, instanceName);
				}
			}
			catch
			{
			}

			return data;
		}

		protected virtual void ResetData(bool bForceGCCollection)
		{
			try
			{
				if (this.metricManager != null)
				{
					this.metricManager.ClearMetrics();
				}

				if (bForceGCCollection)
				{
					// The collection runs on a pool thread after 100 ms, so the caller is not
					// blocked.
					ThreadPool.QueueUserWorkItem(p => { Thread.Sleep(100); GC.Collect(); });
				}
			}
			catch (Exception)
			{
			}
		}

		protected virtual void Initialize(string configFile = "MetricsConfig.xml", IDictionary<string, string> replacePatterns = null, string hostName = null)
		{
			// The manager must exist first, because ParseConfig binds the parsed metrics to it.
			InitializeMetricManager(hostName);
			InitializeMetrics(configFile, replacePatterns);
		}

		protected virtual void InitializeMetricManager(string hostName)
		{
			// An existing manager is reused across Start calls until Stop discards it.
			if (this.metricManager == null)
			{
				this.metricManager = new MetricManager();
			}

			if (!string.IsNullOrEmpty(hostName))
			{
				this.metricManager.InitializeHostName(hostName);
			}

			InitializMetricManagerConfig();
		}

		protected virtual void InitializMetricManagerConfig()
		{
			foreach (string key in configDict.Keys)
			{
				this.metricManager[key] = configDict[key];
			}
		}

		protected void InitializeMetrics(string configFile, IDictionary<string, string> replacePatterns)
		{
			ConfigParserUtility.Initialize(replacePatterns);
			metrics = ConfigParserUtility.ParseConfig(this.metricManager, configFile);
		}

		private void InitializeMonitorConfig(string configDictFile)
        {
            try
            {
                if (string.IsNullOrEmpty(configDictFile))
                {
                    configDictFile = "default.conf";
                }

                // A bare file name is resolved against the application base directory, e.g.
                // "iis.conf" becomes that directory plus "iis.conf". A missing file leaves
                // configDict unchanged.
                string confDir = Path.GetDirectoryName(configDictFile);
                if (string.IsNullOrEmpty(confDir))
                {
                    confDir = AppDomain.CurrentDomain.BaseDirectory;
                    configDictFile = Path.Combine(confDir, Path.GetFileName(configDictFile));
                }

                if (Directory.Exists(confDir) && File.Exists(configDictFile))
                {
                    PropertyFileReader reader = PropertyFileReader.ReadFromFile(configDictFile);
                    foreach(string key in reader.Properties.Keys)
                    {
                        this.configDict[key.ToLower()] = reader.Properties[key];
                    }
                }
            }
            catch (Exception)
            {
            }

        }

		protected void SaveMonitorConfig(string configDictFile, IDictionary<string, string> configDict = null)
		{
			// Nothing is written for an empty map, and the target file must already exist;
			// StringDictionary stores its keys lower-cased.
			if (configDict == null || configDict.Count == 0)
			{
				return;
			}

			try
			{
				if (string.IsNullOrEmpty(configDictFile))
				{
					configDictFile = "default.conf";
				}

				string confDir = Path.GetDirectoryName(configDictFile);
				if (string.IsNullOrEmpty(confDir))
				{
					confDir = AppDomain.CurrentDomain.BaseDirectory;
					configDictFile = Path.Combine(confDir, Path.GetFileName(configDictFile));
				}

				if (Directory.Exists(confDir) && File.Exists(configDictFile))
				{
					StringDictionary dict = new StringDictionary();
					foreach (string key in configDict.Keys)
					{
						dict[key] = configDict[key];
					}

                    PropertyFileWriter writer = new PropertyFileWriter(dict, configDictFile);
                    writer.ReplaceProperties(configDictFile);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Raise event to notify data collection is completed
		/// </summary>
		protected void RaiseDataCollectedEvent()
		{
			try
			{
				DataCollectionEventArgs args = new DataCollectionEventArgs();
				// Copying the delegate to a local means a handler that unsubscribes between the
				// check and the call cannot cause a null call.
				EventHandler<DataCollectionEventArgs> eventHandler = OnDataCollected;
				if (eventHandler != null)
				{
					eventHandler(this, args);
				}

				// Data is cleared after every event, so handlers must export during it. A forced
				// GC runs unless a handler set GCRequestHandled.
				ResetData(!args.GCRequestHandled);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Start data collection timer
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void dataCollectionTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			RecordData();
		}
	}
}
