/*
 * Time unit factors for UnitsConverter, exposed only through the explicitly implemented
 * IUnit.Values.
 */
using System.Collections.Generic;

namespace PerfMonitor.Units
{
    public class Time : IUnit
    {
        public const string HOUR = "hr";
        public const string MINUTE = "min";
        public const string SECOND = "s";
        public const string MILLISECOND = "ms";

        /// <summary>
        /// Each factor is the unit expressed in seconds; UnitsConverter computes value times the
        /// from factor divided by the to factor, so 2 hr to min is 2*3600/60 = 120.
        /// </summary>
        private static readonly Dictionary<string, double> unitsDictionary = new Dictionary<string, double>()
        {
            { HOUR, 3600.0 },
            { MINUTE, 60.0 },
            { SECOND, 1.0 },
            { MILLISECOND, 0.001 }
        };

        IDictionary<string, double> IUnit.Values
        {
            get { return unitsDictionary; }
        }
    }
}
