// Stand-in for the framework's System.Management (WMI) on a machine without WMI, such as Linux
// under Mono, whose own System.Management throws NotImplementedException. It answers the WQL the
// service bundle sends, "SELECT * FROM meta_class WHERE __CLASS LIKE 'Win32_%'" and
// "SELECT * FROM Win32_x", with instances computed from what .NET can read on this machine. A
// class it cannot fill is absent, as on a machine without it: a query for it throws.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// One WMI instance; property names are case-insensitive and a property not filled is null.
    /// </summary>
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            _properties = new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase);
        }

        public object this[string propertyName]
        {
            get
            {
                // A property the instance does not have gives null here, unlike System.Management,
                // which throws ManagementException.
                return _properties.TryGetValue(propertyName, out var value) ? value : null;
            }
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        private readonly List<ManagementBaseObject> _objects;

        internal ManagementObjectCollection(IEnumerable<ManagementBaseObject> objects)
        {
            _objects = objects.ToList();
        }

        public int Count
        {
            get
            {
                return _objects.Count;
            }
        }

        public IEnumerator<ManagementBaseObject> GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex _query = new Regex(@"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+__CLASS\s+LIKE\s+'(\w*)%')?\s*$", RegexOptions.IgnoreCase);
        private readonly string _scope;
        private readonly string _queryString;

        public ManagementObjectSearcher(string queryString) : this(@"root\cimv2", queryString)
        {
        }

        public ManagementObjectSearcher(string scope, string queryString)
        {
            _scope = scope;
            _queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            // Only SELECT * with an optional __CLASS LIKE prefix is understood; WQL naming
            // properties or with another WHERE throws Invalid query here, though WMI accepts it.
            var match = _query.Match(_queryString);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query");
            }

            var className = match.Groups[1].Value;
            if (className.Equals("meta_class", StringComparison.OrdinalIgnoreCase))
            {
                return new ManagementObjectCollection(Classes.Keys
                    .Where(name => name.StartsWith(match.Groups[2].Value, StringComparison.OrdinalIgnoreCase))
                    .Select(name => new ManagementBaseObject(new Dictionary<string, object> { { "__CLASS", name } })));
            }

            if (!_scope.Equals(@"root\cimv2", StringComparison.OrdinalIgnoreCase) || !Classes.ContainsKey(className))
            {
                throw new ManagementException("Invalid class");
            }
            return new ManagementObjectCollection(Classes[className]().Select(properties => new ManagementBaseObject(properties)));
        }

        public void Dispose()
        {
        }

        #region Classes

        private static readonly Dictionary<string, Func<IEnumerable<Dictionary<string, object>>>> Classes =
            new Dictionary<string, Func<IEnumerable<Dictionary<string, object>>>>(StringComparer.OrdinalIgnoreCase)
            {
                { "Win32_OperatingSystem", OperatingSystem },
                { "Win32_ComputerSystem", ComputerSystem },
                { "Win32_LogicalDisk", LogicalDisks },
                { "Win32_Processor", Processor }
            };

        private static IEnumerable<Dictionary<string, object>> OperatingSystem()
        {
            yield return new Dictionary<string, object>
            {
                { "Name", RuntimeInformation.OSDescription },
                { "Version", Environment.OSVersion.Version.ToString() },
                { "CSName", Environment.MachineName }
            };
        }

        private static IEnumerable<Dictionary<string, object>> ComputerSystem()
        {
            yield return new Dictionary<string, object>
            {
                { "Manufacturer", ReadFirstLine("/sys/class/dmi/id/sys_vendor") },
                { "Model", ReadFirstLine("/sys/class/dmi/id/product_name") },
                { "SystemType", RuntimeInformation.OSArchitecture + "-based PC" },
                { "UserName", Environment.UserDomainName + "\\" + Environment.UserName }
            };
        }

        private static IEnumerable<Dictionary<string, object>> LogicalDisks()
        {
            return DriveInfo.GetDrives()
                .Where(drive => drive.IsReady && drive.DriveType == DriveType.Fixed && drive.TotalSize > 0)
                .Select(drive => new Dictionary<string, object>
                {
                    { "DeviceID", drive.Name },
                    { "VolumeName", drive.VolumeLabel },
                    { "FileSystem", drive.DriveFormat },
                    { "Description", drive.DriveType + " disk" },
                    { "FreeSpace", (ulong)drive.AvailableFreeSpace },
                    { "Size", (ulong)drive.TotalSize }
                });
        }

        private static IEnumerable<Dictionary<string, object>> Processor()
        {
            var modelName = File.Exists("/proc/cpuinfo")
                ? File.ReadLines("/proc/cpuinfo").FirstOrDefault(line => line.StartsWith("model name"))?.Split(new[] { ':' }, 2)[1].Trim()
                : null;
            yield return new Dictionary<string, object>
            {
                { "Name", modelName ?? Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") },
                { "NumberOfLogicalProcessors", (uint)Environment.ProcessorCount },
                { "Description", RuntimeInformation.ProcessArchitecture.ToString() }
            };
        }

        private static string ReadFirstLine(string path)
        {
            return File.Exists(path) ? File.ReadLines(path).FirstOrDefault()?.Trim() : null;
        }

        #endregion Classes
    }
}
