// Stands in for the LorsaRa framework, which is not available: holds only what LorsaRa.Lighting calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using LorsaRa.Common.Collections;
using LorsaRa.Common.XML;

namespace LorsaRa.Common
{
    public static class ValidationHelper
    {
        public static void ValidateNonNullArgument(object argument, string name)
        {
            if (argument == null)
                throw new ArgumentNullException(name);
        }
    }

    public interface INameDescription
    {
    }
}

namespace LorsaRa.Common.Colors
{
    /// <summary>
    /// A colour of red, green and blue channels, unclamped.
    /// </summary>
    public struct ColorScRGB
    {
        public ColorScRGB(float r, float g, float b)
        {
            R = r;
            G = g;
            B = b;
        }

        public float R { get; private set; }
        public float G { get; private set; }
        public float B { get; private set; }

        public static ColorScRGB operator +(ColorScRGB a, ColorScRGB b) { return new ColorScRGB(a.R + b.R, a.G + b.G, a.B + b.B); }
        public static ColorScRGB operator *(ColorScRGB a, ColorScRGB b) { return new ColorScRGB(a.R * b.R, a.G * b.G, a.B * b.B); }
        public static ColorScRGB operator *(float f, ColorScRGB a) { return new ColorScRGB(f * a.R, f * a.G, f * a.B); }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.####}, {1:0.####}, {2:0.####})", R, G, B);
        }
    }

    /// <summary>
    /// A colour with alpha; a ColorScRGB converts to it as opaque.
    /// </summary>
    public struct ColorAScRGB
    {
        public ColorAScRGB(float a, float r, float g, float b)
        {
            A = a;
            Color = new ColorScRGB(r, g, b);
        }

        public float A { get; private set; }
        public ColorScRGB Color { get; private set; }

        public static implicit operator ColorAScRGB(ColorScRGB color) { return new ColorAScRGB(1f, color.R, color.G, color.B); }
    }

    public static class ColorHelper
    {
        public static void ToAScRGB(ColorAScRGB color, out double alpha, out ColorScRGB rgb)
        {
            alpha = color.A;
            rgb = color.Color;
        }
    }
}

namespace LorsaRa.Common.PropertyDefinitions
{
    /// <summary>
    /// A named property of a type, with a display text.
    /// </summary>
    public interface IProperty
    {
        string Name { get; }
        bool IsReadOnly { get; }
        /// <summary>
        /// The display text, or null when there is none.
        /// </summary>
        string DisplayName { get; }
    }

    public interface IHaveAvailableProperties
    {
        IEnumerable<IProperty> AvailableProperties { get; }
    }

    public static class Helper
    {
        /// <param name="isBrowsable">Kept for the framework's signature; the stand-in has no editor.</param>
        /// <param name="isReadOnly">Whether the property can't be set.</param>
        public static IProperty PropertyOf<TOwner>(string name, bool isBrowsable, bool isReadOnly, ResourceValueBase<string> displayName)
        {
            return new Property(name, isReadOnly, displayName);
        }

        public static IProperty PropertyOfReadOnly<TOwner>(string name, ResourceValueBase<string> displayName)
        {
            return PropertyOf<TOwner>(name, true, true, displayName);
        }

        private class Property : IProperty
        {
            private readonly ResourceValueBase<string> _displayName;

            public Property(string name, bool isReadOnly, ResourceValueBase<string> displayName)
            {
                Name = name;
                IsReadOnly = isReadOnly;
                _displayName = displayName;
            }

            public string Name { get; private set; }
            public bool IsReadOnly { get; private set; }
            public string DisplayName { get { return _displayName == null ? null : _displayName.Value; } }
        }
    }
}

namespace LorsaRa.Common.Collections
{
    /// <summary>
    /// A value looked up by name in a resource table; null when the table has no such entry.
    /// </summary>
    public abstract class ResourceValueBase<T>
    {
        protected ResourceValueBase(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        protected abstract System.Resources.ResourceManager ResourceManager { get; }

        public T Value { get { return (T)ResourceManager.GetObject(Name); } }

        /// <summary>
        /// Rebuilds a value from its stored "Name".
        /// </summary>
        public abstract class Activator : IObjectActivator
        {
            public bool CanFillProperties { get { return false; } }

            public object CreateObject(IDeserializationData data)
            {
                return DoCreateObject(data.GetPropertyValue<string>("Name"));
            }

            public void FillProperties(IDeserializationData data, object item)
            {
                throw new NotSupportedException();
            }

            protected abstract ResourceValueBase<T> DoCreateObject(string name);
        }
    }

    /// <summary>
    /// A list that reports its changes through CollectionChanged while notification is on.
    /// </summary>
    public class NotifyChangeList<T> : ObservableCollection<T>
    {
        public NotifyChangeList(IEnumerable<T> items, bool notify)
            : base(items)
        {
            Notify = notify;
        }

        public bool Notify { get; set; }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (Notify)
                base.OnCollectionChanged(e);
        }
    }

    /// <summary>
    /// A channel seen without its value type.
    /// </summary>
    public interface IChannel
    {
        object this[int index] { get; }
        void Add(object value);
        void AddDefault();
        void RemoveAt(int index);
    }

    public interface IChannelAccess<TKey> : IEnumerable<IChannel>
    {
    }

    public class ChannelAccess<TKey> : List<IChannel>, IChannelAccess<TKey>
    {
    }

    /// <summary>
    /// A named list of values; setting the value at index Count appends it.
    /// </summary>
    public class Channel<TKey, TValue> : IChannel
    {
        public Channel(TKey key)
        {
            Key = key;
            Data = new List<TValue>();
        }

        public TKey Key { get; private set; }
        public IList<TValue> Data { get; private set; }

        public TValue this[int index]
        {
            get { return Data[index]; }
            set
            {
                if (index == Data.Count)
                    Data.Add(value);
                else
                    Data[index] = value;
            }
        }

        object IChannel.this[int index] { get { return Data[index]; } }

        public void Add(TValue value)
        {
            Data.Add(value);
        }

        void IChannel.Add(object value)
        {
            Data.Add((TValue)value);
        }

        public void AddDefault()
        {
            Data.Add(default(TValue));
        }

        public void RemoveAt(int index)
        {
            Data.RemoveAt(index);
        }

        public void Clear()
        {
            Data.Clear();
        }
    }

    /// <summary>
    /// A property that any node can hold, with a default for nodes that were not given it.
    /// </summary>
    public class DynamicProperty
    {
        private DynamicProperty(string name, object defaultValue)
        {
            Name = name;
            DefaultValue = defaultValue;
            ShouldCloneValue = true;
        }

        public string Name { get; private set; }
        public object DefaultValue { get; private set; }
        public bool ShouldCloneValue { get; set; }

        /// <param name="ownerType">Kept for the framework's signature; the stand-in keeps no registry.</param>
        public static DynamicProperty Register<T>(string name, Type ownerType, T defaultValue = default(T))
        {
            return new DynamicProperty(name, defaultValue);
        }
    }

    /// <summary>
    /// The dynamic property values of one node.
    /// </summary>
    public class DynamicProperties
    {
        private readonly Dictionary<DynamicProperty, object> _values = new Dictionary<DynamicProperty, object>();

        public object this[DynamicProperty property]
        {
            get
            {
                object value;
                return _values.TryGetValue(property, out value) ? value : property.DefaultValue;
            }
            set { _values[property] = value; }
        }
    }

    public static class CollectionHelper
    {
        public static void Add<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
                collection.Add(item);
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items)
        {
            return items == null || !items.Any();
        }

        /// <summary>
        /// Removes the first item that <paramref name="equals"/> matches with <paramref name="item"/>.
        /// </summary>
        public static bool Remove<T>(this ICollection<T> collection, T item, Func<T, T, bool> equals)
        {
            foreach (var candidate in collection)
            {
                if (equals(candidate, item))
                    return collection.Remove(candidate);
            }
            return false;
        }

        /// <summary>
        /// The index of an equal item, or of the item appended.
        /// </summary>
        public static int AddNotContainedAndFindIndex<T>(this IList<T> list, T item)
        {
            int index = list.IndexOf(item);
            if (index >= 0)
                return index;
            list.Add(item);
            return list.Count - 1;
        }
    }
}
