using Microsoft.FlightSimulator.SimConnect;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.IO;

namespace WelroVio
{
    /// <summary>
    /// Keeps one AircraftObj per SimConnect object ID of the by-type traffic request and fills
    /// it with the properties listed in LoadTrafficProperties. Also wraps the AI create, remove and
    /// engine-shutdown calls.
    /// </summary>
    class TrafficManager
    {
        /// <summary>
        /// FlightStatus values. An aircraft stays UNDEFINED until its above-ground property has
        /// been received.
        /// </summary>
        public const int UNDEFINED = 0;
        public const int PARKED = 1;
        public const int AIRBORNE = 2;

        /// <summary>
        /// Define IDs below this value are treated as traffic in RcvTrafficObject. Traffic tags
        /// start at TRAFFIC_INDEX and rise by one per loaded property, so 18 properties give 100 to
        /// 117.
        /// </summary>
        const int SEGMENT_INDEX = 1000;
        /// <summary>
        /// A leading zero does not make a C# literal octal, so this is decimal 100. MAXTICKER below
        /// is likewise 4.
        /// </summary>
        const int TRAFFIC_INDEX = 0100;
        /// <summary>
        /// Replies with an entry number at or above this are dropped.
        /// </summary>
        const int MAX_TRAFFIC_OBJECTS = 500;
        const int MAXTICKER = 04;
        private List<ObjectManager> m_ReqListing;
        private List<AircraftObj> m_trafficList;
        private int m_iParkedTag = 0;
        private int m_iTimer = 0;
        private int m_iMaxTimer = 10;
        private int m_requstTicker = 0;
        private int CRE_REQUEST = 999;
        private int DEL_REQUEST = 998;
        private int STOP_ENGINE = 995;
        private string m_WorkingDirectory = "";
        private SimManager m_simManager = null;
        private LogManager Logger = null;

        public TrafficManager(SimManager sim, LogManager log)
        {
            Logger = log;
            m_simManager = sim;
            // Must run before SimTrafficInit, which registers a data definition for each entry of
            // this list.
            m_ReqListing = LoadTrafficProperties();                 // Setup properties to monitor
            m_trafficList = new List<AircraftObj>();                // Initialize AI Traffic List
            SimTrafficInit();                                       // Initialize Sim Connect
        }
        /// <summary>
        /// Does nothing while SimManager has no connection.
        /// </summary>
        public void SimTrafficInit()
        {
            // Sim Connect link to objects
            SimConnect oSim = m_simManager.m_simConnect;
            if (oSim == null) return;
            try
            {
                foreach (ObjectManager oByType in m_ReqListing)
                {
                    // Each property gets its own definition ID (its tag), so each later request
                    // returns one value.
                    oSim.AddToDataDefinition(oByType.eDef, oByType.Name, oByType.Units, oByType.DataType, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                    // Only INT32, FLOAT64 and STRING256 get a struct registered. A property of any
                    // other type is added to the definition without one.
                    if (oByType.DataType == SIMCONNECT_DATATYPE.INT32) oSim.RegisterDataDefineStruct<ObjectManager.structInt32>(oByType.eDef);
                    if (oByType.DataType == SIMCONNECT_DATATYPE.FLOAT64) oSim.RegisterDataDefineStruct<double>(oByType.eDef);
                    if (oByType.DataType == SIMCONNECT_DATATYPE.STRING256) oSim.RegisterDataDefineStruct<ObjectManager.structString>(oByType.eDef);
                }
            }
            catch (System.Runtime.InteropServices.COMException ec)
            {
                Logger.Report(1, 11, "TRAFFIC - SimTrafficInit: " + ec.Message);
            }
            // Sits outside the try so the shutdown event is mapped even when a definition fails.
            // SendEngineShutdown depends on this mapping.
            oSim.MapClientEventToSimEvent((DEFINEID)STOP_ENGINE, "ENGINE_AUTO_SHUTDOWN");
        }
        public List<AircraftObj> GetTrafficList()
        {
            return m_trafficList;
        }
        /// <summary>
        /// Spawns at the given position with heading 270 and zero airspeed. The request carries
        /// CRE_REQUEST as its ID.
        /// </summary>
        public void CreatAircraft_Parked(string sTail, string sAircraft, double lat, double lon, double alt)
        {
            // Must provide lat / lon as number not a string from table.
            SIMCONNECT_DATA_INITPOSITION position = new SIMCONNECT_DATA_INITPOSITION
            {
                Altitude = alt,
                Latitude = lat,
                Longitude = lon,
                Pitch = 0.0,
                Bank = 0,
                Heading = 270,
                OnGround = 1,
                Airspeed = 0
            };

            SimConnect oSim = m_simManager.m_simConnect;
            oSim.AICreateNonATCAircraft(sAircraft, sTail, position, (DEFINEID)CRE_REQUEST);
        }
        public void StartFlightPlan(string sTail, string sAircraft, string sFlightPlan)
        {
            bool bUserCtrl = true;
            int iArrivalAirport = 1234;

            SimConnect oSim = m_simManager.m_simConnect;

            oSim.AICreateEnrouteATCAircraft(sAircraft, sTail, iArrivalAirport, sFlightPlan, 0.0, bUserCtrl, (DEFINEID)CRE_REQUEST);
        }
        /// <summary>
        /// Only aircraft already in the traffic list can be removed. The first tail-number match is
        /// removed, and no match does nothing.
        /// </summary>
        public void DeleteAircraft(string sTailNumber)
        {
            // find object ID and delete it from simconnect simulatoin.
            // Should be listed on traffic
            foreach (AircraftObj oAircraft in m_trafficList)
            {
                // TailNumber rescans the property list on every read.
                if (oAircraft.TailNumber == sTailNumber)
                {
                    SimConnect oSim = m_simManager.m_simConnect;
                    oSim.AIRemoveObject((uint)oAircraft.AircraftID, (DEFINEID)DEL_REQUEST);
                    break;
                }
            }
        }
        /// <summary>
        /// Sends ENGINE_AUTO_SHUTDOWN, mapped in SimTrafficInit, to the first aircraft with this
        /// tail number. No match sends nothing.
        /// </summary>
        public void SendEngineShutdown(string sTailNumber)
        {
            uint iGroupID = 0;

            foreach (AircraftObj oAircraft in m_trafficList)
            {
                if (oAircraft.TailNumber == sTailNumber)
                {
                    SimConnect oSim = m_simManager.m_simConnect;
                    oSim.SetNotificationGroupPriority((DEFINEID)iGroupID, SimConnect.SIMCONNECT_GROUP_PRIORITY_HIGHEST);
                    oSim.TransmitClientEvent((uint)oAircraft.AircraftID, (DEFINEID)STOP_ENGINE, (uint)0, (DEFINEID)iGroupID, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
                    break;
                }
            }
        }
        private void Write_FlightPlan(string sPlandData, string sFilePath)
        {
            File.WriteAllText(sFilePath, sPlandData);
        }
        /// <summary>
        /// Logs and returns an empty string when the file is missing.
        /// </summary>
        public string Read_FlightPlan(string sFilePath)
        {
            if (!File.Exists(sFilePath))
            {
                Logger.Report(1, 11, "Flight Plan File Not Found: " + sFilePath);
                return "";
            }
            string result = File.ReadAllText(sFilePath);
            return result;
        }
        /// <summary>
        /// Called on each SimConnect processing pass. The requests go out only on every
        /// MAXTICKER-th call, e.g. calls 4, 8, 12.
        /// </summary>
        public void RequestTrafficData()
        {
            // Called into existing Simconnect instance from SimManager
            SimConnect oSim = m_simManager.m_simConnect;
            if (oSim == null) return;

            // Done on MAXTICK of Simconnect Process Time

            if (++m_requstTicker >= MAXTICKER)
            {
                m_requstTicker = 0;
                try
                {
                    // Radius in metres around the user aircraft, as SimConnect takes it for this
                    // request.
                    uint radius = 18520;
                    foreach (ObjectManager oReq in m_ReqListing)
                    {
                        // One request per property. Replies arrive separately, each carrying the
                        // property's tag as define ID.
                        oSim.RequestDataOnSimObjectType(oReq.eDef, oReq.eRequest, radius, SIMCONNECT_SIMOBJECT_TYPE.AIRCRAFT);
                        // Marks the property as awaiting a fresh reply.
                        oReq.Processed = false;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Report(1, 11, "Exception Traffic Request -  " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Handles one by-type reply, which holds one property value for one aircraft entry.
        /// </summary>
        public void RcvTrafficObject(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data)
        {
            // Only list AI Traffic, ignor our aircraft, TRAFFIC
            if (data.dwDefineID < SEGMENT_INDEX)                                                // Only I.D. Less Then 1000 is AI_TRAF                                                                                                
            {
                // The object ID, not the entry number, is the key used to find the aircraft in
                // GetTrafficObject.
                int iEntryNumber = (int)data.dwentrynumber;                                     // Rank of entry, Object # - mass list
                int iTrafRef = (int)data.dwDefineID;                                            // Radar Traffic Reference #
                int iReqID = (int)data.dwRequestID;                                             // Simconnect Request refence #
                int iObjectID = (int)data.dwObjectID;                                           // Creation Object Number
            // Create aircraft objects as items first come in.
            if (iEntryNumber < MAX_TRAFFIC_OBJECTS)
                {
                    // The reply's define ID equals the tag of the requested property. Only that
                    // property's ObjectManager takes the raw data before it is passed on to the
                    // aircraft.
                    foreach (ObjectManager oObj in m_ReqListing)
                    {
                        if (oObj.Tag == iTrafRef)                       // iTrafRef = Object.eDef.  Each object has unique I.D. Location
                        {
                            oObj.AddRawData((object[])data.dwData, data.dwSize);
                            AssignTrafficData(iObjectID, iEntryNumber, oObj);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Builds the property table. Each name found by GetSegmentByName gets the next tag from
        /// TRAFFIC_INDEX upward. Names not found are logged and skipped without using a tag, so the
        /// tags stay contiguous.
        /// </summary>
        private List<ObjectManager> LoadTrafficProperties()
        {
            // Maximum indexes / INDEX:

            int iTrfBase = TRAFFIC_INDEX;                                                           // Index base for Traffic Objects from Simconnect call
            string[] trafficList = {                                                                // Load Table of AI Variables to monitor
                                   "AIRSPEED INDICATED",
                                   "ATC ID",
                                   "ATC MODEL",
                                   "ATC TYPE",
                                   "ENGINE TYPE",
                                   "HEADING INDICATOR",
                                   "INDICATED ALTITUDE",
                                   "MAGNETIC COMPASS",
                                   "ON ANY RUNWAY",
                                   "PLANE ALT ABOVE GROUND MINUS CG",                               // Indicates ON GROUD AKA PARKED
                                   "PLANE ALTITUDE",
                                   "PLANE HEADING DEGREES TRUE",
                                   "PLANE LATITUDE",
                                   "PLANE LONGITUDE",
                                   "SEA LEVEL PRESSURE",
                                   "TITLE",                        
                                   "VERTICAL SPEED",
                                   "WHEEL RPM:0"
                                   };
            List<ObjectManager> pObjManager = new List<ObjectManager>();
            foreach (string s in trafficList)
            {
                //                                                  Reference the current index and object name
                ObjectManager oProp = m_simManager.GetSegmentByName(s);
                if (oProp != null)
                {
                    pObjManager.Add(new ObjectManager(iTrfBase, oProp));
                    // Remembers the tag whose value sets FlightStatus. If this name is not found
                    // the tag stays 0, which no property uses, so FlightStatus stays UNDEFINED.
                    if (s == "PLANE ALT ABOVE GROUND MINUS CG") m_iParkedTag = iTrfBase;
                    iTrfBase++;
                }
                else
                {
                    Logger.Report(1, 11, "TRAFFIC: Load Error with " + s);
                }
            }
            return pObjManager;
        }
        /// <summary>
        /// Counts only aircraft that have received at least one property.
        /// </summary>
        private int CountTrafficObjects()
        {
            int iNumber = 0;
            foreach (AircraftObj aircraftObj in m_trafficList)
            {
                if (aircraftObj.propertise.Count > 0)
                {
                    iNumber++;
                }
            }
            return iNumber;
        }
        /// <summary>
        /// Looks the aircraft up by object ID, not by entry number, and creates it on first sight.
        /// An existing entry keeps the entry number it was created with.
        /// </summary>
        private AircraftObj GetTrafficObject(int iAircraftID, int iListRef)
        {
            //-----------------------------------------------------------------------------
            // Traffic manager, has CHANGING INDEXES! Skipps open indexes
            int iNumber = 0;
            foreach (AircraftObj oObj in m_trafficList)
            {
                if (oObj != null)
                    if (oObj.AircraftID == iAircraftID) return oObj;            // Reference the OBJECT by its Object ID, entry numbers shift
                iNumber++;
            }
            AircraftObj oNew = new AircraftObj(iAircraftID, iListRef, CRE_REQUEST);
            m_trafficList.Add(oNew);
            return oNew;                                                        // New Object
        }
        /// <summary>
        /// Updates the aircraft's property with the same tag, or adds it on first arrival.
        /// FlightStatus is recomputed only for the above-ground tag.
        /// </summary>
        private void AssignTrafficData(int iAircraftID, int iAircaftRef, ObjectManager objData)
        {
            AircraftObj oReference = GetTrafficObject(iAircraftID, iAircaftRef);                        // Check and / or create Object!
            if (oReference != null)
            {
                int iRef = objData.Tag;

                //                                                      Update the property, if found!
                foreach (ObjectManager oProp in oReference.propertise)
                {
                    if (oProp.Tag == objData.Tag)                           // Tag =Unqiue object I.D. in table
                    {
                        oProp.Data = objData.Data;
                        if (iRef == m_iParkedTag) oReference.FlightStatus = GetFlightStatus(objData.Data);
                        return;
                    }
                }
                //                                                      New Property, add to collection for traffic object
                ObjectManager oNew = new ObjectManager(iRef, objData);
                oNew.TrafficID = m_trafficList.IndexOf(oReference) + 1;   // Its aircraft's place in the list names it in GetJason
                oReference.AddToProperties(oNew);

                if (iRef == m_iParkedTag)
                {
                    oReference.FlightStatus = GetFlightStatus(oNew.Data);
                }
            }
        }
        /// <summary>
        /// Expects integer text; int.Parse throws on a decimal or empty value. Values above 30 mean
        /// AIRBORNE, so "45" gives AIRBORNE and "30" gives PARKED.
        /// </summary>
        private int GetFlightStatus(string sData)
        {
            int iMaxRange = int.Parse(sData);
            if (iMaxRange > 30) return AIRBORNE;
            else return PARKED;
        }
        /// <summary>
        /// Drops all aircraft. They are created again as the next replies arrive.
        /// </summary>
        public void ResetTrafficObjects()
        {
            m_trafficList.Clear();
        }
        public void ShowAircraftTraffic(int iParked)
        {
            foreach (AircraftObj aircraft in m_trafficList)
            {
                if (aircraft.propertise.Count > 0)
                {
                    foreach (ObjectManager oProperty in aircraft.propertise)
                    {
                        Debug.WriteLine("   {0} {1} = {2}", oProperty.Tag, oProperty.Name, oProperty.Data);
                    }
                    Debug.WriteLine("");
                }
            }
        }
    }
    /// <summary>
    /// One traffic entry as seen in by-type replies, holding its received properties and cached
    /// display strings.
    /// </summary>
    class AircraftObj
    {
        public int iIndex;                  // iListRef, LIST REFERENCE REPLIES TO CREATE OBJECT (Change in position)
        private int iNumber;                // iAircraftID,  i.e. AI_TRAF:  33  AI_TRAF:444  AI_TRAF: 234523 etc. 32bit number
        private int iRequest;               // iReqID: All Request are the same for string parsing - confusion but no workaround
        public int iStatus;

        public List<ObjectManager> propertise;

        private string m_sTailNumber = "";
        private string m_sTitle = "";
        private string m_sHeading = "";
        private string m_sAltitude = "";
        private string m_sLatitude = "";
        private string m_sLongitude = "";

        public AircraftObj(int iAircraftID, int iRefNumber, int iRequestID)
        {
            iNumber = iAircraftID;
            iIndex = iRefNumber;
            iStatus = TrafficManager.UNDEFINED;
            iRequest = iRequestID;
            propertise = new List<ObjectManager>();
        }
        /// <summary>
        /// Refreshes the cached strings from the property list. A property not yet received gives
        /// an empty string.
        /// </summary>
        private void DoPropertyUpdate()
        {
            // One run properties
            m_sTitle = ValueByName ("TITLE");
            m_sTailNumber = ValueByName("ATC ID");
            // Continuous run process properties
            m_sAltitude = ValueByName("PLANE ALTITUDE");
            m_sHeading = ValueByName("PLANE HEADING DEGREES TRUE");
            m_sLatitude = ValueByName("PLANE LATITUDE");
            m_sLongitude = ValueByName("PLANE LONGITUDE");
        }
        /// <summary>
        /// Tab-separated row of index, aircraft ID, tail number, title, altitude and heading.
        /// Re-reads the properties on each call.
        /// </summary>
        public override string ToString()
        {
            DoPropertyUpdate();
            string sLine =
               string.Format("{0}\t {1}\t {2}\t {3}\t\t {4}\t  {5}",
                    iIndex, iNumber, m_sTailNumber, m_sTitle, m_sAltitude, m_sHeading);
            return sLine;
        }
        /// <summary>
        /// The first property whose name contains sName wins, so list order decides between
        /// overlapping names. Returns an empty string when none matches. This is a linear scan on
        /// every call.
        /// </summary>
        private string ValueByName(string sName)                // KNOWN PEROFORMANCE ISSUE: MOVE HASH
        {
            foreach (ObjectManager oProp in propertise)
            {
                if (oProp.Name.Contains(sName)) return oProp.Data.ToString();

            }
            return "";
        }
        public void AddToProperties(ObjectManager objData)
        {
            propertise.Add(objData);
        }
        /// <summary>
        /// Title and tail-number caches are left as they are. TailNumber recomputes its value on
        /// every read anyway.
        /// </summary>
        public void ClearProperties()
        {
            propertise.Clear ();
            m_sHeading = "";
            m_sAltitude = "";
            m_sLatitude = "";
            m_sLongitude = "";
        }
        public int AircraftID { get { return iNumber; } }                       // PLANE AI_TRAF ID:  12345,   33, etc.
        public int RequestID { get { return iRequest; } }                       // SIMCONNECT ID: iReq Same for all TRAFFIC but not ALL SIMCONNECT calls
        public int Index { get { return iIndex; } set { iIndex = value; } }
        public int FlightStatus { get { return iStatus; } set { iStatus = value; } }
        public string TailNumber { get 
            {
                m_sTailNumber = ValueByName("ATC ID");      // KNOWN PEROFORMANCE ISSUE: STRINGS
                return m_sTailNumber; 
            } 
        }
    }
}
