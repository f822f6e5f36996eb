/*
 * Event data with one flag, GCRequestHandled, which starts false for handlers to set.
 */
using System;

namespace PerfMonitor.Model
{
    public class DataCollectionEventArgs : EventArgs
    {
        public bool GCRequestHandled { get; set; }
        public DataCollectionEventArgs()
        {
            GCRequestHandled = false;
        }
    }
}
