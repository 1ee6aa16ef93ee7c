// Stand-in for Microsoft.Web.Administration's Configuration: one configuration file of IIS,
// its sections (each '/' of a section path a level), its <location> paths and its <configSections>.
namespace Microsoft.Web.Administration
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml;

    /// <summary>
    /// One configuration file.
    /// </summary>
    public sealed class Configuration
    {
        private readonly ServerManager manager;
        private readonly string path;
        private readonly XmlDocument document = new XmlDocument();

        internal Configuration(ServerManager manager, string path)
        {
            this.manager = manager;
            this.path = path;
            if (File.Exists(path))
            {
                document.Load(path);
            }
            else
            {
                document.AppendChild(document.CreateElement("configuration"));
            }
            document.NodeChanging += ThrowWhenCommitted;
            document.NodeInserting += ThrowWhenCommitted;
            document.NodeRemoving += ThrowWhenCommitted;
        }

        /// <summary>
        /// The site and virtual path of a web.config; null for applicationHost.config and administration.config.
        /// </summary>
        internal string SitePath;

        /// <summary>
        /// Gets the section groups and sections declared in configSections.
        /// </summary>
        public SectionGroup RootSectionGroup
        {
            get
            {
                XmlElement root = document.DocumentElement;
                return new SectionGroup(root["configSections"] ?? (XmlElement)root.PrependChild(document.CreateElement("configSections")));
            }
        }

        public ConfigurationSection GetSection(string sectionPath)
        {
            return GetSection(sectionPath, typeof(ConfigurationSection), null);
        }

        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            return GetSection(sectionPath, typeof(ConfigurationSection), locationPath);
        }

        public ConfigurationSection GetSection(string sectionPath, Type type)
        {
            return GetSection(sectionPath, type, null);
        }

        /// <summary>
        /// Gets the section at this level, or inside the location path; it comes into being when first written.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath, Type type, string locationPath)
        {
            var section = (ConfigurationSection)Activator.CreateInstance(type);
            section.Document = document;
            // A section with no declaration or schema still yields a section here, with Schema
            // null and values read as raw strings; the real library throws for an undeclared
            // section.
            section.Schema = manager.FindSchema(sectionPath);
            section.Xml = Find(sectionPath, locationPath, false);
            section.Create = () => Find(sectionPath, locationPath, true);
            // Only overrideModeDefault="Deny" in applicationHost.config sets this. The
            // overrideMode attribute of location elements, which IIS honors, is ignored, and
            // writing a locked section is not refused.
            section.IsLocked = (locationPath != null || SitePath != null)
                && IsDenied(manager.GetApplicationHostConfiguration().RootSectionGroup, sectionPath.Split('/'), 0);
            if (SitePath != null)
            {
                manager.GetApplicationHostConfiguration().Collect(section.Inherited, sectionPath, SitePath);
                section.Inherited.Reverse();
            }
            return section;
        }

        /// <summary>
        /// Removes the location path and all that it holds; a path that is not there is an error, as in IIS.
        /// </summary>
        public void RemoveLocationPath(string locationPath)
        {
            XmlElement location = Location(locationPath, false);
            if (location == null)
            {
                throw new ArgumentException("Cannot find the location path " + locationPath);
            }
            document.DocumentElement.RemoveChild(location);
        }

        /// <summary>
        /// Adds the section's elements at this level and in the location paths at or above the path,
        /// least specific first.
        /// </summary>
        internal void Collect(List<XmlElement> elements, string sectionPath, string path)
        {
            // Location elements match by path alone. IIS honors
            // inheritInChildApplications="false", but it is not checked here. Only attributes read
            // through these elements; GetCollection lists one level's entries, whereas IIS merges
            // add, remove and clear across levels.
            var locations = document.DocumentElement.ChildNodes.OfType<XmlElement>()
                .Where(e => e.Name == "location" && Site.IsAtOrAbove(e.GetAttribute("path"), path))
                .OrderBy(e => e.GetAttribute("path").Length)
                .Select(e => e.GetAttribute("path"));
            foreach (string locationPath in new string[] { null }.Concat(locations))
            {
                XmlElement element = Find(sectionPath, locationPath, false);
                if (element != null)
                {
                    elements.Add(element);
                }
            }
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (var writer = XmlWriter.Create(path, new XmlWriterSettings { Indent = true }))
            {
                document.Save(writer);
            }
        }

        private void ThrowWhenCommitted(object sender, XmlNodeChangedEventArgs e)
        {
            if (manager.Committed)
            {
                throw new InvalidOperationException("The configuration object is read only, because it has been committed by a call to ServerManager.CommitChanges().");
            }
        }

        private static bool IsDenied(SectionGroup group, string[] names, int level)
        {
            if (group == null)
            {
                return false;
            }
            if (level < names.Length - 1)
            {
                return IsDenied(group.SectionGroups[names[level]], names, level + 1);
            }
            SectionDefinition definition = group.Sections[names[level]];
            return definition != null && definition.OverrideModeDefault == "Deny";
        }

        private XmlElement Find(string sectionPath, string locationPath, bool create)
        {
            XmlElement element = locationPath == null ? document.DocumentElement : Location(locationPath, create);
            foreach (string name in sectionPath.Split('/'))
            {
                element = element == null ? null : Child(element, name, create);
            }
            return element;
        }

        private XmlElement Location(string locationPath, bool create)
        {
            locationPath = locationPath.TrimEnd('/');
            XmlElement location = document.DocumentElement.ChildNodes.OfType<XmlElement>()
                .FirstOrDefault(e => e.Name == "location" && e.GetAttribute("path").TrimEnd('/') == locationPath);
            if (location == null && create)
            {
                location = (XmlElement)document.DocumentElement.AppendChild(document.CreateElement("location"));
                location.SetAttribute("path", locationPath);
            }
            return location;
        }

        internal static XmlElement Child(XmlElement parent, string name, bool create)
        {
            XmlElement child = parent[name];
            if (child == null && create)
            {
                child = (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(name));
            }
            return child;
        }
    }
}
