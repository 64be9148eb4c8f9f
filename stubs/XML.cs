// Stands in for the LorsaRa framework, which is not available: holds only what LorsaRa.Lighting calls.
// The framework writes XML; this stand-in keeps what is written in memory (Record) and rebuilds it
// through the registered activators. No XML text is written.
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorsaRa.Common.XML
{
    public interface ISerializable
    {
        void Serialize(ISerializationData data);
    }

    public interface ISerializationData
    {
        void AddValueType<T>(T value, string name) where T : struct;
        void AddReferenceType<T>(T value, string name);
        /// <param name="typed">Kept for the framework's signature; the stand-in records every item with its type.</param>
        void AddArray<T>(IEnumerable<T> items, string name, bool typed = true);
        /// <param name="typed">Kept for the framework's signature; the stand-in records every entry with its type.</param>
        void AddDictionary<TKey, TValue>(IDictionary<TKey, TValue> items, string name, bool typed);
    }

    public interface IDeserializationData
    {
        /// <summary>
        /// The named value; a missing name throws.
        /// </summary>
        T GetPropertyValue<T>(string name);
        /// <summary>
        /// The named value, or <paramref name="defaultValue"/> when the name is missing.
        /// </summary>
        T GetPropertyValue<T>(string name, T defaultValue);
    }

    /// <summary>
    /// Rebuilds objects of one type: CreateObject, then FillProperties where CanFillProperties.
    /// </summary>
    public interface IObjectActivator
    {
        bool CanFillProperties { get; }
        object CreateObject(IDeserializationData data);
        void FillProperties(IDeserializationData data, object item);
    }

    public interface IReader
    {
        /// <summary>
        /// Activators keyed by Type.ToString() of the type they rebuild.
        /// </summary>
        IDictionary<string, IObjectActivator> Activators { get; }
        void AddListActivator<T>();
        void AddSortedDictionaryActivator<TKey, TValue>();
    }

    /// <summary>
    /// What was written of one object: its type name and its named values. A value that is itself
    /// written is a Record; any other value is kept as it is.
    /// </summary>
    public class Record
    {
        public Record(string typeName)
        {
            TypeName = typeName;
            Values = new Dictionary<string, object>();
        }

        public string TypeName { get; private set; }
        public IDictionary<string, object> Values { get; private set; }
    }

    /// <summary>
    /// Writes an object graph into records, one record for each object, so shared references and
    /// cycles stay shared.
    /// </summary>
    public class Writer
    {
        private readonly Dictionary<object, Record> _records = new Dictionary<object, Record>(ReferenceEqualityComparer.Instance);

        public Record Write(ISerializable item)
        {
            return (Record)Convert(item);
        }

        private object Convert(object value)
        {
            var serializable = value as ISerializable;
            if (serializable == null)
                return value;
            Record record;
            if (!_records.TryGetValue(value, out record))
            {
                record = new Record(value.GetType().ToString());
                _records[value] = record;
                serializable.Serialize(new Data(this, record));
            }
            return record;
        }

        private class Data : ISerializationData
        {
            private readonly Writer _writer;
            private readonly Record _record;

            public Data(Writer writer, Record record)
            {
                _writer = writer;
                _record = record;
            }

            public void AddValueType<T>(T value, string name) where T : struct
            {
                _record.Values[name] = value;
            }

            public void AddReferenceType<T>(T value, string name)
            {
                _record.Values[name] = _writer.Convert(value);
            }

            public void AddArray<T>(IEnumerable<T> items, string name, bool typed = true)
            {
                if (items == null)
                {
                    _record.Values[name] = null;
                    return;
                }
                var record = new Record(typeof(List<T>).ToString());
                var list = items.ToList();
                record.Values["Count"] = list.Count;
                for (int i = 0; i < list.Count; i++)
                    record.Values[i.ToString()] = _writer.Convert(list[i]);
                _record.Values[name] = record;
            }

            public void AddDictionary<TKey, TValue>(IDictionary<TKey, TValue> items, string name, bool typed)
            {
                if (items == null)
                {
                    _record.Values[name] = null;
                    return;
                }
                var record = new Record(typeof(SortedDictionary<TKey, TValue>).ToString());
                record.Values["Count"] = items.Count;
                int i = 0;
                foreach (var entry in items)
                {
                    record.Values["Key" + i] = _writer.Convert(entry.Key);
                    record.Values["Value" + i] = _writer.Convert(entry.Value);
                    i++;
                }
                _record.Values[name] = record;
            }
        }
    }

    /// <summary>
    /// Rebuilds records through the registered activators, one object for each record.
    /// </summary>
    public class Reader : IReader
    {
        private readonly Dictionary<Record, object> _objects = new Dictionary<Record, object>(ReferenceEqualityComparer.Instance);

        public Reader()
        {
            Activators = new Dictionary<string, IObjectActivator>();
        }

        public IDictionary<string, IObjectActivator> Activators { get; private set; }

        public object Read(Record record)
        {
            object item;
            if (_objects.TryGetValue(record, out item))
                return item;
            IObjectActivator activator;
            if (!Activators.TryGetValue(record.TypeName, out activator))
                throw new InvalidOperationException("No activator is registered for " + record.TypeName + ".");
            var data = new Data(this, record);
            item = activator.CreateObject(data);
            _objects[record] = item;
            if (activator.CanFillProperties)
                activator.FillProperties(data, item);
            return item;
        }

        public void AddListActivator<T>()
        {
            Activators[typeof(List<T>).ToString()] = new ListActivator<T>();
        }

        public void AddSortedDictionaryActivator<TKey, TValue>()
        {
            Activators[typeof(SortedDictionary<TKey, TValue>).ToString()] = new SortedDictionaryActivator<TKey, TValue>();
        }

        private class Data : IDeserializationData
        {
            private readonly Reader _reader;
            private readonly Record _record;

            public Data(Reader reader, Record record)
            {
                _reader = reader;
                _record = record;
            }

            public T GetPropertyValue<T>(string name)
            {
                if (!_record.Values.ContainsKey(name))
                    throw new KeyNotFoundException("No value " + name + " was written for " + _record.TypeName + ".");
                return GetPropertyValue<T>(name, default(T));
            }

            public T GetPropertyValue<T>(string name, T defaultValue)
            {
                object value;
                if (!_record.Values.TryGetValue(name, out value))
                    return defaultValue;
                var record = value as Record;
                return (T)(record == null ? value : _reader.Read(record));
            }
        }

        private class ListActivator<T> : IObjectActivator
        {
            public bool CanFillProperties { get { return true; } }

            public object CreateObject(IDeserializationData data)
            {
                return new List<T>();
            }

            public void FillProperties(IDeserializationData data, object item)
            {
                var list = (List<T>)item;
                int count = data.GetPropertyValue<int>("Count");
                for (int i = 0; i < count; i++)
                    list.Add(data.GetPropertyValue<T>(i.ToString()));
            }
        }

        private class SortedDictionaryActivator<TKey, TValue> : IObjectActivator
        {
            public bool CanFillProperties { get { return true; } }

            public object CreateObject(IDeserializationData data)
            {
                return new SortedDictionary<TKey, TValue>();
            }

            public void FillProperties(IDeserializationData data, object item)
            {
                var dictionary = (SortedDictionary<TKey, TValue>)item;
                int count = data.GetPropertyValue<int>("Count");
                for (int i = 0; i < count; i++)
                    dictionary.Add(data.GetPropertyValue<TKey>("Key" + i), data.GetPropertyValue<TValue>("Value" + i));
            }
        }
    }
}
