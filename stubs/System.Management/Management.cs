// Stand-in for Windows' System.Management (WMI), which throws NotImplementedException on Mono.
// It answers "SELECT props FROM Class [WHERE Prop=Value [AND Prop=Value]]" from the instance data
// in the text file that the WMI_STUB_DATA environment variable names. The file format:
//
//   # a comment
//   [Win32_PnPEntity]                 <- starts one instance of that class
//   Name=NVIDIA GeForce RTX 3060      <- one property per line, Prop=Value
//   ConfigManagerErrorCode=28
//
// Values are returned as strings; WHERE compares them ignoring case (quotes around a value are
// dropped). With no file, every query returns no instances.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            // A property the object lacks gives null in this stub, unlike System.Management, which
            // throws a ManagementException.
            get { object value; return Values.TryGetValue(propertyName, out value) ? value : null; }
        }

        public object GetPropertyValue(string propertyName) { return this[propertyName]; }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class ManagementObjectCollection : ICollection, IDisposable
    {
        private readonly List<ManagementBaseObject> items;

        internal ManagementObjectCollection(List<ManagementBaseObject> items) { this.items = items; }

        public int Count { get { return items.Count; } }
        public bool IsSynchronized { get { return false; } }
        public object SyncRoot { get { return this; } }
        public void CopyTo(Array array, int index) { ((ICollection)items).CopyTo(array, index); }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Query = new Regex(@"^\s*SELECT\s+(?<props>.+?)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<where>.+?))?\s*$", RegexOptions.IgnoreCase);
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString) { this.queryString = queryString; }

        /// <summary>
        /// The scope is ignored here, while the real searcher queries the WMI namespace it names;
        /// this one reads the same data file for any scope.
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString) { this.queryString = queryString; }

        public ManagementObjectCollection Get()
        {
            Match match = Query.Match(queryString);
            if (!match.Success) throw new ManagementException("Invalid query");
            string[] props = match.Groups["props"].Value.Split(',').Select(p => p.Trim()).ToArray();
            List<KeyValuePair<string, string>> conditions = new List<KeyValuePair<string, string>>();
            if (match.Groups["where"].Success)
            {
                foreach (string part in Regex.Split(match.Groups["where"].Value, @"\s+AND\s+", RegexOptions.IgnoreCase))
                {
                    string[] pair = part.Split(new[] { '=' }, 2);
                    conditions.Add(new KeyValuePair<string, string>(pair[0].Trim(), pair[1].Trim().Trim('\'', '"')));
                }
            }
            List<ManagementBaseObject> found = new List<ManagementBaseObject>();
            foreach (KeyValuePair<string, Dictionary<string, string>> instance in ReadInstances())
            {
                if (!String.Equals(instance.Key, match.Groups["class"].Value, StringComparison.OrdinalIgnoreCase)) continue;
                Dictionary<string, string> values = instance.Value;
                string value;
                if (!conditions.All(c => values.TryGetValue(c.Key, out value) && String.Equals(value, c.Value, StringComparison.OrdinalIgnoreCase))) continue;
                ManagementObject result = new ManagementObject();
                foreach (KeyValuePair<string, string> property in values)
                {
                    if (props.Contains("*") || props.Contains(property.Key, StringComparer.OrdinalIgnoreCase)) result.Values[property.Key] = property.Value;
                }
                found.Add(result);
            }
            return new ManagementObjectCollection(found);
        }

        private static List<KeyValuePair<string, Dictionary<string, string>>> ReadInstances()
        {
            List<KeyValuePair<string, Dictionary<string, string>>> instances = new List<KeyValuePair<string, Dictionary<string, string>>>();
            string path = Environment.GetEnvironmentVariable("WMI_STUB_DATA");
            if (String.IsNullOrWhiteSpace(path) || !File.Exists(path)) return instances;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                    instances.Add(new KeyValuePair<string, Dictionary<string, string>>(line.Substring(1, line.Length - 2).Trim(), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)));
                else if (instances.Count > 0 && line.Contains("="))
                    instances[instances.Count - 1].Value[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
            return instances;
        }

        public void Dispose() { }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }
}
