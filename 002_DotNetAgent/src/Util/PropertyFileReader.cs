using System;
using System.Collections.Generic;
using System.IO;

namespace DotNetAgent.Util
{
    /// <summary>
    /// Reads a key=value .conf file; blank lines and lines starting with # are skipped.
    /// </summary>
    public class PropertyFileReader
    {
        public Dictionary<string, string> Properties { get; private set; }

        private PropertyFileReader()
        {
            Properties = new Dictionary<string, string>();
        }

        public static PropertyFileReader ReadFromFile(string path)
        {
            PropertyFileReader reader = new PropertyFileReader();
            foreach (string line in File.ReadAllLines(path))
            {
                string text = line.Trim();
                int index = text.IndexOf('=');
                if (text.Length == 0 || text.StartsWith("#") || index <= 0)
                {
                    continue;
                }
                reader.Properties[text.Substring(0, index).Trim()] = text.Substring(index + 1).Trim();
            }
            return reader;
        }

        public string GetStringProperty(string key, string defaultValue = null)
        {
            string value;
            return Properties.TryGetValue(key, out value) ? value : defaultValue;
        }

        public bool GetBooleanProperty(string key, bool defaultValue = false)
        {
            bool value;
            return bool.TryParse(GetStringProperty(key), out value) ? value : defaultValue;
        }
    }
}
