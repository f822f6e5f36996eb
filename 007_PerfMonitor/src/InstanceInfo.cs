namespace PerfMonitor
{
    /// <summary>
    /// Data Model for serving IISInformation about the instances running on IIS
    /// </summary>
    internal class InstanceInfo
    {
        /// <summary>
        /// Gets or sets the site/application name of an IIS instance
        /// </summary>
        public string InstanceName
        {
            // A site or application name of an IIS instance.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the instance ID of an IIS instance
        /// </summary>
        public string InstanceID
        {
            // Kept as a string, not a number.
            get;
            set;
        }
    }
}
