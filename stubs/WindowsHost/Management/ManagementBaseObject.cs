// Stand-in for System.Management.ManagementBaseObject / ManagementObject (WMI, Windows only):
// one WMI instance as named property values.
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    public class ManagementBaseObject : IDisposable
    {
        private readonly Dictionary<string, object> _values;

        /// <summary>
        /// Only the given names exist here, so reading any other property of the WMI class throws,
        /// where WMI would give null for an unset one.
        /// </summary>
        public ManagementBaseObject(Dictionary<string, object> values)
        {
            _values = new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!_values.TryGetValue(propertyName, out value))
                {
                    throw new ManagementException("Not found: " + propertyName, null);
                }
                return value;
            }
        }

        public IEnumerable<PropertyData> Properties
        {
            get { return _values.Select(v => new PropertyData(v.Key, v.Value)).ToList(); }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        public ManagementObject(Dictionary<string, object> values) : base(values)
        {
        }
    }

    public class PropertyData
    {
        public PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }
    }
}
