// Stand-in for WMI (System.Management), which Mono does not implement: it throws
// NotImplementedException. It holds only what Form1 calls. ManagementObjectSearcher answers
// "SELECT * FROM <Class>" from the folder that the environment variable WMI_REPOSITORY names:
// the file named after the class, tab-separated, its first line the property names, one
// instance a line. With no such variable or file it throws ManagementException, as WMI does for
// a class it cannot serve. stubs/device.py writes the class MSSerial_PortName.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get
            {
                if (!properties.TryGetValue(propertyName, out object value)) throw new ManagementException("Not found");
                return value;
            }
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string scope;
        private readonly string query;

        public ManagementObjectSearcher(string scope, string query)
        {
            this.scope = scope;
            this.query = query;
        }

        public IEnumerable<ManagementObject> Get()
        {
            Match select = Regex.Match(query, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!select.Success) throw new ManagementException("Invalid query");
            string repository = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            string file = repository == null ? null : Path.Combine(repository, select.Groups[1].Value);
            if (file == null || !File.Exists(file)) throw new ManagementException("Invalid class " + select.Groups[1].Value + " in " + scope);
            string[] lines = File.ReadAllLines(file);
            string[] names = lines[0].Split('\t');
            return lines.Skip(1).Where(line => line != "").Select(line =>
            {
                string[] values = line.Split('\t');
                return new ManagementObject(names.Zip(values, (name, value) => new { name, value }).ToDictionary(p => p.name, p => (object)p.value, StringComparer.OrdinalIgnoreCase));
            }).ToList();
        }
    }
}
