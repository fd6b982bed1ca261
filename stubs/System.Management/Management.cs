// Stand-in for the framework's System.Management: only the types and members Kit.Wmi calls (and
// the exception WMI throws), with the framework's shapes, so an exe built against the real assembly
// runs against this one.
using System.Collections.Generic;
using System.ComponentModel;

namespace System.Management
{
    public abstract class ManagementOptions
    {
        public TimeSpan Timeout { get; set; } = TimeSpan.MaxValue;
    }

    public class EnumerationOptions : ManagementOptions { }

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

    public class ManagementObjectCollection : IDisposable
    {
        private readonly List<ManagementBaseObject> items;

        internal ManagementObjectCollection(List<ManagementBaseObject> items) => this.items = items;

        public ManagementObjectEnumerator GetEnumerator() => new ManagementObjectEnumerator(items);
        /// <summary>
        /// Disposing frees nothing here, whereas the framework's collection releases the WMI
        /// enumerator it holds; the nested enumerator's empty Dispose below is likewise a no-op.
        /// </summary>
        public void Dispose() { }

        // foreach disposes the enumerator through IDisposable.
        public class ManagementObjectEnumerator : IDisposable
        {
            private readonly List<ManagementBaseObject> items;
            private int index = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> items) => this.items = items;

            public ManagementBaseObject Current => items[index];
            public bool MoveNext() => ++index < items.Count;
            public void Dispose() { }
        }
    }

    public class ManagementBaseObject : Component
    {
        internal ManagementBaseObject(List<PropertyData> properties) => Properties = new PropertyDataCollection(properties);

        public virtual PropertyDataCollection Properties { get; }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value) => (Name, Value) = (name, value);

        public string Name { get; }
        public object Value { get; }
    }

    /// <summary>
    /// This collection can only be walked with foreach, unlike the framework's class, which also
    /// has a Count and a by-name indexer.
    /// </summary>
    public class PropertyDataCollection
    {
        private readonly List<PropertyData> items;

        internal PropertyDataCollection(List<PropertyData> items) => this.items = items;

        public PropertyDataEnumerator GetEnumerator() => new PropertyDataEnumerator(items);

        public class PropertyDataEnumerator
        {
            private readonly List<PropertyData> items;
            private int index = -1;

            internal PropertyDataEnumerator(List<PropertyData> items) => this.items = items;

            public PropertyData Current => items[index];
            public bool MoveNext() => ++index < items.Count;
        }
    }
}
