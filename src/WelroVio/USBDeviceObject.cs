/*
 * Wraps one DirectInput joystick-type device. It acquires the device, keeps a table of 128 button
 * slots holding an assigned type and the last-seen state, and stores the assignments in a
 * per-device file named after its GUID. The constructor fills the table, loads the saved
 * assignments, then calls Restart_Scanner, which starts a background polling thread only if some
 * button has a nonzero type. The thread compares each polled button with the stored state and
 * routes differences through ButtonDidChange, which records the new state and raises
 * ButtonChanged. The flag m_bScanState is shared between the thread and its callers, and clearing
 * it ends the polling loop.
 */
using SharpDX.DirectInput;
using System;
using System.Collections.Generic;

using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace WelroVio
{
    public class USBDeviceObject
    {
        // Our delegates for method and event triggers 
        public delegate void OnScanStart(string guid);
        /// <summary>
        /// ScanStarted, ButtonChanged and ExceptionOccurred are invoked from the scanner thread, so
        /// handlers run off the thread that created this object.
        /// </summary>
        public event OnScanStart ScanStarted;

        public delegate void OnScanStop(string guid);
        public event OnScanStop ScanStopped;

        public delegate void OnButtonChanged(string usbname, int button, int type, bool state);
        public event OnButtonChanged ButtonChanged;

        public delegate void OnException(string guid, string message);
        public event OnException ExceptionOccurred;

        // ========================================================================================
        // Defines all custom button types to the monitor system

        public enum DEF_TYPE
        {
            /// <summary>
            /// UNDEF must stay 0, because a type above 0 is what marks a button as monitored. Types
            /// are saved as their integer values, so reordering these members would remap existing
            /// files.
            /// </summary>
            UNDEF = 0, PTT, Intercom, ISwitch, IToggle, TMswitch, TMtoggle
        }

        // private variables ============================================

        private DeviceInstance m_Instance = null;
        private Joystick m_Joystick = null;
        private int m_IDNumber = 0;
        /// <summary>
        /// Holds the id number, two spaces and the instance name. It is returned by ToString,
        /// passed as usbname to ButtonChanged and written as the first line of the saved file.
        /// </summary>
        private string m_Name = "";
        private string m_Type = "";
        private Guid m_GUID;

        private bool m_bScanState = false;
        private Thread m_ScanThread = null;

        /// <summary>
        /// Static, so every device shares this limit. It sets the table size and the bound that
        /// every index check in the class compares against.
        /// </summary>
        private static int m_iMaxButtons = 128;

        // which buttons to skip...
        int m_iBeginOffset = 0;

        /// <summary>
        /// Entry i is created with Index i, so the list can be indexed directly by button number.
        /// </summary>
        List<ButtonAssignment> m_buttonList = null;

        // private variables =============================================


        private LogManager Logger = null;

        // ===================================================================
        public USBDeviceObject(int idnumber, DeviceInstance instance, Joystick joystick, LogManager logmanager)
        {
            Logger = logmanager;

            // save copy of parameters
            m_Instance = instance;
            m_Joystick = joystick;

            // The device is acquired here, before any Poll or GetCurrentState call made by the
            // scanner thread.
            m_Joystick.Acquire();

            // Line breaks are removed because Name is written as one line of the saved file, and
            // LoadDevice reads the header back with ReadLine.
            string name = instance.InstanceName.Replace("\n", "").Replace("\r", "");
            m_IDNumber = idnumber;
            // For example, idnumber 3 and instance name "Pad" give "3  Pad".
            m_Name = string.Format("{0}  {1}", idnumber, name);
            m_Type = instance.Type.ToString();
            m_GUID = instance.InstanceGuid;

            // certain devices we do not want to read and use the first two buttons
            if (instance.Type == DeviceType.Mouse)
                m_iBeginOffset = 2;

            // process button list
            m_buttonList = new List<ButtonAssignment>();
            for (int index = 0; index < m_iMaxButtons; index++)
            {
                m_buttonList.Add(new ButtonAssignment(index, DEF_TYPE.UNDEF));
            }

            // Assignments are loaded before Restart_Scanner runs, so the decision to start
            // scanning uses the saved types. The returned count is not used.
            int nLoadedButtons = LoadDevice();

            // start the scanner...
            Thread.Sleep(250);

            Restart_Scanner(); // start the scan agent....
            
        }

        // Description: The destructor is only called when we quit the app, so we do not care about cleanup.
        // ========================================================================
        ~USBDeviceObject()
        {
            // just terminate the worker thread...
            m_bScanState = false;

        }

        public override string ToString()
        {
            return m_Name;
        }

        // Description: We examine all the buttons and see if we need the agent running...
        public void Restart_Scanner()
        {
            int nMonitorButtons = AssignButton_Count();
            if (nMonitorButtons > 0 && m_bScanState == false)
            {
                Thread_Starter();
                Logger.Report(3, 4, string.Format("DEVICE START - Start_Scanner .. {0}  {1}", 
                                                           m_Name, m_GUID.ToString()));
            }
            else
            {
                Logger.Report(3, 4, string.Format("DEVICE STOPPED - Stop_Scanner .. {0}  {1}",
                                                           m_Name, m_GUID.ToString()));
                // The flag is cleared only when nothing is assigned, and a running scanner then
                // exits at its next loop check. A scanner that is already running with assignments
                // keeps running.
                if (nMonitorButtons == 0) m_bScanState = false;
            }
        }


        /// <summary>
        /// Returns the state the scanner last recorded rather than a live read. An index of 128 or
        /// more yields false with buttype 0.
        /// </summary>
        public bool IsButtonDown(int index, out int buttype)
        {
            buttype = 0;
            if (index >= m_iMaxButtons) return false;

            foreach (ButtonAssignment ass in m_buttonList)
            {
                if (ass.Index == index)
                    buttype = (int)ass.Type;
            }
            return m_buttonList[index].State;
        }

        /// <summary>
        /// Runs on the scanner thread. The state is stored even when no handler is attached, so the
        /// next poll does not report the same change again. Logging happens only when a handler
        /// exists.
        /// </summary>
        private void ButtonDidChange(int index, bool newstate)
        {
            if (index < m_iMaxButtons)
            {
                // update our button state
                m_buttonList[index].State = newstate;

                if (ButtonChanged != null)
                {
                    ButtonAssignment ass = m_buttonList[index];
                    ButtonChanged(m_Name, index, (int)ass.Type, ass.State);

                    Logger.Report(9, 4, string.Format("Button Changed: {0}  {1}  {2}  {3}", 
                                                           m_Name, index, ass.Type, ass.State));
                }

            }
        }

        /// <summary>
        /// Counts the entries with a nonzero type. Restart_Scanner uses the count to decide whether
        /// polling is needed.
        /// </summary>
        private int AssignButton_Count()
        {
            int count = 0;
            for(int index = 0; index < m_iMaxButtons; index++)
            {
                if ((int)m_buttonList[index].Type > 0) count++;

            }
            return count;
        }

        /// <summary>
        /// Clears types and states in memory only. It neither saves the file nor stops a running
        /// scanner.
        /// </summary>
        public void ButtonReset()
        {
            // reset the buttons to default settings
            int index = 0;

            while (index < m_iMaxButtons)
            {
                m_buttonList[index].State = false;
                m_buttonList[index].Type = 0;
                index++;
            }
        }


        /// <summary>
        /// Returns the type as its integer value, where 0 means UNDEF.
        /// </summary>
        public int GetButtonType(int iIndex)
        {
            return (int)m_buttonList[iIndex].Type;
        }

        /// <summary>
        /// The file is rewritten on every call, even when the index is out of range. The scanner is
        /// not started here, so callers need Restart_Scanner to begin polling for a newly assigned
        /// button.
        /// </summary>
        public void AssignButton(int index, int type)
        {
            if (index < m_iMaxButtons)
                m_buttonList[index].Type = (DEF_TYPE)type;
            SaveDevice();        
        }

        /// <summary>
        /// As with AssignButton, this saves immediately and leaves the scanner running.
        /// Restart_Scanner stops it once nothing remains assigned.
        /// </summary>
        public void UnAssignButton(int index)
        {
            if (index < m_iMaxButtons)
                m_buttonList[index].Type = DEF_TYPE.UNDEF;

            SaveDevice();
        }

        // Description: A helper function to make calling the thread easier
        public void Thread_Starter()
        {
            // this control whether the thread should restart
            if (m_bScanState == false)
            {
                // m_bScanState becomes true here, before Scanner runs, so a second start or a stop
                // request made before the thread runs is seen by it.
                m_bScanState = true;
                // Scanner has the object-parameter signature that Thread needs for a parameterized
                // start. The thread is named after the device GUID.
                m_ScanThread = new Thread(Scanner);
                m_ScanThread.Name = m_GUID.ToString();
                m_ScanThread.IsBackground = true;                 // ends with the program
                // Scanner ignores the argument passed here.
                m_ScanThread.Start("placeHolder");
            }
        }


        /// <summary>
        /// Each pass polls, waits delay ms, reads the state and checks buttons from m_iBeginOffset
        /// up to the smaller of the reported count and 128. For example, a mouse reporting 8
        /// buttons is checked at indexes 2 through 7, and a device reporting 32 buttons at 0
        /// through 31.
        /// </summary>
        private void Scanner(object args)  // must be void xxx(object arg)
        {
            int max = 0;
            int delay = 50;

            // Raised on the new thread before the first poll and before the 250 ms settling wait.
            if (ScanStarted != null) ScanStarted(m_GUID.ToString());

            Thread.Sleep(250);

            // The loop ends when another thread clears the flag, through Restart_Scanner with no
            // assignments or through the finalizer.
            while (m_bScanState == true)
            {
                try
                {

                    m_Joystick.Poll();

                    Thread.Sleep(delay);

                    JoystickState state = new JoystickState();

                    // get the current state...
                    m_Joystick.GetCurrentState(ref state);

                    // only read what we have to....
                    max = state.Buttons.Length < USBDeviceObject.m_iMaxButtons ? state.Buttons.Length : USBDeviceObject.m_iMaxButtons;
                    for (int index = m_iBeginOffset; index < max; index++)
                    {
                        if (m_buttonList[index].State != state.Buttons[index])
                        {
                            // It says it changed....
                            ButtonDidChange(index, state.Buttons[index]);
                        }

                    }

                }
                catch (Exception ex)
                {
                    // After an exception the thread returns at once, so ScanStopped is not raised
                    // and the stop message is not logged. Clearing the flag lets a later
                    // Thread_Starter create a new thread.
                    if (ExceptionOccurred != null) ExceptionOccurred(m_GUID.ToString(), ex.Message);

                    Logger.Report(1, 4, string.Format("Device Scanner Exception - {0} {1}", Name, m_GUID));
                    Logger.Report(1, 4, "Device Scanner Exception - " + ex.Message);
                    m_bScanState = false;                 
                    Thread.Sleep(delay);
                    return;
                }

                Thread.Sleep(delay);
            }

            m_bScanState = false;

            // Raised only when the loop ends normally after the flag is cleared.
            if (ScanStopped != null) ScanStopped(m_GUID.ToString());

            Logger.Report(1, 4, string.Format("DEVICE STOPPED - Thread_Master .. {0}",
                                                       m_GUID.ToString()));

        }

        // ======================================================================
        public void SaveDevice()
        {
            // The file layout is Name, then GUID, then one "index:type" line per assigned button;
            // for example, "5:1" marks button 5 as PTT. CreateText replaces any earlier file.
            string sfilePath = GetFilePath(GUID);
            try
            {


                using (StreamWriter sw = File.CreateText(sfilePath))
                {
                    sw.WriteLine(Name);
                    sw.WriteLine(GUID);
                    // save the button assignments...
                    foreach (ButtonAssignment ass in m_buttonList)
                    {
                        if ((int)ass.Type > 0)
                            sw.WriteLine(string.Format("{0}:{1}", ass.Index, (int)ass.Type));
                    }

                    sw.Close();
                }
            }
            catch (Exception ex)
            {
                // A failed save is only logged, and the in-memory assignments stay as they are.
                Logger.Report(1,4, "Exception: when saving device .. " + ex.Message);
            }


        }
        // ======================================================================
        private int LoadDevice()
        {
            // CHECK TO SEE IF FILES EXIST....
            int nButtons = 0;
            string filepath = GetFilePath(GUID);
            // With no file, 0 is returned and every button stays UNDEF.
            if (File.Exists(filepath) == false ) return nButtons;  // no file to load .... files will be created as buttons are assigned...

            try
            {
                using (StreamReader sr = File.OpenText(filepath))
                {
                    // The two header lines are read and discarded. Only indexes listed in the file
                    // get their type replaced.
                    string name = sr.ReadLine();
                    string sguid = sr.ReadLine();


                    while (sr.Peek() >= 0)
                    {
                        string line = sr.ReadLine();
                        if (line != null)
                        {
                            nButtons++;
                            // line should be a entry
                            string[] parts = line.Split(':');
                            // A line that fails to parse throws into the catch below. Entries
                            // applied before it remain, and later lines are skipped.
                            int index = int.Parse(parts[0]);
                            int type = int.Parse(parts[1]);

                            m_buttonList[index].Type = (DEF_TYPE)type;
                        }
                    }

                    sr.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Report(1, 4, "Exception: Loading Device .. " + ex.Message);
            }

            // The count includes every non-null line read, even one that failed to parse.
            return nButtons;
        }
        //
        // ================================================
        private string GetFilePath(string sGuid)
        {
            // Get the path for config file storage

            string docpath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            docpath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string appSubFolder = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;

            // The folder is the local application data folder plus the executing assembly's name,
            // created if missing. The file is that folder joined with the GUID and ".dat".
            string filepat = System.IO.Path.Combine(appDataPath, appSubFolder);

            if (File.Exists(filepat) == false) Directory.CreateDirectory(filepat);
            string path = filepat + "\\" + sGuid + ".dat";
            return path;
        }

        // Description: This is a property method to get the list of button assignments
        public List<ButtonAssignment> GetButtonList
        {
            get
            {
                // Returns the field itself, so any change a caller makes affects what the scanner
                // compares against and what is saved.
                return m_buttonList;
            }
        }

        // ===================================================================
        public bool IsScanning
        {
            get
            {
                // True from Thread_Starter until the loop ends, an exception occurs, or
                // Restart_Scanner clears it.
                return m_bScanState;
            }
        }


        // ===========================================================
        public DeviceInstance Instance
        {
            set { m_Instance = value; }
            get { return m_Instance; }
        }

        public int IDNumber
        {
            get { return m_IDNumber; }

            set { m_IDNumber = value; }

        }

        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        public string Type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }

        public string GUID
        {
            get { return m_GUID.ToString(); }
            // The setter discards its value, so GUID always reflects the instance GUID captured in
            // the constructor.
            set { }
        }

        public int MaxButtons
        {
            get
            {
                return m_iMaxButtons;
            }
        }
        // ===========================================================

    }
}
