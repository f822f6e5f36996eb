/*
 * Models a named configuration section that belongs to an application and holds its elements; Path
 * and Site are taken from the owning application. Elements are looked up by attribute value, and
 * Clear resets every element before emptying the list.
 */
using System.Collections.Generic;
using WebServerManager.Enumerations;
using WebServerManager.Interface;

namespace WebServerManager.Model
{
    public class ConfigSectionModel : IConfigSection, IChange
    {
        private List<ConfigElementModel> elements;

        internal ApplicationModel Parent { get; private set; }

        internal IList<ConfigElementModel> Elements { get { return elements; } }

        public string Name { get; private set; }

        internal ConfigSectionModel(ApplicationModel parent, string name)
        {
            Name = name;
            Parent = parent;

            elements = new List<ConfigElementModel>();
        }

        internal void AddElement(ConfigElementModel elementModel)
        {
            // Null elements are ignored, so the list never contains null.
            if (elementModel != null)
                elements.Add(elementModel);
        }

        internal void RemoveElement(ConfigElementModel elementModel)
        {
            elements.Remove(elementModel);
        }

        internal ConfigElementModel GetElement(string keyValue)
        {
            // Returns the first element that holds keyValue in any attribute, not only in its key
            // attribute.
            return elements.Find(p => p.FindAttributeValue(keyValue) != null);
        }

        public object GetElementValue(string keyValue)
        {
            ConfigElementModel element = GetElement(keyValue);
            // Returns null both when no element matches and when the match has no value attribute.
            if (element != null && element.ValueAttribute != null)
                return element.ValueAttribute.Value;
            return null;
        }

        public override string ToString()
        {
            return Name;
        }

        public void Clear()
        {
            // Each element is reset before removal, so its value reverts to its original and its
            // Change goes back to None.
            elements.ForEach(p => p.Clear());
            elements.Clear();
        }

        #region IChange Members

        public string Path { get { return Parent == null ? null : Parent.Path; } }

        public string Site { get { return Parent == null ? null : Parent.Site; } }


        public ChangeType Change { get; set; }

        /// <summary>
        /// Reset leaves the section and its elements unchanged; only Clear touches the elements.
        /// </summary>
        public void Reset() { }

        #endregion
    }
}
