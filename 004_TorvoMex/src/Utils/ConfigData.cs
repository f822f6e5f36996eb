/*
 * Loads the monitoring configuration, a JSON array of type nodes, into memory and lets callers
 * read, add, update and delete entries before the whole array is written back. Each node is a
 * Hashtable with "NAME" (the type) and "Elements". Elements is either a Hashtable of settings,
 * possibly keyed by instance name, or an ArrayList of instance Hashtables identified by
 * "InstanceName". GetConfigElement, CheckIsMultiInstance and TypeWithConfiguration expect the
 * Hashtable form, while the delete, set and create methods work on the ArrayList form. Among the
 * editing methods only DeleteInstanceElement calls WriteConfigFile, and every method except the
 * constructor logs exceptions instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using JSONAdaptor;
using TorvoMex.Model;

namespace TorvoMex.Utils
{
    class ConfigData
    {
        /// <summary>
        /// Top-level array of type nodes. It is null when the file's JSON is not an array; every
        /// method then fails into its catch and returns its default.
        /// </summary>
        internal ArrayList _confData { get; set; }
        /// <summary>
        /// Reads the file at Global._conffilePath as UTF-16, the same encoding WriteConfigFile
        /// uses. A missing or unreadable file throws out of the constructor, since there is no
        /// catch here.
        /// </summary>
        public ConfigData()
        {
            string confData = System.IO.File.ReadAllText(Global._conffilePath, System.Text.Encoding.Unicode);
            _confData = JSONFormatter.Instance.ToObject(confData) as ArrayList;
        }

        /// <summary>
        /// Looks through every node whose NAME equals type, so a later matching node that has the
        /// key overrides an earlier one. If Elements holds a Hashtable under instance, the key is
        /// looked up there, otherwise directly in Elements. Only string values are returned; a
        /// missing key, null or non-string value gives null. For example, with Elements
        /// {"A":{"port":"5000"}}, ("X","A","port") returns "5000", while ("X",null,"port") searches
        /// Elements itself and finds nothing.
        /// </summary>
        internal string GetConfigElement(string type, string instance, string key)  
        {
            string value = null;
            Hashtable typeConfHash = null;
            Hashtable elements = null;

          try
          {
              foreach (Hashtable node in _confData)
              {
                  if (node["NAME"].ToString() == type)
                  {
                      // Elements in the ArrayList form gives null here, and the lookups that
                      // follow then throw into the catch.
                      elements = node["Elements"] as Hashtable;
                      if (instance!=null && elements.ContainsKey(instance) && elements[instance].GetType() == typeof(Hashtable))
                      {
                          typeConfHash = elements[instance] as Hashtable;
                      }
                      else
                      {
                          typeConfHash = elements;
                      }
                      if (typeConfHash.ContainsKey(key) && typeConfHash[key] != null && typeConfHash[key].GetType() == typeof(string))
                      {
                          value = typeConfHash[key].ToString();
                      }
                  }
              }
          }
          catch (Exception e)
          {
              MainWindow.PrintText("ErrorOn -> ConfigData::GetConfigElement :: Error Message - " + e.Message);
          }
            return value;
        }
        /// <summary>
        /// Removes the first entry whose InstanceName equals instance from the first node of that
        /// type that has an ArrayList of Elements. It drops the whole type node when its list
        /// becomes empty, then writes the file. The file is written even when nothing matched.
        /// </summary>
        internal void DeleteInstanceElement(string type, string instance)
        {
            int deleteIndex = -1;
            ArrayList elementsList = null;
            try
            {
                foreach (Hashtable node in _confData)
                {
                    if (node["NAME"].ToString() == type)
                    {
                        elementsList = node["Elements"] as ArrayList;
                        if (elementsList != null)
                        {
                            for (int i = 0; i < elementsList.Count; i++)
                            {
                                Hashtable instanceNode = elementsList[i] as Hashtable;
                                if (instanceNode.ContainsKey("InstanceName") && instanceNode["InstanceName"].ToString() == instance)
                                {
                                    deleteIndex = i;
                                    break;
                                }
                            }
                            if (deleteIndex > -1)
                            {
                                elementsList.RemoveAt(deleteIndex);
                            }

                            if (elementsList.Count == 0)
                            {
                                // Removing from _confData while the foreach is running would break
                                // the enumeration on its next step; the break that follows
                                // prevents that.
                                _confData.Remove(node);
                            }
                            break;
                        }
                    }
                }
                WriteConfigFile();
            }
            catch (Exception e)
            {
                MainWindow.PrintText("ErrorOn -> ConfigData::DeleteInstanceElement :: Error Message - " + e.Message);
            }
        }
        /// <summary>
        /// Checks only the first key the matching type's Hashtable yields, and that order is not
        /// defined. The result is true when that key's value is itself a Hashtable, that is,
        /// settings grouped per instance. Empty Elements gives false. A null first value or
        /// ArrayList Elements throws into the catch and returns what was found so far. Once true, a
        /// later matching node cannot set it back to false.
        /// </summary>
        internal bool CheckIsMultiInstance(string type)
        {
            bool isMultiInstance = false;
            try
            {
                foreach (Hashtable node in _confData)
                {
                    if (node["NAME"].ToString() == type)
                    {
                        Hashtable typeInstanceHash = node["Elements"] as Hashtable;
                       foreach(string instanceKey in typeInstanceHash.Keys)
                       {
                            if (!typeInstanceHash.ContainsKey(instanceKey) || typeInstanceHash[instanceKey].GetType() != typeof(Hashtable))
                            {
                                break;
                            }
                           isMultiInstance = true;
                           break;
                            
                       }                                             
                    }
                }                
            }
            catch (Exception e)
            {
                MainWindow.PrintText("ErrorOn -> ConfigData::CheckIsMultiInstance :: Error Message - " + e.Message);
            }
            return isMultiInstance;
        }

        /// <summary>
        /// True when any node of this type has a non-empty Hashtable of Elements. A node whose
        /// Elements is an ArrayList makes the count check throw; the exception is logged and the
        /// result found before it is returned.
        /// </summary>
        internal bool TypeWithConfiguration(string type)
        {
            bool isConfig = false;
            try
            {
                foreach (Hashtable node in _confData)
                {
                    if (node["NAME"].ToString() == type)
                    {
                        Hashtable typeInstanceHash = node["Elements"] as Hashtable;
                        if (typeInstanceHash.Count > 0)
                        {
                            isConfig = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MainWindow.PrintText("ErrorOn -> ConfigData::TypeWithConfiguration :: Error Message - " + e.Message);
            }
            return isConfig;
        }

        /// <summary>
        /// Sets one value on the named instance in the type's ArrayList of Elements, adding the
        /// instance, and the type node when none exists. With isencrypt true the value is stored
        /// encrypted under "encrypted."+key, but only when Global._secValue is set; otherwise
        /// nothing is stored, though the instance still counts as found. With isencrypt false the
        /// value is stored as given under key, null included. Only memory changes; WriteConfigFile
        /// persists it.
        /// </summary>
        internal void SetConfigElement(string type, string instance, string key, string value, bool isencrypt = true)
        {
            try
            {
                bool instanceExist = false;
                bool typeExist = false;
                ArrayList instances = null;

                foreach (Hashtable eachConfig in _confData)
                {
                    if (eachConfig["NAME"].ToString() == type)
                    {
                        typeExist = true;
                        instances = eachConfig["Elements"] as ArrayList;
                        if (instances != null)
                        {
                            // Scanning goes on through all type nodes, so instances ends up as the
                            // list of the last matching node.
                            for (int i = 0; i < instances.Count; i++)
                            {
                                Hashtable eachInstance = instances[i] as Hashtable;
                                if (eachInstance.ContainsKey("InstanceName") && eachInstance["InstanceName"].ToString() == instance)
                                {
                                    // Common key value pair
                                    if (isencrypt)
                                    {
                                        if (!string.IsNullOrEmpty(Global._secValue))
                                        {
                                            // Encrypt returns an empty string for an empty value,
                                            // so an empty credential is stored as an empty
                                            // "encrypted." entry.
                                            eachInstance["encrypted."+key] = AES.Encrypt(value, Global._secValue, "SHA256");
                                        }
                                    }
                                    else
                                    {
                                        eachInstance[key] = value;
                                    }
                                    instanceExist = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                // A new instance entry is added to instances, and a type node holding that list is
                // created only when no node has this NAME.
                if (!instanceExist)
                {
                    if (instances == null)
                    {
                        instances = new ArrayList();
                    }
                    Hashtable instanceHash = new Hashtable();
                    instanceHash["InstanceName"] = instance;
                    if (isencrypt)
                    {
                        if (!string.IsNullOrEmpty(Global._secValue))
                        {
                            instanceHash["encrypted."+key] = AES.Encrypt(value, Global._secValue,"SHA256");
                        }
                    }
                    else
                    {
                        instanceHash[key] = value;
                    }
                    instances.Add(instanceHash);
                    if (!typeExist)
                    {
                        Hashtable confHash = new Hashtable();
                        confHash.Add("NAME", type);
                        confHash.Add("Elements", instances);
                        _confData.Add(confHash);
                    }
                }
            }
            catch (Exception e)
            {
                MainWindow.PrintText("ErrorOn -> ConfigData::SetConfigElement :: Error Message - " + e.Message);
            }
        }
        /// <summary>
        /// Works like the overload above but changes nothing when key or value is null. Calls with
        /// five string arguments bind here and encrypt by default; a bool in the fifth position
        /// selects the other overload instead.
        /// </summary>
        internal void SetConfigElement(string type, string instance, string hostName,string key, string value, bool isencrypt = true)
        {
            bool instanceExist = false;
            bool typeExist = false;
            ArrayList instances = null;

            try
            {
                if (key != null && value != null)
                {
                    foreach (Hashtable eachConfig in _confData)
                    {
                        if (eachConfig["NAME"].ToString() == type)
                        {
                            typeExist = true;
                            instances = eachConfig["Elements"] as ArrayList;
                            if (instances != null)
                            {
                                for (int i = 0; i < instances.Count; i++)
                                {
                                    Hashtable eachInstance = instances[i] as Hashtable;
                                    if (eachInstance.ContainsKey("InstanceName") && eachInstance["InstanceName"].ToString() == instance)
                                    {
                                        // Common key value pair
                                        if (isencrypt)
                                        {
                                            if (!string.IsNullOrEmpty(Global._secValue))
                                            {
                                                eachInstance["encrypted." + key] = AES.Encrypt(value, Global._secValue, "SHA256");
                                            }
                                        }
                                        else
                                        {
                                            eachInstance[key] = value;
                                        }
                                        instanceExist = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    if (!instanceExist)
                    {
                        if (instances == null)
                        {
                            instances = new ArrayList();
                        }
                        Hashtable instanceHash = new Hashtable();
                        instanceHash["InstanceName"] = instance;
                        if (isencrypt)
                        {
                            if (!string.IsNullOrEmpty(Global._secValue))
                            {
                                instanceHash["encrypted."+key] = AES.Encrypt(value, Global._secValue,"SHA256");
                            }
                        }
                        else
                        {
                            instanceHash[key] = value;
                        }
                        instances.Add(instanceHash);
                        if (!typeExist)
                        {
                            Hashtable confHash = new Hashtable();
                            confHash.Add("NAME", type);
                            confHash.Add("Elements", instances);
                            _confData.Add(confHash);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MainWindow.PrintText("ErrorOn -> ConfigData::SetConfigElement with hostname :: Error Message - " + e.Message);
            }
        }

        /// <summary>
        /// True when a node of this type lists an instance with the same InstanceName and a plain
        /// "host" entry equal to hostName; an instance whose host is stored only in encrypted form
        /// never matches. Both compare by exact, case-sensitive text.
        /// </summary>
        public bool CheckInstanceIsPresent(string type, string instanceName, string hostName)
        {
            ArrayList instances = null;

            try
            {
                foreach (Hashtable eachConfig in _confData)
                {
                    if (eachConfig["NAME"].ToString() == type)
                    {
                        instances = eachConfig["Elements"] as ArrayList;
                        if (instances != null)
                        {
                            for (int i = 0; i < instances.Count; i++)
                            {
                                Hashtable eachInstance = instances[i] as Hashtable;
                                if (eachInstance.ContainsKey("InstanceName") && eachInstance["InstanceName"].ToString() == instanceName
                                    && eachInstance.ContainsKey("host") && eachInstance["host"].ToString() == hostName)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MainWindow.PrintText("ErrorOn -> ConfigData::CheckInstanceIsPresent :: Error Message - " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Appends a new instance entry built from the model without looking for an existing entry
        /// of that name, so calling it twice gives two entries. Auth type and host are stored as
        /// plain text and the port encrypted. User name and password are encrypted only when
        /// AuthType is exactly "User Name and Password"; otherwise "isWinAuth" is set to "true". An
        /// empty Global._secValue makes Encrypt throw, so nothing is added. Only memory changes.
        /// </summary>
        public void CreateInstanceConfiguration(string type, string instanceName,string hostName,Model.MonitorInstanceModel monitorInstanceData)
        {
            try
            {
                Hashtable instanceConfigData = new Hashtable();
                instanceConfigData.Add("InstanceName", instanceName);
                instanceConfigData.Add("authtype", monitorInstanceData.AuthType);
                instanceConfigData.Add("host", monitorInstanceData.Host);
                instanceConfigData.Add("encrypted.port", AES.Encrypt(monitorInstanceData.Port,Global._secValue,"SHA256"));
                if (monitorInstanceData.AuthType == "User Name and Password")
                {
                    instanceConfigData.Add("encrypted.username", AES.Encrypt(monitorInstanceData.UserName,Global._secValue,"SHA256"));
                    instanceConfigData.Add("encrypted.password", AES.Encrypt(monitorInstanceData.Password,Global._secValue,"SHA256"));
                }
                else
                {
                    instanceConfigData.Add("isWinAuth", "true");
                }

                ArrayList instances = null;
                bool typeExist = false;
                foreach (Hashtable node in _confData)
                {
                    // No break here, so the last node with this NAME supplies the list.
                    if (node["NAME"].ToString() == type)
                    {
                        typeExist = true;
                        instances = node["Elements"] as ArrayList;
                    }
                }

                if (instances == null)
                {
                    instances = new ArrayList();
                }
                instances.Add(instanceConfigData);

                if (!typeExist)
                {
                    Hashtable conf_data = new Hashtable();
                    conf_data.Add("NAME", type);
                    conf_data.Add("Elements", instances);
                    _confData.Add(conf_data);
                }
            }
            catch (Exception e)
            {
                MainWindow.PrintText("ErrorOn -> ConfigData::CreateInstanceConfiguration :: Error Message - " + e.Message);
            }
        }

        /// <summary>
        /// Serializes the whole in-memory array and overwrites the file in UTF-16, matching what
        /// the constructor reads. A failure is only logged, so callers cannot tell that the save
        /// did not happen.
        /// </summary>
        internal void WriteConfigFile()
        {
            try
            {
                string confData = JSONFormatter.Instance.ToJSON(_confData);
                System.IO.File.WriteAllText(Global._conffilePath, confData, System.Text.Encoding.Unicode);
            }
            catch (Exception e)
            {
                MainWindow.PrintText("ErrorOn -> ConfigData::WriteConfigFile :: Error Message - " + e.Message);
            }

        }

       
    }
}
