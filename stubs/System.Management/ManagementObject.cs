// Stands in for WMI (System.Management); see System.Management.csproj.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        internal ManagementException(string message) : base(message)
        {
        }
    }

    public class ConnectionOptions
    {
    }

    public class ObjectGetOptions
    {
    }

    public class InvokeMethodOptions
    {
    }

    /// <summary>
    /// A namespace path such as \\server\root\cimv2 (a path without a server is this machine's), or a class name.
    /// </summary>
    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
            Server = path.StartsWith(@"\\") ? path.Substring(2).Split('\\')[0] : ".";
        }

        public string Path { get; }

        public string Server { get; }
    }

    /// <summary>
    /// Every server is answered from this machine.
    /// </summary>
    public class ManagementScope
    {
        public ManagementScope(string path) : this(new ManagementPath(path))
        {
        }

        /// <summary>
        /// The options are ignored in this stub, so no credentials are applied; the real class uses
        /// them when it connects.
        /// </summary>
        public ManagementScope(string path, ConnectionOptions options) : this(new ManagementPath(path))
        {
        }

        public ManagementScope(ManagementPath path)
        {
            Path = path;
        }

        public ManagementPath Path { get; }

        public bool IsConnected { get; private set; }

        public void Connect()
        {
            // Only sets the flag here; the real Connect reaches the named server and throws if it
            // cannot.
            IsConnected = true;
        }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; set; }
    }

    public class PropertyDataCollection : IEnumerable
    {
        internal readonly List<PropertyData> Items = new List<PropertyData>();

        public PropertyData this[string propertyName] => Items.FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            ?? throw new ManagementException("Not found");

        public IEnumerator GetEnumerator()
        {
            return Items.GetEnumerator();
        }
    }

    public class ManagementBaseObject
    {
        public PropertyDataCollection Properties { get; } = new PropertyDataCollection();

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
            set
            {
                // Setting a name the object lacks adds that property in this stub; in WMI the
                // object's class fixes its properties, so an unknown name throws.
                Properties.Items.RemoveAll(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase));
                Properties.Items.Add(new PropertyData(propertyName, value));
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    /// <summary>
    /// The StdRegProv class: GetStringValue and GetDWORDValue read this machine's registry (hive hDefKey, key sSubKeyName,
    /// value sValueName) and return ReturnValue 0 with sValue or uValue, or 1 with a null value when there is none.
    /// </summary>
    public class ManagementClass : ManagementObject
    {
        private readonly ManagementPath _path;

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
            _path = path;
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            // Gives an empty object whatever the method name; WMI gives the method's declared
            // input parameters and rejects a method the class lacks.
            return new ManagementBaseObject();
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            var dword = methodName == "GetDWORDValue";
            if (_path.Path != "StdRegProv" || (!dword && methodName != "GetStringValue"))
            {
                throw new ManagementException("Invalid method");
            }

            var hive = (RegistryHive)unchecked((int)Convert.ToUInt32(inParameters["hDefKey"]));
            object value;
            using (var key = RegistryKey.OpenBaseKey(hive, RegistryView.Default).OpenSubKey((string)inParameters["sSubKeyName"]))
            {
                value = key?.GetValue((string)inParameters["sValueName"]);
            }
            value = dword ? (value is int number ? (object)unchecked((uint)number) : null) : value as string;

            var result = new ManagementBaseObject();
            result["ReturnValue"] = value == null ? 1u : 0u;
            result[dword ? "uValue" : "sValue"] = value;
            return result;
        }
    }
}
