using System.Collections.Generic;

namespace WebServerManager.Model
{
    /// <summary>
    /// One application of a site with its loaded configuration sections.
    /// </summary>
    public class ApplicationModel
    {
        private List<ConfigSectionModel> sections;
        private long siteId;

        /// <summary>
        /// The site's own name for the root application, else the last segment of the path.
        /// </summary>
        public string Name { get { return IsSiteRoot ? Site : Path.Substring(Path.LastIndexOf('/') + 1); } }

        /// <summary>
        /// The application's virtual path, "/" for the site root, for example "/app1".
        /// </summary>
        public string Path { get; private set; }

        public string ApplicationPool { get; private set; }

        public string EnabledProtocols { get; private set; }

        /// <summary>
        /// The name of the site the application belongs to.
        /// </summary>
        public string Site { get; private set; }

        /// <summary>
        /// Site name followed by the path, for example "Default Web Site/app1" or "Default Web Site/".
        /// </summary>
        public string FullPath { get { return Site + Path; } }

        public bool IsSiteRoot { get { return Path == "/"; } }

        /// <summary>
        /// The id a worker process gives the application's domain, for example "/LM/W3SVC/1/ROOT/app1".
        /// </summary>
        public string AppDomainId { get { return string.Format("/LM/W3SVC/{0}/ROOT{1}", siteId, IsSiteRoot ? "" : Path); } }

        internal ApplicationModel(SiteModel site, string path, string applicationPool, string enabledProtocols)
        {
            this.Site = site.Name;
            this.siteId = site.ID;
            this.Path = path;
            this.ApplicationPool = applicationPool;
            this.EnabledProtocols = enabledProtocols;

            sections = new List<ConfigSectionModel>();
        }

        internal void AddSection(ConfigSectionModel section)
        {
            // Null sections, from a failed or missing load, are skipped.
            if (section != null)
                sections.Add(section);
        }

        public ConfigSectionModel GetSection(string name)
        {
            return sections.Find(p => string.Equals(p.Name, name));
        }

        public void Clear()
        {
            sections.ForEach(p => p.Clear());
            sections.Clear();
        }

        public override string ToString()
        {
            return FullPath;
        }
    }
}
