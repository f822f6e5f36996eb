using System.Collections;

namespace GalreTix.Utils
{
    static class HashUtil
    {
        /// <summary>
        /// Puts value under key, replacing an earlier one; a table value is stored as a copy, so the
        /// caller may clear and reuse its own table. A null table is created first.
        /// </summary>
        internal static void AddtoHash(ref Hashtable hash, string key, object value)
        {
            if (hash == null)
            {
                hash = new Hashtable();
            }
            Hashtable table = value as Hashtable;
            hash[key] = (table != null) ? table.Clone() : value;
        }
    }
}
