// Stand-in for Microsoft.FlightSimulator.SimConnect: the flight simulator is the text file
// simulator.txt in the folder the program starts in (its current directory).
//
// No file means the simulator is not running: the SimConnect constructor throws COMException.
// The file is read again whenever it changes, so editing it while the program runs is flying.
// Deleting it while linked raises OnRecvQuit at the next ReceiveMessage.
//
// Line format (one entry a line; blank lines and lines starting with # are ignored):
//   NAME=value            a variable of the user aircraft, named as the client names it,
//                         e.g. COM ACTIVE FREQUENCY:1=124.850
//   AI <id> NAME=value    a variable of the AI aircraft with object id <id> (a whole number),
//                         e.g. AI 101 ATC ID=N123AB
// Names are matched without regard to case; the text before the first '=' is the name, the rest
// the value (both trimmed). Numbers use '.' as decimal point and are given in the units the
// client asks for (no unit conversion). Whole-number (INT32) variables drop any fraction.
// A variable missing from the file reads as 0 or "". An AI aircraft is returned by traffic
// requests when its PLANE LATITUDE / PLANE LONGITUDE lie within the request's radius of the user
// aircraft's PLANE LATITUDE / PLANE LONGITUDE.
//
// Example:
//   # user aircraft
//   TITLE=Cessna Skyhawk
//   ATC ID=N172SP
//   PLANE LATITUDE=47.4582
//   PLANE LONGITUDE=8.5555
//   COM ACTIVE FREQUENCY:1=124.850
//   # AI aircraft 101
//   AI 101 ATC ID=HBJVA
//   AI 101 PLANE LATITUDE=47.4600
//   AI 101 PLANE LONGITUDE=8.5600
//   AI 101 PLANE ALT ABOVE GROUND MINUS CG=4
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace Microsoft.FlightSimulator.SimConnect
{
    public enum SIMCONNECT_DATATYPE
    {
        INVALID,
        INT32,
        FLOAT64,
        STRING256
    }

    public enum SIMCONNECT_SIMOBJECT_TYPE
    {
        USER,
        AIRCRAFT
    }

    [Flags]
    public enum SIMCONNECT_EVENT_FLAG
    {
        GROUPID_IS_PRIORITY = 0x10
    }

    /// <summary>Where an AI aircraft is created.</summary>
    public struct SIMCONNECT_DATA_INITPOSITION
    {
        public double Latitude;
        public double Longitude;
        public double Altitude;
        public double Pitch;
        public double Bank;
        public double Heading;
        public uint OnGround;
        public uint Airspeed;
    }

    public class SIMCONNECT_RECV
    {
        public uint dwSize;
    }

    public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV
    {
    }

    public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV
    {
    }

    public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
    {
        public uint dwRequestID;
        public uint dwObjectID;
        public uint dwDefineID;
        public uint dwentrynumber;
        public object[] dwData;
    }

    public class SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE : SIMCONNECT_RECV_SIMOBJECT_DATA
    {
    }

    /// <summary>
    /// The link to the simulator. Requests are queued and answered, on the caller's thread, by
    /// the next ReceiveMessage.
    /// </summary>
    public class SimConnect : IDisposable
    {
        public const uint SIMCONNECT_UNUSED = uint.MaxValue;
        public const uint SIMCONNECT_GROUP_PRIORITY_HIGHEST = 1;

        public delegate void RecvOpenEventHandler(SimConnect sender, SIMCONNECT_RECV_OPEN data);
        public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
        public delegate void RecvExceptionEventHandler(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data);
        public delegate void RecvSimobjectDataBytypeEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data);
        public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);

        public event RecvOpenEventHandler OnRecvOpen;
        public event RecvQuitEventHandler OnRecvQuit;
        public event RecvExceptionEventHandler OnRecvException;
        public event RecvSimobjectDataBytypeEventHandler OnRecvSimobjectDataBytype;
#pragma warning disable CS0067 // never raised: the client makes no per-object requests
        public event RecvSimobjectDataEventHandler OnRecvSimobjectData;
#pragma warning restore CS0067

        private const string FILE_NAME = "simulator.txt";
        private const uint USER_OBJECT_ID = 1;
        private static readonly Regex m_aiLine = new Regex(@"^AI\s+(\d+)\s+(.+)$", RegexOptions.IgnoreCase);

        /// <summary>One variable per definition ID, as the client defines them.</summary>
        private class Definition
        {
            public string Name = "";
            public SIMCONNECT_DATATYPE Type = SIMCONNECT_DATATYPE.INVALID;
            public Type Struct = null;
        }

        private class Request
        {
            public uint RequestID;
            public uint DefineID;
            public uint Radius;
            public SIMCONNECT_SIMOBJECT_TYPE Type;
        }

        private string m_sPath;
        private DateTime m_fileTime;
        private long m_fileLength = -1;
        private bool m_bOpened = false;
        private Dictionary<uint, Definition> m_definitions = new Dictionary<uint, Definition>();
        private List<Request> m_requests = new List<Request>();

        private Dictionary<string, string> m_user = NewVars();
        private Dictionary<uint, Dictionary<string, string>> m_aiFile = new Dictionary<uint, Dictionary<string, string>>();

        /// <summary>Links to the simulator; throws COMException when simulator.txt is missing.</summary>
        public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle hEventHandle, uint ConfigIndex)
        {
            m_sPath = Path.GetFullPath(FILE_NAME);
            if (!File.Exists(m_sPath)) throw new COMException("The simulator is not running (no " + FILE_NAME + ")", unchecked((int)0x80004005));
            Load();
        }

        public void Dispose()
        {
            lock (m_requests) m_requests.Clear();
        }

        /// <summary>Raises the open, quit and data events that are due.</summary>
        public void ReceiveMessage()
        {
            if (!File.Exists(m_sPath))
            {
                OnRecvQuit?.Invoke(this, new SIMCONNECT_RECV());
                return;
            }
            Load();
            if (!m_bOpened)
            {
                m_bOpened = true;
                OnRecvOpen?.Invoke(this, new SIMCONNECT_RECV_OPEN());
            }
            List<Request> due;
            lock (m_requests)
            {
                due = new List<Request>(m_requests);
                m_requests.Clear();
            }
            foreach (Request r in due) Answer(r);
        }

        public void AddToDataDefinition(Enum DefineID, string DatumName, string UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID)
        {
            Definition d = GetDefinition(DefineID);
            d.Name = DatumName ?? "";
            d.Type = DatumType;
        }

        public void RegisterDataDefineStruct<T>(Enum dwID)
        {
            GetDefinition(dwID).Struct = typeof(T);
        }

        /// <summary>Queues the request; USER ignores the radius (metres).</summary>
        public void RequestDataOnSimObjectType(Enum RequestID, Enum DefineID, uint dwRadiusMeters, SIMCONNECT_SIMOBJECT_TYPE type)
        {
            Request r = new Request { RequestID = Convert.ToUInt32(RequestID), DefineID = Convert.ToUInt32(DefineID), Radius = dwRadiusMeters, Type = type };
            lock (m_requests) m_requests.Add(r);
        }

        public void MapClientEventToSimEvent(Enum EventID, string EventName)
        {
        }

        public void SetNotificationGroupPriority(Enum GroupID, uint uPriority)
        {
        }

        public void TransmitClientEvent(uint ObjectID, Enum EventID, uint dwData, Enum GroupID, SIMCONNECT_EVENT_FLAG Flags)
        {
        }

        public void AICreateNonATCAircraft(string szContainerTitle, string szTailNumber, SIMCONNECT_DATA_INITPOSITION InitPos, Enum RequestID)
        {
        }

        public void AICreateEnrouteATCAircraft(string szContainerTitle, string szTailNumber, int iFlightNumber, string szFlightPlanPath, double dFlightPlanPosition, bool bTouchAndGo, Enum RequestID)
        {
        }

        public void AIRemoveObject(uint ObjectID, Enum RequestID)
        {
        }

        private static Dictionary<string, string> NewVars()
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        private static string Value(Dictionary<string, string> vars, string name)
        {
            string s;
            return vars.TryGetValue(name, out s) ? s : "";
        }

        private static double Number(Dictionary<string, string> vars, string name)
        {
            double d;
            return double.TryParse(Value(vars, name), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0.0;
        }

        private Definition GetDefinition(Enum id)
        {
            uint key = Convert.ToUInt32(id);
            Definition d;
            if (!m_definitions.TryGetValue(key, out d))
            {
                d = new Definition();
                m_definitions[key] = d;
            }
            return d;
        }

        /// <summary>Reads simulator.txt again when its time or length changed; keeps the old state while it cannot be read.</summary>
        private void Load()
        {
            string[] lines;
            try
            {
                FileInfo fi = new FileInfo(m_sPath);
                if (fi.LastWriteTimeUtc == m_fileTime && fi.Length == m_fileLength) return;
                m_fileTime = fi.LastWriteTimeUtc;
                m_fileLength = fi.Length;
                lines = File.ReadAllLines(m_sPath);
            }
            catch (IOException)
            {
                return;
            }
            Dictionary<string, string> user = NewVars();
            Dictionary<uint, Dictionary<string, string>> ai = new Dictionary<uint, Dictionary<string, string>>();
            foreach (string line in lines)
            {
                string l = line.Trim();
                int eq = l.IndexOf('=');
                if (l.StartsWith("#") || eq <= 0) continue;
                string name = l.Substring(0, eq).Trim();
                Dictionary<string, string> vars = user;
                Match m = m_aiLine.Match(name);
                if (m.Success)
                {
                    uint id = uint.Parse(m.Groups[1].Value);
                    if (!ai.TryGetValue(id, out vars))
                    {
                        vars = NewVars();
                        ai[id] = vars;
                    }
                    name = m.Groups[2].Value.Trim();
                }
                vars[name] = l.Substring(eq + 1).Trim();
            }
            m_user = user;
            m_aiFile = ai;
        }

        /// <summary>Great-circle distance in metres between the user aircraft and an aircraft.</summary>
        private double Distance(Dictionary<string, string> vars)
        {
            double r = Math.PI / 180.0;
            double lat1 = Number(m_user, "PLANE LATITUDE") * r, lat2 = Number(vars, "PLANE LATITUDE") * r;
            double dLat = lat2 - lat1, dLon = (Number(vars, "PLANE LONGITUDE") - Number(m_user, "PLANE LONGITUDE")) * r;
            double h = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Pow(Math.Sin(dLon / 2), 2);
            return 2 * 6371000.0 * Math.Asin(Math.Min(1.0, Math.Sqrt(h)));
        }

        /// <summary>Raises one reply per object the request covers, or an exception for an undefined ID.</summary>
        private void Answer(Request r)
        {
            Definition d;
            if (!m_definitions.TryGetValue(r.DefineID, out d))
            {
                OnRecvException?.Invoke(this, new SIMCONNECT_RECV_EXCEPTION());
                return;
            }
            if (r.Type == SIMCONNECT_SIMOBJECT_TYPE.USER)
            {
                Reply(r, d, USER_OBJECT_ID, 1, m_user);
                return;
            }
            uint entry = 0;
            foreach (KeyValuePair<uint, Dictionary<string, string>> a in m_aiFile)
            {
                if (Distance(a.Value) <= r.Radius) Reply(r, d, a.Key, ++entry, a.Value);
            }
        }

        private void Reply(Request r, Definition d, uint objectID, uint entry, Dictionary<string, string> vars)
        {
            SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data = new SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE
            {
                dwRequestID = r.RequestID,
                dwObjectID = objectID,
                dwDefineID = r.DefineID,
                dwentrynumber = entry,
                dwData = new object[] { Box(d, Value(vars, d.Name)) }
            };
            OnRecvSimobjectDataBytype?.Invoke(this, data);
        }

        /// <summary>The text converted to the definition's type, boxed in its registered struct.</summary>
        private static object Box(Definition d, string text)
        {
            double num;
            bool isNum = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out num);
            object v = text;
            if (d.Type == SIMCONNECT_DATATYPE.INT32) v = isNum ? (int)num : 0;
            if (d.Type == SIMCONNECT_DATATYPE.FLOAT64) v = isNum ? num : 0.0;
            if (d.Struct.IsPrimitive) return Convert.ChangeType(v, d.Struct, CultureInfo.InvariantCulture);
            object s = Activator.CreateInstance(d.Struct);
            System.Reflection.FieldInfo f = d.Struct.GetFields()[0];
            f.SetValue(s, Convert.ChangeType(v, f.FieldType, CultureInfo.InvariantCulture));
            return s;
        }
    }
}
