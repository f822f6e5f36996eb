/*
 * Holds the state behind the monitor configuration screens: the monitor types and their instances
 * read from the loaded configuration data, a filtered list of those instances, the selected
 * instance, and entries parsed from a JSON file next to the executable. Setting TypeFilterValue
 * rebuilds the filtered list, selects its first instance and can switch which form is shown. The
 * three boolean view flags drive the matching Visibility properties through change notices. The
 * loaders and OnPropertyChanged log exceptions through MainWindow.PrintText instead of throwing,
 * so a failed step keeps whatever state it had built.
 */
using TorvoMex.Interfaces;
using TorvoMex.Model;
using TorvoMex.Utils;
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;


namespace TorvoMex.ViewModel
{
    class MonitorConfigurationViewModel : INotifyPropertyChanged
    {

        //Declaration:
        public event PropertyChangedEventHandler PropertyChanged;

        private IMonitorInstance _selectedInstance { get; set; }
        private IMonitorInstance _newInstance { get; set; }
        /// <summary>
        /// Last filter applied. RePopulateTypesAndInstances reads it to apply the filter again
        /// after a reload, and null means no filter has been set yet.
        /// </summary>
        private string _typeFilterValue { get; set; }
        private string _viewName { get; set; }
        private bool _isInstanceView { get; set; }
        private bool _isMSSQLView { get; set; }
        private bool _isMySQLView { get; set; }

        private IMonitorConfiguration _selectedItem { get; set; }
        private string _authType { get; set; }

        public ObservableCollection<IMonitorType> Types { get; set; }
        public ObservableCollection<IMonitorInstance> Instances { get; set; }
        /// <summary>
        /// Either the same object as Instances (after a load or the "ALL" filter) or a separate
        /// list built by TypeFilterValue. This property raises no notice itself, so the
        /// TypeFilterValue setter raises one after replacing it.
        /// </summary>
        public ObservableCollection<IMonitorInstance> FilterdInstances { get; set; }
        /// <summary>
        /// Filled once by PopulateMonitorConfig, with one entry per top-level key of the parsed
        /// file.
        /// </summary>
        public ObservableCollection<IMonitorConfiguration> MonitorConfiguration { get; set; }
        /// <summary>
        /// These two texts must match exactly the strings that MSSQLConfigurationView compares
        /// against when it validates the form and enables its fields.
        /// </summary>
        public ObservableCollection<string> MSSQLAuthTypes { get; set; }

        public string HeaderMessage { get; set; }

        /// <summary>
        /// Order matters: the collections must exist before PopulateTypesAndInstances fills them.
        /// With no instances nothing is selected.
        /// </summary>
        public MonitorConfigurationViewModel()
        {
            try
            {
                //AuthType
                MSSQLAuthTypes = new ObservableCollection<string>();
                MSSQLAuthTypes.Add("Windows Authentication");
                MSSQLAuthTypes.Add("SQL Server Authentication");

                Types = new ObservableCollection<IMonitorType>();
                Instances = new ObservableCollection<IMonitorInstance>();
                MonitorConfiguration = new ObservableCollection<IMonitorConfiguration>();
                PopulateTypesAndInstances();
                // FilterdInstances is the same list as Instances at this point, so this selects
                // the first loaded instance.
                SelectedInstance = FilterdInstances.Count > 0 ? FilterdInstances[0] : null;

                // The instance view starts visible and both database forms start hidden. Setting
                // the flags through their properties raises the Visibility notices that the
                // bindings rely on.
                IsInstanceView = true;
                PopulateMonitorConfig();
                IsMySQLView = false;
                IsMSSQLView = false;

            }
            catch (Exception ex)
            {
                // Only logged: any steps after the failing line, such as the view flags or the
                // config load, are skipped.
                MainWindow.PrintText("MonitorConfigurationViewModel :: Error Message -> " + ex.Message);
            }
        }

        /// <summary>
        /// Clears first because PopulateTypesAndInstances only appends. Without the clears, each
        /// reload would duplicate every type and instance. An active type filter is applied again.
        /// </summary>
        public void RePopulateTypesAndInstances()
        {
            try
            {
                Types.Clear();
                Instances.Clear();
                PopulateTypesAndInstances();
                if (_typeFilterValue != null)
                {
                    // Setting the property, not the field, runs the filter again against the
                    // reloaded Instances and selects the first match.
                    TypeFilterValue = _typeFilterValue;
                }
            }
            catch (Exception ex)
            {
                MainWindow.PrintText("RePopulateTypesAndInstances :: Error Message -> " + ex.Message);
            }
        }

        public string ViewName
        {
            get
            {
                return _viewName;
            }
            set
            {
                _viewName = value;
                // Only these two names change the flags. Any other value is stored but leaves all
                // three flags as they were.
                if (_viewName == "InstanceView")
                {
                    IsInstanceView = true;
                    IsMSSQLView = false;
                    IsMySQLView = false;
                }
                else if (_viewName == "MSSQLView")
                {
                    IsInstanceView = false;
                    IsMSSQLView = true;
                    IsMySQLView = false;
                }
                // Bindings on the selected instance are told to re-read it when the form switches.
                OnPropertyChanged("SelectedInstance");
            }
        }

        public IMonitorConfiguration SelectedItem
        {
            get
            {
                return _selectedItem;
            }
            set
            {
                _selectedItem = value;
                OnPropertyChanged("SelectedItem");
            }
        }

        public bool IsInstanceView
        {
            get
            {
                return _isInstanceView;
            }
            set
            {
                _isInstanceView = value;
                OnPropertyChanged("IsInstanceView");
                // The Visibility properties are computed, so they refresh only because the flag
                // setters name them. The same pattern holds for the two flags below.
                OnPropertyChanged("IsInstanceViewVisibility");
                OnPropertyChanged("IsAddPageVisibility");
            }
        }

        public bool IsMSSQLView
        {
            get
            {
                return _isMSSQLView;
            }
            set
            {
                _isMSSQLView = value;
                OnPropertyChanged("IsMSSQLView");
                OnPropertyChanged("IsMSSQLViewVisibility");
            }
        }

        public bool IsMySQLView
        {
            get
            {
                return _isMySQLView;
            }
            set
            {
                _isMySQLView = value;
                OnPropertyChanged("IsMySQLView");
                OnPropertyChanged("IsMySQLViewVisibility");
            }
        }

        public Visibility IsInstanceViewVisibility
        {
            get
            {
                // Visible for true, Collapsed (taking no layout space) for false.
                return !IsInstanceView ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public Visibility IsMSSQLViewVisibility
        {
            get
            {
                return !IsMSSQLView ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        public Visibility IsMySQLViewVisibility
        {
            get
            {
                return !IsMySQLView ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public IMonitorInstance SelectedInstance
        {
            get
            {
                return _selectedInstance;
            }
            set
            {
                _selectedInstance = value;
                OnPropertyChanged("SelectedInstance");
                // Bindings that depend on the selected instance, such as the authentication type,
                // are told to re-read as well.
                OnPropertyChanged("AuthType");
            }
        }

        /// <summary>
        /// "ALL" points FilterdInstances at Instances itself rather than a copy. Any other value
        /// fills a list of its own from the matching instances.
        /// </summary>
        public string TypeFilterValue
        {
            get
            {
                return _typeFilterValue;
            }
            set
            {
                _typeFilterValue = value;
                if (_typeFilterValue == "ALL")
                {
                    // Because the reference is shared, later additions to Instances appear in the
                    // filtered list without another filter pass.
                    FilterdInstances = Instances;
                }
                else
                {
                    // Instances itself is never cleared: a list of its own is made in its place.
                    if (FilterdInstances == null || FilterdInstances == Instances)
                    {
                        FilterdInstances = new ObservableCollection<IMonitorInstance>();
                    }
                    else
                    {
                        FilterdInstances.Clear();
                    }

                    // Example: with instances typed MYSQL, SQLINSIGHT and an empty type, the
                    // filter MYSQL keeps the first and the third. An instance with a null or empty
                    // type passes every specific filter.
                    foreach (MonitorInstanceModel item in Instances)
                    {
                        if (item.Type == _typeFilterValue)
                        {
                            FilterdInstances.Add(item);
                        }
                        else if (string.IsNullOrEmpty(item.Type))
                        {
                            FilterdInstances.Add(item);
                        }
                    }
                    // The SQLINSIGHT filter also switches to the MSSQL form, MYSQL to the MySQL form.
                    if(_typeFilterValue == "SQLINSIGHT")
                    {
                        IsMSSQLView = true;
                        IsMySQLView = false;
                    }
                    else if (_typeFilterValue == "MYSQL")
                    {
                        IsMSSQLView = false;
                        IsMySQLView = true;
                    }

                }

                // Runs for every filter value, "ALL" included. The first instance in the list
                // becomes selected, or null when nothing matches. Filters other than SQLINSIGHT
                // and MYSQL leave the view flags untouched.
                if (FilterdInstances.Count > 0)
                {
                    SelectedInstance = FilterdInstances[0];
                }
                else
                {
                    SelectedInstance = null;
                }
                // Raised last, so a bound list receives the new collection reference. Clear and
                // Add on an existing separate list already notify through the collection itself.
                OnPropertyChanged("FilterdInstances");
            }
        }
        
        private void PopulateMonitorConfig()
        {
            try
            {
                string content = string.Empty;
                Hashtable confContent = null;
                // The file is looked up in the application's base directory, not the working
                // directory, so starting the program from another folder still finds it.
                string filePath = AppDomain.CurrentDomain.BaseDirectory + @"\" + "MonitorConfig.txt";
                if (File.Exists(filePath))
                {
                    content = File.ReadAllText(filePath);
                    MainWindow.PrintText("conf file content - " + content);
                    // An empty file leaves confContent null, and nothing is added.
                    if (!string.IsNullOrEmpty(content))
                    {
                        // A parse result that is not a Hashtable becomes null through the as cast
                        // and is skipped.
                        confContent = JSONAdaptor.JSONFormatter.Instance.ToObject(content) as Hashtable;
                    }
                    if (confContent != null)
                    {
                        foreach (string key in confContent.Keys)
                        {
                            // Each top-level key is paired with its parsed value. Entries are only
                            // appended, and this method is called once, from the constructor.
                            MonitorConfiguration.Add(new MonitorConfigurationModel(key, confContent[key]));
                        }
                    }



                }
                else
                {
                    MainWindow.PrintText(" MonitorConfig.txt file does not exist.");
                }
            }
            catch (Exception ex)
            {
                MainWindow.PrintText("PopulateMonitorConfig :: Error Message -> " + ex.Message);
            }
        }
        
        private void PopulateTypesAndInstances()
        {
            try
            {
                // With no configuration data, both collections stay empty and FilterdInstances
                // still ends up pointing at Instances below.
                if (Global._cfgData._confData != null)
                {
                    foreach (Hashtable node in Global._cfgData._confData)
                    {
                        // A node without NAME throws here. The catch below logs it, keeps the
                        // nodes read so far and skips the rest, including the FilterdInstances
                        // assignment.
                        string type = node["NAME"].ToString();
                        if (node.ContainsKey("Elements"))
                        {

                            // If Elements is not an ArrayList, the cast gives null and the type is
                            // still listed, with no instances.
                            ArrayList elements = node["Elements"] as ArrayList;
                            if (elements != null)
                            {
                                // Each element becomes one instance tagged with its node's NAME,
                                // which is the value TypeFilterValue compares against.
                                foreach (Hashtable element in elements)
                                {
                                    Instances.Add(new MonitorInstanceModel(type, element));
                                }
                            }
                        }
                        Types.Add(new MonitorTypeModel(type));
                    }
                }
                // Resets the filtered list to the full list after every load.
                // RePopulateTypesAndInstances then applies any saved filter again.
                FilterdInstances = Instances;
            }
            catch (Exception ex)
            {
                MainWindow.PrintText("PopulateTypesAndInstances :: Error Message -> " + ex.Message);
            }
        }

        private void OnPropertyChanged(string name)
        {
            try
            {
                // Copying the delegate first means a handler removed on another thread between the
                // null check and the call cannot cause a call on null.
                PropertyChangedEventHandler handler = PropertyChanged;
                if (null != handler)
                {
                    handler(this, new PropertyChangedEventArgs(name));
                }
            }
            catch (Exception ex)
            {
                // A handler that throws is logged here, so one failing binding does not break the
                // setter that raised the change.
                MainWindow.PrintText("OnPropertyChanged :: Error Message -> " + ex.Message);
            }
        }
    }
}
