using System;
using System.Collections.Generic;

namespace TorvoMex.Interfaces
{
    /// <summary>
    /// Items of the type ComboBox: one per NAME in AppConfDetails.txt.
    /// </summary>
    interface IMonitorType
    {
        String ID { get; set; }
        String TypeName { get; set; }
        List<IMonitorInstance> Instances { get; set; }
    }
}
