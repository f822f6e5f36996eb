namespace PerfMonitor.Services.IIS
{
    using System.Collections.Generic;
    
	/// <summary>
	/// Lightweight application filter.
	/// </summary>
	class AppFilter
	{
		// Whether only collect data of monitored apps defined in IISConfig
		public bool UseSmartFilter { get; protected set; }

		// maximum count of collecting IIS app 
		private int maxAppCount = Constants.MAX_INSTANCES_DV;
		/// <summary>
		/// Trim also writes the backing field directly, so a value set there skips this setter.
		/// </summary>
		public int MaxAppCount { 
			get { return maxAppCount; }
			internal set { maxAppCount = value; }
		}

		// Whether to enable filtering of certain IIS apps
		public bool UseAppFilter { get; protected set; }
		// Names of IIS apps to monitor when filtering is enabled
		public Dictionary<string, string> MonitoredAppNames { get; protected set; }

		public AppFilter(bool useAppFilter = false, Dictionary<string, string> monitoredAppNames = null, bool bSmartFilter = false, int maxAppCount = Constants.MAX_INSTANCES_DV)
		{
			this.UseAppFilter = useAppFilter;
			this.MonitoredAppNames = monitoredAppNames;
            this.UseSmartFilter = bSmartFilter;
            this.MaxAppCount = maxAppCount;
		}

		/// <summary>
		/// With filtering off every app is monitored; with filtering on, a null name table means
		/// nothing is monitored.
		/// </summary>
		public bool IsMonitored(string appName)
		{
			bool monitored = !UseAppFilter ;
			if (UseAppFilter && MonitoredAppNames != null && MonitoredAppNames.ContainsKey(appName))
			{
				monitored = true;
			}

			return monitored ;
		}

		/// <summary>
		/// Keeps the first maxAppCount names in key enumeration order and removes the rest; a
		/// negative count makes RemoveRange throw.
		/// </summary>
		public void Trim(int maxAppCount)
		{
			this.maxAppCount = maxAppCount;
			if (MonitoredAppNames != null && MonitoredAppNames.Count > maxAppCount)
			{
				List<string> appNames = new List<string>(MonitoredAppNames.Keys);
                // The list is a copy of the keys, so removing from the dictionary inside the loop
                // does not disturb enumeration.
                appNames.RemoveRange(0, maxAppCount);
				foreach (string appName in appNames)
				{
					MonitoredAppNames.Remove(appName);
				}
			}
		}
	}
}
