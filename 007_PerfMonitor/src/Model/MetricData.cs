/*
 * Holds one metric's namespace, name and running double value, which starts at 0.0 and changes
 * only through RecordData and ResetData.
 */
using PerfMonitor.Interfaces;

namespace PerfMonitor.Model
{
    public class MetricData : IMetricData
    {
        public string Namespace
        {
            get;
            private set;
        }

        public string Name 
        { 
            get; 
            private set; 
        }

        public double Value 
        { 
            get; 
            private set; 
        }

        public MetricData(string metricNs, string metricName)
        {
            this.Namespace = metricNs;
            this.Name = metricName;
            this.Value = 0.0;
        }

        /// <summary>
        /// Adds each recorded value to the total, so RecordData(2) then RecordData(3) gives 5 until
        /// ResetData sets it back to 0.0.
        /// </summary>
        public void RecordData(double value)
        {
            if (this.Value == 0.0)
            {
                this.Value = value;

                return;
            }

            this.Value += value;
        }

        public void ResetData()
        {
            this.Value = 0.0;

            return;
        }
    }
}
