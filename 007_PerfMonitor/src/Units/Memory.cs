/*
 * Supplies byte multipliers for memory units, in powers of 1024, for conversion through IUnit.
 */
using System.Collections.Generic;

namespace PerfMonitor.Units
{
    public class Memory : IUnit
    {
        #region Fields

        public const string BYTE = "BYTE";
        public const string KILOBYTE = "KB";
        public const string MEGABYTE = "MB";
        public const string GIGABYTE = "GB";
        /// <summary>
        /// Factors are in bytes, so 2 MB is 2 × 1048576 = 2097152 bytes.
        /// </summary>
        private static readonly Dictionary<string, double> unitsDictionary = new Dictionary<string, double> { { BYTE, 1 }, { KILOBYTE, 1024 }, { MEGABYTE, 1048576 }, { GIGABYTE, 1073741824 } };
        
        #endregion
        
        #region Properties

        IDictionary<string, double> IUnit.Values
        {
            get { return unitsDictionary; }
        }

        #endregion
    }
}
