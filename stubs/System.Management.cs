// Stand-in for Windows Management Instrumentation (System.Management), which Mono leaves
// unimplemented. Queries are answered from the repository file named by the environment variable
// WMI_REPOSITORY: one "Class.Property=Value" a line, one instance a class.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>A "Select … from Class" query.</summary>
    public class SelectQuery
    {
        public SelectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }

        public string ClassName => Regex.Match(QueryString, @"\sfrom\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly SelectQuery _Query;

        public ManagementObjectSearcher(SelectQuery query)
        {
            _Query = query;
        }

        /// <summary>
        /// Reads the repository file; a missing or unreadable file fails the query. A class with
        /// no line in the file has no instance.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            string prefix = _Query.ClassName + ".";
            Dictionary<string, string> properties = File.ReadAllLines(Environment.GetEnvironmentVariable("WMI_REPOSITORY"))
                .Where(line => line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && line.Contains('='))
                .Select(line => line.Substring(prefix.Length).Split(new[] { '=' }, 2))
                .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim(), StringComparer.OrdinalIgnoreCase);
            return new ManagementObjectCollection(properties.Count == 0 ? new List<ManagementObject>() : new List<ManagementObject> { new ManagementObject(properties) });
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : ReadOnlyCollection<ManagementObject>
    {
        internal ManagementObjectCollection(IList<ManagementObject> instances) : base(instances)
        {
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, string> _Properties;

        internal ManagementObject(Dictionary<string, string> properties)
        {
            _Properties = properties;
        }

        /// <summary>Returns the property's text, or null when the repository lacks it.</summary>
        public object GetPropertyValue(string propertyName)
        {
            return _Properties.TryGetValue(propertyName, out string value) ? value : null;
        }
    }
}
