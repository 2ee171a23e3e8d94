/*
 * Links the app to Microsoft Flight Simulator through SimConnect, polls a fixed table of aircraft
 * variables ("segments") and packs them with user settings, microphone input and traffic data into
 * one JSON string. The constructor builds the segment table, opens the link and creates the
 * TrafficManager. The owner then calls RequestSimulatorData repeatedly: while linked it requests
 * every segment and traffic, then pumps SimConnect messages; while unlinked it counts ticks and
 * retries the connection. Replies are routed by define id, with 1000 and above going to segments
 * and lower ids going to traffic. GetJason reads the segments' stored data and resets the traffic
 * objects after each serialization.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.FlightSimulator.SimConnect;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Policy;
using Newtonsoft.Json;
using System.Threading;

namespace WelroVio
{
    public class SimManager
    {
        /// <summary>
        /// Passed with the parent window handle when SimConnect is opened; SimConnect posts this
        /// window message to that window when data is waiting.
        /// </summary>
        public const int WM_USER_SIMCONNECT = 0x0402;

        /// <summary>
        /// First segment tag. LoadDataSegments numbers segments upward from here, and
        /// OnRcvSimObjectDataType sends any define id at or above it to the segment list and
        /// anything lower to the traffic manager, so traffic define ids must stay below 1000.
        /// </summary>
        private const int SEGMENT_INDEX = 1000;
        private const int TRAFFIC_INDEX = 100;
        private const int MAX_TRAFFIC_OBJECTS = 500;

        /// <summary>
        /// Chooses the polling branch in RequestSimulatorData; the constructor always sets
        /// SimConnect.
        /// </summary>
        public enum SIMTYPE
        {
            SimConnect,
            XPlane
        }

        /// <summary>
        /// Only used as a cast target in SimDataInit: a segment's integer id such as 1000 is cast
        /// to this enum to fit SimConnect's Enum parameters, and C# allows values outside the named
        /// members.
        /// </summary>
        public enum DEFINEID
        {
            Def1,
            Def2,
            Def3,
            Def4
        }

        /// <summary>
        /// Window handle given to the SimConnect constructor on the first connect and on every
        /// reconnect.
        /// </summary>
        private nint m_parentWindow;

        private SIMTYPE m_simType = SIMTYPE.SimConnect;
        private string m_simName = "Simulator";
        private int m_iParkedTag=0;

        /// <summary>
        /// True after a successful connect or an open callback; false after a quit, a failed
        /// connect, or a failed request.
        /// </summary>
        public bool IsConnected
        {
            get { return m_bIsConnected; }
        }
        public string SimName
        {
            get { return m_simName; }
        }

        /// <summary>
        /// Cap used by GetJason on traffic aircraft. Because the test is ++tc &lt; 100, only the
        /// first 99 aircraft are shipped: the 100th makes tc equal 100, which fails the test.
        /// </summary>
        private const int m_iMAXTS_SHIPPED = 100;

        /// <summary>
        /// Null means there is no link, and RequestSimulatorData takes that as the signal to count
        /// down to a reconnect.
        /// </summary>
        public SimConnect m_simConnect = null;
        public XPlaneConnect m_xplConnect = null;
        /// <summary>
        /// Source of the user settings and credentials copied into every JSON message.
        /// </summary>
        private DataStorage m_dataManager = null;
     

        /// <summary>
        /// Each entry's Tag is the define id its replies come back under, assigned in list order
        /// starting at 1000.
        /// </summary>
        public List<ObjectManager> SimSegments = null;  // list of simvars
        private List<ObjectManager> ReqTraffic = null;
        private List<trafficObject>trafObjects=null;
        /// <summary>
        /// Reused by every GetJason call; it is cleared at the start so the previous message's
        /// entries never carry over.
        /// </summary>
        private List<ObjectManager> jsonObjects = null;

        private bool m_bIsConnected = false;

        int m_iTimer = 0;
        int m_iMaxTimer = 10;  //10 Ticks per sec

        /// <summary>
        /// Counts GetJason calls without microphone audio; traffic is added when it reaches the
        /// interval in m_iMAXTS_TICKER.
        /// </summary>
        int m_iTS_Ticker = 0;
        int m_iMAXTS_TICKER = 1;

        /// <summary>
        /// Category number passed to every Logger.Report in this class.
        /// </summary>
        int logCat = 11;

        /// <summary>
        /// Machine identifier read once from the registry in the constructor and sent as the _GUID
        /// entry.
        /// </summary>
        string m_GUID_id = "";

        TrafficManager m_trfManager=null;

        LogManager Logger=null;

        /// <summary>
        /// While unlinked, RequestSimulatorData increments this ticker each call and retries once
        /// it exceeds 125. Starting from 0, the retry fires on the 126th call, and the ticker goes
        /// back to 0.
        /// </summary>
        int m_iReconnectTicker = 0;
        int m_iReconnectMax = 125;

        #region simstruct
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct AircraftData
        {   [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
            public string Com1Frequency;
        };

        #endregion

        public SimManager(DataStorage data,nint formWindow,LogManager log) {

            m_bIsConnected = false;
            m_dataManager = data;
            m_parentWindow = formWindow;
            Logger = log;

            // Read before anything else so the identifier is ready for the first JSON message.
            m_GUID_id=Get_GUID();
            

            jsonObjects = new List<ObjectManager>();
            SimSegments = LoadDataSegments(); // Load Data to be reachable simvars
            m_simType = SIMTYPE.SimConnect;
            m_simName = "MSFS";
            m_simType = SIMTYPE.SimConnect;
            m_bIsConnected = DO_SimConnect();
            
            m_trfManager=new TrafficManager(this,Logger);
            m_trfManager.SimTrafficInit();


        }

        private bool DoXPlaneConnect() {
            if (m_xplConnect==null) m_xplConnect=new XPlaneConnect(this,Logger);
            return false;
        }

        /// <summary>
        /// Opens a new SimConnect link, attaches all receive handlers, then defines the segment
        /// data and, once the traffic manager exists, the traffic definitions. Returns true on
        /// success. Any exception is logged, leaves m_simConnect null and returns false, so the
        /// reconnect countdown in RequestSimulatorData keeps running.
        /// </summary>
        private bool DO_SimConnect() {
            bool c = false;
            try
            {
                m_simConnect = new SimConnect("ElveRa", m_parentWindow, WM_USER_SIMCONNECT, null, 0);
                if (m_simConnect != null)
                {
                    // It is setup ok, so clear XP object
                    m_xplConnect = null;

                    // Handlers are attached before any data definition or request, so replies
                    // triggered by later calls always have a receiver.
                    m_simConnect.OnRecvOpen += new SimConnect.RecvOpenEventHandler(OnRecvOpen);
                    m_simConnect.OnRecvQuit += new SimConnect.RecvQuitEventHandler(OnRecvQuit);
                    m_simConnect.OnRecvException += new SimConnect.RecvExceptionEventHandler(OnRecvException);
                    m_simConnect.OnRecvSimobjectDataBytype += new SimConnect.RecvSimobjectDataBytypeEventHandler(OnRcvSimObjectDataType);
                    m_simConnect.OnRecvSimobjectData += new SimConnect.RecvSimobjectDataEventHandler(OnRcvSimObjectData);

                    // Must run before any RequestDataOnSimObjectType call, because those requests
                    // name define ids that only exist once registered here.
                    SimDataInit();  // Establish Initial simvars
                    m_trfManager?.SimTrafficInit();  // a link made by a retry needs the traffic definitions too
                    c= true;
                }
            }
            catch
            {
                Logger.Report(1,logCat, "SIMCONNECT Initilization Failed to Connect");
                m_simConnect = null;
                m_bIsConnected = false;
            }
            return c;
        }
        

        ~SimManager()
        {
        }

        #region SimData


        /// <summary>
        /// Registers one field per segment under the segment's own define id, then registers the
        /// managed type SimConnect should unpack that reply into: structInt32 for INT32, double for
        /// FLOAT64 and structString for STRING256. Types outside these three are added but get no
        /// struct registration. The loop sits inside the try, so a COMException on one segment
        /// stops registration for every later segment.
        /// </summary>
        private void SimDataInit()
        {
            if (m_simConnect == null) return;

            try
            {
                foreach (ObjectManager def in SimSegments)
                {
                    // The 0.0 epsilon and SIMCONNECT_UNUSED datum id mean one plain field per
                    // definition, with no change threshold.
                    m_simConnect.AddToDataDefinition((Enum)(DEFINEID)def.eDef, def.Name, def.Units, def.DataType, (float) 0.0, SimConnect.SIMCONNECT_UNUSED);
                    if (def.DataType == SIMCONNECT_DATATYPE.INT32) m_simConnect.RegisterDataDefineStruct<ObjectManager.structInt32>((Enum)def.eDef);
                    if (def.DataType == SIMCONNECT_DATATYPE.FLOAT64) m_simConnect.RegisterDataDefineStruct<double>((Enum)def.eDef);
                    if (def.DataType == SIMCONNECT_DATATYPE.STRING256) m_simConnect.RegisterDataDefineStruct<ObjectManager.structString>((Enum)def.eDef);
                }
                
            }
            catch (COMException ex)
            {
                Logger.Report(1,logCat, "SIMCONNECT Exception at SimDataInit " + ex.Message);
            }
        }

        /// <summary>
        /// Called from the message pump once the simulator accepts the connection; it confirms the
        /// link that DO_SimConnect already reported.
        /// </summary>
        private void OnRecvOpen(SimConnect sender, SIMCONNECT_RECV_OPEN data)
        {
            Logger.Report(5,logCat, "SimConnect Received an Open call back");
            m_bIsConnected = true;
        }

        /// <summary>
        /// Disposes the link and nulls it, which sends the next RequestSimulatorData call into the
        /// reconnect branch. Besides the simulator's quit message, it is also called directly with
        /// null data after request failures. The early return makes a second call do nothing once
        /// the link is gone.
        /// </summary>
        private void OnRecvQuit(SimConnect sender, SIMCONNECT_RECV data)
        {
            if (m_simConnect == null) return;
            m_bIsConnected = false;
            try
            {
                m_simConnect?.Dispose();
                m_simConnect = null;
            }
            catch
            {
                Logger.Report(5,logCat, "SIMCONNECT OnRecvQuit  - Failed to disconnect from the simulator");
            }
        }

        private void OnRecvException(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data)
        {
        }

        /// ##### SimVars that are uknown in data type
        private void OnRcvSimObjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
        {
            Logger.Report(3,logCat, "SIMCONNECT - OnRcvSimObjectData");
        }

        /// ##### Get all simvar data from simulator
        private void OnRcvSimObjectDataType(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data)
        {
            if (m_simConnect != null)
            {
                // check if not an aircraft (traffic) data
                if (data.dwDefineID >= SEGMENT_INDEX)
                {
                    foreach (ObjectManager def in SimSegments)
                    {
                        if (def.Tag == data.dwDefineID)
                        {
                            // Stores the raw payload, and Processed marks the segment as having a
                            // value, which DataCount counts.
                            def.AddRawData(data.dwData, data.dwSize);
                            def.Processed = true;
                            Logger.Report(8, logCat, "SIMCONNECT - Rcvd Data by type - " + def.ToString());
                        }
                    }
                }

                // Any define id below 1000 belongs to traffic and is handed to the traffic manager
                // unchanged.
                if (data.dwDefineID < SEGMENT_INDEX)
                {
                    m_trfManager.RcvTrafficObject(sender, data);
                }
            }
        }

        #endregion

        /// ##### Main loop of simvar Request from simulator
        public void RequestSimulatorData()
        {uint c = 0;
            // The X-Plane branch reads the Monitor result against a 25 timeout. Above 25 marks the
            // link down, above 2500 calls Monitor once more, and below 25 marks it up. A result of
            // exactly 25 leaves the state unchanged.
            if (m_simType== SIMTYPE.XPlane) {
                int timeout = 25;
                int t = m_xplConnect.Monitor(timeout);
                if (t > timeout) m_bIsConnected= false;
                if (t > timeout*100) m_xplConnect.Monitor(timeout);
                if (t < timeout) m_bIsConnected = true;
            }else if(m_simConnect==null && m_simType== SIMTYPE.SimConnect) {
                // SimConnect is unlinked, so no requests are sent; this branch only counts toward
                // the next reconnect attempt.
                m_iReconnectTicker++;
                if(m_iReconnectTicker> m_iReconnectMax) {
                    m_iReconnectTicker = 0;
                    m_bIsConnected = DO_SimConnect();
                }
            } else {
                try
                {
                 
                    // One request per segment per call, each naming the segment's request and
                    // define ids for the user aircraft within a 1 m radius. Replies arrive
                    // asynchronously through the message pump, on this call or a later one.
                    foreach (ObjectManager def in SimSegments)
                    {
                        m_simConnect.RequestDataOnSimObjectType(def.eRequest, def.eDef, (uint)1, SIMCONNECT_SIMOBJECT_TYPE.USER);
                        c++;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Report(1,logCat, "SIMCONNECT - Failed on request for SIMVAR data");
                    Logger.Report(1,logCat, ex.Message);
                    // Tears the link down so the traffic block below is skipped and the reconnect
                    // countdown begins on the next call.
                    OnRecvQuit(m_simConnect, null);
                }
                try
                {
                    if (m_simConnect != null)
                    {
                        // Traffic requests go out before ReceiveMessage, so the pump can dispatch
                        // any replies already queued, both segment and traffic, to the handlers
                        // above on this thread.
                        m_trfManager.RequestTrafficData();
                        m_simConnect.ReceiveMessage();
                    }
                }
                catch (Exception ex) {
                    Logger.Report(1,logCat, "SIMCONNECT - Failed on request for Traffic data");
                    Logger.Report(1,logCat, ex.Message);
                    // A failure in traffic requests or in the pump drops the link the same way as
                    // a segment request failure.
                    OnRecvQuit(m_simConnect, null);
                }
            }
        }

        /// <summary>
        /// Logs every segment that has no received value yet, using the same Processed flag that
        /// DataCount counts.
        /// </summary>
        private void ShowFalseReads()
        {
            foreach (ObjectManager def in SimSegments)
            {
                if (!def.Processed) Logger.Report(1,logCat, "Rcvd False SIMVAR Read - "+def.ToString());
            }
        }



        /// <summary>
        /// Verify data was returned before allowing everything to refresh
        /// </summary>
        /// <returns></returns>
        public int DataCount()
        {
            // The result can be compared with SimSegments.Count; with the current table, 104 means
            // every segment has reported.
            int count = 0;
            foreach (ObjectManager def in SimSegments)
            {
                if (def.Processed)
                {
                   
                    count++;
                }
            }
            return count;
        }

        public void ClearAllData()
        {
            // Calls ClearData on each segment.
            Logger.Report(1,logCat, "SIMCONNECT - Clearing all SIMVAR Objects");
            foreach (ObjectManager def in SimSegments)
            {
                def.ClearData();
            }
        }

        /// <summary>
        /// Create the Json string
        /// </summary>
        /// <returns></returns>
        public string GetJason(string sReason,string sSource,string micBuffer, string micAudio)
        {
            // Numbers the fixed header entries. With the 24 entries below, _GUID gets 1 and
            // "input" gets 24, and the segments follow with their own tags.
            int n = 0;
           
            // jsonObjects is created in the constructor, so this guard only returns an empty
            // string if the list was never built.
            if (jsonObjects == null) return "";

            // The stored credentials go into every message as the _USER_EMAIL and _PASSWORD
            // entries.
            string email = m_dataManager.EMail;
            string password = m_dataManager.Password;

            jsonObjects.Clear();
         
            // Unique personalization of Simulator and User
            jsonObjects.Add(new ObjectManager(++n, "_GUID", m_GUID_id));

            jsonObjects.Add(new ObjectManager(++n, "_USER_EMAIL", email));
            jsonObjects.Add(new ObjectManager(++n, "_PASSWORD", password));
            jsonObjects.Add(new ObjectManager(++n, "_REGION", m_dataManager.Region));
            jsonObjects.Add(new ObjectManager(++n, "_INPUT_LANGUAGE", m_dataManager.LanguageID));
            jsonObjects.Add(new ObjectManager(++n, "_SIM", m_simName));
            jsonObjects.Add(new ObjectManager(++n, "_TAIL_NUMBER", m_dataManager.TailNumber));

            jsonObjects.Add(new ObjectManager(++n, "_CALL_SIGN", m_dataManager.LongCallsign));
            jsonObjects.Add(new ObjectManager(++n, "_SHORT_CALL_SIGN", m_dataManager.ShortCallsign));
            
            jsonObjects.Add(new ObjectManager(++n, "_BEGINNER", m_dataManager.BeginMode.ToString()));
            jsonObjects.Add(new ObjectManager(++n, "_FONT_SIZE", m_dataManager.ATC_FontSz));
            jsonObjects.Add(new ObjectManager(++n, "_FORCE_MODE_C", m_dataManager.UseModeC.ToString()));
            jsonObjects.Add(new ObjectManager(++n, "_VERSION", m_dataManager.Version));

            // Formats the stored ATIS request value as text so it is sent as a string entry like
            // the others.
            string refresh = string.Format("{0}", m_dataManager.ATIS_Request);
            jsonObjects.Add(new ObjectManager(++n, "_ATIS_REFRESH", refresh));

            jsonObjects.Add(new ObjectManager(++n, "_MULTIPLAYER", m_dataManager.Multiplayer.ToString()));
            jsonObjects.Add(new ObjectManager(++n, "_CHATTER_TYPE", m_dataManager.MPChatter.ToString()));
            jsonObjects.Add(new ObjectManager(++n, "_CHATTER", m_dataManager.TrafficDensity.ToString()));

            jsonObjects.Add(new ObjectManager(++n, "_SIMBRIEF", m_dataManager.SimBriefName));

            jsonObjects.Add(new ObjectManager(++n, "_INTERCOM_STATUS", m_dataManager.Intercom));
            jsonObjects.Add(new ObjectManager(++n, "_INTERCOM_TEXT", m_dataManager.IntercomText));
            jsonObjects.Add(new ObjectManager(++n, "_INTERCOM_LANGUAGE", m_dataManager.IntercomLanguage));
            
            jsonObjects.Add(new ObjectManager(++n, "_INTERCOM_PASSENGER_ID", m_dataManager.TourGuideIndex.ToString()));

            jsonObjects.Add(new ObjectManager(++n, "_AUDIO", micAudio));

            jsonObjects.Add(new ObjectManager(++n, "input", micBuffer));

            // Cleared after being copied, so each intercom text is sent in exactly one message.
            m_dataManager.IntercomText = "";  /// Clear out the current intercom input

            // The live segment objects are added as they are, so the JSON carries whatever data
            // each one holds at this moment, including segments that have no reply yet.
            foreach (ObjectManager def in SimSegments)
            {
                jsonObjects.Add(def);
            }

            // Take a break and Get traffic data
            if (micAudio == "") {
                // The interval is re-read every call, so a settings change takes effect at once.
                // With an interval of 3, the third and sixth qualifying calls ship traffic. With 1
                // or less, every qualifying call does, because the first increment already reaches
                // it.
                m_iMAXTS_TICKER = m_dataManager.TrafficRequestInterval;
                if (++m_iTS_Ticker >= m_iMAXTS_TICKER)
                {
                    m_iTS_Ticker = 0;

                    int tc = 0;
                    int mt = m_iMAXTS_SHIPPED;
                    List<AircraftObj> allTraffic = m_trfManager.GetTrafficList();
                    foreach (AircraftObj t in allTraffic)
                    {
                        if (++tc < mt)
                        {
                            // An aircraft with no properties adds nothing but still counts toward
                            // the 99 cap.
                            if (t.propertise.Count > 0)
                            {
                                foreach (ObjectManager obj in t.propertise) jsonObjects.Add(obj);
                            }
                        }
                    }
                }
            }
            string jmsg = JsonConvert.SerializeObject(jsonObjects);
            // Traffic objects are reset after every serialization, including calls that shipped no
            // traffic.
            m_trfManager.ResetTrafficObjects();
            return jmsg;
        }

        /// <summary>
        /// Builds the fixed segment table. Each entry holds a tag, the simvar name, a dataref-style
        /// reference (searched by GetSegmentByRef), an expression string, units and the SimConnect
        /// data type. Tags follow list order from 1000, so "AIRSPEED INDICATED" is 1000 and
        /// "MAGVAR", the 104th entry, is 1103. Inserting an entry shifts the tag of every entry
        /// after it.
        /// </summary>
        private List<ObjectManager> LoadDataSegments()
        {
            int segIndex = SEGMENT_INDEX;
            List<ObjectManager> list = new List<ObjectManager>();
            list.Add(new ObjectManager(segIndex++, "AIRSPEED INDICATED", "sim/flightmodel/position/indicated_airspeed", "", "Knots", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "AIRSPEED TRUE", "sim/cockpit2/gauges/indicators/true_airspeed_kts_pilot", "", "Knots", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "AMBIENT PRESSURE", "sim/weather/barometer_current_inhg", "", "inHg", SIMCONNECT_DATATYPE.FLOAT64));
            list.Add(new ObjectManager(segIndex++, "AMBIENT TEMPERATURE", "sim/weather/temperature_ambient_c", "", "Celsius", SIMCONNECT_DATATYPE.FLOAT64));
            list.Add(new ObjectManager(segIndex++, "AMBIENT VISIBILITY", "sim/weather/visibility_reported_m", "", "Miles", SIMCONNECT_DATATYPE.FLOAT64));
            list.Add(new ObjectManager(segIndex++, "AMBIENT WIND DIRECTION", "sim/weather/wind_direction_degt", "", "Degrees", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "AMBIENT WIND VELOCITY", "sim/weather/wind_speed_kt", "", "Knots", SIMCONNECT_DATATYPE.INT32));
            /// STRING
            list.Add(new ObjectManager(segIndex++, "ATC ID", "", "", "", SIMCONNECT_DATATYPE.STRING256));
            list.Add(new ObjectManager(segIndex++, "ATC MODEL", "", "", "", SIMCONNECT_DATATYPE.STRING256));
            list.Add(new ObjectManager(segIndex++, "ATC TYPE", "", "", "", SIMCONNECT_DATATYPE.STRING256));

            list.Add(new ObjectManager(segIndex++, "AUDIO PANEL VOLUME", "", "", "Percent", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "BAROMETER PRESSURE", "sim/weather/barometer_sealevel_inhg", "", "Millibars", SIMCONNECT_DATATYPE.FLOAT64));
            list.Add(new ObjectManager(segIndex++, "CATEGORY", "", "", "STRING", SIMCONNECT_DATATYPE.STRING256));
            list.Add(new ObjectManager(segIndex++, "CIRCUIT COM ON:1", "", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "CIRCUIT COM ON:2", "", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            // Several entries share "sim/atc/com2_active". GetSegmentByRef stops at the first
            // match, so a lookup of that reference always returns "CIRCUIT COM ON:3".
            list.Add(new ObjectManager(segIndex++, "CIRCUIT COM ON:3", "sim/atc/com2_active", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "CIRCUIT COM ON:4", "sim/atc/com2_active", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "CIRCUIT COM ON:5", "sim/atc/com2_active", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "COLLECTIVE POSITION", "", "", "Percent", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "COM ACTIVE BEARING:1", "", "", "Radians", SIMCONNECT_DATATYPE.FLOAT64));
            list.Add(new ObjectManager(segIndex++, "COM ACTIVE BEARING:2", "", "", "Radians", SIMCONNECT_DATATYPE.FLOAT64));
            list.Add(new ObjectManager(segIndex++, "COM ACTIVE BEARING:3", "", "", "Radians", SIMCONNECT_DATATYPE.FLOAT64));
            list.Add(new ObjectManager(segIndex++, "COM ACTIVE BEARING:4", "", "", "Radians", SIMCONNECT_DATATYPE.FLOAT64));
            list.Add(new ObjectManager(segIndex++, "COM ACTIVE BEARING:5", "", "", "Radians", SIMCONNECT_DATATYPE.FLOAT64));
            list.Add(new ObjectManager(segIndex++, "COM ACTIVE DISTANCE:1", "", "", "Miles", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "COM ACTIVE DISTANCE:2", "", "", "Miles", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "COM ACTIVE DISTANCE:3", "", "", "Miles", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "COM ACTIVE DISTANCE:4", "", "", "Miles", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "COM ACTIVE DISTANCE:5", "", "", "Miles", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "COM ACTIVE FREQ IDENT:1", "", "", "", SIMCONNECT_DATATYPE.STRING256));
            list.Add(new ObjectManager(segIndex++, "COM ACTIVE FREQ IDENT:2", "", "", "", SIMCONNECT_DATATYPE.STRING256));
            list.Add(new ObjectManager(segIndex++, "COM ACTIVE FREQ IDENT:3", "", "", "", SIMCONNECT_DATATYPE.STRING256));
            list.Add(new ObjectManager(segIndex++, "COM ACTIVE FREQ IDENT:4", "", "", "", SIMCONNECT_DATATYPE.STRING256));
            list.Add(new ObjectManager(segIndex++, "COM ACTIVE FREQ IDENT:5", "", "", "", SIMCONNECT_DATATYPE.STRING256));
            list.Add(new ObjectManager(segIndex++, "COM ACTIVE FREQ TYPE:1", "", "", "", SIMCONNECT_DATATYPE.STRING256));
            list.Add(new ObjectManager(segIndex++, "COM ACTIVE FREQ TYPE:2", "", "", "", SIMCONNECT_DATATYPE.STRING256));
            list.Add(new ObjectManager(segIndex++, "COM ACTIVE FREQ TYPE:3", "", "", "", SIMCONNECT_DATATYPE.STRING256));
            list.Add(new ObjectManager(segIndex++, "COM ACTIVE FREQ TYPE:4", "", "", "", SIMCONNECT_DATATYPE.STRING256));
            list.Add(new ObjectManager(segIndex++, "COM ACTIVE FREQ TYPE:5", "", "", "", SIMCONNECT_DATATYPE.STRING256));
            // COM frequency entries carry the expression "value / 100" alongside their reference;
            // other entries leave it empty.
            list.Add(new ObjectManager(segIndex++, "COM ACTIVE FREQUENCY:1", "sim/cockpit/radios/com1_freq_hz", "value / 100", "MHz", SIMCONNECT_DATATYPE.FLOAT64));
            list.Add(new ObjectManager(segIndex++, "COM ACTIVE FREQUENCY:2", "sim/cockpit/radios/com2_freq_hz", "value / 100", "MHz", SIMCONNECT_DATATYPE.FLOAT64));
            list.Add(new ObjectManager(segIndex++, "COM ACTIVE FREQUENCY:3", "sim/cockpit/radios/com1_freq_hz", "value / 100", "MHz", SIMCONNECT_DATATYPE.FLOAT64));
            list.Add(new ObjectManager(segIndex++, "COM ACTIVE FREQUENCY:4", "sim/cockpit/radios/com1_freq_hz", "value / 100", "MHz", SIMCONNECT_DATATYPE.FLOAT64));
            list.Add(new ObjectManager(segIndex++, "COM ACTIVE FREQUENCY:5", "sim/cockpit/radios/com1_freq_hz", "value / 100", "MHz", SIMCONNECT_DATATYPE.FLOAT64));
            list.Add(new ObjectManager(segIndex++, "COM RECEIVE:1", "", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "COM RECEIVE:2", "", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "COM RECEIVE:3", "", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "COM RECEIVE:4", "", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "COM RECEIVE:5", "", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "COM STANDBY FREQ IDENT:1", "", "", "", SIMCONNECT_DATATYPE.STRING256));
            list.Add(new ObjectManager(segIndex++, "COM STANDBY FREQ IDENT:2", "", "", "", SIMCONNECT_DATATYPE.STRING256));
            list.Add(new ObjectManager(segIndex++, "COM STANDBY FREQ IDENT:3", "sim/atc/com2_active", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "COM STANDBY FREQ IDENT:4", "sim/atc/com2_active", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "COM STANDBY FREQ IDENT:5", "sim/atc/com2_active", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "COM STANDBY FREQ TYPE:1", "", "", "", SIMCONNECT_DATATYPE.STRING256));
            list.Add(new ObjectManager(segIndex++, "COM STANDBY FREQ TYPE:2", "", "", "", SIMCONNECT_DATATYPE.STRING256));
            list.Add(new ObjectManager(segIndex++, "COM STANDBY FREQ TYPE:3", "sim/atc/com2_active", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "COM STANDBY FREQ TYPE:4", "sim/atc/com2_active", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "COM STANDBY FREQ TYPE:5", "sim/atc/com2_active", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "COM STANDBY FREQUENCY:1", "sim/cockpit/radios/com1_stdby_freq_hz", "value / 100", "MHz", SIMCONNECT_DATATYPE.FLOAT64));
            list.Add(new ObjectManager(segIndex++, "COM STANDBY FREQUENCY:2", "sim/cockpit/radios/com2_stdby_freq_hz", "value / 100", "MHz", SIMCONNECT_DATATYPE.FLOAT64));
            list.Add(new ObjectManager(segIndex++, "COM STANDBY FREQUENCY:3", "sim/atc/com2_active", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "COM STANDBY FREQUENCY:4", "sim/atc/com2_active", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "COM STANDBY FREQUENCY:5", "sim/atc/com2_active", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "COM TRANSMIT:1", "sim/atc/com1_active", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "COM TRANSMIT:2", "sim/atc/com2_active", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "COM TRANSMIT:3", "sim/atc/com1_active", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "COM TRANSMIT:4", "sim/atc/com2_active", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "COM TRANSMIT:5", "sim/atc/com2_active", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "COM VOLUME", "", "", "Percent", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "CRASH FLAG", "sim/flightmodel2/misc/has_crashed", "", "Enum", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "DENSITY ALTITUDE", "", "", "Feet", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "ELECTRICAL MASTER BATTERY:0", "sim/cockpit/electrical/battery_on", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "ENGINE TYPE", "sim/aircraft/prop/acf_en_type", "", "Enum", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "GEAR POSITION:0", "sim/aircraft/parts/acf_gear_deploy", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "GROUND ALTITUDE", "", "", "Feet", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "HEADING INDICATOR", "sim/cockpit2/gauges/indicators/heading_electric_deg_mag_pilot", "", "Degrees", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "HELICOPTER_MASTER_THROTTLE_POSITION", "", "", "Percent", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "INDICATED ALTITUDE", "sim/cockpit2/gauges/indicators/altitude_ft_pilot", "", "Feet", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "INDICATED ALTITUDE CALIBRATED", "", "", "Feet", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "IS GEAR RETRACTABLE", "sim/aircraft/gear/acf_gear_retract", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "LOCAL TIME", "sim/time/local_time_sec", "", "Seconds", SIMCONNECT_DATATYPE.FLOAT64));
            list.Add(new ObjectManager(segIndex++, "MAGNETIC COMPASS", "sim/cockpit2/gauges/indicators/compass_heading_deg_mag", "", "Degrees", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "MASTER IGNITION SWITCH", "sim/cockpit2/engine/actuators/ignition_key", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "ON ANY RUNWAY", "", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "PILOT TRANSMITTER TYPE", "", "", "Enum", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "PLANE ALT ABOVE GROUND MINUS CG", "sim/flightmodel/position/y_agl", "", "Feet", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "PLANE ALTITUDE", "sim/flightmodel/position/elevation", "", "Feet", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "PLANE BANK DEGREES", "sim/flightmodel/position/phi", "", "Radians", SIMCONNECT_DATATYPE.FLOAT64));
            list.Add(new ObjectManager(segIndex++, "PLANE HEADING DEGREES TRUE", "sim/flightmodel/position/psi", "", "Radians", SIMCONNECT_DATATYPE.FLOAT64));
            list.Add(new ObjectManager(segIndex++, "PLANE LATITUDE", "sim/flightmodel/position/latitude", "", "degrees", SIMCONNECT_DATATYPE.FLOAT64));
            list.Add(new ObjectManager(segIndex++, "PLANE LONGITUDE", "sim/flightmodel/position/longitude", "", "degrees", SIMCONNECT_DATATYPE.FLOAT64));
            list.Add(new ObjectManager(segIndex++, "PLANE PITCH DEGREES", "sim/flightmodel/position/theta", "", "Radians", SIMCONNECT_DATATYPE.FLOAT64));
            list.Add(new ObjectManager(segIndex++, "SEA LEVEL PRESSURE", "", "", "Millibars", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "SIM ON GROUND", "sim/flightmodel/failures/onground_any", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "STANDARD ATM TEMPERATURE", "", "", "Rankine", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "TITLE", "", "", "", SIMCONNECT_DATATYPE.STRING256));
            list.Add(new ObjectManager(segIndex++, "TRANSPONDER CODE:1", "sim/cockpit/radios/transponder_code", "", "Enum", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "TRANSPONDER IDENT", "", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "TRANSPONDER STATE:1", "sim/cockpit2/radios/actuators/transponder_mode", "", "Enum", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "VERTICAL SPEED", "sim/cockpit2/tcas/targets/position/vertical_speed", "", "Feet per minute", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "WHEEL RPM:0", "sim/flightmodel2/gear/tire_rotation_speed_rad_sec", "", "rpm", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "INTERCOM SYSTEM ACTIVE", "", "", "Bool", SIMCONNECT_DATATYPE.INT32));
            list.Add(new ObjectManager(segIndex++, "MAGVAR", "", "", "Degrees", SIMCONNECT_DATATYPE.INT32));

            return list;
        }

        /// <summary>
        /// Returns the Data text of the named segment, or an empty string when no segment has that
        /// name.
        /// </summary>
        public string PullSegment(string segID)
        {
            string response = "";
            ObjectManager obj = GetSegmentByName(segID);
            if (obj != null) {
                response=obj.Data;
            }

            return response;
        }

        /// <summary>
        /// Linear search that returns the first segment whose name matches exactly, with case
        /// counting, or null if none matches or the list is not built.
        /// </summary>
        public ObjectManager GetSegmentByName(string segName) {
            ObjectManager obj = null;
            if(SimSegments != null) {
                foreach(ObjectManager o in SimSegments) {
                    if (o.Name == segName) {
                        obj = o;
                        break;
                    }
                }
            }
            return obj;
        }

        /// <summary>
        /// Linear search on the reference string that returns the first match. Many entries have an
        /// empty reference, so a lookup with "" returns "ATC ID", the first such entry.
        /// </summary>
        public ObjectManager GetSegmentByRef(string dataref)
        {
            ObjectManager obj = null;
            if (SimSegments != null)
            {
                foreach (ObjectManager o in SimSegments)
                {
                    if (o.Reference == dataref)
                    {
                        obj = o;
                        break;
                    }
                }
            }
            return obj;
        }

        /// <summary>
        /// Reads the Windows MachineGuid value from the 64-bit registry view of HKLM. That view
        /// makes a 32-bit process read the same key as a 64-bit one instead of being redirected.
        /// Returns "Not Found" when the key or the value is missing.
        /// </summary>
        public string Get_GUID()
        {
            const string hklm = "SOFTWARE\\Microsoft\\Cryptography";
            const string subKey = "MachineGuid";

            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
                using (var rk = key.OpenSubKey(hklm)) {
                    if (rk == null) return "Not Found";

                    object id = rk.GetValue(subKey);
                    if (id == null) return "Not Found";
                    return id.ToString();
                }
            }
        }


        private struct trafficObject
        {
            public int iID;
            public List<ObjectManager> propertise;
        }

    }

}
