// Stand-in for Microsoft.Web.Administration's ServerManager and sites: IIS's configuration system
// over the XML files in Path.Combine(Environment.SystemDirectory, "inetsrv", "config")
// (under Mono: inetsrv/config below the current folder).
namespace Microsoft.Web.Administration
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml;

    /// <summary>
    /// Opens the configuration files of the IIS machine and writes them back.
    /// </summary>
    public sealed class ServerManager : IDisposable
    {
        private readonly Dictionary<string, Configuration> opened = new Dictionary<string, Configuration>();

        internal static string ConfigFolder
        {
            get { return Path.Combine(Environment.SystemDirectory, "inetsrv", "config"); }
        }

        /// <summary>
        /// Gets applicationHost.config.
        /// </summary>
        public Configuration GetApplicationHostConfiguration()
        {
            return Open(Path.Combine(ConfigFolder, "applicationHost.config"));
        }

        /// <summary>
        /// Gets administration.config.
        /// </summary>
        public Configuration GetAdministrationConfiguration()
        {
            return Open(Path.Combine(ConfigFolder, "administration.config"));
        }

        /// <summary>
        /// Gets the web.config of the folder that the virtual path of the site maps to; its sections read through
        /// to applicationHost.config's section and location paths at or above the site's path.
        /// </summary>
        public Configuration GetWebConfiguration(string siteName, string virtualPath)
        {
            Site site = Sites.First(s => s.Name == siteName);
            Configuration configuration = Open(Path.Combine(site.MapPath(virtualPath), "web.config"));
            configuration.SitePath = siteName + virtualPath;
            return configuration;
        }

        /// <summary>
        /// Gets the sites of system.applicationHost/sites.
        /// </summary>
        public List<Site> Sites
        {
            get
            {
                var sites = GetApplicationHostConfiguration().GetSection("system.applicationHost/sites").GetCollection();
                return sites.Cast<ConfigurationElement>().Select(site => new Site(site)).ToList();
            }
        }

        /// <summary>
        /// True once the changes are committed: as in IIS, the manager's configurations are then read only.
        /// </summary>
        internal bool Committed { get; private set; }

        /// <summary>
        /// Writes each configuration that was opened.
        /// </summary>
        public void CommitChanges()
        {
            foreach (Configuration configuration in opened.Values)
            {
                configuration.Save();
            }
            Committed = true;
        }

        public void Dispose()
        {
        }

        internal Configuration Open(string path)
        {
            Configuration configuration;
            if (!opened.TryGetValue(Path.GetFullPath(path), out configuration))
            {
                configuration = new Configuration(this, path);
                opened.Add(Path.GetFullPath(path), configuration);
            }
            return configuration;
        }

        /// <summary>
        /// Finds the sectionSchema of the section in schema/*.xml.
        /// </summary>
        internal XmlElement FindSchema(string sectionPath)
        {
            string folder = Path.Combine(ConfigFolder, "schema");
            if (!Directory.Exists(folder))
            {
                return null;
            }
            foreach (string file in Directory.GetFiles(folder, "*.xml"))
            {
                var document = new XmlDocument();
                document.Load(file);
                foreach (XmlElement schema in document.GetElementsByTagName("sectionSchema"))
                {
                    if (schema.GetAttribute("name") == sectionPath)
                    {
                        return schema;
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// A site of system.applicationHost/sites.
    /// </summary>
    public sealed class Site
    {
        internal Site(ConfigurationElement element)
        {
            Name = (string)element["name"];
            Applications = element.GetCollection().Cast<ConfigurationElement>().Select(application => new Application(application)).ToList();
        }

        public string Name { get; private set; }

        public List<Application> Applications { get; private set; }

        /// <summary>
        /// Maps a virtual path to a folder: the application with the longest path prefix,
        /// its root virtual directory's folder, then the rest of the path as sub-folders.
        /// </summary>
        internal string MapPath(string virtualPath)
        {
            Application application = Applications.Where(a => IsAtOrAbove(a.Path, virtualPath)).OrderBy(a => a.Path.Length).Last();
            string folder = application.VirtualDirectories.First(v => v.Path == "/").PhysicalPath;
            foreach (string part in virtualPath.Substring(application.Path.Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                folder = Path.Combine(folder, part);
            }
            return folder;
        }

        /// <summary>
        /// True when the path is the parent path itself or lies below it.
        /// </summary>
        internal static bool IsAtOrAbove(string parent, string path)
        {
            parent = parent.TrimEnd('/');
            return parent.Length == 0 || string.Equals(parent, path, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(parent + "/", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// An application of a site.
    /// </summary>
    public sealed class Application
    {
        internal Application(ConfigurationElement element)
        {
            Path = (string)element["path"];
            VirtualDirectories = element.GetCollection().Cast<ConfigurationElement>().Select(directory => new VirtualDirectory(directory)).ToList();
        }

        public string Path { get; private set; }

        public List<VirtualDirectory> VirtualDirectories { get; private set; }
    }

    /// <summary>
    /// A virtual directory of an application.
    /// </summary>
    public sealed class VirtualDirectory
    {
        internal VirtualDirectory(ConfigurationElement element)
        {
            Path = (string)element["path"];
            PhysicalPath = Environment.ExpandEnvironmentVariables((string)element["physicalPath"]);
        }

        public string Path { get; private set; }

        public string PhysicalPath { get; private set; }
    }
}
