using System;
using System.Collections.ObjectModel;

namespace TorvoMex.Interfaces
{
    /// <summary>
    /// One monitor type's entry of MonitorConfig.txt: its auth types, description and caption.
    /// </summary>
    interface IMonitorConfiguration
    {
        String Name { get; set; }
        String Description { get; set; }
        String Caption { get; set; }
        ObservableCollection<string> AuthTypes { get; set; }
    }
}
