/*
 * Holds string keys and names used by APMInsightManager, among them the property keys read from
 * apminsight.conf, apminsight.net.info, service.conf and appfilter.conf, the agent data folder and
 * the log folder it skips, the installer upgrade code, and the keys of each mapping entry that
 * ToJson emits.
 */
namespace InsightService
{
    class APMConstants
    {
        public const string INSTANCE_ID = "instance_id";
        public const string INSTANCESHUTDOWN = "instanceshutdown";
        public const string INSTANCE_MANAGED = "instancemanaged";
        public const string MULTI_MONITORS = "multimonitor";
        public const string USE_APP_FILTER = "use.app.filters";
        public const string MONITORED_APP_NAMES = "include.app.names";
        public const string APPLICATION_NAME = "application.name";
        public const string CONFIG_FILENAME = "apminsight.conf";
        public const string APPFILTER_CONF = "appfilter.conf";
        public const string SERVICE_CONF = "service.conf";
        public const string APMINSIGHT_INFOFILE = "apminsight.net.info";
        public const string X64 = "x64";
        public const string X86 = "x86";
        public const string LOG_DIR = "AgentLogs";
        public const string GLOBAL_INSTANCE = "Total";
        public const string DOTNETAGENT = "DotNetAgent";
        /// <summary>
        /// Passed as the upgrade code to MsiEnumRelatedProducts; the product counts as installed
        /// when any related product is registered under it.
        /// </summary>
        public const string PRODUCT_CODE = "{DD8AD364-0E1E-4D40-97C3-1B83C9315A3D}";
        public const string MONITOR_SITE = "site";
        public const string MONITOR_PATH= "path";
        public const string MONITOR_NAME = "name";
        public const string MONITOR_ID = "id";
        public const string MONITOR_MAPPINGS = "InsightMappingData";
	}
}
