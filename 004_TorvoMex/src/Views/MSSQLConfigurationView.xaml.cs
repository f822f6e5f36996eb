/*
 * Code-behind for the MSSQL credential form: it copies the form fields and the view model's
 * selected instance into a MonitorInstanceModel tagged SQLINSIGHT, then saves it and rewrites the
 * shared configuration file. Save_Click checks the authentication choice and credentials, requires
 * the monitoring agent service to be running, and tests the connection unless the selected
 * instance is a passive node. Only a passing test or a passive node leads to a save. Clear_Click
 * blanks the credentials and saves at once, without those checks.
 */
using TorvoMex.Model;
using System;
using System.Collections;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;

namespace TorvoMex.Views
{
    /// <summary>
    /// Interaction logic for MSSQLConfigurationView.xaml
    /// </summary>
    public partial class MSSQLConfigurationView : UserControl
    {
        /// <summary>
        /// Built on the first GetInputData call for an instance and reused while that instance is
        /// saved again; later calls overwrite its fields from the form and the selected instance.
        /// </summary>
        private MonitorInstanceModel newInstanceData;
        public MSSQLConfigurationView()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                MainWindow.PrintText("MSSQLConfigurationView :: Constructor :: Exception -> " + ex.Message);
            }
        }

        

        private void PassiveNode_Toggled(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only logs the state. The saved passive-node value comes from the selected
                // instance in GetInputData, not from this checkbox.
                if (PassiveNode_CheckBox.IsChecked == true)
                {
                    MainWindow.PrintText("MSSQLConfigurationView :: passive node is checked");
                }
                else
                {
                    MainWindow.PrintText("MSSQLConfigurationView :: unchecked - passive node");
                }
            }
            catch(Exception ex)
            {
                MainWindow.PrintText("MSSQLConfigurationView :: PassiveNode_Toggled :: Exception -> " + ex.Message);
            }
            
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            try
            {                
                MessageBoxResult clearCredsDialogResult = MessageBox.Show("Do you want to clear the credentials saved?", "Clear Credentials", MessageBoxButton.YesNo, MessageBoxImage.Question);
                
                if (clearCredsDialogResult == MessageBoxResult.Yes)
                {               
                    UserName_TextBox.Text = string.Empty;
                    // With SelectedIndex -1 no method is chosen, so the save below stores an empty
                    // authtype. The SelectionChanged this fires finds no item and leaves the
                    // inputs' enabled state as it was.
                    Authentication_comboBox.SelectedIndex = -1;
                    Password_Box.Clear();
                    MainWindow.PrintText("MSSQLConfigurationView :: Cleared Configuration");
                    // Saved after the fields are blanked, so the cleared values are what gets
                    // written. The checkbox is reset only afterwards and does not affect the saved
                    // data.
                    SaveConfiguration();
                    if (PassiveNode_CheckBox.IsChecked == true)
                    {
                        PassiveNode_CheckBox.IsChecked = false;
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.PrintText("MSSQLConfigurationView :: Clear_Click :: Exception -> " + ex.Message);
            }
            
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MainWindow.PrintText("Save button clicked.");

                // Example: with "SQL Server Authentication" chosen and an empty username, the
                // username warning shows and nothing is tested or saved.
                string authType = Convert.ToString(Authentication_comboBox.SelectedValue);
                if (Authentication_comboBox.SelectedItem == null)
                {
                    MessageBox.Show("Please provide authentication method and try again.", "Evsavo APP Monitoring Agent", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                else if (authType == "SQL Server Authentication")
                {
                    if (string.IsNullOrEmpty(UserName_TextBox.Text))
                    {
                        MessageBox.Show("Please provide username.", "Evsavo APP Monitoring Agent", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    else if (string.IsNullOrEmpty(Password_Box.Password))
                    {
                        MessageBox.Show("Please provide password.", "Evsavo APP Monitoring Agent", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
                else if (authType != "Windows Authentication")
                {
                    // Any value other than the two known texts is rejected here.
                    MessageBox.Show("Please choose an authentication method and try again.", "Evsavo APP Monitoring Agent", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Only a result of 1 counts as running. Any other result shows a warning, and
                // nothing is saved.
                int serviceStatus = Utils.Util.IsServiceRunning("Evsavo APP Monitoring Agent");
                if (serviceStatus != 1)
                {
                    MainWindow.PrintText("MSSQLConfigurationView :: Evsavo APP Monitoring Agent service is not running");
                    MessageBox.Show("Evsavo APP Monitoring Agent service is not running", "Evsavo APP Monitoring Agent", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    // If this fails before a model has ever been created, the access below throws,
                    // and the failure is only logged by the catch at the end.
                    GetInputData();

                    // A passive node is saved without a connection test and shows a success
                    // message.
                    if (newInstanceData.IsPassiveNode)
                    {
                        MainWindow.PrintText("MSSQLConfigurationView :: This instance is a passive node.");
                        SaveConfiguration();
                        MessageBox.Show("Successfully Saved MSSQL Credentials", "MSSQL Configuration", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        // The test result is kept on the model, and only a passing result is
                        // saved. A failure is logged, and no message box is shown here.
                        newInstanceData.IsConnectionTest = newInstanceData.ConnectionTest();
                        if (newInstanceData.IsConnectionTest)
                        {
                            SaveConfiguration();
                            MainWindow.PrintText("MSSQLConfigurationView :: Test Successful.");
                        }
                        else
                        {
                            MainWindow.PrintText("MSSQLConfigurationView :: Test Failed.");
                            return;
                        }
                    }
                }                

                
                
             }
            catch (Exception ex)
            {
                MainWindow.PrintText("MSSQLConfigurationView :: Save_Click :: Exception -> " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the form again so Clear_Click can save the blanked fields, then writes
        /// AppConfDetails.txt back as the MySQL view does.
        /// </summary>
        private void SaveConfiguration()
        {
            try
            {
                GetInputData();
                // The instance's own save runs first, then the shared configuration data is
                // written to disk. An exception in either step is logged and stops the rest.
                newInstanceData.SaveConfiguration();
                Utils.Global._cfgData.WriteConfigFile();
            }
            catch (Exception ex)
            {
                MainWindow.PrintText("MSSQLConfigurationView :: SaveConfiguration :: Exception -> " + ex.Message);
            }            
        }

        private void GetInputData()
        {
            try
            {               
                // Stays empty when nothing is selected, as after Clear_Click.
                string authType = "";
                if(Authentication_comboBox.SelectedItem != null)
                {
                    authType = Authentication_comboBox.SelectedItem.ToString();
                }

                // Host, network name, port and discovery state come from the view model's
                // SelectedInstance. A missing DataContext or selection throws below and is only
                // logged, leaving newInstanceData as it was.
                var dataContext = (this.DataContext) as ViewModel.MonitorConfigurationViewModel;

                string instanceName = InstanceName_TextBox.Text;
                string username = UserName_TextBox.Text;
                string password = Password_Box.Password;                
                // Defaults to empty, so the update branch writes an empty network name rather than
                // null when the instance has none.
                string networkName = string.Empty;


                // setting variables like instance name, serverName for further processing 
                if (dataContext.SelectedInstance.NetworkName != null)
                {
                    networkName = dataContext.SelectedInstance.NetworkName;
                }


                // A new model is built on the first call or when the instance name in the form
                // differs from the cached one. Example: saving SQL01 twice reuses one model, and
                // typing SQL02 then builds a new one.
                if (newInstanceData == null || newInstanceData.Name != instanceName)
                {
                    Hashtable data = new Hashtable();
                    data.Add("InstanceName",instanceName);
                    data.Add("authtype", authType);
                    data.Add("username", username);
                    data.Add("password", password);

                    // Optional keys are added only when the selected instance has a value, so this
                    // hashtable never holds null for host, CAN, port or IsDiscovered.
                    if (dataContext.SelectedInstance.Host != null)
                    {
                        data.Add("host", dataContext.SelectedInstance.Host);
                    }
                    //for servername.instancename , key we use CAN for windows
                    if (dataContext.SelectedInstance.NetworkName != null)
                    {
                        data.Add("CAN", dataContext.SelectedInstance.NetworkName);
                    }

                    if (dataContext.SelectedInstance.Port != null)
                    {
                        data.Add("port", dataContext.SelectedInstance.Port);
                    }

                    if (dataContext.SelectedInstance.IsDiscovered != null)
                    {
                        data.Add("IsDiscovered", dataContext.SelectedInstance.IsDiscovered);
                    }
                    newInstanceData = new MonitorInstanceModel("SQLINSIGHT", data);
                }
                else
                {
                    // Disabled inputs are still read, so with Windows Authentication any username
                    // and password left in the fields are stored too.
                    newInstanceData.AuthType = authType;
                    newInstanceData.UserName = username;
                    newInstanceData.Password = password;
                    newInstanceData.Name = instanceName;
                    newInstanceData.NetworkName = networkName;
                    newInstanceData.Host = dataContext.SelectedInstance.Host;
                    newInstanceData.Port = dataContext.SelectedInstance.Port;
                    newInstanceData.IsDiscovered = dataContext.SelectedInstance.IsDiscovered;
                }
                // Refreshed on every call.
                newInstanceData.IsPassiveNode = dataContext.SelectedInstance.IsPassiveNode;
                MainWindow.PrintText("MSSQLConfigurationView :: GetInputData :: Instance Name - " + instanceName + " : Network Name - " + networkName);
            }
            catch (Exception ex)
            {
                MainWindow.PrintText("MSSQLConfigurationView :: GetInputData :: Exception -> " + ex.Message);
            }
        }

        private void Authentication_comboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox comboBox = sender as ComboBox;
                // Clearing the selection fires this handler with no item, and the handler then
                // does nothing.
                if (comboBox.SelectedItem != null)
                {
                    // Any other value leaves both inputs as they were.
                    string authType = comboBox.SelectedValue.ToString();
                    if (authType == "Windows Authentication")
                    {
                        UserName_TextBox.IsEnabled = false;
                        Password_Box.IsEnabled = false;
                    }
                    else if (authType == "SQL Server Authentication")
                    {
                        UserName_TextBox.IsEnabled = true;
                        Password_Box.IsEnabled = true;

                    }
                }
                
            }
            catch (Exception ex)
            {
                MainWindow.PrintText("MSSQLConfigurationView :: Authentication_comboBox_SelectionChanged :: Exception -> " + ex.Message);

            }
        }
    }
}
