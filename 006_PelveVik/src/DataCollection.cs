using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using JSONAdaptor;
using PelveVik.Utils;

namespace PelveVik
{
    /// <summary>
    /// Registers the plugins found in the plugins folder and runs the registered ones on their
    /// schedule until FreeResources is called. Registration and collection runs go to the thread
    /// pool, at most Global.maxthreads at once.
    /// </summary>
    class DataCollection
    {
        private Thread actionThread;

        public DataCollection()
        {
            Global.pluginFiles = new Dictionary<string, int>();
            Global.pluginReg = new ArrayList();
            Global.isagentstop = false;
        }

        /// <summary>
        /// Blocks the calling thread. The key must be there before ReadConfFile encrypts any
        /// config, so no plugin is looked at before WaitForPluginKey returns.
        /// </summary>
        public void RunPlugins()
        {
            int elapsed = 0;
            Util.UpdateTimeDiff();
            Util.WaitForPluginKey();
            actionThread = new Thread(Util.ReadPluginAction);
            actionThread.IsBackground = true;
            actionThread.Start();
            Util.ReadPluginDetails();
            while (!Global.isagentstop)
            {
                int sleepTime = Convert.ToInt32(Global.pollInterval);
                try
                {
                    if (Util.CheckPluginForRegister())
                    {
                        RegisterPlugins();
                        Util.ReschedulePlugin();
                        elapsed = 0;
                    }
                    if (Global.pluginScheduler != null && Global.pluginScheduler.timeSleep > 0)
                    {
                        sleepTime = Global.pluginScheduler.timeSleep;
                    }
                }
                catch (Exception e)
                {
                    Global.log.PrintText("DataCollection RunPlugins " + e.ToString());
                }
                Sleep(sleepTime);
                if (Global.isagentstop || Global.pluginScheduler == null || Global.pluginScheduler.timeSleep <= 0)
                {
                    continue;
                }
                elapsed += sleepTime;
                CollectData(elapsed);
                if (elapsed >= Global.pluginScheduler.resetTime)
                {
                    elapsed = 0;
                }
            }
            Global.log.PrintText("DataCollection RunPlugins :: stopped");
        }

        public void FreeResources()
        {
            Global.isagentstop = true;
        }

        /// <summary>
        /// Runs every plugin instance once in register mode and writes its PluginDetails entry and
        /// its PluginRegister file. The details file is read again first, because the agent edits
        /// it (key and status) between registrations.
        /// </summary>
        internal void RegisterPlugins()
        {
            Global.log.PrintHeader(" PLUGIN REGISTRATION ", true);
            Util.ReadPluginDetails(true);
            Global.pluginReg = new ArrayList();
            List<TaskObject> tasks = new List<TaskObject>();
            foreach (string dir in Directory.GetDirectories(Global.pluginfileDir))
            {
                string dirName = Path.GetFileName(dir);
                string pluginFile = GetPluginFile(dirName);
                if (dirName.Equals("PluginDetails") || dirName.Equals("PluginsReference"))
                {
                    continue;
                }
                if (pluginFile == null)
                {
                    // Recorded with its error, so the folder counts as known and the agent sees why.
                    lock (Util.detailsLock)
                    {
                        Util.AddPluginDetails(dirName, dirName, "No plugin script found in " + dirName, true);
                        Util.WriteToPluginDetails(true);
                    }
                    continue;
                }
                Util.ReadConfFile(dirName, Global.pluginfileDir + dirName + "\\" + dirName);
                Hashtable instances = Global.pluginConfig[dirName] as Hashtable;
                if (instances == null || instances.Count == 0)
                {
                    if (Global.pluginReg.Count < Global.maxplugins)
                    {
                        Global.pluginReg.Add(dirName);
                        tasks.Add(new TaskObject(pluginFile, new ManualResetEvent(false)));
                    }
                    continue;
                }
                foreach (string instance in instances.Keys)
                {
                    if (Global.pluginReg.Count < Global.maxplugins)
                    {
                        Global.pluginReg.Add(GetDisplayName(dirName, instance));
                        tasks.Add(new TaskObject(pluginFile, dirName, instance, instances[instance] as Hashtable, new ManualResetEvent(false)));
                    }
                }
            }
            Global.log.PrintText("DataCollection RegisterPlugins :: " + Global.pluginReg.Count + " instances", true);
            RunTasks(tasks, RegisterPlugin);
        }

        /// <summary>
        /// A task without a folder name is a plugin without config: its one instance is named
        /// after the plugin.
        /// </summary>
        private void RegisterPlugin(object state)
        {
            TaskObject task = state as TaskObject;
            try
            {
                string dirName = task.dirName ?? Path.GetFileNameWithoutExtension(task.pluginPath);
                string instance = task.instance ?? dirName;
                string displayName = GetDisplayName(dirName, instance);
                string output = PluginUtil.RunPlugin(task.pluginPath, task.instanceData, instance, GetTimeout(displayName), IsAgentPython(dirName), true);
                // While the details file is missing AddPluginDetails starts a new table, so each
                // entry is written before the next one is added.
                lock (Util.detailsLock)
                {
                    Util.AddPluginDetails(dirName, instance, true);
                    Util.WriteToPluginDetails(true);
                    if (!Global.pluginFiles.ContainsKey(displayName))
                    {
                        Global.pluginFiles.Add(displayName, 0);
                    }
                }
                Util.WriteToFileReg(displayName, output);
            }
            catch (Exception e)
            {
                Global.log.PrintText("DataCollection RegisterPlugin " + e.ToString(), true);
            }
            finally
            {
                task.manualEvent.Set();
            }
        }

        /// <summary>
        /// Runs the jobs of every queue whose interval divides the elapsed seconds.
        /// </summary>
        internal void CollectData(int elapsed)
        {
            if ("YES".Equals(Global.disablePlugin))
            {
                Global.log.PrintText("DataCollection CollectData :: plugins disabled");
                return;
            }
            List<TaskObject> tasks = new List<TaskObject>();
            foreach (SchedulerQueue queue in Global.pluginScheduler.queue)
            {
                if (elapsed % int.Parse(queue.name) == 0)
                {
                    foreach (SchedulerJob job in queue.queue)
                    {
                        tasks.Add(new TaskObject(GetPluginFile(Util.GetPlugiDetailsElement(job.JobName, "plugin_name")), job.JobName, new ManualResetEvent(false)));
                    }
                }
            }
            RunTasks(tasks, CollectPlugin);
        }

        private void CollectPlugin(object state)
        {
            TaskObject task = state as TaskObject;
            try
            {
                string displayName = task.jobName;
                string dirName = Util.GetPlugiDetailsElement(displayName, "plugin_name");
                string instance = Util.GetPlugiDetailsElement(displayName, "instance_name");
                if (string.IsNullOrEmpty(instance))
                {
                    instance = dirName;
                }
                Hashtable instances = Global.pluginConfig[dirName] as Hashtable;
                Hashtable instanceData = instances == null ? null : instances[instance] as Hashtable;
                if (instanceData == null && !instance.Equals(dirName))
                {
                    Global.log.PrintText("DataCollection CollectPlugin :: " + displayName + " is no longer in its config");
                    return;
                }
                string output = PluginUtil.RunPlugin(task.pluginPath, instanceData, instance, GetTimeout(displayName), IsAgentPython(dirName));
                Hashtable result = JSONFormatter.Instance.ToObject(output) as Hashtable;
                if (result != null)
                {
                    SetDetail(displayName, "version", result["plugin_version"] ?? result["version"]);
                    SetDetail(displayName, "displayname", result["display_name"] ?? result["displayname"]);
                    SetDetail(displayName, "heartbeat", result["heartbeat_required"] ?? result["heartbeat"]);
                }
                Util.WriteToFile(displayName, JSONFormatter.Instance.ToJSON(PluginUtil.GetPluginData(result)));
            }
            catch (Exception e)
            {
                Global.log.PrintText("DataCollection CollectPlugin " + task.jobName + " " + e.ToString());
            }
            finally
            {
                task.manualEvent.Set();
            }
        }

        private static void SetDetail(string displayName, string key, object value)
        {
            if (value != null)
            {
                Util.SetPlugiDetailsElement(displayName, key, value.ToString());
            }
        }

        /// <summary>
        /// Queues the tasks in groups of Global.maxthreads and waits for each group to finish.
        /// </summary>
        private static void RunTasks(List<TaskObject> tasks, WaitCallback callback)
        {
            int threads = Math.Max(Global.maxthreads, 1);
            for (int i = 0; i < tasks.Count; i += threads)
            {
                List<WaitHandle> events = new List<WaitHandle>();
                for (int j = i; j < tasks.Count && j < i + threads; j++)
                {
                    events.Add(tasks[j].manualEvent);
                    ThreadPool.QueueUserWorkItem(callback, tasks[j]);
                }
                WaitHandle.WaitAll(events.ToArray());
            }
        }

        /// <summary>
        /// The script is &lt;name&gt;\&lt;name&gt;.&lt;ext&gt;; the .cfg/.json beside it is its
        /// config. Returns null when the folder holds no such script.
        /// </summary>
        private static string GetPluginFile(string dirName)
        {
            string dir = Global.pluginfileDir + dirName;
            if (Directory.Exists(dir))
            {
                foreach (string file in Directory.GetFiles(dir, dirName + ".*"))
                {
                    string extension = Path.GetExtension(file);
                    if (!extension.Equals(".cfg") && !extension.Equals(".json"))
                    {
                        return dir + "\\" + dirName + extension;
                    }
                }
            }
            return null;
        }

        private static string GetDisplayName(string dirName, string instance)
        {
            return dirName == instance ? dirName : dirName + "-" + instance;
        }

        /// <summary>
        /// The entry's timeout, which the agent may change, else the script timeout.
        /// </summary>
        private static int GetTimeout(string displayName)
        {
            int timeout;
            if (!int.TryParse(Util.GetPlugiDetailsElement(displayName, "timeout"), out timeout))
            {
                timeout = Global.scripttimeout;
            }
            return timeout;
        }

        /// <summary>
        /// A plugin runs through the agent's own Python when its global_configurations section
        /// sets use_agent_python=true.
        /// </summary>
        private static bool IsAgentPython(string dirName)
        {
            Hashtable globalConfig = Global.pluginGlobalConfig[dirName] as Hashtable;
            return globalConfig != null && "true".Equals(globalConfig["use_agent_python"] as string, StringComparison.OrdinalIgnoreCase);
        }

        private static void Sleep(int seconds)
        {
            for (int i = 0; i < seconds && !Global.isagentstop; i++)
            {
                Thread.Sleep(1000);
            }
        }
    }
}
