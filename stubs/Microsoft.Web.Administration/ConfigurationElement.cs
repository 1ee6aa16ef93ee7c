// Stand-in for Microsoft.Web.Administration's configuration elements, sections, attributes and
// collections over XML elements. Values are typed by the section's schema (schema/*.xml) where it
// declares them, else read as written; an attribute not set reads as the schema's defaultValue.
namespace Microsoft.Web.Administration
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Xml;

    /// <summary>
    /// An element of a configuration file.
    /// </summary>
    public class ConfigurationElement
    {
        /// <summary>The element itself; null while a section has not been written.</summary>
        internal XmlElement Xml;

        /// <summary>Makes the element when it is first written.</summary>
        internal Func<XmlElement> Create;

        /// <summary>Elements read where this one does not set an attribute, most specific first.</summary>
        internal List<XmlElement> Inherited = new List<XmlElement>();

        internal XmlDocument Document;

        internal XmlElement Schema;

        public object this[string attributeName]
        {
            get { return Attributes[attributeName].Value; }
            set { Attributes[attributeName].Value = value; }
        }

        public ConfigurationAttributeCollection Attributes
        {
            get { return new ConfigurationAttributeCollection(this); }
        }

        /// <summary>
        /// Gets the entries of this element.
        /// </summary>
        public ConfigurationElementCollection GetCollection()
        {
            return new ConfigurationElementCollection(this);
        }

        internal XmlElement Ensure()
        {
            if (Xml == null)
            {
                Xml = Create();
            }
            return Xml;
        }
    }

    /// <summary>
    /// A configuration section at one level of the configuration.
    /// </summary>
    public class ConfigurationSection : ConfigurationElement
    {
        /// <summary>
        /// True when the section is read from a web.config or a location while applicationHost.config
        /// declares it with overrideModeDefault="Deny".
        /// </summary>
        public bool IsLocked { get; internal set; }

        /// <summary>
        /// Removes the section at this level.
        /// </summary>
        public void RevertToParent()
        {
            if (Xml != null)
            {
                Xml.ParentNode.RemoveChild(Xml);
                Xml = null;
            }
        }
    }

    /// <summary>
    /// The attributes of an element.
    /// </summary>
    public sealed class ConfigurationAttributeCollection
    {
        private readonly ConfigurationElement element;

        internal ConfigurationAttributeCollection(ConfigurationElement element)
        {
            this.element = element;
        }

        public ConfigurationAttribute this[string name]
        {
            get { return new ConfigurationAttribute(element, name); }
        }
    }

    /// <summary>
    /// One attribute of an element.
    /// </summary>
    public sealed class ConfigurationAttribute
    {
        private readonly ConfigurationElement element;

        internal ConfigurationAttribute(ConfigurationElement element, string name)
        {
            this.element = element;
            Name = name;
        }

        public string Name { get; private set; }

        public object Value
        {
            get
            {
                XmlElement schema = element.Schema == null ? null : element.Schema.ChildNodes.OfType<XmlElement>()
                    .FirstOrDefault(a => a.Name == "attribute" && a.GetAttribute("name") == Name);
                XmlElement holder = new[] { element.Xml }.Concat(element.Inherited)
                    .FirstOrDefault(e => e != null && e.HasAttribute(Name));
                string text = holder != null ? holder.GetAttribute(Name)
                    : schema != null && schema.HasAttribute("defaultValue") ? schema.GetAttribute("defaultValue") : null;
                if (text == null || schema == null)
                {
                    return text;
                }
                switch (schema.GetAttribute("type"))
                {
                    case "bool":
                        return bool.Parse(text);
                    case "int":
                        return int.Parse(text, CultureInfo.InvariantCulture);
                    case "uint":
                        return uint.Parse(text, CultureInfo.InvariantCulture);
                    case "int64":
                        return long.Parse(text, CultureInfo.InvariantCulture);
                    default:
                        return text;
                }
            }
            set
            {
                string text = value is bool ? value.ToString().ToLowerInvariant() : Convert.ToString(value, CultureInfo.InvariantCulture);
                element.Ensure().SetAttribute(Name, text);
            }
        }
    }

    /// <summary>
    /// The entries (add, remove, clear, error…) of an element.
    /// </summary>
    public sealed class ConfigurationElementCollection : IEnumerable
    {
        private readonly ConfigurationElement owner;

        internal ConfigurationElementCollection(ConfigurationElement owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Makes an entry with the tag; Add appends it.
        /// </summary>
        public ConfigurationElement CreateElement(string elementTagName)
        {
            return new ConfigurationElement { Xml = owner.Document.CreateElement(elementTagName), Document = owner.Document };
        }

        public ConfigurationElement Add(ConfigurationElement element)
        {
            owner.Ensure().AppendChild(element.Xml);
            return element;
        }

        public void Remove(ConfigurationElement element)
        {
            element.Xml.ParentNode.RemoveChild(element.Xml);
        }

        public void Clear()
        {
            foreach (ConfigurationElement element in this)
            {
                Remove(element);
            }
        }

        public IEnumerator GetEnumerator()
        {
            IEnumerable<XmlElement> entries = owner.Xml == null ? Enumerable.Empty<XmlElement>() : owner.Xml.ChildNodes.OfType<XmlElement>().ToList();
            return entries.Select(entry => new ConfigurationElement { Xml = entry, Document = owner.Document }).GetEnumerator();
        }
    }
}
