/*
 * Plain data holder tying an application path to its application pool and monitor name.
 */
namespace DotNetAgent.Updater.Models
{
    public class ApplicationModel
    {
        public string ApplicationPath { get; set; }
        public string ApplicationPool { get; set; }
        public string MonitorName { get; set; }
    }
}
