using System.Collections.Generic;

namespace PerfMonitor.Units
{
    /// <summary>
    /// Base interface to represent a 
    /// unit of measure such as hours.
    /// Provides the conversion factors
    /// to convert the unit to other values.
    /// </summary>
    internal interface IUnit
    {
        /// <summary>
        /// Gets a Dictionary where the 
        /// key is a unit abbreviation
        /// and the value is the value
        /// to convert one instance
        /// of this unit to the stored unit.
        /// 
        /// EX: 1 hr = 3600 seconds, therefore:
        /// For UnitsDictionary of "hr"
        /// Values = 
        ///     "hr" : 3600
        /// </summary>
        IDictionary<string, double> Values { get; }
    }
}
