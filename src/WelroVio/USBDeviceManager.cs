/*
 * Lists the attached DirectInput devices when constructed and wraps each one that is not a generic
 * device in a USBDeviceObject with its own Joystick. It then routes every button change from those
 * objects through OnButton_Changed, which raises the event that matches the button's assignment
 * type unless BlockEvents is set. Devices can be looked up by name or GUID; a lookup that finds
 * nothing throws. ButtonAssignment pairs a button index with an assignment type and a pressed
 * state.
 */
using System;
using SharpDX.DirectInput;
using System.Collections.Generic;

namespace WelroVio
{
    public class USBDeviceManager
    {
        /// <summary>
        /// Static so that the field initializers of the two button arrays below can use it as their
        /// length.
        /// </summary>
        private static int m_iMaxButtons = 128;

        private List<USBDeviceObject> m_ActDeviceList;

        // internal device manager stuff
        private DirectInput m_directInput = null;
        private IList<DeviceInstance> m_RawDeviceList = null;
        private THREAD_STAT m_ThreadStatus = THREAD_STAT.none;

        // subscripted settings for device reading, get rid of settings class membership problems
        // and reread button states after a device assignment event is triggered by a button press
        private string m_DeviceType = "Joystick";
        private int m_iButTarget = -1;
        private string m_sButTarget = "";
        private string m_sButGUID = "";
        private bool[] m_bButStatus = new bool[m_iMaxButtons];
        private bool[] m_bButFilter = new bool[m_iMaxButtons];

        private LogManager Logger = null;
        private bool m_BlockEvents = false;
        public bool BlockEvents { get { return m_BlockEvents; } set { m_BlockEvents = value; } }
        public USBDeviceManager (LogManager log)
        {
            Logger = log;
            // Create first dev, set defaults, open and begin to poll
            m_ActDeviceList = new List<USBDeviceObject>();
            USBDeviceObject oObj = null;
            // List all devices
            m_directInput = new DirectInput();
            // AttachedOnly limits the list to devices plugged in at construction time. Devices
            // connected later are not picked up, because the list is never rebuilt.
            m_RawDeviceList = m_directInput.GetDevices(DeviceClass.All, DeviceEnumerationFlags.AttachedOnly);
            LogDeviceList();

            // Only wrapped devices advance the counter. The first kept device gets 10 and the
            // second 20, even when a generic device sits between them in the raw list.
            int iBaseID = 10;                                                                   // Assign effectively random ID by base 10 section
            foreach (DeviceInstance device in m_RawDeviceList)
            {
                // LogDeviceList applies the same test, so the logged devices match the ones
                // wrapped here.
                if (device.Type != DeviceType.Device)                                           // Ignore generic devices, preset type
                {
                    Joystick oJoy = new Joystick(m_directInput, device.InstanceGuid);
                    oObj = new USBDeviceObject(iBaseID, device, oJoy, Logger);

                    // Every wrapped device reports through the same handler; the device name,
                    // button index and assignment type arrive as arguments.
                    oObj.ButtonChanged += new USBDeviceObject.OnButtonChanged(OnButton_Changed);
                    m_ActDeviceList.Add(oObj);                                                  // Add New USB Device to Listing
                    iBaseID += 10;
                }
            }
        }
        /// <summary>
        /// Each type check is independent and fires its event only when that event has a
        /// subscriber. A type that matches no branch is dropped silently. For ISwitch or IToggle,
        /// the intercom event gets 1 as its first argument and the button type as its second.
        /// </summary>
        public void OnButton_Changed(string devName, int index, int type, bool state)
        {
            // After the user selects a button to assign, the settings page can clear all the subscriptions from the button change event
            // then resubscribe thru that it is processeds. it should not need further processes.
            if (m_BlockEvents)
            {
                // While blocked, a button change is only logged and is never forwarded, so no
                // radio or intercom state changes during settings.
                Logger.Report(3, 4, "Device Manager: OnButton_Changed Event is Blocked While in Settings");
            }
            else
            {
                // UNDEF marks a button with no action, so it returns before any event is checked.
                if (type == (int)USBDeviceObject.DEF_TYPE.UNDEF) return;                                         // Not assigned to action
                if (type == (int)USBDeviceObject.DEF_TYPE.PTT && Event_PTTChanged != null) Event_PTTChanged(state);
                if (type == (int)USBDeviceObject.DEF_TYPE.Intercom && Event_PTTIntercom != null) Event_PTTIntercom(state);
                if ((type == (int)USBDeviceObject.DEF_TYPE.ISwitch || type == (int)USBDeviceObject.DEF_TYPE.IToggle) && Event_SWTIntercom != null)
                    Event_SWTIntercom(1, type, state);
                if ((type == (int)USBDeviceObject.DEF_TYPE.TMtoggle || type == (int)USBDeviceObject.DEF_TYPE.TMswitch) && Event_SWTTopMost != null)
                    Event_SWTTopMost(type, state);
            }
        }
        public delegate void OnPTT_Radio(bool bTransmit);
        public event OnPTT_Radio Event_PTTChanged;
        public delegate void OnPTT_Intercom(bool bTransmit);
        public event OnPTT_Intercom Event_PTTIntercom;
        public delegate void OnTGL_Intercom(int iFunk, bool bToggle, bool bTransmit);
        public event OnTGL_Intercom Event_TGLIntercom;
        public delegate void OnSWT_Intercom(int iFunk, int iSwitch, bool bTransmit);
        public event OnSWT_Intercom Event_SWTIntercom;
        public delegate void OnTGL_TopMost(bool bTransmit);
        public event OnTGL_TopMost Event_TGLTopMost;
        public delegate void OnSWT_TopMost(int index, bool bTransmit);
        public event OnSWT_TopMost Event_SWTTopMost;

        public List<USBDeviceObject> GetDeviceList()
        {
            return m_ActDeviceList;
        }
        public USBDeviceObject GetDeviceBy_Name(string devName)
        {
            // Searches in list order and returns the first match, so among devices with the same
            // name only the earliest is reachable.
            foreach (USBDeviceObject oObj in m_ActDeviceList)
            {
                if (oObj.Name == devName)
                    return oObj;
            }
            // Callers get an exception rather than null and must catch it when a stored name no
            // longer matches an attached device.
            throw new InvalidOperationException("Device with Name " + devName + " not found.");
        }
        public USBDeviceObject GetDeviceBy_GUID(string devGUID)
        {
            foreach (USBDeviceObject oObj in m_ActDeviceList)
            {
                if (oObj.GUID == devGUID)
                    return oObj;
            }
            // As with the name lookup, a GUID that is not found throws instead of returning null.
            throw new InvalidOperationException("Device with GUID " + devGUID + " not found.");
        }
        private void LogDeviceList()
        {
            Logger.Report(3, 4, "Game Controler / device Listing:");
            foreach (DeviceInstance device in m_RawDeviceList)
            {
                if (device.Type != DeviceType.Device)
                {
                    Logger.Report(3, 4, string.Format("Device: {0} - {1}        {2}", device.InstanceName, device.ProductName, device.ProductGuid));
                }
            }
        }
    }
    public class ButtonAssignment
    {
        private int m_index;
        private bool m_state;
        private USBDeviceObject.DEF_TYPE m_type;

        /// <summary>
        /// A new assignment always starts released (State false), whatever the button's real
        /// position is.
        /// </summary>
        public ButtonAssignment (int index, USBDeviceObject.DEF_TYPE type)
        {
            Index = index;
            State = false;
            Type = type;
        }

        public int Index { get { return m_index; } set { m_index = value; } }
        public bool State { get { return m_state; } set { m_state = value; } }
        public USBDeviceObject.DEF_TYPE Type { get { return m_type; } set { m_type = value; } }
    }
}
