using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;

namespace DotNetAgent.Util
{
    /// <summary>
    /// Rewrites a key=value .conf file with new values: lines of other keys and comments stay,
    /// keys not yet in the file are appended.
    /// </summary>
    public class PropertyFileWriter
    {
        private readonly StringDictionary properties;
        private readonly List<string> lines = new List<string>();

        public PropertyFileWriter(StringDictionary properties, string path)
        {
            this.properties = properties;
            if (File.Exists(path))
            {
                lines.AddRange(File.ReadAllLines(path));
            }
        }

        public void ReplaceProperties(string path)
        {
            HashSet<string> written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < lines.Count; i++)
            {
                string text = lines[i].Trim();
                int index = text.IndexOf('=');
                if (text.StartsWith("#") || index <= 0)
                {
                    continue;
                }
                string key = text.Substring(0, index).Trim();
                if (properties.ContainsKey(key))
                {
                    lines[i] = key + "=" + properties[key];
                    written.Add(key);
                }
            }
            foreach (DictionaryEntry entry in properties)
            {
                if (!written.Contains((string)entry.Key))
                {
                    lines.Add(entry.Key + "=" + entry.Value);
                }
            }
            File.WriteAllLines(path, lines);
        }
    }
}
