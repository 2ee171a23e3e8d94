/*
 * Holds one named simulator variable: its SimConnect data type, units, conversion text and latest
 * value as a string, plus the value before that. The tag doubles as both the data-definition id
 * and the request id. AddRawData turns a received struct into text in Data, and other code reads
 * that text, usually after looking the object up by name.
 */
using System;
using System.Runtime.InteropServices;

using Newtonsoft.Json;

using Microsoft.FlightSimulator.SimConnect;

namespace WelroVio
{
    public class ObjectManager
    {

        /// <summary>
        /// Sequential layout with Pack = 1 gives these structs the byte layout of the received
        /// data; the string form is a fixed block of 256 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct structDouble
        {
            public double dValue;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct structInt32
        {
            public Int32 iValue;
        };


        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct structString
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string sValue;
        };

        int m_iIDTag = 0;
        int m_iTrafficID = 0;
        string m_sName = "";
        string m_sDataRef = "";

        string m_sConvert = "";

        string m_sUnits = "";

        string m_sData = "";
        string m_sPrevData = "";

        bool m_bProcessed = false;

        /// <summary>
        /// Both eDef and eRequest are cast from the same tag, so one number names the definition
        /// and the request.
        /// </summary>
        DEFINEID m_eDef = DEFINEID.Dummy;
        
        REQUEST m_eRequest = REQUEST.Dummy;

        SIMCONNECT_DATATYPE m_DataType = SIMCONNECT_DATATYPE.STRING256;

        public ObjectManager(int tag, string simvar, string dataref, string conversion, string units, SIMCONNECT_DATATYPE type)
        {
            m_iIDTag = tag;
            m_iTrafficID = 0;
            m_sName = simvar;
            m_sDataRef = dataref;
            m_sUnits = units;
            m_sConvert = conversion;
            m_DataType = type;

            m_eDef = (DEFINEID)tag;
            m_eRequest = (REQUEST)tag;

        }

        /// <summary>
        /// Holds a preset value with type INVALID, so AddRawData on it stores "data read failure".
        /// </summary>
        public ObjectManager(int tag, string simvar, string data)
        {
            m_iIDTag = tag;
            m_iTrafficID = 0;
            m_sName = simvar;
            m_sUnits = "";
            m_sData = data;
            m_DataType = SIMCONNECT_DATATYPE.INVALID;

            m_sDataRef = "";
            m_sConvert = "";

            m_eDef = (DEFINEID)tag;
            m_eRequest = (REQUEST)tag;
        }

        /// <summary>
        /// Copies the variable under a new tag. Previous, Processed and TrafficID start fresh.
        /// </summary>
        public ObjectManager(int tag, ObjectManager obj)
        {
            m_iIDTag = tag;
            m_sName = obj.Name;
            m_sUnits = obj.Units;
            m_sData = obj.Data;
            m_DataType = obj.DataType;

            m_iTrafficID = 0;
            m_sDataRef = obj.m_sDataRef;
            m_sConvert = obj.m_sConvert;
            m_sUnits = obj.Units;

            m_eDef = (DEFINEID)tag;
            m_eRequest = (REQUEST)tag;

        }


        public void AddRawData(object[] rawdata, uint size)
        {
            double iTest = 0;
            m_bProcessed = true;

            // Saved before the overwrite, so Previous and Data together show the last change.
            m_sPrevData = m_sData;

            switch (DataType)
            {
                case SIMCONNECT_DATATYPE.STRING256:
                    structString sString = (structString)rawdata[0];
                    m_sData = sString.sValue;
                    m_bProcessed = true;
                    break;

                case SIMCONNECT_DATATYPE.INT32:
                    structInt32 sInt32 = (structInt32)rawdata[0];
                    int iInt32 = sInt32.iValue;
                    m_sData = iInt32.ToString();
                    m_bProcessed = true;
                    break;

                case SIMCONNECT_DATATYPE.FLOAT64:
                    // FLOAT64 arrives as a boxed double rather than a struct. Its ToString uses
                    // the current culture, so the decimal separator in Data follows the machine
                    // settings.
                    iTest = (double)rawdata[0];
                    m_sData = iTest.ToString();
                    m_bProcessed = true;
                    break;

                // Unknown types mark the value unprocessed and put an error text in Data.
                default:
                    m_sData = "data read failure";
                    m_bProcessed = false;
                    break;
            }
        }

        /// <summary>
        /// Leaves Previous untouched.
        /// </summary>
        public void ClearData()
        {
            m_sData = "undefined";
            m_bProcessed = false;
        }

        public override String ToString()
        {
            string message = string.Format("PRC:{0} TAG:{1} NAME:{2} = {3} ", m_bProcessed, m_iIDTag, m_sName, m_sData);
            return message;
        }

        public String ToJason()
        {
            // Only Name, Reference, DataEquation and Data are serialised; every other public
            // property carries JsonIgnore.
            string result = JsonConvert.SerializeObject(this);
            return result;
        }

        public String Name
        {
            get
            {
                // missing space for strict ordering
                if (m_iTrafficID == 0)
                    return m_sName;
                // For example, TrafficID 12 and "PLANE LATITUDE" give "+0012_PLANE LATITUDE".
                string str = string.Format("+{0:D4}_{1}", m_iTrafficID, m_sName);
                return str;
            }
            set
            {
                m_sName = value;
            }
        }

        public String Reference
        {
            get
            {
                return m_sDataRef;
            }
            set
            {
                m_sDataRef = value;
            }
        }

        public String DataEquation
        {
            get
            {
                return m_sConvert;
            }
        }

        public String Data
        {
            get
            {
                return m_sData;
            }
            set
            {
                m_sData = value;
            }
        }

        [JsonIgnore]
        public int Tag
        {
            get
            {
                return m_iIDTag;
            }
            set
            {
                m_iIDTag = value;
            }
        }

        [JsonIgnore]
        public SIMCONNECT_DATATYPE DataType
        {
            get
            {
                return m_DataType;
            }
            set
            {
                m_DataType = value;
            }
        }

        [JsonIgnore]
        public String Units
        {
            get
            {
                // An empty unit string is reported as null.
                if (m_sUnits == "")
                    return null;
                return m_sUnits;
            }
            set
            {
                m_sUnits = value;
            }
        }


        [JsonIgnore]
        public bool Processed
        {
            get
            {
                return m_bProcessed;
            }
            set
            {
                m_bProcessed = value;
            }
        }


        [JsonIgnore]
        public DEFINEID eDef
        {
            get
            {
                return m_eDef;
            }
        }

        [JsonIgnore]
        public REQUEST eRequest
        {
            get
            {
                return m_eRequest;
            }
        }


        [JsonIgnore]
        public String Previous
        {
            get
            {
                return m_sPrevData;
            }
            set
            {
                m_sPrevData = value;
            }
        }

        [JsonIgnore]
        public Int32 TrafficID
        {
            get
            {
                return m_iTrafficID;
            }
            set
            {
                m_iTrafficID = value;
            }
        }

    }
}
