/*
 * Defines integer codes shared across the monitor: lifecycle states, service states, IIS and WAS
 * object states, and negative error codes for counter and IIS reads. Blocks reuse numbers, for
 * example STARTED and SERVICE_STOPPED are both 1, so a code only means something together with the
 * block it came from.
 */
namespace PerfMonitor
{
    class ErrorCodeConstants
    {
        // general code
        public const int STARTING = 0;    
        public const int STARTED = 1;    
        public const int STOPPING = 2;    
        public const int STOPPED = 3;    
        public const int UNKNOWN = 4;    

        // windows service error codes definition
        public const int SERVICE_STOPPED = 1;   
        /// <summary>
        /// Service states run from 1 to 7 in the order listed, so they overlap the general codes
        /// above by value.
        /// </summary>
        public const int SERVICE_STARTING = 2;   
        public const int SERVICE_STOPPING = 3;   
        public const int SERVICE_STARTED = 4;   
        public const int SERVICE_CONTINUING = 5;   
        public const int SERVICE_PAUSING = 6;   
        public const int SERVICE_PAUSED = 7;   
        
        // iis
        public const int W3SVC = 20000;
        public const int APPPOOLS = 20004;
        public const int SITES = 20008;
        public const int APPLICATIONS = 20012;

        /// <summary>
        /// Each IIS group constant equals the first state of its block, and the blocks are four
        /// apart. In every block, and in WAS below, the group value plus 3 is the stopped state,
        /// e.g. SITES 20008 + 3 = SITE_STOPPED 20011.
        /// </summary>
        public const int W3SVC_STARTING = 20000;    
        public const int W3SVC_RUNNING = 20001;    
        public const int W3SVC_STOPPING = 20002;    
        public const int W3SVC_STOPPED = 20003;

        public const int APPLICATION_RUNNING = 20012;
        public const int APPLICATION_IDLE = 20013;
        public const int APPLICATION_STOPPED = 20015;

        public const int SITE_STARTING = 20008;
        public const int SITE_RUNNING = 20009;
        public const int SITE_STOPPING = 20010;   
        public const int SITE_STOPPED = 20011;    
        
        public const int APPPOOL_STARTING = 20004;   
        public const int APPPOOL_RUNNING = 20005;  
        public const int APPPOOL_STOPPING = 20006;   
        public const int APPPOOL_STOPPED = 20007;   
        
        public const int UNKNOWN_ERROR_CODE = 20020;

        // errors for performance counter
        public const int METRIC_READ_FAILED = -1;
        /// <summary>
        /// Error codes are negative so they never collide with the positive state codes.
        /// METRIC_READ_FAILED above also stands in as the counter value when a non-raw read throws.
        /// </summary>
        public const int METRIC_ACCESS_DENIED = -5;
        
        public const int METRIC_COUNTER_NOT_FOUND = -101;
        public const int METRIC_CATEGORY_NOT_FOUND = -201;
        public const int METRIC_INSTANCE_NOT_FOUND = -301;

        // errors for iis
        public const int IIS_NOT_FOUND = -401;
        public const int IIS_READ_FAILED = -402;

        // errors for was
        public const int WAS = 21000;
        public const int WAS_STOPPED = 21003;

    }
}
