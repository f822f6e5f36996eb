/*
 * Models one configuration element as a list of attributes, and also keeps direct references to
 * the attributes named "key" and "value" so IElement can expose Key and Value. Section, Path and
 * Site are not stored; they are read through the parent section and that section's parent
 * application. AddAttribute either creates an attribute or updates the existing one with the same
 * key, and add and remove refresh the two references by name. Change records the pending edit
 * type, and Reset, also reached through Clear, reverts the value attribute and sets Change back to
 * None.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WebServerManager.Enumerations;
using WebServerManager.Interface;

namespace WebServerManager.Model
{
    internal class ConfigElementModel : IElement, IChange
    {
        internal ConfigSectionModel Parent { get; set; }

        internal List<ConfigElementAttribute> Attributes { get; private set; }
        internal ConfigElementAttribute KeyAttribute { get; set; }
        internal ConfigElementAttribute ValueAttribute { get; set; }

        internal ConfigElementModel(ConfigSectionModel section)
        {
            Parent = section;
            Attributes = new List<ConfigElementAttribute>();
        }

        internal void AddAttribute(string key, object value)
        {
            // Keys are unique per element. An existing key keeps its attribute object, and only
            // its value is updated.
            ConfigElementAttribute attr = FindAttributeKey(key);

            if (attr == null)
            {
                attr = new ConfigElementAttribute(this, key, value);
                Attributes.Add(attr);
            }
            else
            {
                UpdateAttributeValue(key, value);
            }

            // This runs in both branches, so re-adding "key" or "value" also points the reference
            // at the attribute that was found.
            if (key == ConfigElementAttribute.KEY)
                KeyAttribute = attr;
            else if (key == ConfigElementAttribute.VALUE)
                ValueAttribute = attr;
        }

        internal void RemoveAttribute(string key)
        {
            ConfigElementAttribute attr = FindAttributeKey(key);

            if (attr != null)
            {
                Attributes.Remove(attr);

                // The references are cleared only when the removed key matches them; a missing key
                // leaves everything unchanged.
                if (key == ConfigElementAttribute.KEY)
                    KeyAttribute = null;
                else if (key == ConfigElementAttribute.VALUE)
                    ValueAttribute = null;
            }
        }

        internal bool UpdateAttributeValue(string key, object newValue)
        {
            ConfigElementAttribute attribute = FindAttributeKey(key);
            // Returns false both when the key is missing and when the value is already equal.
            return attribute != null && attribute.UpdateValue(newValue);
        }

        internal ConfigElementAttribute FindAttributeKey(string key)
        {
            // String == is ordinal and case-sensitive, and the first match wins.
            return Attributes.Find(p => p.Key == key);
        }

        internal ConfigElementAttribute FindAttributeValue(object value)
        {
            // Searches attribute values, not keys. ConfigSectionModel.GetElement relies on this to
            // find an element by the contents of any of its attributes.
            return Attributes.Find(p => Equals(p.Value, value));
        }

        public override string ToString()
        {
            StringBuilder strBuilder = new StringBuilder(100);

            strBuilder.Append(string.Format(" {{ [{0}]={1} }}; ",
                Convert.ToString(KeyAttribute) ?? "null",
                Convert.ToString(ValueAttribute) ?? "null"));

            return strBuilder.ToString();
        }

        public override bool Equals(object obj)
        {
            ConfigElementModel elementModel = obj as ConfigElementModel;
            if (elementModel != null && this.KeyAttribute != null)
                return this.KeyAttribute == elementModel.KeyAttribute;

            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            if (KeyAttribute == null) return base.GetHashCode();
            return KeyAttribute.GetHashCode();
        }

        public void Clear() { Reset(); }

        #region IElement Members

        /// <summary>
        /// Gives an empty string when there is no key attribute; Convert.ToString also turns a null
        /// value into an empty string.
        /// </summary>
        public string Key { get { return Convert.ToString(KeyAttribute != null ? KeyAttribute.Value : ""); } }

        public object Value
        {
            get
            {
                if (ValueAttribute == null) return null;
                return ValueAttribute.Value;
            }
        }

        public string Section { get { return Parent == null ? null : Parent.Name; } }

        #endregion

        #region IChange Members

        /// <summary>
        /// Walks element to section to application. If either parent link is missing, the result is
        /// null.
        /// </summary>
        public string Path { get { return Parent == null || Parent.Parent == null ? null : Parent.Parent.Path; } }

        public string Site { get { return Parent == null || Parent.Parent == null ? null : Parent.Parent.Site; } }

        public ChangeType Change { get; set; }

        public void Reset()
        {
            ValueAttribute.Reset();
            this.Change = ChangeType.None;
        }

        #endregion
    }
}
