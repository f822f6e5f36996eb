/*
 * Code-behind for the MySQL credential form: it copies the form fields and the view model's
 * selected instance into a MonitorInstanceModel tagged MYSQL, with an empty authentication type
 * and the port typed by the user. Save_Click saves only once a connection test has enabled the
 * button, while Clear_Click blanks the credentials and saves directly. Each save updates the
 * instance, sets a registry flag and rewrites the shared configuration file.
 */
using TorvoMex.Model;
using TorvoMex.ViewModel;
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using TorvoMex.Utils;
using System.Security.Cryptography;

namespace TorvoMex.Views
{
    /// <summary>
    /// Interaction logic for MySQLConfigurationView.xaml
    /// </summary>
    public partial class MySQLConfigurationView : UserControl
    {
        /// <summary>
        /// Built on the first GetInputData call and reused afterwards. Later calls overwrite its
        /// fields from the form and the selected instance.
        /// </summary>
        private MonitorInstanceModel newInstanceData;
        public MySQLConfigurationView()
        {
            try
            {
                InitializeComponent();
                // Set after InitializeComponent, so it overrides whatever the layout declares.
                Save.IsEnabled = false;
            }
            catch (Exception ex)
            {
                MainWindow.PrintText("MySQLConfigurationView :: Constructor :: Exception -> " + ex.Message);
            }
        }

        /// <summary>
        /// Save stays disabled until a test of the entered values passes.
        /// </summary>
        private void Test_Connection_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GetInputData();
                // The form is read first, so the test uses the values currently in the fields.
                newInstanceData.IsConnectionTest = newInstanceData.ConnectionTest();
                Save.IsEnabled = newInstanceData.IsConnectionTest;
            }
            catch (Exception ex)
            {
                MainWindow.PrintText("MySQLConfigurationView :: Test_Connection_Click :: Exception -> " + ex.Message);
            }
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MessageBoxResult ClearCredsDialogResult = MessageBox.Show("Do you want to clear the credentials saved?", "Clear Credentials", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (ClearCredsDialogResult == MessageBoxResult.Yes)
                {
                    UserName_TextBox.Text = string.Empty;
                    // Instance name and port are kept. The save below runs without a connection
                    // test, whether or not Save is enabled.
                    Password_TextBox.Clear();
                    SaveConfiguration();
                }
            }
            catch (Exception ex)
            {
                MainWindow.PrintText("MySQLConfigurationView :: Clear_Click :: Exception -> " + ex.Message);
            }
            
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // The form is read again at click time, so the saved values are the fields as they are
            // now.
            SaveConfiguration();
        }
        private void SaveConfiguration()
        {
            try
            {
                GetInputData();
                string RegKey = null;
                newInstanceData.SaveConfiguration();
                RegKey = RegistryUtil.GetRegKey();
                // The flag is written before the config file, so it is already set if
                // WriteConfigFile below throws and the catch logs the error.
                RegistryUtil.WriteReg(RegKey + @"\Monitoring", "AppConfigUpdated", "true");
                Global._cfgData.WriteConfigFile();
            }
            catch (Exception ex)
            {
                MainWindow.PrintText("MySQLConfigurationView :: SaveConfiguration :: Exception -> " + ex.Message);
            }
        }

        private void GetInputData()
        {
            try
            {
               
                MonitorConfigurationViewModel dataContext = (this.DataContext) as MonitorConfigurationViewModel;

                string instanceName = InstanceName_TextBox.Text;              
                string username = UserName_TextBox.Text;
                // The port is passed on as the raw text box string, with no parsing here.
                string password = Password_TextBox.Text;
                string port = Port_TextBox.Text;

                // Unlike the MSSQL form, a changed instance name does not build a new model. After
                // the first call, the cached model is always updated in place.
                if (newInstanceData == null)
                {
                    Hashtable data = new Hashtable();
                    data.Add("InstanceName", instanceName);
                    // MySQL carries no authentication method, so authtype is always empty.
                    data.Add("authtype", "");
                    data.Add("username", username);
                    data.Add("password", password);
                    data.Add("port", port);
                    // Host and IsDiscovered are added only when the selected instance has them. A
                    // missing DataContext or selection throws and is only logged.
                    if (dataContext.SelectedInstance.Host != null)
                    {
                        data.Add("host", dataContext.SelectedInstance.Host);
                    }
                   
                    if (dataContext.SelectedInstance.IsDiscovered != null)
                    {
                        data.Add("IsDiscovered", dataContext.SelectedInstance.IsDiscovered);
                    }

                    newInstanceData = new MonitorInstanceModel("MYSQL", data);
                }
                else
                {
                    newInstanceData.AuthType = "";
                    newInstanceData.UserName = username;
                    newInstanceData.Password = password;
                    newInstanceData.Name = instanceName;
                    newInstanceData.Port = port;                    
                    newInstanceData.Host = dataContext.SelectedInstance.Host;
                    newInstanceData.IsDiscovered = dataContext.SelectedInstance.IsDiscovered;
                }
            }
            catch (Exception ex)
            {
                MainWindow.PrintText("MySQLConfigurationView :: GetInputData :: Exception -> " + ex.Message);
            }
        }

    }
}
