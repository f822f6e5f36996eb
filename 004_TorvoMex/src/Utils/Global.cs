/*
 * Holds process-wide paths and configuration state in static fields, which Init fills in. Init
 * reads the agent install directory from the registry and derives the apps, config-file and
 * script-output paths from it. It then creates the config file with one empty entry if the file is
 * absent, and finally builds ConfigData. Init has to run before these fields are read. If any step
 * throws, the message is printed, and fields not yet assigned keep their earlier values.
 */
using System;
using System.Text;
using System.IO;
using System.Windows;

namespace TorvoMex.Utils
{
    class Global
    {
        internal static String _conffilePath;
        internal static String _regKeyName;
        internal static String _installDir;
        internal static String _appsDir;
        internal static String scriptOutputDir;
        internal static ConfigData _cfgData;
        internal static String _secValue;

        internal static void Init()
        {
            try
            {                
                _regKeyName = RegistryUtil.GetRegKey();
                _installDir = RegistryUtil.ReadReg(_regKeyName, "AgentInstallDir");
                // No separator is inserted, so the registry value must end with a backslash: for
                // example, C:\Agent\ gives C:\Agent\monitoring\Apps\.
                _appsDir = _installDir + @"monitoring\Apps\";
                _conffilePath = _installDir + @"monitoring\Apps\AppConfDetails.txt";
                scriptOutputDir = _installDir + @"monitoring\conf\script-output\";
                // Seeds one empty SQLINSIGHT entry only when the file is missing, so existing
                // monitor settings are never overwritten.
                if (!System.IO.File.Exists(_conffilePath))
                {
                    // The file is written as UTF-16 (Encoding.Unicode), so any reader has to
                    // decode it with that encoding.
                    File.WriteAllText(_conffilePath, "[ { \"NAME\": \"SQLINSIGHT\", \"Elements\": [ ] } ]", Encoding.Unicode);
                }
                // ConfigData is built only after the config file is known to exist.
                _cfgData = new ConfigData();
            }
            catch (Exception e)
            {
                MainWindow.PrintText("ErrorOn -> Global::Init :: Error Message - " + e.Message);
            }
        }

    }
}
