using System;
using System.Linq;
using WebServerManager;
using WebServerManager.Model;

namespace Examples
{
    /// <summary>
    /// WebServerManager [POOL]: loads the IIS inventory (from the file IIS_APPLICATIONHOST_CONFIG names),
    /// prints its sites, applications and pools, and recycles POOL.
    /// </summary>
    static class WebServerManagerExample
    {
        public static void Run(string[] args)
        {
            using (var manager = new IISManager())
            {
                manager.LoadIIS();
                foreach (SiteModel site in manager.Sites)
                {
                    Console.WriteLine("site " + site.ID + " " + site.Name + " state " + site.State);
                    foreach (ApplicationModel app in site.Applications)
                        Console.WriteLine("  application " + app.FullPath + " pool " + app.ApplicationPool
                            + " worker " + (manager.GetWorkerProcess(app.FullPath)?.ProcessId.ToString() ?? "none"));
                }
                foreach (var pool in manager.ApplicationPools)
                    Console.WriteLine("pool " + pool.Name + " state " + pool.State + " runtime " + pool.ManagedRuntimeVersion
                        + " applications " + string.Join(", ", manager.GetApplications(pool.Name)));
            }
            if (args.Length > 0)
                Console.WriteLine("recycle " + args[0] + ": " + IISManager.RecycleAppPool(args[0]));
        }
    }
}
