using System;
using System.Collections.Generic;
using System.Linq;
using WebServerManager.Interface;
using WebServerManager.Model;

namespace WebServerManager.Util
{
    /// <summary>
    /// Recycles application pools, either all running ones or those chosen through a list of site
    /// paths.
    /// </summary>
    public class RecycleUtility
    {
        /// <param name="except">
        /// set to true;
        /// it recycle all application pool excepted that to which apps belong 
        /// else it recycles the app pool to which the app belong.</param>
        public static int RecycleAppPools(List<string> sitesCollection, bool except)
        {
            // The returned count is the number of distinct pools passed to the recycle loop.
            var appPools = GetAppPools(sitesCollection, except);
            RecycleAppPools(appPools);
            return appPools.Count;
        }

        public static void RecycleAllAppPools()
        {
            var appPools = GetRunningAppPools();
            RecycleAppPools(appPools);
        }

        /// <summary>
        /// Recycles all applicationPools in the form of a collection
        /// </summary>
        /// <param name="appPools"></param>
        public static void RecycleAppPools(IList<string> appPools)
        {
            // Each pool is recycled in turn with a null second argument.
            foreach (var appPool in appPools)
                IISManager.RecycleAppPool(appPool, null);
        }

        /// <summary>
        /// Fetches all running Application pool in IIS
        /// internally called by this library
        /// </summary>
        /// <returns>List of running Application Pool</returns>
        private static List<string> GetRunningAppPools()
        {
            var appPoolNames = new List<string>();
            var activeAppPools = new List<IApplicationPool>();

            // A failure while reading pools reaches the caller; nothing is recycled then.
            try
            {
                using (IISManager manager = new IISManager())
                {
                    activeAppPools = manager.GetActiveAppPools();
                    if (activeAppPools != null)
                        appPoolNames = activeAppPools.ConvertAll<string>(appPool => appPool.Name);
                }
            }
            catch
            {
                throw;
            }
            return appPoolNames;
        }

        /// <summary>
        /// Fetches the appPools of the sites
        /// </summary>
        /// <param name="sitesCollection">The sites sitesCollection whose AppPools has to be fetched</param>
        /// <param name="except">
        /// if this flag si true;
        /// it returns app pool that do not beloing to the sites passed in sitesCollection
        /// </param>
        private static List<string> GetAppPools(List<string> sitesCollection, bool except = false)
        {
            var appPools = new List<string>(); //contains appPools of sites that has to be recycled
            var exceptAppPools = new List<string>();

            try
            {
                using (IISManager manager = new IISManager())
                {
                    manager.LoadIIS();

                    // Only active applications are matched, so pools with no running application
                    // are never returned; none active gives an empty list.
                    var appsList = manager.GetActiveApps() ?? new List<ApplicationModel>();
                    foreach (var app in appsList)
                    {
                        // Matching is case-insensitive and compares the whole full path, e.g.
                        // "Default Web Site/App" matches "default web site/app" but not a prefix
                        // of it.
                        if (sitesCollection.Exists(site => site.ToLower() == app.FullPath.ToLower()))
                        {
                            // Both lists hold each pool name once, however many applications share
                            // it.
                            if (!appPools.Contains(app.ApplicationPool))
                                appPools.Add(app.ApplicationPool);
                        }
                        else
                        {
                            // A pool serving both a listed and an unlisted application lands in
                            // both lists; except mode then spares it.
                            if (!exceptAppPools.Contains(app.ApplicationPool))
                                exceptAppPools.Add(app.ApplicationPool);
                        }
                    }

                }
            }
            catch { throw; }

            if (except)
            {
                exceptAppPools.RemoveAll(appPool => appPools.Contains(appPool));
                appPools.Clear();
                return exceptAppPools;
            }
            else
            {
                exceptAppPools.Clear();
                return appPools;
            }
        }

        /// <summary>
        /// Returns the App Pool name<br/>
        /// <b>Example:</b> http://localhost:80/CurrentVersions<br/>
        /// <b>Output</b> => whatever its app pool name is.
        /// </summary>
        /// <returns>Returns a collection that has key value pair, where key is the site full name that contains all the sites and values has app pool name.</returns>
        private static Dictionary<string, string> GetIISApps()
        {
            // Keys are lower-cased full paths, so lookups must lower-case too.
            var siteAppPool = new Dictionary<string, string>();
            try
            {
                IISManager iis = new IISManager();
                iis.LoadIIS();

                var apps = iis.GetApplications();
                if (apps != null)
                {
                    foreach (var app in apps)
                        siteAppPool.Add(app.FullPath.ToLower(), app.ApplicationPool);
                }
            }
            catch { }

            return siteAppPool;
        }

        private static bool IsAppPoolExists(string appPool, Dictionary<string, string> iisApps, IList<string> siteCollection)
        {
            var isExists = false;
            foreach (var path in siteCollection)
            {
                // The indexer throws when a path is not a key, so every path must already be
                // lower-case and known.
                var ap = iisApps[path];
                if (ap.Equals(appPool))
                {
                    isExists = true;
                    break;
                }
            }
            return isExists;
        }
    }
}
