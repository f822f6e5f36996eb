/*
 * Plain data holder for a monitor type: an ID, a type name, and the list of instance models under
 * it, which stays null unless the two-argument constructor supplies it.
 */
using System.Collections.Generic;
using TorvoMex.Interfaces;

namespace TorvoMex.Model
{
    class MonitorTypeModel : IMonitorType
    {
        public string ID { get; set; }
        public string TypeName { get; set; }
        public List<IMonitorInstance> Instances { get; set; }

        public MonitorTypeModel() 
        {

        }

        public MonitorTypeModel(string nameVal)
        {
            TypeName = nameVal;
        }

        public MonitorTypeModel(string nameVal, List<IMonitorInstance> intancesVal)
        {
            TypeName = nameVal;
            Instances = intancesVal;
        }
    }


}
