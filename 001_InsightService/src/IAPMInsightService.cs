#if DIST

using DotNetAgent.Util;

#endif

namespace InsightService
{
	public interface IAPMInsightService
    {
        void Start();
        void Stop();
        void Record();
        string Export(string instanceName=null);
	}
}
