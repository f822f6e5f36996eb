/*
 * Builds a monitor configuration description from a loosely typed Hashtable. The constructor
 * copies the name, the string list under "AuthType" into an observable collection, and the
 * "Description" and "Caption" text; errors are logged rather than thrown.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using TorvoMex.Interfaces;

namespace TorvoMex.Model
{
    class MonitorConfigurationModel : IMonitorConfiguration
    {
        public string Name{get; set;}
        public string Description { get; set; }
        public string Caption { get; set; }
        public ObservableCollection<string> AuthTypes { get; set; }

        public MonitorConfigurationModel()
        {

        }

        /// <summary>
        /// configObj must be a Hashtable holding an "AuthType" ArrayList of strings plus
        /// "Description" and "Caption". A missing key, a non-string list item or a non-Hashtable
        /// object throws inside the try, is logged, and leaves the later properties unset. A null
        /// configObj yields only Name and an empty AuthTypes.
        /// </summary>
        public MonitorConfigurationModel(string name, Object configObj)
        {
            Hashtable monConfigHash = null;
            ArrayList authTypeNameList = null;
            try
            {
                // Created before anything can throw, so AuthTypes is never null once this
                // constructor has run.
                AuthTypes = new ObservableCollection<string>();
                Name = name;
                if (configObj != null)
                {
                    monConfigHash = configObj as Hashtable;
                    authTypeNameList = monConfigHash["AuthType"] as ArrayList;
                    foreach(string authString in authTypeNameList)
                  {
                      AuthTypes.Add(authString);
                  }
                    Description = monConfigHash["Description"].ToString();
                    Caption = monConfigHash["Caption"].ToString();
                }
            }
            catch (Exception e)
            {
                MainWindow.PrintText("ErrorOn -> MonitorConfigurationModel :: Exception -> " + e.Message);
            }

        }
    }
}
