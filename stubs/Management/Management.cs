// Stand-in for System.Management (WMI), whose Mono version throws NotImplementedException from
// ManagementObjectSearcher.Get(): answers "... FROM Win32_BaseBoard" with one row whose
// SerialNumber is the board serial Linux shows in /sys/class/dmi/id/board_serial, and with no
// rows when that file cannot be read (it is usually readable by root only) or is empty.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    /// <summary>
    /// Runs a WMI query; every query is answered as the Win32_BaseBoard one, the only one the
    /// program makes.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private const string m_sBoardSerialPath = "/sys/class/dmi/id/board_serial";

        public ManagementObjectSearcher(string queryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            ManagementObjectCollection rows = new ManagementObjectCollection();
            string serial = "";
            try
            {
                serial = File.ReadAllText(m_sBoardSerialPath).Trim();
            }
            catch (Exception)
            {
            }
            if (serial.Length > 0) rows.Add(new ManagementObject("SerialNumber", serial));
            return rows;
        }

        /// <summary>Holds nothing to release.</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The rows of a query.
    /// </summary>
    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        /// <summary>Holds nothing to release.</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// One result row: its properties by name.
    /// </summary>
    public class ManagementObject
    {
        private Dictionary<string, object> m_properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementObject(string name, object value)
        {
            m_properties[name] = value;
        }

        /// <summary>Throws KeyNotFoundException for a property the row does not have.</summary>
        public object this[string propertyName]
        {
            get { return m_properties[propertyName]; }
        }
    }
}
