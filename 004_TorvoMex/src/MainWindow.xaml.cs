/*
 * WPF window that uses a MonitorConfigurationViewModel as its DataContext and reacts to selection
 * changes. Picking a type in a combo box sets the view model's type filter and selects the first
 * instance row. A selection change coming from InstancesListView stores the chosen instance and
 * shows or hides the passive-node checkbox depending on whether that instance is clustered. Each
 * handler catches its exceptions and logs them through PrintText, which appends timestamped lines
 * to a file under Global._installDir while holding a shared lock.
 */
using TorvoMex.Model;
using TorvoMex.Utils;
using TorvoMex.ViewModel;
using TorvoMex.Views;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using TorvoMex.Interfaces;

namespace TorvoMex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static lock shared by every window instance, so appends from PrintText run one at a time
        /// within the process.
        /// </summary>
        private static object _mutex = new object();
        private static string installDir = null;
        /// <summary>
        /// Relative path that is appended to Global._installDir, which is why it begins with a
        /// backslash.
        /// </summary>
        private static string logFilePath = @"\monitoring\logs\Details\AppConfiguration.txt";
        private MonitorConfigurationViewModel _monitorConfiguration;
        public bool isEditWindows;


        public MainWindow()
        {
            try
            {
                // Logged before InitializeComponent, so the open message is written even if
                // building the UI then throws.
                PrintText("Opened Evsavo APP Configuration Window.");
                InitializeComponent();
                _monitorConfiguration = new MonitorConfigurationViewModel();
                DataContext = _monitorConfiguration;
                isEditWindows = false;
            }
            catch (Exception e)
            {
                PrintText("MainWindow :: Constructor :: Exception -> " + e.Message);
            }
        }

        /// <summary>
        /// Finalizer; an exception from logging is swallowed so it cannot escape the finalizer.
        /// </summary>
        ~MainWindow()
        {
            try
            {
                PrintText("Closed Evsavo APP Configuration Window.");
            }
            catch (Exception)
            {
            }

        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox comboBox = (sender as ComboBox);
                if (comboBox.SelectedItem != null)
                {
                    string typeName = (comboBox.SelectedItem as MonitorTypeModel).TypeName;
                    // Changing the filter changes which instances the list shows.
                    _monitorConfiguration.TypeFilterValue = typeName;
                    // Reselects the first row so an instance stays selected after the filter
                    // changes.
                    this.InstanceView.InstancesListView.SelectedIndex = 0;
                    PrintText("Database Selected - " + typeName);
                }
            }
            catch (Exception ex)
            {
                PrintText("MainWindow :: ComboBox_SelectionChanged :: Exception -> " + ex.Message);
            }
        }

        private void Main_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                FrameworkElement fe = e.OriginalSource as FrameworkElement;
                // Dispatches on the x:Name of the element that raised the event; other names are
                // ignored. A source that is not a FrameworkElement gives null here, and the
                // resulting exception is caught and logged.
                switch (fe.Name)
                {
                    case "InstancesListView":
                        InstancesListViewSelectionChanged(fe);
                        break;
                }
            }
            catch (Exception ex)
            {
                PrintText("MainWindow :: Main_SelectionChanged :: Exception -> " + ex.Message);
            }
        }

        private void InstancesListViewSelectionChanged(FrameworkElement listviewElement)
        {
            try
            {
                if (listviewElement as ListView != null)
                {
                    if ((listviewElement as ListView).SelectedItem != null)
                    {
                        _monitorConfiguration.SelectedInstance = (listviewElement as ListView).SelectedItem as IMonitorInstance;
                        PrintText("MSSQL :: Selected instance - " + _monitorConfiguration.SelectedInstance.Name);
                        // Hidden keeps the checkbox's layout space, so the view does not shift as
                        // selection changes.
                        if (_monitorConfiguration.SelectedInstance.IsClustered)
                        {
                            MSSQLView.PassiveNode_CheckBox.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            MSSQLView.PassiveNode_CheckBox.Visibility = Visibility.Hidden;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PrintText("MainWindow :: InstancesListViewSelectionChanged :: Exception -> " + ex.Message);
            }
        }

        internal static void PrintText(string message)
        {
            try
            {
                lock (_mutex)
                {
                    // With no install directory set, the message is silently dropped. Each entry
                    // starts with a newline, giving lines like "<timestamp>  Database Selected -
                    // <type>", and any file error is swallowed.
                    if (Global._installDir != null)
                        File.AppendAllText(Global._installDir + logFilePath, Environment.NewLine + System.DateTime.Now + "  " + message);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
