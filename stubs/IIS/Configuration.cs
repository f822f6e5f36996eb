// Stand-in for IIS's Microsoft.Web.Administration assembly: an application's configuration
// sections and their "add" elements, edited in the document ServerManager opened and written by
// its CommitChanges.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ConfigurationElement
    {
        internal XElement Element { get; private set; }

        internal ConfigurationElement(XElement element)
        {
            Element = element;
        }

        public ConfigurationAttributeCollection Attributes
        {
            get { return new ConfigurationAttributeCollection(Element); }
        }

        public void SetAttributeValue(string attributeName, object value)
        {
            Element.SetAttributeValue(attributeName, value);
        }
    }

    /// <summary>
    /// Enumerates the attributes the element has; the indexer also gives one it lacks yet, whose
    /// Value is null until it is set.
    /// </summary>
    public class ConfigurationAttributeCollection : IEnumerable<ConfigurationAttribute>
    {
        private readonly XElement element;

        internal ConfigurationAttributeCollection(XElement element)
        {
            this.element = element;
        }

        public ConfigurationAttribute this[string name]
        {
            get { return new ConfigurationAttribute(element, name); }
        }

        public IEnumerator<ConfigurationAttribute> GetEnumerator()
        {
            return element.Attributes().Select(p => new ConfigurationAttribute(element, p.Name.LocalName)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ConfigurationAttribute
    {
        private readonly XElement element;

        internal ConfigurationAttribute(XElement element, string name)
        {
            this.element = element;
            Name = name;
        }

        public string Name { get; private set; }

        public object Value
        {
            get { return (string)element.Attribute(Name); }
            set { element.SetAttributeValue(Name, value); }
        }
    }

    public class Configuration
    {
        private readonly XElement owner;

        internal Configuration(XElement owner)
        {
            this.owner = owner;
        }

        public ConfigurationSection GetSection(string sectionPath)
        {
            return new ConfigurationSection(owner, sectionPath);
        }
    }

    /// <summary>
    /// A section the application does not write yet reads as empty, and is written on its first Add.
    /// </summary>
    public class ConfigurationSection
    {
        private readonly XElement owner;
        private readonly string name;

        internal ConfigurationSection(XElement owner, string name)
        {
            this.owner = owner;
            this.name = name;
        }

        public ConfigurationElementCollection GetCollection()
        {
            return new ConfigurationElementCollection(owner, name);
        }
    }

    public class ConfigurationElementCollection : IEnumerable<ConfigurationElement>
    {
        private readonly XElement owner;
        private readonly string name;

        internal ConfigurationElementCollection(XElement owner, string name)
        {
            this.owner = owner;
            this.name = name;
        }

        private List<XElement> Items
        {
            get { XElement section = owner.Element(name); return section == null ? new List<XElement>() : section.Elements("add").ToList(); }
        }

        public int Count { get { return Items.Count; } }

        public ConfigurationElement this[int index]
        {
            get { return new ConfigurationElement(Items[index]); }
        }

        public ConfigurationElement CreateElement()
        {
            return new ConfigurationElement(new XElement("add"));
        }

        public ConfigurationElement Add(ConfigurationElement element)
        {
            XElement section = owner.Element(name);
            if (section == null)
            {
                section = new XElement(name);
                owner.Add(section);
            }
            section.Add(element.Element);
            return element;
        }

        public void Remove(ConfigurationElement element)
        {
            element.Element.Remove();
        }

        public IEnumerator<ConfigurationElement> GetEnumerator()
        {
            return Items.Select(p => new ConfigurationElement(p)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
