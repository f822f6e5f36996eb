/*
 * Reads and writes string values under HKEY_LOCAL_MACHINE, logging failures through
 * MainWindow.PrintText or the console instead of throwing them. GetRegKey picks the Wow6432Node
 * path or the plain path by process bitness. ReadReg returns a value as text or null, and WriteReg
 * stores a REG_SZ only into a key that already exists. ReadRegwithDoubleCheck finds the
 * numerically highest subkey name under a key, builds a path through it and hands that path to
 * ReadReg.
 */
using TorvoMex.Utils;
using DotNetAgent.Util;

using Microsoft.Win32;
using System;

namespace TorvoMex
{
    class RegistryUtil
    {
        internal const string regKeyName_64 = @"SOFTWARE\\Wow6432Node\\WelreRel\\EvsavoWindowsAgent";
        internal const string regKeyName_32 = @"SOFTWARE\\WelreRel\\EvsavoWindowsAgent";

        /// <summary>
        /// Returns the Wow6432Node path when ProcessUtility.Is64BitProcess is true, otherwise the
        /// plain SOFTWARE path.
        /// </summary>
        internal static string GetRegKey()
        {
            return ProcessUtility.Is64BitProcess ? regKeyName_64 : regKeyName_32;
        }

        public static string ReadReg(string key, string valueName)
        {
            string returnValue = null;

            RegistryKey rkey = Registry.LocalMachine;
            try
            {
                RegistryKey rsubKey = rkey.OpenSubKey(key);

                // A missing key is logged and yields null, the same result as a missing value.
                if (rsubKey != null)
                {
                    // Null means the value name is absent. Any other value kind is turned into
                    // text with ToString, so a DWORD of 5 comes back as "5".
                    object keyValObj = rsubKey.GetValue(valueName);
                    if (keyValObj != null)
                    {
                        returnValue = rsubKey.GetValue(valueName).ToString();
                    }
                    else
                    {
                        returnValue = null;
                    }
                    rsubKey.Close();
                    rkey.Close();
                }
                else
                {
                    MainWindow.PrintText("Error ReadRegSZ :: Key not found ..... " + key);
                    return null;
                }
            }
            catch (Exception e)
            {
                MainWindow.PrintText("Error - ReadReg :: " + key + "...... " + valueName + "  " + e);
            }

            return returnValue;
        }

        public static void WriteReg(string key, string valueName, string newVal)
        {
            // A null or empty newVal writes nothing and is only logged, so this method cannot set
            // a value to an empty string.
            if (string.IsNullOrEmpty(newVal) == false)
            {
                RegistryKey rkey = Registry.LocalMachine;
                try
                {
                    // The key is opened writable. A missing key is logged and nothing is created,
                    // and an open that is refused throws into the catch below.
                    RegistryKey subKey = rkey.OpenSubKey(key, true);
                    if (subKey != null)
                    {
                        subKey.SetValue(valueName, newVal, RegistryValueKind.String);
                        subKey.Close();
                        rkey.Close();
                    }
                    else
                    {
                        MainWindow.PrintText("Error WriteRegSZ :: Key not found ..... " + key);
                    }
                }
                catch (Exception e)
                {
                    MainWindow.PrintText("Error - WriteReg :: " + key + "...... " + e);
                }
            }
            else
            {
                MainWindow.PrintText("WriteReg :: new value is null");
            }
        }

        public static string ReadRegwithDoubleCheck(string key, string keyExtension, string valueName)
        {
            double highestVersionNo = 0.0;
            string returnValue = null;

            RegistryKey rkey = Registry.LocalMachine;
            try
            {
                RegistryKey rsubKey = rkey.OpenSubKey(key);

                if (rsubKey != null)
                {
                    // Each subkey name must parse as a double. A single non-numeric name throws,
                    // is written to the console below, and the method returns null. Example:
                    // subkeys "2", "10" and "9.5" give 10.
                    foreach (string versionKey in rsubKey.GetSubKeyNames())
                    {
                        if (highestVersionNo < double.Parse(versionKey))
                        {
                            highestVersionNo = double.Parse(versionKey);
                        }
                    }
                    // The path is built from the double's own text, so 10 gives
                    // key\10\keyExtension\. With no subkeys the value stays 0 and the path goes
                    // through \0\. ReadReg opens this path with its own handle.
                    string newKey = key + "\\" + highestVersionNo + "\\" + keyExtension + "\\";
                    returnValue = ReadReg(newKey, valueName);

                    rsubKey.Close();
                    rkey.Close();
                }
                else
                {
                    Console.WriteLine("Error ReadRegSZ :: Key not found ..... " + key);
                    return null;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("PluginError - ReadReg :: " + key + "...... " + valueName + "  " + e);
            }

            return returnValue;
        }
    }
}
