/*
 * Runs a plugin packaged as a .NET assembly inside the agent process. Init records the path,
 * argument text and timeout. RunPlugin loads the assembly, creates an instance of the first
 * exported type that yields a version, and calls its members by reflection. Property values are
 * read by calling their getter methods by name, trying a capitalised and then a lower-case
 * spelling. Export returns the resulting JSON, which holds version and data, plus units,
 * heartbeat, displayname and msg when those exist.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Security.Permissions;
using System.Linq;

namespace PelveVik.Utils
{
    class S24x7dllUtil : PelveVik.Interface.IPlugins
    {
        private string output = null;
        private string pluginPath = null;
        private string argumentlist;
        int scripttimeout = 0;

        /// <summary>
        /// Returns true only when pluginFilePath is non-empty. The timeout is kept in milliseconds,
        /// so 30 becomes 30000, and the arguments text is stored untouched for RunPlugin to parse.
        /// </summary>
        public bool Init(string pluginFilePath, int timeout, string instanceName = null, string arguments = null, bool register = false)
        {
            try
            {
                output = string.Empty;
                pluginPath = pluginFilePath;
                argumentlist = arguments;
                scripttimeout = timeout * 1000;

                if (!string.IsNullOrEmpty(pluginPath))
                {
                    return true;
                }
            }

            catch (Exception e)
            {
                Global.log.PrintText("Dll Init " + e.ToString(), register);
            }
            return false;
        }

        public void RunPlugin(bool register = false)
        {
            string pluginDisplayName = null, pluginVersion = null, pluginHeartBeat = null;
            Dictionary<string, object> pluginUnitsDict = null, pluginOutputDict = null;
            // LoadFile sits outside any try block, so a missing or unloadable file throws to the
            // caller of RunPlugin.
            Assembly assembly = Assembly.LoadFile(pluginPath);
            Global.log.PrintText("PluginUtil RunPlugin for " + Path.GetFileName(pluginPath), register);

            object instance = null;
            ArrayList args = null;
            Hashtable argsHash;
            // Types are tried in GetExportedTypes order, and the loop stops at the first that
            // produces a version. An exception while handling one type is logged, and the next
            // type is tried.
            foreach (Type pluginclass in assembly.GetExportedTypes())
            {
                try
                {
                    // A type marked both abstract and sealed is a static class in metadata, so it
                    // is skipped because it cannot be instantiated.
                    if (!(pluginclass.IsAbstract && pluginclass.IsSealed))
                    {
                        if (!string.IsNullOrEmpty(argumentlist))
                        {             
                            // argumentlist is expected to be comma-terminated name:value pairs
                            // without braces. The last character is dropped and braces are added,
                            // so "host":"a","port":1, becomes {"host":"a","port":1}.
                            argsHash = JSONAdaptor.JSONFormatter.Instance.ToObject("{" + argumentlist.Remove(argumentlist.Length - 1) + "}") as Hashtable;                            
                            args = new ArrayList();
                            // The first public constructor whose parameter count equals the number
                            // of argument keys is used. Each parameter takes the value stored
                            // under its own name, and a name missing from the arguments gets null.
                            // If no constructor matches, args stays empty and the parameterless
                            // constructor is requested.
                            ConstructorInfo[] constructors = pluginclass.GetConstructors();
                            foreach (ConstructorInfo constructor in constructors)
                            {
                                ParameterInfo[] constructorParms = constructor.GetParameters();
                                if (constructorParms.Length == argsHash.Keys.Count)
                                {
                                    foreach (ParameterInfo paramInfo in constructorParms)
                                    {
                                        args.Add(argsHash[paramInfo.Name]);
                                    }
                                    break;
                                }
                            }
                            instance = Activator.CreateInstance(pluginclass, args.ToArray());
                        }
                        else
                        {
                            instance = Activator.CreateInstance(pluginclass);
                        }

                        try
                        {
                            // BindingFlags.InvokeMethod with get_Version calls the property getter
                            // as an ordinary method. If that throws, the lower-case get_version is
                            // tried.
                            pluginVersion = pluginclass.InvokeMember("get_Version", BindingFlags.InvokeMethod, null, instance, null) as string;
                        }
                        catch (Exception)
                        {
                            try
                            {
                                pluginVersion = pluginclass.InvokeMember("get_version", BindingFlags.InvokeMethod, null, instance, null) as string;
                            }
                            catch (Exception)
                            {
                                Global.log.PrintText("No Version for plugins " + pluginPath+"\n   ", register);
                            }
                        }
                        // A type that yields no version is skipped without producing any output.
                        if (pluginVersion == null)
                        {
                            continue;
                        }
                        try
                        {
                            pluginDisplayName = pluginclass.InvokeMember("get_DisplayName", BindingFlags.InvokeMethod, null, instance, null) as string;
                        }
                        catch (Exception)
                        {
                            try
                            {
                                pluginDisplayName = pluginclass.InvokeMember("get_displayName", BindingFlags.InvokeMethod, null, instance, null) as string;
                            }
                            catch (Exception)
                            {
                                Global.log.PrintText("No Display Name for plugins " + pluginPath, register);
                            }
                        }

                        try
                        {
                            pluginHeartBeat = pluginclass.InvokeMember("get_Heartbeat", BindingFlags.InvokeMethod, null, instance, null) as string;
                        }
                        catch (Exception)
                        {
                            try
                            {
                                pluginHeartBeat = pluginclass.InvokeMember("get_heartbeat", BindingFlags.InvokeMethod, null, instance, null) as string;
                            }
                            catch (Exception)
                            {
                                Global.log.PrintText("No Defult heartbeat value for plugins " + pluginPath, register);
                            }
                        }

                        try
                        {
                            // Units is invoked as a method, not a getter, and must return
                            // Dictionary<string, object>. Any other return type leaves
                            // pluginUnitsDict null, so units is left out of the result.
                            pluginUnitsDict = pluginclass.InvokeMember("Units", BindingFlags.InvokeMethod, null, instance, null) as Dictionary<string, object>;
                        }
                        catch (Exception)
                        {
                            Global.log.PrintText("No Units for plugins " + pluginPath, register);
                        }
                        Dictionary<string, object> finalOutputDict = new Dictionary<string, object>();
                        try
                        {
                            pluginOutputDict = pluginclass.InvokeMember("DataCollect", BindingFlags.InvokeMethod, null, instance, null) as Dictionary<string, object>;
                        }
                        catch (Exception e)
                        {
                            Global.log.PrintText("No Data for plugins " + pluginPath + "\n   " + e.ToString(),register);
                            string exception = string.Empty;
                            // InvokeMember wraps an exception thrown inside the plugin, so the
                            // inner message is preferred as the plugin's own error text. The outer
                            // message is used when there is no inner one or it is empty, and data
                            // then becomes an empty object.
                            if (e.InnerException!=null)
                            {
                                exception = e.InnerException.Message;                                
                            }
                            if (string.IsNullOrEmpty(exception))
                            {
                                exception = e.Message;
                            }
                            finalOutputDict.Add("msg", exception);
                            pluginOutputDict = new Dictionary<string, object>();
                        }
                        if (pluginVersion != null)
                        {
                            finalOutputDict.Add("version", pluginVersion);
                        }
                        // data is always present in the result; it is an empty object when
                        // DataCollect returned null or a value of another type.
                        if (pluginOutputDict != null)
                        {
                            finalOutputDict.Add("data", pluginOutputDict);
                        }
                        else
                        {
                            pluginOutputDict = new Dictionary<string, object>();
                            finalOutputDict.Add("data", pluginOutputDict);
                        }

                        if (pluginUnitsDict != null)
                        {
                            finalOutputDict.Add("units", pluginUnitsDict);
                        }
                        if (pluginHeartBeat != null)
                        {
                            finalOutputDict.Add("heartbeat", pluginHeartBeat);
                        }
                        if (pluginDisplayName != null)
                        {
                            finalOutputDict.Add("displayname", pluginDisplayName);
                        }
                        // output is overwritten by each type that reaches this point, and Export
                        // returns the last one written.
                        output = JSONAdaptor.JSONFormatter.Instance.ToJSON(finalOutputDict);
                        if (pluginVersion != null)
                        {
                            break;
                        }

                    }

                }
                catch (Exception e)
                {
                    Global.log.PrintText("dll RunPlugin type  " + e.ToString(), register);
                }

            }
        }

        /// <summary>
        /// Returns an empty string when output is null. Init sets output to empty, so a RunPlugin
        /// that finds no versioned type also exports an empty string.
        /// </summary>
        public string Export()
        {
            if (output == null)
            {
                return string.Empty;
            }
            return output;
        }

    }
}
