/*
 * Drives an APMInsightManager through a service lifecycle: Start creates a fresh manager, Record
 * gathers applications and monitors into it, Export serializes the mappings, and Stop clears
 * gathered state but keeps the manager. Calls made before Start do nothing.
 */
using System.Collections.Generic;

using DotNetAgent.Util;

namespace InsightService
{
    public class APMInsightService : IAPMInsightService
    {
            


        private  APMInsightManager manager;

        public void Start()
        {
            this.manager = new APMInsightManager();
        }

        public void Stop()
        {
            if(this.manager != null)
            {
                this.manager.Clear();
            }
        }

        public void Record()
        {
            if(this.manager != null)
            {
                this.manager.Initialize();
            }
        }

        public string Export(string instanceName=null)
        {
            string result = string.Empty;
            if(this.manager != null)
            {
                Dictionary<string, object> data = this.manager.ToJson(instanceName);
                // The dictionary is empty when nothing mapped or ToJson failed, and then the
                // result stays an empty string.
                if(data.Count > 0)
                {
                    result = JSONAdaptor.JSONFormatter.Instance.ToJSON(data);
                }
                
            }
            return result;
        }


    }
}
