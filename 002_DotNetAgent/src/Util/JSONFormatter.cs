using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace JSONAdaptor
{
    /// <summary>
    /// JSON text to and from the agent's objects: objects come back as Hashtable, arrays as
    /// ArrayList, numbers as double.
    /// </summary>
    public class JSONFormatter
    {
        private static readonly JSONFormatter instance = new JSONFormatter();
        public static JSONFormatter Instance { get { return instance; } }

        private JSONFormatter() { }

        private static JavaScriptSerializer NewSerializer()
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 1000 };
        }

        public string ToJSON(object obj)
        {
            return NewSerializer().Serialize(obj);
        }

        public object ToObject(string json)
        {
            return Convert(NewSerializer().DeserializeObject(json));
        }

        private static object Convert(object value)
        {
            IDictionary<string, object> dict = value as IDictionary<string, object>;
            if (dict != null)
            {
                Hashtable table = new Hashtable();
                foreach (KeyValuePair<string, object> pair in dict)
                {
                    table[pair.Key] = Convert(pair.Value);
                }
                return table;
            }
            if (value is IEnumerable && !(value is string))
            {
                ArrayList list = new ArrayList();
                foreach (object item in (IEnumerable)value)
                {
                    list.Add(Convert(item));
                }
                return list;
            }
            if (value is int || value is long || value is decimal)
            {
                return System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            return value;
        }
    }
}
