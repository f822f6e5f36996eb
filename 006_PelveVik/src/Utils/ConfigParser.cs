/*
 * Reads and writes INI-style config files as a two-level dictionary, mapping each section name to
 * a dictionary of key/value pairs. ConfigToHashTable builds that structure line by line from the
 * file. HashTableToconfig writes it back by clearing the file and appending one section at a time
 * through InnerHashToconfig. Every method catches its own exceptions and logs them through
 * Global.log instead of throwing, so a failure leaves the caller with an empty string, a null or
 * partial dictionary, or a partly written file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Dynamic;

namespace PelveVik.Utils
{
    class ConfigParser
    {


        public static String ReadConfigFile(String fileName)
        {
            // Stays empty when the read fails, so callers can't tell a missing file from an empty
            // one.
            string configfile = string.Empty;
            try
            {
                configfile = System.IO.File.ReadAllText(fileName);
            }
            catch (Exception ex)
            {
                Global.log.PrintText("ConfigParser - ReadConfigFile....." + ex.Message, false);
            }
            return configfile;
        }

        public static Dictionary<String, Object> ConfigToHashTable(String fileName)
        {
            string line = null;
            string hashKey = null;
            Dictionary<String, Object> overallHash = null;
            try
            {
                using (StreamReader sr = new StreamReader(fileName))
                {
                    // Created only after the file opens; if opening throws, the method returns
                    // null.
                    overallHash = new Dictionary<string, object>();
                    Dictionary<String, Object> innerHash = null;

                    int i = 0;
                    while ((line = sr.ReadLine()) != null)
                    {
                        Console.WriteLine(line);
                        line = line.Trim();

                        // A header line starts a new section; the previous section is stored only
                        // at this point, so the last one needs the store after the loop.
                        if (line.StartsWith("["))
                        {
                            i++;
                            if (hashKey != null && innerHash != null)
                            {
                                // Add throws on a repeated section name, and the catch then
                                // returns whatever was built so far.
                                overallHash.Add(hashKey, innerHash);

                            }
                            // Strips brackets and spaces from both ends, so "[ db ]" gives "db".
                            hashKey = line.Trim('[', ']', ' ');
                            Console.WriteLine(hashKey);
                            innerHash = new Dictionary<String, Object>();
                        }
                        else if (line.Contains("="))
                        {
                            // Splits at the first '=' only, so "url=a=b" gives key "url" and value
                            // "a=b".
                            string[] data = line.Split(new[] { '=' }, 2);
                            if (data.Length < 2)
                            {
                                data = line.Split(new[] { ':' }, 2);
                            }
                            // Key/value lines before the first section header are dropped.
                            if(innerHash!=null)
                            {
                            string configKey = data[0].Trim();
                            string configValue = data[1].Trim();

                            if (configKey.StartsWith(" ") || configKey.EndsWith(" "))
                                configKey = configKey.Trim(' ');

                            if (configValue.StartsWith(" "))
                                configValue = configValue.Trim(' ');

                            // Trim removes every leading and trailing single quote, so 'x' becomes
                            // x.
                            if (configValue.StartsWith("'"))
                                configValue = configValue.Trim('\'');
                            // Double quotes are removed only at the ends, even when the match was
                            // inside the value.
                            if (configValue.Contains("\""))
                            {
                                configValue = configValue.Trim('"');
                                Console.WriteLine(configValue);
                            }

                            // A repeated key within one section throws here and ends the parse.
                            innerHash.Add(configKey, configValue);
                        }
                    }
                    }

                    // Stores the final section, which no later header flushed.
                    if (hashKey != null && innerHash != null)
                    {
                        overallHash.Add(hashKey, innerHash);

                    }
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("ConfigParser - ConfigToHashTable....." + ex.Message, false);
            }
            return overallHash;
        }

        public static void HashTableToconfig(Dictionary<String, Object> cfgHash, String fileName)
        {
            try
            {
                // Empties the file first, because everything after this only appends.
                File.WriteAllText(fileName, string.Empty);
                foreach (string primaryKey in cfgHash.Keys)
                {
                    Console.WriteLine(primaryKey);
                    File.AppendAllText(fileName, "[" + primaryKey + "]" + Environment.NewLine);
                    // A value that isn't a string-keyed dictionary becomes null, and
                    // InnerHashToconfig then throws and logs, leaving only the header for that
                    // section.
                    Dictionary<String, Object> innerHash = cfgHash[primaryKey] as Dictionary<String, Object>;
                    InnerHashToconfig(innerHash, fileName);
                    File.AppendAllText(fileName, Environment.NewLine);

                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("ConfigParser - HashTableToconfig....." + ex.Message, false);
            }
        }
        private static void InnerHashToconfig(Dictionary<String, Object> innerHash, String fileName)
        {
            try
            {

                foreach (string secondaryKey in innerHash.Keys)
                {
                    // Each pair becomes one key=value line; a null value writes just "key=".
                    String data = secondaryKey + '=' + innerHash[secondaryKey];
                    File.AppendAllText(fileName, data + Environment.NewLine);
                }

            }
            catch (Exception ex)
            {
                Global.log.PrintText("ConfigParser - InnerHashToconfig....." + ex.Message, false);
            }
        }
        /// <summary>
        /// Appends the text as its own line; a null comment writes nothing.
        /// </summary>
        private static void commenttoconfig(String comment, String fileName)
        {
            try
            {


                if (comment != null)
                {
                    File.AppendAllText(fileName, comment + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("ConfigParser - commenttoconfig....." + ex.Message, false);
            }
        }
    }
}
