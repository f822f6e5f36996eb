using System;
using System.Collections.Generic;

namespace PerfMonitor.Units
{
    /// <summary>
    /// Converts a value from one unit to another unit (convertd value), based on injected units.
    /// </summary>
    public class UnitsConverter
    {
        /// <summary>
        /// Category keys for the converters map; each names one unit family, and a conversion only
        /// succeeds between units of the same family.
        /// </summary>
        public const string TIME = "Time"; 
        public const string MEMORY = "Memory";

        /// <summary>
        /// Searched in insertion order, so if two families ever shared a unit abbreviation both
        /// ends would be matched in the first family that holds them.
        /// </summary>
        private static IDictionary<string, IUnit> converters = new Dictionary<string, IUnit>()
        {
            { TIME, new Time() },
            { MEMORY, new Memory() }
        };

        /// <summary>
        /// Converts a value from one unit to another unit (convertd value), based on injected units.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="fromUnit">The unit used to interpret the value.</param>
        /// <param name="toUnit">The unit that the value will be converted to.</param>
        /// <param name="convertedValue">
        /// If the release unit or conversion unit is not found then the "convertedValue" will be 
        /// set as 0, otherwise <paramref name="value"/> multiplied by the factor of <paramref name="fromUnit"/> is divided by the factor of <paramref name="toUnit"/>,
        /// and will be returned in the <paramref name="convertedValue"/> out param.
        /// </param>
        /// <returns>
        /// If the release unit or conversion unit is not found then the "convertedValue" will be 
        /// set as 0, and false will be returned, otherwise the convertedValue will be set as a value
        /// and true will be returned.
        /// </returns>
        public static bool TryConvert(double value, string fromUnit, string toUnit, out double convertedValue)
        {
            bool convertSuccess = false;
            convertedValue = 0;

            // Equal names return the value unchanged even when the unit is unknown, so "xyz" to
            // "xyz" succeeds.
            if (fromUnit == toUnit)
            {
                convertedValue = value;
                convertSuccess = true;
            }
            else
            {
                try
                {
                    // Both units must sit in one family; "hr" to "ms" works, while a time unit to
                    // a memory unit finds no family and returns false with 0.
                    foreach (var converter in converters)
	                {
                        
		                IDictionary<string, double> values = converter.Value.Values;
                        if (values.ContainsKey(fromUnit) && values.ContainsKey(toUnit))
                        {   
                            // Factors are relative to the family's base unit, so 2 hr to min gives
                            // 2 * 3600 / 60 = 120.
                            convertedValue = value * values[fromUnit] / values[toUnit];
                            convertSuccess = true;
                            break;
                        }
	                }
                }
                catch (Exception)
                {
                    convertedValue = 0;
                    convertSuccess = false;
                }
            }

            return convertSuccess;
        }

    }
}
