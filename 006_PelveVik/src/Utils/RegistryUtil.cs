/*
 * Reads and writes values under HKEY_LOCAL_MACHINE, picking one of two agent key paths by process
 * bitness and, for versioned keys, finding the highest-numbered subkey before reading. Each method
 * opens the subkey it needs for that one call and closes it again, so no handle is kept between
 * calls. In ReadReg and WriteReg, a missing key, a missing value or a thrown exception is caught
 * and logged when a log exists, and ends as a null result or a skipped write.
 */
using System;
using Microsoft.Win32;
using DotNetAgent.Util;

namespace PelveVik.Utils
{
    internal static class RegistryUtil
    {
        #region Registry Constants
        /// <summary>
        /// Registry key name for 64 bit OS
        /// </summary>
        internal const string regKeyName_64 = "SOFTWARE\\\\Wow6432Node\\\\WelreRel\\\\EvsavoWindowsAgent";
        /// <summary>
        /// Registry key name for 32 bit OS
        /// </summary>
        internal const string regKeyName_32 = "SOFTWARE\\\\WelreRel\\\\EvsavoWindowsAgent";
        #endregion

        /// <summary>
        /// To get the Key entry of the Registry
        /// </summary>
        internal static string GetRegKey()
        {
            string regKeyName;
            // The choice follows the bitness of the running process as ProcessUtility reports it:
            // a 64-bit process gets the Wow6432Node path, a 32-bit one the plain path.
            if (ProcessUtility.Is64BitProcess)
            {
                regKeyName = regKeyName_64;

            }
            else
            {
                regKeyName = regKeyName_32;
            }
            return regKeyName;
        }
       /// <summary>
        /// To Read the Registry
        /// </summary>
        public static string ReadReg(string key, string valueName)
        {
            // Returns null in three cases: the subkey is missing, the value is missing, or the
            // read throws. Otherwise it returns the value's ToString form, so a DWORD comes back
            // as its decimal text.
            string value = null;

            RegistryKey rk = Registry.LocalMachine;
            try
            {
                // key is a path relative to HKEY_LOCAL_MACHINE and is opened read-only.
                RegistryKey subKey = rk.OpenSubKey(key);
                if (subKey != null)
                {
                    object regValue = subKey.GetValue(valueName);
                    if (regValue != null)
                    {
                        value = subKey.GetValue(valueName).ToString();
                    }
                    else
                    {
                        value = null;
                    }
                    subKey.Close();
                    rk.Close();
                }
                else
                {
                    // A missing key is logged only at debug level, while exceptions below go to
                    // the normal log.
                    if (Global.log != null)
                    {
                        Global.log.PrintDebugText("Error ReadRegSZ :: Key not found ..... " + key, false);
                    }
                    return null;
                }
            }
            catch (Exception e)
            {
                if (Global.log != null)
                {
                    Global.log.PrintText("ReadReg :: " + key + "...... " + valueName + "  " + e.ToString(), false);
                }
            }
            return value;
        }

        /// <summary>
        /// To Write Registry for string
        /// </summary>
        public static void WriteReg(string key, string valueName, string newVal)
        {
            // A null or empty newVal writes nothing, so this method cannot set a value to the
            // empty string; the call is only logged.
            if (!string.IsNullOrEmpty(newVal))
            {
                RegistryKey rk = Registry.LocalMachine;
                try
                {
                    // The subkey is opened writable but is not created when missing, so the write
                    // is skipped and logged. SetValue stores REG_SZ and replaces any existing
                    // value of that name.
                    RegistryKey subKey = rk.OpenSubKey(key, true);
                    if (subKey != null)
                    {
                        subKey.SetValue(valueName, newVal, RegistryValueKind.String);
                        subKey.Close();
                        rk.Close();
                    }
                    else
                    {
                        if (Global.log != null)
                        {
                            Global.log.PrintText("Error WriteRegSZ :: Key not found ..... " + key, false);
                        }
                    }
                }
                catch (Exception e)
                {
                    if (Global.log != null)
                    {
                        Global.log.PrintText("WriteReg :: " + key + "...... " + e.ToString(), false);
                    }
                }
            }
            else
            {
                if (Global.log != null)
                {
                    Global.log.PrintText("WriteReg :: new value is null", false);
                }
            }
        }

        /// <summary>
        /// To Read Registry for Double values
        /// </summary>
        public static string ReadRegwithDoubleCheck(string key, string keyExtension, string valueName)
        {
            // Picks the subkey of key whose name parses to the largest number, then reads
            // valueName from key\maxName\keyExtension. For subkeys 1.5, 2 and 10 it picks 10,
            // because the comparison is numeric rather than textual. Since maxValue starts at 0,
            // only names above zero can be chosen; if none is, the path uses 0.
            double maxValue = 0;
            string maxName = "0";
            string value = null;

            RegistryKey rk = Registry.LocalMachine;
            try
            {
                RegistryKey subKey = rk.OpenSubKey(key);
                if (subKey != null)
                {
                    foreach (string scriptName in subKey.GetSubKeyNames())
                    {
                        // A subkey name that does not parse as a double throws here, and the catch
                        // below makes the method return null.
                        if (maxValue < Double.Parse(scriptName))
                        {
                            maxValue = Double.Parse(scriptName);
                            maxName = scriptName;
                        }
                    }
                    string newKey = key + "\\" + maxName + "\\" + keyExtension + "\\";
                    value = ReadReg(newKey, valueName);
                    subKey.Close();
                    rk.Close();
                }
                else
                {
                    // Unlike ReadReg, this method writes its messages to the console rather than
                    // to Global.log.
                    Console.WriteLine("ReadRegwithDoubleCheck :: Key not found ..... " + key);
                    return null;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("ReadRegwithDoubleCheck :: " + key + "...... " + valueName + "  " + e.ToString());
            }
            return value;
        }


        /// <summary>
        /// Stores newVal as REG_DWORD in an existing subkey of HKEY_LOCAL_MACHINE. A null key or
        /// valueName returns early, and a missing subkey is logged without being created.
        /// </summary>
        public static void WriteDWORDReg(string key, string valueName, int newVal)
        {
            try
            {
                if (key == null)
                {
                    Global.log.PrintText("WriteDWORDReg :: key is null", false);
                    return;
                }

                if (valueName == null)
                {
                    Global.log.PrintText("WriteDWORDReg :: valueName is null", false);
                    return;
                }

                RegistryKey rk = Registry.LocalMachine;
                try
                {
                    RegistryKey subKey = rk.OpenSubKey(key, true);
                    if (subKey != null)
                    {
                        subKey.SetValue(valueName, newVal, RegistryValueKind.DWord);
                        subKey.Close();
                        rk.Close();
                    }
                    else
                    {
                        Global.log.PrintText("Error WriteDWORDReg :: Key not found ..... " + key + " " + valueName, false);
                    }
                }
                catch (Exception e)
                {
                    Global.log.PrintText("WriteDWORDReg :: " + key + "...... " + e.ToString(), false);
                }
            }
            catch (Exception e)
            {
                // The outer handler catches whatever escapes the null checks and the inner block.
                Global.log.PrintText("WriteDWORDReg :: Exception " + e.Message, false);
            }
        }
    }
}
