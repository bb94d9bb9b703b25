// Stand-in for WMI (System.Management), which works on Windows alone. It answers a query of
// Win32_SerialPort from a tab-separated file named by the environment variable WIN32_SERIALPORT:
// one port a line, DeviceID, PNPDeviceID and Caption, no header.
using System;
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

    public class ManagementObject : IDisposable
    {
        readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties) => this.properties = properties;

        public object this[string propertyName] => properties[propertyName];

        public void Dispose() { }
    }

    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        static readonly string[] Columns = { "DeviceID", "PNPDeviceID", "Caption" };
        readonly string query;

        /// <summary>
        /// The scope argument is ignored here, unlike WMI, which runs the query in the namespace
        /// that scope names.
        /// </summary>
        public ManagementObjectSearcher(string scope, string query) => this.query = query;

        public ManagementObjectCollection Get()
        {
            // Only SELECT of DeviceID, PNPDeviceID and Caption from Win32_SerialPort, with no
            // WHERE clause, is accepted; WMI answers any WQL query on any class.
            Match match = Regex.Match(query, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!match.Success || !match.Groups[2].Value.Equals("Win32_SerialPort", StringComparison.OrdinalIgnoreCase))
                throw new ManagementException("Invalid query: " + query);
            int[] selected = match.Groups[1].Value.Split(',')
                .Select(name => Array.FindIndex(Columns, c => c.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)))
                .ToArray();
            if (selected.Contains(-1))
                throw new ManagementException("Invalid query: " + query);

            string path = Environment.GetEnvironmentVariable("WIN32_SERIALPORT");
            if (string.IsNullOrEmpty(path))
                throw new ManagementException("WIN32_SERIALPORT is not set");
            string[] lines;
            try { lines = File.ReadAllLines(path); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { throw new ManagementException(e.Message); }

            var results = new ManagementObjectCollection();
            results.AddRange(lines.Where(line => line.Trim().Length > 0)
                .Select(line => line.Split('\t'))
                .Select(fields => new ManagementObject(selected.ToDictionary(i => Columns[i], i => (object)fields[i]))));
            return results;
        }

        public void Dispose() { }
    }
}
