using System.Collections.Generic;
using System.Xml;

namespace GalreTix
{
    internal class XMLUtil
    {
        /// <summary>
        /// The attribute's value with each pattern key found in it replaced; an empty string when
        /// the attribute is missing, null for a null node or name.
        /// </summary>
        internal static string GetAttributeValue(XmlNode node, string attribute, IDictionary<string, string> replacePatterns)
        {
            if (node == null || string.IsNullOrEmpty(attribute))
            {
                return null;
            }
            string value = (node.Attributes != null && node.Attributes[attribute] != null) ? node.Attributes[attribute].Value : string.Empty;
            if (replacePatterns != null)
            {
                foreach (KeyValuePair<string, string> pair in replacePatterns)
                {
                    value = value.Replace(pair.Key, pair.Value);
                }
            }
            return value;
        }
    }
}
