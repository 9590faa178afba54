// Stand-in for System.Management (WMI), which Mono does not implement: it answers the one query that
// ScanUninstall's ProcessStart makes, "Select * From Win32_Process Where ParentProcessID=N", from
// the parent id in each /proc/<pid>/stat. It holds no handles, so Dispose releases nothing.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            // Only this one query form is understood, and any other throws NotSupportedException,
            // unlike System.Management, which runs any WQL query through WMI.
            var query = Regex.Match(_query, @"^Select \* From Win32_Process Where ParentProcessID=(\d+)$", RegexOptions.IgnoreCase);
            if (!query.Success)
            {
                throw new NotSupportedException("Only child processes can be queried here: " + _query);
            }
            var children = new List<ManagementObject>();
            foreach (var folder in Directory.GetDirectories("/proc").Where(f => Path.GetFileName(f).All(char.IsDigit)))
            {
                string stat;
                try
                {
                    stat = File.ReadAllText(Path.Combine(folder, "stat"));
                }
                catch (IOException)
                {
                    continue; // the process has ended
                }
                // "pid (name) state ppid ...": the name may hold spaces and parentheses.
                var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                if (fields[1] == query.Groups[1].Value)
                {
                    children.Add(new ManagementObject(uint.Parse(Path.GetFileName(folder))));
                }
            }
            return new ManagementObjectCollection(children);
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        public void Dispose() { }
    }

    public class ManagementObject : IDisposable
    {
        private readonly uint _processId;

        internal ManagementObject(uint processId)
        {
            _processId = processId;
        }

        public object this[string propertyName]
        {
            get
            {
                // Any property other than ProcessID throws here, unlike System.Management, whose
                // indexer gives any property of the WMI object.
                if (propertyName != "ProcessID")
                {
                    throw new NotSupportedException("Only ProcessID is known here: " + propertyName);
                }
                return _processId;
            }
        }

        public void Dispose() { }
    }
}
