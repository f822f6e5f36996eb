/*
 * Models one site with its applications and bindings. Both are exposed as read-only sequences,
 * while internal methods add, remove and look them up. Applications can be found by name, path or
 * application pool. Clear clears each application and then empties the list, but leaves the
 * bindings in place.
 */
using System.Collections.Generic;
using WebServerManager.Interface;

namespace WebServerManager.Model
{
    public class SiteModel
    {
        private List<ApplicationModel> applications;
        private List<IBinding> bindings;

        /// <summary>
        /// Returns the underlying list typed as IEnumerable, so callers see its current contents.
        /// </summary>
        public IEnumerable<ApplicationModel> Applications { get { return this.applications; } }

        public IEnumerable<IBinding> Bindings { get { return this.bindings; } }
        public long ID { get; internal set; }

        public string Name { get; private set; }

        public int State { get; set; }

        public bool HasFailedRequestTracing { get; set; }

        public bool IsFailedRequestTracingEnabled { get; set; }

        /// <summary>
        /// The parent manager argument is not stored; only the name and id are kept.
        /// </summary>
        internal SiteModel(IISManager parent, string name, long id)
        {
            this.Name = name;
            this.ID = id;

            applications = new List<ApplicationModel>();
            bindings = new List<IBinding>();
        }

        internal void AddApplication(ApplicationModel appModel)
        {
            // Null applications are skipped; bindings, by contrast, are added without a null
            // check.
            if (appModel != null)
                applications.Add(appModel);
        }
        internal void RemoveApplication(ApplicationModel appModel)
        {
            applications.Remove(appModel);
        }

        internal void AddBinding(BindingModel binding) { bindings.Add(binding); }

        internal void RemoveBinding(BindingModel binding) { bindings.Remove(binding); }

        internal ApplicationModel GetApplication(string appName)
        {
            // string.Equals is ordinal and case-sensitive; gives the first match, or null if there
            // is none.
            return applications.Find(p => string.Equals(p.Name, appName));
        }

        internal List<ApplicationModel> GetApplicationsBasedOnAppPool(string appPoolName)
        {
            // Pool names are compared with ordinal ==; gives an empty list, never null, when
            // nothing matches.
            return applications.FindAll(app => app.ApplicationPool == appPoolName);
        }

        internal ApplicationModel GetApplicationByPath(string appPath)
        {
            return applications.Find(p => string.Equals(p.Path, appPath));
        }

        public void Clear()
        {
            applications.ForEach(p => p.Clear());
            applications.Clear();
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
