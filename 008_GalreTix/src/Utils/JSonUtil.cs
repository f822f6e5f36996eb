using System.Collections;
using JSONAdaptor;

namespace GalreTix.Utils
{
    static class JSonUtil
    {
        /// <summary>
        /// One JSON object holding the keys of both; a key of the second replaces the same key of
        /// the first. An empty or non-object side leaves the other as it is.
        /// </summary>
        internal static string MergeJson(string firstJson, string secondJson)
        {
            Hashtable first = string.IsNullOrEmpty(firstJson) ? null : JSONFormatter.Instance.ToObject(firstJson) as Hashtable;
            Hashtable second = string.IsNullOrEmpty(secondJson) ? null : JSONFormatter.Instance.ToObject(secondJson) as Hashtable;
            if (first == null)
            {
                return secondJson;
            }
            if (second != null)
            {
                foreach (DictionaryEntry entry in second)
                {
                    first[entry.Key] = entry.Value;
                }
            }
            return JSONFormatter.Instance.ToJSON(first);
        }
    }
}
