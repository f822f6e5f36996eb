/*
 * Holds the shared constants for the monitor: service and export-strategy selectors, metric
 * namespace names, short labels for application pool properties, data type names, default file
 * names, setting keys and sentinel values. Every member is a compile-time const, so nothing here
 * is computed or changed at run time.
 */
using System;

namespace PerfMonitor
{
    internal class Constants
    {
        //Attribute Constants
        public class AttributeConstants
        {
            /// <summary>
            /// These sit in a nested class, so callers reach them as Constants.AttributeConstants
            /// plus the member name.
            /// </summary>
            public const string PERFMONSERVICE = "PerfMon";
            public const string IISMONSERVICE = "IIS";
            public const string JSONSTRATEGY = "json";
            public const string LOCALHOST = "localhost";
        }
        //Metric Namespaces
        public const string APPPOOLS = "ApplicationPools";
        public const string APPLICATIONS = "Applications";
        //AppPool Constants
        public const string AUTOSTART = "Auto";
        /// <summary>
        /// Each label from here down is a distinct short string, so no two properties share a key.
        /// </summary>
        public const string BINDINGS = "B";
        public const string FAILEDRT = "FRT";
        public const string IDLETIMEOUT = "ITO";
        public const string IIS = "IIS";
        public const string IS32BIT = "x86";
        public const string MAXPROCESSES = "MP";
        public const string PATH = "Path";
        public const string PIDS = "PIDs";
        public const string PROTOCOLS = "TPs";
        public const string RUNTIME = "RT";
        public const string SITES = "Sites";
        public const string STATUS = "ST";
        public const string ERRORCODE = "EC";
        public const string REASON = "Re";
        public const string W3SVC = "w3svc";
        public const string WAS = "was";
        public const string GLOBAL = "Total";
        //Data Types
        public const string LONG_TYPE = "long";
        public const string FLOAT_TYPE = "float";
        public const string DEFAULT_GROUP = "default";
        //Defaults & Settings
        internal const double VALUE_NOT_FOUND = 0.0;
        internal const double VALUE_READ_FAILED = -1;
        /// <summary>
        /// Paired by name with MAX_INSTANCES below, which holds the matching setting key.
        /// </summary>
        internal const int MAX_INSTANCES_DV = 500;
        /// <summary>
        /// These three file names are bare names with no directory part.
        /// </summary>
        internal const string MONITOR_CONFIG_DV = "default.conf"; 
        internal const string IIS_MONITOR_CONFIG_DV = "iis.conf";
        internal const string METRICS_CONFIG_DV = "MetricsConfig.xml"; 
        /// <summary>
        /// Setting keys use dotted lowercase names, unlike the short metric labels above.
        /// </summary>
        internal const string USE_APP_FILTER = "use.app.filters";
        internal const string INCLUDE_APP_NAMES = "include.app.names";
        internal const string USE_SMART_FILTER = "use.smart.filter";
        internal const string MAX_INSTANCES = "max.instances";
        /// <summary>
        /// These error labels differ from the application pool ERRORCODE label "EC", so they cannot
        /// collide with it.
        /// </summary>
        internal const string ERROR_INFO = "Err";
        internal const string ERROR_CODES = "ErrCode";
        internal const string ERROR_MESSAGE = "Msg";
        internal const string INSTANCE_ID = "id";
        internal const string INSTANCE_ID_DV = "";
        internal const string DELETED_INSTANCE = "deleted";
        internal const string APPS_SITE = "site";
        internal const string APPS_POOL = "Pool";
    }
}
