/*
 * Represents one key/value attribute of a configuration element and remembers the value it was
 * created with, so edits can be undone. UpdateKey and UpdateValue report whether anything actually
 * changed, and Reset restores the creation-time value.
 */
using System;

namespace WebServerManager.Model
{
    internal class ConfigElementAttribute
    {
        public const string KEY = "key";
        public const string VALUE = "value";

        internal ConfigElementModel Parent { get; set; }

        public string Key { get; private set; }

        public object Value { get; private set; }

        public object OldValue { get; private set; }

        internal ConfigElementAttribute(ConfigElementModel element, string key, object value)
        {
            Parent = element;

            Key = key;
            // OldValue is set only here; later updates never move it, so Reset always returns to
            // the value given at construction.
            Value = OldValue = value;
        }

        internal bool UpdateKey(string newKey)
        {
            if (string.Equals(Key, newKey))
                return false;

            Key = newKey;

            return true;
        }

        internal bool UpdateValue(object newValue)
        {
            // Static object.Equals handles nulls, so writing null over null, or an equal value,
            // reports no change.
            if (Equals(Value, newValue))
                return false;

            Value = newValue;

            return true;
        }

        internal void Reset()
        {
            Value = OldValue;
        }

        public override string ToString()
        {
            return string.Format("[{0}:{1}]", Key, Value);
        }

        public override bool Equals(object obj)
        {
            ConfigElementAttribute attribute = obj as ConfigElementAttribute;
            if (attribute != null)
                return string.Equals(attribute.Key, Key) && Equals(attribute.Value, Value);

            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // Hashes on the key alone, which stays consistent with Equals because attributes that
            // compare equal always share a key.
            return Key.GetHashCode();
        }
    }
}
