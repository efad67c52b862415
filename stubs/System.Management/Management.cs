// Stand-in for Windows' WMI (System.Management), for running Installer.exe under Mono on Linux.
// The machine is the folder named by STUB_MACHINE: a sub-folder for each WMI class, a file for
// each instance (taken in file-name order), a "Property=Value" line for each property.
// Only what Installer.exe calls is here, with the framework's shape; the scope is not used.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString) { query = queryString; }

        public ManagementObjectSearcher(string scope, string queryString) : this(queryString) { }

        // SELECT ... FROM Class [WHERE Prop = value [AND ...]]
        public ManagementObjectCollection Get()
        {
            Match select = Regex.Match(query, @"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*$", RegexOptions.IgnoreCase);
            if (!select.Success)
                throw new ArgumentException("Invalid query: " + query);

            // Only equality tests joined by AND are understood, compared as strings without regard
            // to case, whereas WQL also has other operators, OR and typed comparison.
            var conditions = select.Groups[2].Success
                ? Regex.Split(select.Groups[2].Value, @"\s+AND\s+", RegexOptions.IgnoreCase)
                    .Select(c => Regex.Match(c, @"^\s*(\w+)\s*=\s*(?:'([^']*)'|""([^""]*)""|(\S+))\s*$"))
                    .Select(m => new KeyValuePair<string, string>(m.Groups[1].Value, m.Groups[2].Value + m.Groups[3].Value + m.Groups[4].Value)).ToList()
                : new List<KeyValuePair<string, string>>();

            string folder = Path.Combine(Environment.GetEnvironmentVariable("STUB_MACHINE") ?? ".", select.Groups[1].Value);
            var files = Directory.Exists(folder) ? Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal) : Enumerable.Empty<string>();

            return new ManagementObjectCollection(files
                .Select(f => new ManagementObject(File.ReadAllLines(f)
                    .Where(l => l.Contains("="))
                    .ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => l.Substring(l.IndexOf('=') + 1).TrimEnd('\r'), StringComparer.OrdinalIgnoreCase)))
                .Where(o => conditions.All(c => string.Equals(o.Properties[c.Key].Value as string, c.Value, StringComparison.OrdinalIgnoreCase)))
                .ToList<ManagementBaseObject>());
        }
    }

    public class ManagementObjectCollection : IDisposable
    {
        private readonly List<ManagementBaseObject> objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects) { this.objects = objects; }

        public ManagementObjectEnumerator GetEnumerator() { return new ManagementObjectEnumerator(objects); }

        public void Dispose() { }

        public class ManagementObjectEnumerator : IDisposable
        {
            private readonly List<ManagementBaseObject> objects;
            private int position = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> objects) { this.objects = objects; }

            public ManagementBaseObject Current { get { return objects[position]; } }

            public bool MoveNext() { return ++position < objects.Count; }

            public void Dispose() { }
        }
    }

    public class ManagementBaseObject
    {
        internal ManagementBaseObject(Dictionary<string, string> values) { Properties = new PropertyDataCollection(values); }

        public PropertyDataCollection Properties { get; }

        public object this[string propertyName] { get { return Properties[propertyName].Value; } }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, string> values) : base(values) { }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, string> values;

        internal PropertyDataCollection(Dictionary<string, string> values) { this.values = values; }

        // a property that isn't there is null
        public PropertyData this[string propertyName]
        {
            // System.Management throws a ManagementException for a property the object lacks.
            // Every value found here is a string, where WMI gives typed values such as UInt64 or
            // Boolean.
            get { string value; return new PropertyData(values.TryGetValue(propertyName, out value) ? value : null); }
        }
    }

    public class PropertyData
    {
        internal PropertyData(object value) { Value = value; }

        public object Value { get; }
    }
}
