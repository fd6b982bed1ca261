// Stand-in for the framework's System.Management: only the types and members Kit.Wmi calls, with
// the framework's shapes, so an exe built against the real assembly runs against this one.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace System.Management
{
    public abstract class ManagementOptions : ICloneable
    {
        public TimeSpan Timeout { get; set; } = TimeSpan.MaxValue;
        public abstract object Clone();
    }

    public class EnumerationOptions : ManagementOptions
    {
        public override object Clone() => new EnumerationOptions { Timeout = Timeout };
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementObjectSearcher : Component
    {
        private readonly string scope, query;

        // The timeout is ignored: the answers come from a file.
        public ManagementObjectSearcher(string scope, string queryString, EnumerationOptions options)
            => (this.scope, query) = (scope, queryString);

        public ManagementObjectCollection Get() => new ManagementObjectCollection(Wql.Run(scope, query));
    }

    public class ManagementObjectCollection : ICollection, IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> items;

        internal ManagementObjectCollection(List<ManagementBaseObject> items) => this.items = items;

        public int Count => items.Count;
        public bool IsSynchronized => false;
        public object SyncRoot => this;
        public void CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);
        public ManagementObjectEnumerator GetEnumerator() => new ManagementObjectEnumerator(items);
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private readonly List<ManagementBaseObject> items;
            private int index = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> items) => this.items = items;

            public ManagementBaseObject Current => items[index];
            object IEnumerator.Current => Current;
            public bool MoveNext() => ++index < items.Count;
            public void Reset() => index = -1;
            public void Dispose() { }
        }
    }

    public class ManagementBaseObject : Component
    {
        internal ManagementBaseObject(List<PropertyData> properties) => Properties = new PropertyDataCollection(properties);

        public virtual PropertyDataCollection Properties { get; }
        public object this[string propertyName] => Properties[propertyName].Value;
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(List<PropertyData> properties) : base(properties) { }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value) => (Name, Value) = (name, value);

        public string Name { get; }
        public object Value { get; }
    }

    public class PropertyDataCollection : ICollection, IEnumerable
    {
        private readonly List<PropertyData> items;

        internal PropertyDataCollection(List<PropertyData> items) => this.items = items;

        public int Count => items.Count;
        public bool IsSynchronized => false;
        public object SyncRoot => this;
        public void CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);
        public PropertyDataEnumerator GetEnumerator() => new PropertyDataEnumerator(items);
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // Like WMI, asking for a property the object does not have is an error.
        public virtual PropertyData this[string propertyName] =>
            items.Find(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            ?? throw new ManagementException("Not found");

        public class PropertyDataEnumerator : IEnumerator
        {
            private readonly List<PropertyData> items;
            private int index = -1;

            internal PropertyDataEnumerator(List<PropertyData> items) => this.items = items;

            public PropertyData Current => items[index];
            object IEnumerator.Current => Current;
            public bool MoveNext() => ++index < items.Count;
            public void Reset() => index = -1;
        }
    }
}
