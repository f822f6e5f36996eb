/*
 * Describes one SQL server type: its name, its instance list, a selected index and three
 * authentication flags. Both named constructors turn on all three flags only when the name equals
 * the default instance name; the parameterless constructor leaves everything at default values.
 */
using System.Collections.Generic;

namespace TorvoMex.Utils
{
    public class SQLServerType
    {
        public string name { get; set; }
        public List<SQLInstance> intances { get; set; }
        public int selectedIndex { get; set; }
        public bool Isuap { get; set; }
        public bool Iswa { get; set; }
        public bool Iscs { get; set; }

        public SQLServerType()
        {

        }

        public SQLServerType(string nameVal)
        {
            name = nameVal;
            // The match is exact and case-sensitive: "SQLSERVER" sets all three flags, while
            // "sqlserver" or any other name leaves them false.
            if (name == Constants.MSSQL.defaultinstanceName)
            {
                Iscs = true;
                Isuap = true;
                Iswa = true;
            }
        }

        public SQLServerType(string nameVal, List<SQLInstance> intancesVal)
        {
            name = nameVal;
            // The caller's list reference is stored as it is, so later changes the caller makes to
            // that list show up here.
            intances = intancesVal;

            if (name == Constants.MSSQL.defaultinstanceName)
            {
                Iscs = true;
                Isuap = true;
                Iswa = true;
            }

        }
    }
}
