// Stand-in for SharpDX.DirectInput: the attached game controllers and the buttons held on them
// are read from the plain text file "controllers.txt" in the current directory (the folder the
// program starts in). No file means no controllers. The file is re-read on every Poll, so saving
// an edit is pressing or releasing buttons.
//
// Format: one controller per line, four fields separated by '|':
//   GUID | type | name | held buttons
//   - GUID: the controller's instance GUID (any form Guid.Parse takes); it names the .dat file
//     that holds the controller's button assignments.
//   - type: a DeviceType name: Joystick, Gamepad, Driving, Flight, Mouse, Keyboard or Device
//     (Device is a generic device, which the program skips).
//   - name: the controller's name as shown by the program.
//   - held buttons: button numbers 0..127 held down now, separated by spaces or commas; the
//     field may be empty or left out.
// Blank lines and lines starting with '#' are ignored, as are lines that do not parse.
// An empty file is taken as a save in progress and leaves the held buttons as they were.
// Example:
//   # controllers.txt
//   6f1d2b60-d5a0-11cf-bfc7-444553540001 | Joystick | Flight Stick | 0 3
//   6f1d2b60-d5a0-11cf-bfc7-444553540002 | Mouse | USB Mouse |
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SharpDX.DirectInput
{
    /// <summary>
    /// Kinds of device; the program skips Device and skips a Mouse's first two buttons.
    /// </summary>
    public enum DeviceType
    {
        Device, Mouse, Keyboard, Joystick, Gamepad, Driving, Flight
    }

    /// <summary>
    /// Which devices GetDevices lists: here always all of them.
    /// </summary>
    public enum DeviceClass
    {
        All
    }

    /// <summary>
    /// GetDevices flags: only attached devices, which are the ones in controllers.txt.
    /// </summary>
    public enum DeviceEnumerationFlags
    {
        AttachedOnly
    }

    /// <summary>
    /// One controller line of controllers.txt.
    /// </summary>
    public class DeviceInstance
    {
        internal bool[] m_bHeld = new bool[JoystickState.ButtonCount];

        public DeviceType Type { get; internal set; }
        public Guid InstanceGuid { get; internal set; }
        public string InstanceName { get; internal set; }
        /// <summary>The same as the instance name.</summary>
        public string ProductName { get { return InstanceName; } }
        /// <summary>Derived from the name, so controllers of one name share it.</summary>
        public Guid ProductGuid
        {
            get
            {
                using (MD5 md5 = MD5.Create())
                {
                    return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(InstanceName)));
                }
            }
        }
    }

    /// <summary>
    /// Lists the controllers of controllers.txt.
    /// </summary>
    public class DirectInput
    {
        internal const string FileName = "controllers.txt";

        public IList<DeviceInstance> GetDevices(DeviceClass deviceClass, DeviceEnumerationFlags flags)
        {
            List<DeviceInstance> list = ReadFile();
            return list ?? new List<DeviceInstance>();
        }

        /// <summary>
        /// The controllers in the file; null when the file cannot be read or is empty (being saved).
        /// </summary>
        internal static List<DeviceInstance> ReadFile()
        {
            string[] lines;
            try
            {
                if (!File.Exists(FileName)) return new List<DeviceInstance>();
                lines = File.ReadAllLines(FileName);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return null;
            }
            if (lines.Length == 0) return null;

            List<DeviceInstance> list = new List<DeviceInstance>();
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] parts = line.Split('|');
                DeviceType type;
                Guid guid;
                if (parts.Length < 3 || !Guid.TryParse(parts[0].Trim(), out guid)
                    || !Enum.TryParse(parts[1].Trim(), true, out type)) continue;

                DeviceInstance dev = new DeviceInstance { InstanceGuid = guid, Type = type, InstanceName = parts[2].Trim() };
                if (parts.Length > 3)
                {
                    foreach (string b in parts[3].Split(new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int index;
                        if (int.TryParse(b, out index) && index >= 0 && index < dev.m_bHeld.Length) dev.m_bHeld[index] = true;
                    }
                }
                list.Add(dev);
            }
            return list;
        }
    }

    /// <summary>
    /// Button state of a controller: 128 buttons, true while held.
    /// </summary>
    public class JoystickState
    {
        internal const int ButtonCount = 128;

        public bool[] Buttons { get; } = new bool[ButtonCount];
    }

    /// <summary>
    /// One controller of controllers.txt, found by its instance GUID. A controller that is no
    /// longer in the file holds no buttons.
    /// </summary>
    public class Joystick
    {
        private Guid m_guid;
        private bool[] m_bHeld = new bool[JoystickState.ButtonCount];

        public Joystick(DirectInput directInput, Guid instanceGuid)
        {
            m_guid = instanceGuid;
        }

        public void Acquire()
        {
        }

        /// <summary>
        /// Reads the held buttons from the file as it is saved now.
        /// </summary>
        public void Poll()
        {
            List<DeviceInstance> list = DirectInput.ReadFile();
            if (list == null) return;                                   // unreadable or being saved: keep the last state
            DeviceInstance dev = list.Find(d => d.InstanceGuid == m_guid);
            m_bHeld = dev != null ? dev.m_bHeld : new bool[JoystickState.ButtonCount];
        }

        /// <summary>
        /// Copies the held buttons of the last Poll into the state.
        /// </summary>
        public void GetCurrentState(ref JoystickState state)
        {
            Array.Copy(m_bHeld, state.Buttons, JoystickState.ButtonCount);
        }
    }
}
