// Stand-in for WMI (System.Management), whose searcher Mono leaves unimplemented: just the
// members UsbDiagnosis.Check calls. Every query answers the Win32_PnPEntity rows (PNPDeviceID,
// Name, ConfigManagerErrorCode) of the devices listed in the file that WMI_PNP_DEVICES names, one
// device a line: PNPDeviceID, name and error code, tab-separated. No variable or no file: no device.
// Built into the program only off Windows; a Windows build references the real System.Management.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string queryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            var rows = new List<ManagementBaseObject>();
            string file = Environment.GetEnvironmentVariable("WMI_PNP_DEVICES");
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return new ManagementObjectCollection(rows);
            foreach (string line in File.ReadAllLines(file))
            {
                string[] cols = line.Split('\t');
                if (cols.Length < 3) continue;
                rows.Add(new ManagementBaseObject(new Dictionary<string, object>
                {
                    { "PNPDeviceID", cols[0] },
                    { "Name", cols[1] },
                    { "ConfigManagerErrorCode", uint.Parse(cols[2].Trim()) }
                }));
            }
            return new ManagementObjectCollection(rows);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementBaseObject> rows;

        internal ManagementObjectCollection(List<ManagementBaseObject> rows) { this.rows = rows; }

        public IEnumerator GetEnumerator() { return rows.GetEnumerator(); }

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties) { this.properties = properties; }

        public object this[string propertyName] { get { return properties[propertyName]; } }

        public void Dispose()
        {
        }
    }
}
