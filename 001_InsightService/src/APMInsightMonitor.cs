#if DIST
using DotNetAgent.Util;
#endif
namespace InsightService
{
    class APMInsightMonitor
    {
		public string Name{get; set; }
        public string InstanceID { get; set; }
        public bool IsManaged { get; set; }
        public bool IsDeleted { get; set; }

        public APMInsightMonitor(string name,string instanceID=null,bool isManaged=true,bool isDeleted=false)
        {
            this.Name = name;
            this.InstanceID = instanceID;
            this.IsManaged = isManaged;
            this.IsDeleted = isDeleted;
        }
    }
}
