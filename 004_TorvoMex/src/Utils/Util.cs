/*
 * Reports whether a Windows service is running, as a three-way integer.
 */
using System;
using System.Net.NetworkInformation;
using JSONAdaptor;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Windows.Controls;

namespace TorvoMex.Utils
{
    class Util
    {
        /// <summary>
        /// Returns 1 when the service is running and 0 for any other state, such as stopped, paused
        /// or pending. Returns -1 for a null or empty name, or when the lookup throws, for example
        /// if no such service is installed; that error is logged.
        /// </summary>
        public static int IsServiceRunning(string serviceName)
        {
            int serviceStatus = -1;
            try
            {
                if (String.IsNullOrEmpty(serviceName))
                    return serviceStatus;

                ServiceController sc = new ServiceController(serviceName);
                if (sc.Status.Equals(ServiceControllerStatus.Running))
                    serviceStatus = 1;
                else
                    serviceStatus = 0;

                sc.Close();
                sc.Dispose();
                
            }
            catch (Exception e)
            {
                MainWindow.PrintText(" ErrorOn -> Util::IsServiceRunning :: Error Message - " + e.Message);
            }
            return serviceStatus;
        }
    }
}
