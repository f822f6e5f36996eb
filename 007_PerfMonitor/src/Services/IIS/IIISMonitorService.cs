/*
 * IIS-specific monitor service adding per-instance recording and export, configuration export,
 * lookups of the app pool, application and site for an instance name, and an overall status code.
 */
using PerfMonitor;
using PerfMonitor.Services;

namespace PerfMonitor.Services.IIS
{
    public interface IIISMonitorService : IPerformanceMonitorService
    {
        bool RecordData(string instanceName);

        string Export(string instanceName);

        string ExportConfig();

        WebServerManager.Interface.IApplicationPool GetAppPool(string instanceName);

        WebServerManager.Model.ApplicationModel GetApplication(string instanceName);

        WebServerManager.Model.SiteModel GetSite(string instanceName);

        int GetStatus();
    }
}
