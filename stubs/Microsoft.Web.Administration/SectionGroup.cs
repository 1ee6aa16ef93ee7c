// Stand-in for Microsoft.Web.Administration's section declarations: the sectionGroup and section
// elements of a configuration file's <configSections>.
namespace Microsoft.Web.Administration
{
    using System.Linq;
    using System.Xml;

    /// <summary>
    /// A sectionGroup (or configSections itself).
    /// </summary>
    public sealed class SectionGroup
    {
        private readonly XmlElement xml;

        internal SectionGroup(XmlElement xml)
        {
            this.xml = xml;
        }

        public SectionGroupCollection SectionGroups
        {
            get { return new SectionGroupCollection(xml); }
        }

        public SectionDefinitionCollection Sections
        {
            get { return new SectionDefinitionCollection(xml); }
        }

        internal static XmlElement Find(XmlElement parent, string tag, string name)
        {
            return parent.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.Name == tag && e.GetAttribute("name") == name);
        }
    }

    /// <summary>
    /// The section groups of a group.
    /// </summary>
    public sealed class SectionGroupCollection
    {
        private readonly XmlElement xml;

        internal SectionGroupCollection(XmlElement xml)
        {
            this.xml = xml;
        }

        /// <summary>
        /// Gets the group with the name; null when there is none.
        /// </summary>
        public SectionGroup this[string name]
        {
            get
            {
                XmlElement group = SectionGroup.Find(xml, "sectionGroup", name);
                return group == null ? null : new SectionGroup(group);
            }
        }
    }

    /// <summary>
    /// The sections declared in a group.
    /// </summary>
    public sealed class SectionDefinitionCollection
    {
        private readonly XmlElement xml;

        internal SectionDefinitionCollection(XmlElement xml)
        {
            this.xml = xml;
        }

        /// <summary>
        /// Gets the section with the name; null when there is none.
        /// </summary>
        public SectionDefinition this[string name]
        {
            get
            {
                XmlElement section = SectionGroup.Find(xml, "section", name);
                return section == null ? null : new SectionDefinition(section);
            }
        }

        public SectionDefinition Add(string sectionName)
        {
            XmlElement section = (XmlElement)xml.AppendChild(xml.OwnerDocument.CreateElement("section"));
            section.SetAttribute("name", sectionName);
            return new SectionDefinition(section);
        }

        public void Remove(string name)
        {
            xml.RemoveChild(SectionGroup.Find(xml, "section", name));
        }
    }

    /// <summary>
    /// A section declaration.
    /// </summary>
    public sealed class SectionDefinition
    {
        private readonly XmlElement xml;

        internal SectionDefinition(XmlElement xml)
        {
            this.xml = xml;
        }

        public string OverrideModeDefault
        {
            get { return xml.GetAttribute("overrideModeDefault"); }
            set { xml.SetAttribute("overrideModeDefault", value); }
        }

        public string AllowDefinition
        {
            get { return xml.GetAttribute("allowDefinition"); }
            set { xml.SetAttribute("allowDefinition", value); }
        }
    }
}
