/*
 * Holds one SQL Server instance's connection settings as strings. The data-driven constructors
 * read these from a Hashtable. When the "encrypted."-prefixed key is present, they take its value
 * and decrypt it with AES.Decrypt and Global._secValue; otherwise they use the plain key. The
 * two-argument constructor leaves type null and the three-argument one records it. Apart from
 * that, both read the same keys and apply the same defaults. Decrypted values, password included,
 * are kept in the properties as plain text.
 */
using System;
using System.Collections;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;
using JSONAdaptor;

namespace TorvoMex.Utils
{
    public class SQLInstance
    {
        public string name { get; set; }
        public string type { get; set; }
        public string host { get; set; }
        public string port { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        /// <summary>
        /// Stored as text, and set to "false" when the Hashtable has neither form of the key.
        /// </summary>
        public string IsDiscovered { get; set; }
        /// <summary>
        /// Read from the lowercase key "authtype". Defaults to "Windows Authentication" when
        /// neither form of the key is present.
        /// </summary>
        public string authType { get; set; }
        public SQLInstance()
        {
        }
        /// <summary>
        /// Only name is set. Every other property stays null, with no defaults applied.
        /// </summary>
        public SQLInstance(string nameVal)
        {
            name = nameVal;
        }
        /// <summary>
        /// Reads each setting from a Hashtable, and the "encrypted." key wins over the plain key.
        /// If dataObj is null, every field stays null, including name. If dataObj is not a
        /// Hashtable, or a decryption throws, the exception is logged. Every field after the
        /// failing one then stays null, so the IsDiscovered and authType defaults are not applied
        /// either.
        /// </summary>
        public SQLInstance(string nameVal, object dataObj)
        {
            try
            {
                if (dataObj != null)
                {
                    // The as cast gives null for a non-Hashtable. The first ContainsKey call then
                    // throws, and that exception is what gets logged, with name already set.
                    Hashtable data = dataObj as Hashtable;
                    name = nameVal;
                    type = null;
                    // Keys are matched with the Hashtable's own comparer. With the default
                    // comparer, "Host" would not match "host".
                    if (data.ContainsKey("encrypted.host"))
                    {
                        // When both the encrypted and the plain key exist, only the encrypted one
                        // is read.
                        host = AES.Decrypt(data["encrypted.host"].ToString(), Global._secValue, "SHA256");
                    }
                    else if (data.ContainsKey("host"))
                    {
                        host = data["host"].ToString();
                    }
                    // host, port, username and password get no default, so keys that are absent
                    // leave them null.
                    if (data.ContainsKey("encrypted.port"))
                    {
                        port = AES.Decrypt(data["encrypted.port"].ToString(), Global._secValue, "SHA256");
                    }
                    else if (data.ContainsKey("port"))
                    {
                        port = data["port"].ToString();
                    }
                    if (data.ContainsKey("encrypted.username"))
                    {
                        username = AES.Decrypt(data["encrypted.username"].ToString(), Global._secValue, "SHA256");
                    }
                    else if (data.ContainsKey("username"))
                    {
                        username = data["username"].ToString();
                    }
                    if (data.ContainsKey("encrypted.password"))
                    {
                        password = AES.Decrypt(data["encrypted.password"].ToString(), Global._secValue, "SHA256");
                    }
                    else if (data.ContainsKey("password"))
                    {
                        password = data["password"].ToString();
                    }
                    if (data.ContainsKey("encrypted.IsDiscovered"))
                    {
                        IsDiscovered = AES.Decrypt(data["encrypted.IsDiscovered"].ToString(), Global._secValue, "SHA256");
                    }
                    else if (data.ContainsKey("IsDiscovered"))
                    {
                        IsDiscovered = data["IsDiscovered"].ToString();
                    }
                    else
                    {
                        IsDiscovered = "false";
                    }
                    if (data.ContainsKey("encrypted.authtype"))
                    {
                        authType = AES.Decrypt(data["encrypted.authtype"].ToString(), Global._secValue, "SHA256");
                    }
                    else if (data.ContainsKey("authtype"))
                    {
                        authType = data["authtype"].ToString();
                    }
                    else
                    {
                        authType = "Windows Authentication";
                    }
                }
            }
            catch (Exception e)
            {
                MainWindow.PrintText("SQLInstance :: Constructor :: Error Message -> " + e.Message);
            }
        }
        /// <summary>
        /// Uses the same key handling as the two-argument constructor, and also records type. A
        /// null dataObj leaves every property null, name and type included. With a non-Hashtable
        /// dataObj, name and type are set, the first ContainsKey call throws and is logged, and the
        /// rest stay null.
        /// </summary>
        public SQLInstance(string typeval, string nameVal, object dataObj)
        {
            try
            {
                if (dataObj != null)
                {
                    Hashtable data = dataObj as Hashtable;
                    name = nameVal;
                    type = typeval;
                    if (data.ContainsKey("encrypted.host"))
                    {
                        host = AES.Decrypt(data["encrypted.host"].ToString(), Global._secValue, "SHA256");
                    }
                    else if (data.ContainsKey("host"))
                    {
                        host = data["host"].ToString();
                    }
                    if (data.ContainsKey("encrypted.port"))
                    {
                        port = AES.Decrypt(data["encrypted.port"].ToString(), Global._secValue, "SHA256");
                    }
                    else if (data.ContainsKey("port"))
                    {
                        port = data["port"].ToString();
                    }
                    if (data.ContainsKey("encrypted.username"))
                    {
                        username = AES.Decrypt(data["encrypted.username"].ToString(), Global._secValue, "SHA256");
                    }
                    else if (data.ContainsKey("username"))
                    {
                        username = data["username"].ToString();
                    }
                    if (data.ContainsKey("encrypted.password"))
                    {
                        password = AES.Decrypt(data["encrypted.password"].ToString(), Global._secValue, "SHA256");
                    }
                    else if (data.ContainsKey("password"))
                    {
                        password = data["password"].ToString();
                    }
                    // If decryption throws for any earlier field, these defaults are skipped and
                    // IsDiscovered and authType stay null.
                    if (data.ContainsKey("encrypted.IsDiscovered"))
                    {
                        IsDiscovered = AES.Decrypt(data["encrypted.IsDiscovered"].ToString(), Global._secValue, "SHA256");
                    }
                    else if (data.ContainsKey("IsDiscovered"))
                    {
                        IsDiscovered = data["IsDiscovered"].ToString();
                    }
                    else
                    {
                        IsDiscovered = "false";
                    }
                    if (data.ContainsKey("encrypted.authtype"))
                    {
                        authType = AES.Decrypt(data["encrypted.authtype"].ToString(), Global._secValue, "SHA256");
                    }
                    else if (data.ContainsKey("authtype"))
                    {
                        authType = data["authtype"].ToString();
                    }
                    else
                    {
                        authType = "Windows Authentication";
                    }
                }
            }
            catch (Exception e)
            {
                MainWindow.PrintText("SQLInstance :: Constructor with type :: Error Message -> " + e.Message);
            }
        }
    }
}
