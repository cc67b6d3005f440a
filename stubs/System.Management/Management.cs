// Stand-in for the part of System.Management (WMI) that the service's OnStop calls, where there is no WMI:
// Mono's own ManagementObjectSearcher.Get() throws NotImplementedException. It answers a WQL query
// "SELECT ... FROM Win32_Process WHERE ..." from this machine's processes under /proc, with ProcessId,
// Name and CommandLine; conditions are = and LIKE, case-insensitive, joined by AND and OR.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// Runs a WQL query on Win32_Process.
    /// </summary>
    public class ManagementObjectSearcher
    {
        private readonly string query;

        /// <summary>
        /// Keeps the WQL query that Get runs.
        /// </summary>
        /// <param name="query"></param>
        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        /// <summary>
        /// Reads every process under /proc, and keeps those that meet the query's WHERE clause.
        /// </summary>
        /// <returns>The processes found</returns>
        public ManagementObjectCollection Get()
        {
            Match from = Regex.Match(query, @"^SELECT .+ FROM\s+Win32_Process(?:\s+WHERE\s+(.*))?$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if(!from.Success)
            {
                throw new ArgumentException("Only Win32_Process can be queried: " + query);
            }
            // OR joins groups of conditions that AND joins, so AND binds tighter
            List<List<KeyValuePair<string, Regex>>> orGroups = new List<List<KeyValuePair<string, Regex>>>();
            orGroups.Add(new List<KeyValuePair<string, Regex>>());
            foreach(Match token in Regex.Matches(from.Groups[1].Value, @"(\w+)\s*(=|LIKE)\s*'([^']*)'|\bOR\b", RegexOptions.IgnoreCase))
            {
                if(!token.Groups[1].Success)
                {
                    orGroups.Add(new List<KeyValuePair<string, Regex>>());
                    continue;
                }
                string pattern = Regex.Escape(token.Groups[3].Value);
                if(token.Groups[2].Value != "=")
                {
                    // LIKE: % stands for any run of characters, _ for one
                    pattern = pattern.Replace("%", ".*").Replace("_", ".");
                }
                orGroups.Last().Add(new KeyValuePair<string, Regex>(token.Groups[1].Value,
                    new Regex("^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline)));
            }

            List<ManagementObject> found = new List<ManagementObject>();
            foreach(string dir in Directory.GetDirectories("/proc"))
            {
                uint pid;
                if(!uint.TryParse(Path.GetFileName(dir), out pid))
                {
                    continue;
                }
                try
                {
                    Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    properties["ProcessId"] = pid;
                    properties["Name"] = File.ReadAllText(dir + "/comm").TrimEnd('\n');
                    properties["CommandLine"] = File.ReadAllText(dir + "/cmdline").TrimEnd('\0').Replace('\0', ' ');
                    if(orGroups.Any(conditions => conditions.All(c => c.Value.IsMatch(properties[c.Key].ToString()))))
                    {
                        found.Add(new ManagementObject(properties));
                    }
                } catch (IOException)
                {
                    // The process ended while it was read, so it is passed over
                }
            }
            return new ManagementObjectCollection(found);
        }
    }

    /// <summary>
    /// The processes that a query found.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        /// <summary>
        /// Enumerates the processes found.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        /// <summary>
        /// Nothing is held open, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// One Win32_Process.
    /// </summary>
    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        /// <summary>
        /// The value of a property: ProcessId (a uint), Name or CommandLine.
        /// </summary>
        /// <param name="propertyName"></param>
        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }
    }
}
