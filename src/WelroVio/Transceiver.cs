/*
 * Takes a one-time snapshot of either the transponder or one COM radio from simulator variables,
 * looked up by name. The bool constructor builds the transponder, and the int constructor builds
 * COM n by putting n in place of the X in the variable names. Power and speaker are kept as
 * "ON"/"OFF" strings, and the frequency as both a float and three-decimal text. ToString gives
 * "code mode" for the transponder, the frequency text for a radio, or "OFF" when unpowered.
 */
using System;



namespace WelroVio
{
    public class Transceiver : IDisposable
    {
        /// <summary>
        /// X is replaced by the radio number, for example "CIRCUIT COM ON:1".
        /// </summary>
        const string sPwrName = "CIRCUIT COM ON:X";
        const string sSpkrName = "COM RECEIVE:X";
        const string sFrqName = "COM ACTIVE FREQUENCY:X";
        const string sSelected = "COM TRANSMIT:X";

        const string sTranCode = "TRANSPONDER CODE:1";
        const string sTranState = "TRANSPONDER STATE:1";

        SimManager m_Sim = null;

        LogManager Logger = null;

        int m_iMode = 0;
        string m_sCode = "";

        int m_iComNumber = 0;
        string m_sPowered = "OFF";
        bool m_bSelected = false;
        float m_fFrequency = 0.0f;
        string m_sFrequency = "000.000";
        string m_sName = "undefined";
        string m_sSpeaker = "OFF";
        string log_Transmit = "";
        string log_Frequency = "";
        string log_Speakcer = "";


        /// <summary>
        /// Indexed by m_iMode, following the sim state numbering 0 to 5; a mode outside 0 to 6
        /// makes ToString throw.
        /// </summary>
        readonly string[] xpdrModes = { "OFF", "STDBY", "TEST", "ON", "ALT", "GRND", "6" };

        /// <summary>
        /// Defaults are code "0000", mode ALT and power ON. Power is read from the COM1 circuit
        /// only when the override is set, and the speaker stays an empty string.
        /// </summary>
        public Transceiver(LogManager log, bool bPwrOverride, bool bAlways_ALT, SimManager simManger)
        {
            m_Sim = simManger;
            Logger = log;
            m_iMode = 4; // ALT
            m_sCode = "0000";
            m_iComNumber = 0;
            m_sPowered = "ON";
            m_bSelected = false;
            m_fFrequency = 0.0f;
            m_sFrequency = "000.000";
            m_sName = "Transponder";
            m_sSpeaker = "";


            // "TRANSPONDER CODE:1"
            // "TRANSPONDER STATE:1"   0=off, 1=Stby, 2=Test, 3=On, 4=ALT, 5=Grnd, 

            try
            {
                if (bPwrOverride)
                {
                    m_sPowered = "OFF";
                    string obj_name = sPwrName.Replace("X", "1");
                    ObjectManager obj_power = m_Sim.GetSegmentByName(obj_name);
                    if (obj_power != null)
                        if (obj_power.Data == "1")
                        {
                            m_sPowered = "ON";
                        }
                }

                ObjectManager obj_code = m_Sim.GetSegmentByName(sTranCode);
                if (obj_code != null)
                {
                    m_sCode = obj_code.Data;
                    // A short code such as "200" becomes "0200".
                    if (m_sCode.Length < 4) m_sCode = m_sCode.PadLeft(4, '0');
                }

                // Int32.Parse throws on text like "4.0"; the catch below then leaves the mode at
                // 4.
                if (!bAlways_ALT)
                {
                    ObjectManager obj_mode = m_Sim.GetSegmentByName(sTranState);
                    if (obj_mode.Data != "")
                        m_iMode = Int32.Parse(obj_mode.Data);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("TRANSPONDER Parse Error:  " + ex.Message);
            }
        }

        /// <summary>
        /// COM constructor: radio number n selects the n-suffixed simulator variables.
        /// </summary>
        public Transceiver(LogManager log, bool bPwrOverride, int  iComRadio, SimManager simManger)
        {
            Logger = log;
            m_Sim = simManger;

            m_iComNumber = iComRadio;
            m_sName = string.Format("Com Radio {0}", iComRadio);
            m_sPowered = "ON";
            m_sSpeaker = "ON";
            m_bSelected = false;

            try
            {
                // Without the override, the radio is taken as powered whatever the simulator says.
                if (bPwrOverride)
                {
                    m_sPowered = "OFF";
                    String obj_name = sPwrName.Replace("X", iComRadio.ToString());
                    ObjectManager obj_power = m_Sim.GetSegmentByName(obj_name);
                    if (obj_power?.Data == "1")
                    {
                        m_sPowered = "ON";
                    }
                }

                // An unpowered radio keeps frequency 0 and "000.000", Speaker "ON" and Selected
                // false.
                if (m_sPowered == "ON")
                {
                    m_fFrequency = 0.0f;
                    String obj_name = sFrqName.Replace("X", iComRadio.ToString());
                    ObjectManager obj_frequency = m_Sim.GetSegmentByName(obj_name);
                    if (obj_frequency != null)
                    {
                        log_Frequency = obj_frequency.ToString();
                        string data = obj_frequency.Data;
                        using (Globalizer glo = new Globalizer(Logger))
                        {
                            // The out argument writes m_sFrequency directly; text that won't parse
                            // leaves "000.000".
                            m_fFrequency = glo.Parse(data, out m_sFrequency);

                            // CTAF Invalid Frequency
                            if (m_sFrequency.EndsWith("20") || m_sFrequency.EndsWith("70"))
                            {
                                // For example, "122.720" becomes 122.725 and "118.070" becomes
                                // 118.075. F3 rounds away the float error, and the format may use
                                // a comma, which the Replace turns into a dot.
                                m_fFrequency += 0.005f;
                                var check = string.Format("{0:F3}", m_fFrequency);
                                m_sFrequency = check.Replace(',', '.');
                            }
                        }
                    }

                    // check whether speaker is off
                    m_sSpeaker = "ON";
                    // The speaker counts as off only on an exact "0"; a missing variable leaves it
                    // "ON".
                    string objSpeaker_name = sSpkrName.Replace("X", iComRadio.ToString());
                    ObjectManager obj_Speaker = m_Sim.GetSegmentByName(objSpeaker_name);
                    log_Speakcer = obj_Speaker?.ToString();
                    if (obj_Speaker?.Data == "0")
                    {
                        m_sSpeaker = "OFF";
                    }

                    // get Transmit info
                    m_bSelected = true;
                    // Transmit follows the same rule: selected unless the variable reads exactly
                    // "0".
                    string objTransmit_name = sSelected.Replace("X", iComRadio.ToString());
                    ObjectManager obj_Transmit = m_Sim.GetSegmentByName(objTransmit_name);
                    log_Transmit = obj_Transmit?.ToString();
                    if (obj_Transmit?.Data == "0")
                    {
                        m_bSelected = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception keeps whatever fields were set before it.
                Console.WriteLine("\nCOM Radio Parse Error:  " + ex.Message + "\n");
            }


        }

        public void Dispose()
        {
            // do nothing
        }

        /// <summary>
        /// For example, "1200 ALT" for the transponder, "124.850" for a radio, and "OFF" when
        /// unpowered or when ComNumber is negative.
        /// </summary>
        public override String ToString()
        {
            if (m_sPowered == "ON")
            {
                if (m_iComNumber == 0)
                {
                    String modeStr = xpdrModes[m_iMode];
                    return m_sCode + " " + modeStr;
                }
                else if (m_iComNumber > 0)
                    return m_sFrequency ?? "";
            }
            return "OFF";
        }

        public int ComNumber
        {
            get
            {
                return m_iComNumber;
            }
            set
            {
                m_iComNumber = value;
            }
        }

        public string Powered
        {
            get
            {
                return m_sPowered;
            }
            set
            {
                m_sPowered = value;
            }
        }

        public bool Selected
        {
            get
            {
                return m_bSelected;
            }
            set
            {
                m_bSelected = value;
            }
        }

        public float Frequency
        {
            get
            {
                return m_fFrequency;
            }
            set
            {
                m_fFrequency = value;
            }
        }
        public String FrequencyStr
        {
            get
            {
                return m_sFrequency;
            }
            set
            {
                m_sFrequency = value;
            }
        }

        public String Name
        {
            get
            {
                return m_sName;
            }
            set
            {
                m_sName = value;
            }
        }

        public String Speaker
        {
            get
            {
                return m_sSpeaker;
            }
            set
            {
                m_sSpeaker = value;
            }
        }

        public String Code
        {
            get
            {
                return m_sCode;
            }
            set
            {
                m_sCode = value;
            }
        }

        public int Mode
        {
            get
            {
                return m_iMode;
            }
            set
            {
                m_iMode = value;
            }
        }

        /// <summary>
        /// These three return the ObjectManager text captured at construction, for diagnostics, and
        /// are null when that variable was missing.
        /// </summary>
        public string Log_Transmit
        {
            get
            {
                return log_Transmit;
            }
        }

        public string Log_Frequency
        {
            get
            {
                return log_Frequency;
            }
        }

        public string Log_Speakcer
        {
            get
            {
                return log_Speakcer;
            }
        }

	}
}
