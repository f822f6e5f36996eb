/*
 * Holds one monitored database instance's connection details and moves them between three places:
 * a Hashtable read from configuration (the constructor, which decrypts a field when its encrypted
 * form is present), the shared configuration object Global._cfgData (SaveConfiguration), and a
 * per-instance JSON text file (SaveToFile). ConnectionTest picks an SQL Server or MySQL check by
 * Type. The SQL Server check stores the server's reply in _configHash, and both save methods read
 * the version from it, so running that test before saving is what gets a version persisted. Only
 * AuthType and IsConnectionTest raise PropertyChanged for data binding.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using MySqlConnector;
using TorvoMex.Interfaces;
using TorvoMex.Utils;

namespace TorvoMex.Model
{
    class MonitorInstanceModel : IMonitorInstance, INotifyPropertyChanged
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Host { get; set; }
        public string Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Kept as text, not bool; the Hashtable constructor sets it to "true" unless the source
        /// supplies another value, and SaveToFile always writes "true" whatever it holds.
        /// </summary>
        public string IsDiscovered { get; set; }

        private string _authType { get; set; }
        private bool _isConnectionTest { get; set; }
        /// <summary>
        /// Reply from the SQL Server connection test. Only MSSQLConnectionTest assigns it, and
        /// SaveConfiguration and SaveToFile read its "version" entry. It stays null on a new
        /// object, after a MySQL test and in clones.
        /// </summary>
        private Hashtable _configHash { get; set; }
        /// <summary>
        /// Read from and written to the "CAN" key; the Hashtable constructor defaults it to an
        /// empty string, and it is passed to the SQL Server test alongside Name and Host.
        /// </summary>
        public string NetworkName { get; set; }
        public bool IsPassiveNode { get; set; }
        public bool IsClustered { get; set; }
        /// <summary>
        /// Compared by exact text elsewhere: "SQL Server Authentication" makes credentials visible
        /// and saved, "Windows Authentication" selects integrated login in the SQL Server test, and
        /// any other value is saved with empty credentials just like Windows.
        /// </summary>
        public string AuthType
        {
            get
            {
                return _authType;
            }
            set
            {
                _authType = value;
                OnPropertyChanged("AuthType");
            }
        }
        public bool IsConnectionTest
        {
            get
            {
                return _isConnectionTest;
            }
            set
            {
                _isConnectionTest = value;
                OnPropertyChanged("IsConnectionTest");
            }
        }
        public MonitorInstanceModel()
        {

        }

        public MonitorInstanceModel(string nameVal)
        {
            Name = nameVal;
        }

        public MonitorInstanceModel(string type, string authType)
        {
            Type = type;
            AuthType = authType;
        }

        /// <summary>
        /// True only for the exact text "SQL Server Authentication"; null or any other value gives
        /// false. Being computed, it raises no change event of its own when AuthType changes.
        /// </summary>
        public bool IsCredentialVisible
        {
            get
            {
                if (AuthType != "SQL Server Authentication")
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Copies the eight connection fields into a new object. IsDiscovered, IsClustered,
        /// IsPassiveNode, IsConnectionTest and the cached test reply are not copied, so a clone
        /// reports no version until it is tested again. Setting AuthType on the clone raises the
        /// clone's own PropertyChanged.
        /// </summary>
        public IMonitorInstance CloneInstanceModel()
        {
            MonitorInstanceModel instanceModel = null;
            instanceModel = new MonitorInstanceModel();
            instanceModel.AuthType = AuthType;
            instanceModel.Host = Host;
            instanceModel.Name = Name;
            instanceModel.Password = Password;
            instanceModel.Port = Port;
            instanceModel.Type = Type;
            instanceModel.UserName = UserName;
            instanceModel.NetworkName = NetworkName;
            return instanceModel;
        }

        /// <summary>
        /// Resets to null the same eight fields that CloneInstanceModel copies; the AuthType
        /// assignment notifies listeners. The flags and the cached test reply keep their values.
        /// </summary>
        public void ClearInstanceModel()
        {
            AuthType = null;
            Host = null;
            Name = null;
            Password = null;
            Port = null;
            Type = null;
            UserName = null;
            NetworkName = null;
        }

        /// <summary>
        /// Every field first gets a default (Host "localhost", IsDiscovered "true", the rest
        /// empty). Then each of host, port, username, password, IsDiscovered and authtype is taken
        /// from "encrypted.&lt;key&gt;" when that entry is non-empty, decrypted with
        /// Global._secValue, and otherwise from the plain key. For example
        /// {"InstanceName":"A","port":"5000"} gives Port "5000" and Host "localhost". A missing
        /// InstanceName, a non-Hashtable dataObj, or Decrypt throwing because Global._secValue is
        /// empty jumps to the catch and leaves the later fields at their defaults.
        /// </summary>
        public MonitorInstanceModel(string typeval, Object dataObj)
        {
            try
            {
                if (dataObj != null)
                {
                    
                    Hashtable instanceHash = null;
                    string encrypt_host=null;
                    string encrypt_port=null;
                    string encrypt_username=null;
                    string encrypt_password = null;
                    string encrypt_isdiscovered =null;
                    string encrypt_authtype = null;
                    instanceHash = dataObj as Hashtable;
                    Name = instanceHash["InstanceName"].ToString();
                    Type = typeval;
                    NetworkName = "";
                    if (instanceHash.ContainsKey("CAN"))
                    {
                        NetworkName = instanceHash["CAN"].ToString();
                    }
                    MainWindow.PrintText("MonitorInstanceModel :: Instance name - " + Name + " : Network name - " + NetworkName);
                    // Needs the key to be present and its text to equal "true" ignoring case, so
                    // "True" and "TRUE" count, while a missing key or "1" gives false.
                    IsClustered = (instanceHash.ContainsKey("IsClustered") == true) && (String.Equals(instanceHash["IsClustered"].ToString(), "true", StringComparison.OrdinalIgnoreCase) == true);
                    IsPassiveNode = false; // Always list all clustered instance when viewing instance list
                    Host = "localhost";
                    Port = "";
                    UserName = "";
                    Password = "";
                    IsDiscovered = "true";
                    AuthType = "";
                    
                    if (instanceHash.ContainsKey("encrypted.host")) {
                        encrypt_host = instanceHash["encrypted.host"].ToString();
                    }
                    // An empty encrypted value counts as absent and falls back to the plain key;
                    // the same two-step lookup repeats for every field below.
                    if(!string.IsNullOrEmpty(encrypt_host))
                    {
                        Host = AES.Decrypt(encrypt_host, Global._secValue, "SHA256");
                    }
                    else if(instanceHash.ContainsKey("host") )
                    {
                        Host = instanceHash["host"].ToString();
                    }
                    if (instanceHash.ContainsKey("encrypted.port"))
                    {
                        encrypt_port = instanceHash["encrypted.port"].ToString();
                    }
                    if (!string.IsNullOrEmpty(encrypt_port))
                    {
                        Port = AES.Decrypt(encrypt_port, Global._secValue, "SHA256");
                    }
                    else if (instanceHash.ContainsKey("port"))
                    {
                        Port = instanceHash["port"].ToString();
                    }
                    if (instanceHash.ContainsKey("encrypted.username"))
                    {
                        encrypt_username = instanceHash["encrypted.username"].ToString();
                    }
                    if (!string.IsNullOrEmpty(encrypt_username))
                    {
                        UserName = AES.Decrypt(encrypt_username, Global._secValue, "SHA256");
                    }
                    else if (instanceHash.ContainsKey("username"))
                    {
                        UserName = instanceHash["username"].ToString();
                    }
                    if (instanceHash.ContainsKey("encrypted.password"))
                    {
                        encrypt_password = instanceHash["encrypted.password"].ToString();
                    }
                    if (!string.IsNullOrEmpty(encrypt_password))
                    {
                        Password = AES.Decrypt(encrypt_password, Global._secValue, "SHA256");
                    }
                    else if (instanceHash.ContainsKey("password"))
                    {
                        Password = instanceHash["password"].ToString();
                    }
                    if (instanceHash.ContainsKey("encrypted.IsDiscovered"))
                    {
                        encrypt_isdiscovered = instanceHash["encrypted.IsDiscovered"].ToString();
                    }
                    if (!string.IsNullOrEmpty(encrypt_isdiscovered))
                    {
                        IsDiscovered = AES.Decrypt(encrypt_isdiscovered, Global._secValue, "SHA256");
                    }
                    else if (instanceHash.ContainsKey("IsDiscovered"))
                    {
                        IsDiscovered = instanceHash["IsDiscovered"].ToString();
                    }
                    if (instanceHash.ContainsKey("encrypted.authtype"))
                    {
                        encrypt_authtype = instanceHash["encrypted.authtype"].ToString();
                    }
                    if (!string.IsNullOrEmpty(encrypt_authtype))
                    {
                        AuthType = AES.Decrypt(encrypt_authtype, Global._secValue, "SHA256");
                    }
                    else if (instanceHash.ContainsKey("authtype"))
                    {
                        AuthType = instanceHash["authtype"].ToString();
                    }

                }
            }
            catch (Exception e)
            {
                MainWindow.PrintText("MonitorInstanceModel :: Exception -> " + e.Message);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The delegate is copied to a local first, so a handler removed on another thread between
        /// the null check and the call cannot leave it null.
        /// </summary>
        private void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name)); 
            }
        }

        /// <summary>
        /// Dispatches on the exact, case-sensitive Type: "SQLINSIGHT" runs the SQL Server test,
        /// "MYSQL" the MySQL test, and anything else, null included, returns false without trying
        /// to connect.
        /// </summary>
        public bool ConnectionTest()
        {
            if(Type == "SQLINSIGHT")
            {
                return MSSQLConnectionTest();
            }
            else if (Type == "MYSQL")
            {
                return MySQLConnectionTest();
            }
            return false;
        }

        /// <summary>
        /// Writes this instance into the shared configuration held by Global._cfgData and then into
        /// its own file. Nothing goes into the configuration unless both Type and Name are set, but
        /// SaveToFile is still called. This method changes only the in-memory configuration; it
        /// does not call WriteConfigFile.
        /// </summary>
        public void SaveConfiguration()
        {
			
            try
            {
                string typeVal = null;
                string nameVal = null;
                string versionVal = null;

                typeVal = Type;
                nameVal = Name;

                if (typeVal != null && nameVal != null)
                {
                    // Host and port go through the overload that takes a host argument,
                    // unencrypted. That overload ignores null values, so a null Port leaves any
                    // stored port untouched.
                    Global._cfgData.SetConfigElement(typeVal, nameVal, Host, "host", Host, false);
                    Global._cfgData.SetConfigElement(typeVal, nameVal, Host, "port", Port, false);

                    if (AuthType == "SQL Server Authentication")
                    {
                        // These five-argument calls bind to the host-aware overload with its
                        // default of encrypting, so the values land under "encrypted.username" and
                        // "encrypted.password", and only when Global._secValue is set. Encrypting
                        // an empty string yields an empty string, which is what the other branches
                        // store.
                        Global._cfgData.SetConfigElement(typeVal, nameVal, Host, "username", UserName);
                        Global._cfgData.SetConfigElement(typeVal, nameVal, Host, "password", Password);
                    }
                    else if (AuthType == "Windows Authentication")
                    {
                        Global._cfgData.SetConfigElement(typeVal, nameVal, Host, "username", "");
                        Global._cfgData.SetConfigElement(typeVal, nameVal, Host, "password", "");
                    }
                    else
                    {
                        Global._cfgData.SetConfigElement(typeVal, nameVal, Host, "username", "");
                        Global._cfgData.SetConfigElement(typeVal, nameVal, Host, "password", "");
                    }

                    // The auth type is stored encrypted too, under "encrypted.authtype", the key
                    // the Hashtable constructor reads back; a null AuthType is skipped.
                    Global._cfgData.SetConfigElement(typeVal, nameVal, Host, "authtype", AuthType);

                    // The version comes from the last SQL Server connection test. When there is no
                    // cached reply, the plain "version" entry is set to an empty string. When the
                    // reply's version is empty, nothing is written.
                    if (_configHash != null && _configHash.Contains("version") && _configHash["version"] != null)
                    {
                        versionVal = _configHash["version"].ToString();
                        if (!string.IsNullOrEmpty(versionVal))
                        {
                            // The trailing false here selects the overload without a host
                            // argument, which stores the value unencrypted under "version".
                            Global._cfgData.SetConfigElement(Type, Name, "version", versionVal, false);
                        }
                    }
                    else
                    {
                        Global._cfgData.SetConfigElement(Type, Name, "version", "", false); // remove version info for passive cluster node
                    }
                }
                SaveToFile();
            }
            catch (Exception e)
            {
                MainWindow.PrintText("SaveConfiguration :: Error Message - " + e.Message);
            }
        }
      
        public void SaveToFile()
        {
            try
            {
                string typeVal = null;
                string nameVal = null;
                string versionVal = null;
                typeVal = Type;
                nameVal = Name;

                Dictionary<string, object> dictInstanceObj = new Dictionary<string, object>();
               
                dictInstanceObj.Add("host", Host);
                dictInstanceObj.Add("InstanceName", Name);
                // Always saved as "true", regardless of the IsDiscovered property's current value.
                dictInstanceObj.Add("IsDiscovered", "true");

                MainWindow.PrintText("MSSQL :: while saving to file :: Instance Name - " + nameVal + " : Network Name - " + NetworkName);
                if (!string.IsNullOrEmpty(NetworkName))
                {
                    dictInstanceObj.Add("CAN", NetworkName); 
                }
                else
                {
                    dictInstanceObj.Add("CAN", ""); 
                }
                // A "version" key is written only when a cached test reply has one (its text,
                // possibly empty) or when this is a passive node (empty). Otherwise the key is
                // left out of the file.
                if (_configHash != null && _configHash.Contains("version") && _configHash["version"] != null)
                {
                    versionVal = _configHash["version"].ToString();
                    if (!string.IsNullOrEmpty(versionVal))
                    {
                        dictInstanceObj.Add("version", versionVal);
                    }
                    else
                    {
                        dictInstanceObj.Add("version", "");
                    }
                }
                else if (IsPassiveNode)
                {
                    dictInstanceObj.Add("version", "");
                }
                if (!string.IsNullOrEmpty(AuthType))
                {
                    dictInstanceObj.Add("encoded.authtype", Base64.Base64EncodeUnicode(AuthType));
                }
                else
                {
                    dictInstanceObj.Add("encoded.authtype", "");
                }
                if (!string.IsNullOrEmpty(UserName))
                {
                    dictInstanceObj.Add("encoded.username", Base64.Base64EncodeUnicode(UserName));
                }
                else
                {
                    dictInstanceObj.Add("encoded.username", "");
                }
                if (!string.IsNullOrEmpty(Password))
                {
                    dictInstanceObj.Add("encoded.password", Base64.Base64EncodeUnicode(Password));
                }
                else
                {
                    dictInstanceObj.Add("encoded.password", "");
                }

                string result = JSONAdaptor.JSONFormatter.Instance.ToJSON(dictInstanceObj);
                if (!string.IsNullOrEmpty(result))
                {
                    string filePath = Global._appsDir + "SQLINSIGHT_@" + nameVal + ".txt";
                    System.IO.File.WriteAllText(filePath, result, System.Text.Encoding.Unicode);
                    MainWindow.PrintText("MSSQL :: Successfully persisted credentials for " + nameVal);
                }
                else
                {
                    MainWindow.PrintText("MSSQL :: Unable to persist credentials for " + nameVal);
                }
            }
            catch (Exception e)
            {
                MainWindow.PrintText("SaveToFile :: Error Message - " + e.Message);
            }
        }

        /// <summary>
        /// Builds an SQL Server check from the current fields and keeps its reply in _configHash,
        /// replacing any earlier reply, null included. Success needs a non-null AuthType and a
        /// reply with a non-empty "version"; only then is a message box shown. With a null AuthType
        /// nothing is attempted and false is returned, and other failures show no message box.
        /// </summary>
        bool MSSQLConnectionTest()
        {
            bool connectionStatus = false;
            bool isWindowsAuth = false;
            try
            {
                string version = null;
                if ( AuthType != null)
                {
                    // Any AuthType other than exactly "Windows Authentication" is tested with the
                    // user name and password.
                    if (AuthType == "Windows Authentication")
                    {
                        isWindowsAuth = true;
                    }
                    TorvoMex.Utils.SQLConnectionTest sqlConnectionTest = new Utils.SQLConnectionTest(Name, Host, Port, UserName, Password, isWindowsAuth, NetworkName);
                    _configHash = sqlConnectionTest.ConnecttoMSSQLGetVersion();
                    if (_configHash != null && _configHash.ContainsKey("version"))
                    {
                        version = _configHash["version"].ToString();
                        if (!string.IsNullOrEmpty(version))
                        {
                            connectionStatus =true;
                            System.Windows.MessageBox.Show("Successfully Connected to MSSQL Instance!", "MSSQL Connection Successful", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                            MainWindow.PrintText("MSSQLConnectionTest :: Connection Successful. version - " + version);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MainWindow.PrintText("ErrorOn -> MSSQLConnectionTest :: Error Message -> " + e.Message);
            }
            return connectionStatus;
        }

        /// <summary>
        /// Opens a connection to Host and Port (the server's default port when empty) with the
        /// user name and password, and tells the result in a message box.
        /// </summary>
        bool MySQLConnectionTest()
        {
            bool connectionStatus = false;
            try
            {
                MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder();
                builder.Server = Host ?? String.Empty;
                if (!string.IsNullOrEmpty(Port))
                {
                    // uint.Parse throws for text such as "abc" or "-1"; the catch below reports
                    // that in an error message box like any connection failure.
                    builder.Port = uint.Parse(Port);
                }
                builder.UserID = UserName ?? String.Empty;
                builder.Password = Password ?? String.Empty;
                using (MySqlConnection connection = new MySqlConnection(builder.ConnectionString))
                {
                    // Open throws on any failure, so reaching the next line means the connection
                    // succeeded, and the using block closes it again. Unlike the SQL Server test,
                    // this one leaves _configHash untouched.
                    connection.Open();
                    connectionStatus = true;
                    System.Windows.MessageBox.Show("Successfully Connected to MySQL Instance!", "MySQL Connection Successful", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                    MainWindow.PrintText("MySQLConnectionTest :: Connection Successful. version - " + connection.ServerVersion);
                }
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show(e.Message, "MySQL Connection Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                MainWindow.PrintText("ErrorOn -> MySQLConnectionTest :: Error Message -> " + e.Message);
            }
            return connectionStatus;
        }
              
    }


}
