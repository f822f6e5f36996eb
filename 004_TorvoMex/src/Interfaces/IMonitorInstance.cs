/*
 * Contract for a monitored instance: connection and credential fields held as strings, cluster and
 * passive-node flags, plus operations to clone or reset the model.
 */
using System;

namespace TorvoMex.Interfaces
{
    interface IMonitorInstance
    {
        String Name { get; set; }
        String Type { get; set; }
        String Host { get; set; }
        String Port { get; set; }
        String UserName { get; set; }
        String Password { get; set; }
        String IsDiscovered { get; set; }
        String AuthType { get; set; }
        bool IsCredentialVisible { get; }
        String NetworkName { get; set; }
        bool IsPassiveNode { get; set; }
        bool IsClustered { get; set; }
        IMonitorInstance CloneInstanceModel();
        void ClearInstanceModel();
    }
}
