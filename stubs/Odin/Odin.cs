// Stand-in for Odin Inspector (Sirenix): the base types the game derives from; inspector-only, no drawing.
using System;
using System.Collections.Generic;

namespace Sirenix.OdinInspector
{
    /// <summary>An attribute that groups inspector properties under a path.</summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true, Inherited = true)]
    public abstract class PropertyGroupAttribute : Attribute
    {
        public string GroupID;
        public string GroupName;
        public float Order;

        protected PropertyGroupAttribute(string groupId) : this(groupId, 0f) { }

        protected PropertyGroupAttribute(string groupId, float order)
        {
            GroupID = groupId;
            Order = order;
            int slash = groupId == null ? -1 : groupId.LastIndexOf('/');
            GroupName = slash >= 0 ? groupId.Substring(slash + 1) : groupId;
        }

        /// <summary>Merges another attribute of the same group into this one.</summary>
        public PropertyGroupAttribute Combine(PropertyGroupAttribute other)
        {
            if (other == null) throw new ArgumentNullException(nameof(other));
            if (other.GetType() != GetType()) throw new ArgumentException("Attributes to combine are not of the same type.");
            if (other.GroupID != GroupID) throw new ArgumentException("PropertyGroupAttributes to combine must have the same group id.");
            if (Order == 0f) Order = other.Order;
            CombineValuesWith(other);
            return this;
        }

        protected virtual void CombineValuesWith(PropertyGroupAttribute other) { }
    }

    /// <summary>A ScriptableObject whose fields Odin would serialize (dictionaries included).</summary>
    public abstract class SerializedScriptableObject : UnityEngine.ScriptableObject
    {
    }

    public interface IValueDropdownItem
    {
        string GetText();
        object GetValue();
    }

    /// <summary>One entry of an inspector dropdown: a label and its value.</summary>
    public struct ValueDropdownItem<T> : IValueDropdownItem
    {
        public string Text;
        public T Value;

        public ValueDropdownItem(string text, T value)
        {
            Text = text;
            Value = value;
        }

        public override string ToString() => Text ?? (Value == null ? "" : Value.ToString());
        string IValueDropdownItem.GetText() => Text;
        object IValueDropdownItem.GetValue() => Value;
    }
}

namespace Sirenix.Utilities
{
    internal static class OdinUtilitiesNamespace { }
}

namespace Sirenix.Serialization
{
    internal static class OdinSerializationNamespace { }
}
