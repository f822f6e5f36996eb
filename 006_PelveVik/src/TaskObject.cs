/*
 * Carries what one plugin run needs: the plugin path, a ManualResetEvent, and either a job name or
 * a directory, instance name and instance data. Each constructor sets only its own fields, so the
 * others keep their default of null.
 */
using System.Threading;

namespace PelveVik
{
    class TaskObject
    {
        /// <summary>
        /// Every constructor stores the event passed in rather than creating one, so the caller and
        /// this object share it.
        /// </summary>
        public ManualResetEvent manualEvent;
        public string pluginPath;

        public string jobName;

        public string dirName;
        public string instance;
        public System.Collections.Hashtable instanceData;

        public TaskObject(string path, ManualResetEvent eventObj)
        {
            manualEvent = eventObj;
            pluginPath = path;
        }

        public TaskObject(string path, string job, ManualResetEvent eventObj)
        {
            manualEvent = eventObj;
            pluginPath = path;
            jobName = job;
        }


        public TaskObject(string file, string namedir, string instanceName, System.Collections.Hashtable instData, ManualResetEvent resetEvent)
        {
            manualEvent = resetEvent;
            pluginPath = file;
            dirName = namedir;
            instance = instanceName;
            instanceData = instData;
        }



    }
}
