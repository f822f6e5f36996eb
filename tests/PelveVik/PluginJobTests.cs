using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.CSharp;
using PelveVik;
using PelveVik.Utils;
using Xunit;

namespace Tests.PelveVik
{
    /// <summary>
    /// Jobs P2-P4 through DataCollection and Util, as the service's loop and its request thread
    /// run them.
    /// </summary>
    public class PluginJobTests
    {
        const string PythonPlugin = "import argparse, json\np = argparse.ArgumentParser()\np.add_argument('--host')\n" +
            "print(json.dumps({'plugin_version': '3', 'host_seen': p.parse_args().host, 'load': 1.23456}))\n";
        const string ShellPlugin = "#!/bin/sh\necho \"{\\\"plugin_version\\\":\\\"4\\\",\\\"args\\\":\\\"$*\\\",\\\"load\\\":2.34567,\\\"units\\\":{}}\"\n";
        const string DllPlugin = "using System.Collections.Generic;\npublic class Disk {\n public string Version { get { return \"2\"; } }\n" +
            " public Dictionary<string, object> DataCollect() { return new Dictionary<string, object> { { \"free\", 42 } }; }\n}\n";

        [Fact]
        public void RegistersPythonShellAndDllPlugins()
        {
            PluginAgent.Setup();
            PluginAgent.AddPlugin("pyplug", ".py", PythonPlugin, "[db1]\nhost=alpha\n\n[db2]\nhost=beta\n\n[db3]\nhost=delta\n\n[pyplug]\nhost=gamma\n");
            PluginAgent.AddPlugin("shplug", ".bat", ShellPlugin, "[shplug]\nmode=fast\n");
            Directory.CreateDirectory(Global.pluginfileDir + "dllplug");
            CompilerResults built = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { OutputAssembly = Global.pluginfileDir + "dllplug/dllplug.dll" }, DllPlugin);
            Assert.Empty(built.Errors);

            new DataCollection().RegisterPlugins();

            Assert.Contains("\"host_seen\": \"alpha\"", PluginAgent.ReadUnicode(Global.pluginRegDir + "pyplug-db1.txt"));
            Assert.Contains("\"host_seen\": \"beta\"", PluginAgent.ReadUnicode(Global.pluginRegDir + "pyplug-db2.txt"));
            Assert.Contains("\"args\":\"mode=fast\"", PluginAgent.ReadUnicode(Global.pluginRegDir + "shplug.txt"));
            Assert.Contains("\"version\":\"2\"", PluginAgent.ReadUnicode(Global.pluginRegDir + "dllplug.txt"));
            Hashtable details = JSONAdaptor.JSONFormatter.Instance.ToObject(PluginAgent.ReadUnicode(Global.pluginDetailsPath)) as Hashtable;
            string[] names = new ArrayList(details.Keys).ToArray(typeof(string)) as string[];
            Array.Sort(names, StringComparer.Ordinal);
            Assert.Equal(new[] { "dllplug", "pyplug", "pyplug-db1", "pyplug-db2", "pyplug-db3", "shplug" }, names);
            Assert.Equal("db2", (details["pyplug-db2"] as Hashtable)["instance_name"]);
            // each instance's host goes to its own entry, the one named like the plugin too
            Assert.Equal("delta", (details["pyplug-db3"] as Hashtable)["host"]);
            Assert.Equal("gamma", (details["pyplug"] as Hashtable)["host"]);
            Assert.Equal("2", (details["shplug"] as Hashtable)["status"]);
        }

        [Fact]
        public void PluginsPrintingMoreThanAPipeHoldsAreReadWholeBeforeTheirTimeout()
        {
            PluginAgent.Setup();
            Global.scripttimeout = 20;
            PluginAgent.AddPlugin("bigpy", ".py", "print('{\"pad\": \"' + 'a' * 100000 + '\", \"end\": 1}')\n");
            PluginAgent.AddPlugin("bigsh", ".bat", "#!/bin/sh\nhead -c 100000 /dev/zero | tr '\\0' a | sed 's/.*/{\"pad\":\"&\",\"end\":1}/'\n");
            PluginAgent.AddPlugin("bigps", ".ps1", "Write-Output ('{\"pad\":\"' + ('a' * 100000) + '\",\"end\":1}')\n");
            Stopwatch watch = Stopwatch.StartNew();

            new DataCollection().RegisterPlugins();

            Assert.True(watch.Elapsed.TotalSeconds < Global.scripttimeout, watch.Elapsed + " for the three plugins");
            foreach (string name in new[] { "bigpy", "bigsh", "bigps" })
            {
                Hashtable output = JSONAdaptor.JSONFormatter.Instance.ToObject(PluginAgent.ReadUnicode(Global.pluginRegDir + name + ".txt")) as Hashtable;
                Assert.Equal(100000, (output["pad"] as string).Length);
            }
        }

        [Fact]
        public void CollectsDataOfRegisteredPluginsIntoPluginDataFiles()
        {
            PluginAgent.Setup();
            PluginAgent.AddPlugin("shplug", ".bat", ShellPlugin);
            DataCollection collection = new DataCollection();
            collection.RegisterPlugins();
            // what the agent does once the server knows the plugin
            Util.SetPlugiDetailsElement("shplug", "pluginkey", "key42");
            Util.SetPlugiDetailsElement("shplug", "status", "0");
            Util.ReschedulePlugin();

            collection.CollectData(Global.pluginScheduler.timeSleep);

            string[] files = Directory.GetFiles(Global.pluginDataDir, "Plugin_key42_*_0.txt");
            Assert.Single(files);
            Hashtable data = JSONAdaptor.JSONFormatter.Instance.ToObject(PluginAgent.ReadUnicode(files[0])) as Hashtable;
            Assert.Equal(new[] { "args", "load" }, new SortedList(data).Keys);
            Assert.Equal(2.35, data["load"]);
            Assert.Equal("4", Util.GetPlugiDetailsElement("shplug", "version"));
        }

        [Fact]
        public void DeleteRequestRemovesThePluginInstance()
        {
            PluginAgent.Setup();
            PluginAgent.AddPlugin("pyplug", ".py", PythonPlugin, "[db1]\nhost=alpha\n\n[db2]\nhost=beta\n");
            PluginAgent.AddPlugin("shplug", ".bat", ShellPlugin, "[shplug]\nmode=fast\n");
            DataCollection collection = new DataCollection();
            collection.RegisterPlugins();
            foreach (string instance in new[] { "db1", "db2" })
            {
                Util.SetPlugiDetailsElement("pyplug-" + instance, "pluginkey", "key" + instance);
                Util.SetPlugiDetailsElement("pyplug-" + instance, "status", "0");
            }
            Util.ReschedulePlugin();
            string request = Global.agentInstallDir + "monitoring/conf/pluginconf/delete.json";
            Directory.CreateDirectory(Path.GetDirectoryName(request));
            File.WriteAllText(request, "{\"REQUEST_TYPE\":\"DELETE_PLUGIN\",\"PLUGIN_NAME\":\"pyplug\",\"INSTANCE_NAME\":\"db2\"}");
            // without an instance name a plugin of one instance goes as a whole
            string whole = Path.GetDirectoryName(request) + "/delete-shplug.json";
            File.WriteAllText(whole, "{\"REQUEST_TYPE\":\"DELETE_PLUGIN\",\"PLUGIN_NAME\":\"shplug\"}");

            Global.isagentstop = false;
            new Thread(Util.ReadPluginAction) { IsBackground = true }.Start();
            for (int i = 0; i < 150 && (File.Exists(request) || File.Exists(whole)); i++)
            {
                Thread.Sleep(100);
            }
            Global.isagentstop = true;

            Assert.False(File.Exists(request));
            Assert.False(File.Exists(whole));
            Assert.False(Directory.Exists(Global.pluginfileDir + "shplug"));
            Assert.Equal(new[] { "db1" }, new ArrayList((Global.pluginConfig["pyplug"] as Hashtable).Keys).ToArray(typeof(string)));
            string cfg = File.ReadAllText(Global.pluginfileDir + "pyplug/pyplug.cfg");
            Assert.Contains("[db1]", cfg);
            Assert.DoesNotContain("[db2]", cfg);
            // the deleted instance is no longer run, the other one goes on
            collection.CollectData(Global.pluginScheduler.timeSleep);
            Assert.Single(Directory.GetFiles(Global.pluginDataDir, "Plugin_keydb1_*"));
            Assert.Empty(Directory.GetFiles(Global.pluginDataDir, "Plugin_keydb2_*"));
        }

        [Fact]
        public void FolderWithoutScriptIsRecordedWithItsErrorAndNoLongerAsksForRegistration()
        {
            PluginAgent.Setup();
            PluginAgent.AddPlugin("shplug", ".bat", ShellPlugin);
            Directory.CreateDirectory(Global.pluginfileDir + "empty");
            File.WriteAllText(Global.pluginfileDir + "empty/notes.txt", "no script yet");

            new DataCollection().RegisterPlugins();

            Hashtable details = JSONAdaptor.JSONFormatter.Instance.ToObject(PluginAgent.ReadUnicode(Global.pluginDetailsPath)) as Hashtable;
            Assert.Contains("empty", (details["empty"] as Hashtable)["error_msg"] as string);
            // the first checks after a start see the changed folders; then no round is asked for
            bool asks = true;
            for (int i = 0; i < 3 && asks; i++)
            {
                asks = Util.CheckPluginForRegister();
            }
            Assert.False(asks);
            // an entry still without its key whose register file is gone asks for a round
            File.Delete(Global.pluginRegDir + "shplug.txt");
            Assert.True(Util.CheckPluginForRegister());
        }
    }
}
