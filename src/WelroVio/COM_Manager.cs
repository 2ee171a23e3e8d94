/*
 * Builds three Transceiver snapshots from simulator variables and answers questions about them:
 * entry 0 is the transponder, and entries 1 and 2 are COM1 and COM2. Callers name a radio by its
 * number, which indexes the list directly. Number 0 stands for the intercom in the power,
 * frequency and audio calls. Audio requests go to the SoundManager only when the radio's string
 * flags allow it, and CheckRadios and Check_ATIS_Stop stop playback once those flags no longer
 * match. No method here rereads the simulator after construction, so the values stay as first read
 * unless CheckOffLine or a caller overwrites them.
 */
using System;
using System.Collections.Generic;
using System.Linq;



namespace WelroVio
{
    public class COM_Manager : IDisposable
    {
        /// <summary>
        /// The list position is the radio number, so the three Adds in the constructor must keep
        /// their order; IsComValid lets only positions 1 and 2 through.
        /// </summary>
        List<Transceiver> m_transceivers;

        private const string simVar_Intercom = "INTERCOM SYSTEM ACTIVE";
        private const string simVar_Lat = "PLANE LATITUDE";
        private const string simVar_Lon = "PLANE LONGITUDE";

        SimManager m_Sim = null;
        SoundManager m_Sound = null;
        DataStorage m_dataManager = null;
        LogManager Logger = null;
        /// <summary>
        /// Com is 9 in LogManager.CAT, which lines up with "COM" in LogManager's category array.
        /// </summary>
        int logCat = (int)LogManager.CAT.Com;

        int m_olTimer = 0;
        int m_olMaximum = 2;


        /// <summary>
        /// The bool-typed third argument picks the transponder overload of Transceiver, and the
        /// int-typed one picks the COM overload for that radio number.
        /// </summary>
        public COM_Manager(SimManager simMaanger, SoundManager sound, DataStorage dataManager)
        {
            m_Sim = simMaanger;
            m_Sound = sound;
            m_dataManager = dataManager;
            Logger = m_dataManager.MasterLog;

            // When UseModeC is set, the transponder keeps its default mode 4 (ALT) and does not
            // read TRANSPONDER STATE from the simulator.
            bool bAlways_ALT = false;
            if (dataManager.UseModeC) bAlways_ALT = true;
            bool bPowerOverride = dataManager.PowerOverride;

            // Organize the Transceiver List
            m_transceivers = new List<Transceiver>();
            m_transceivers.Add(new Transceiver(Logger, bPowerOverride, bAlways_ALT, m_Sim));
            m_transceivers.Add(new Transceiver(Logger, bPowerOverride, 1, m_Sim));
            m_transceivers.Add(new Transceiver(Logger, bPowerOverride, 2, m_Sim));


            // A new PArked Aircraft installed COM1 as 124.850 which is off-line code.
            // Derived from latitude/longitude. 
            if (m_transceivers[1].FrequencyStr == "124.850")
                CheckOffLine();
        }
        public void Dispose()
        {
            // After Dispose the list is null, so any later call that indexes m_transceivers throws
            // NullReferenceException.
            m_transceivers.Clear();
            m_transceivers = null;

        }

        /// <summary>
        /// The latitude and longitude match as text prefixes, so the result depends on how
        /// ObjectManager formats the stored double. Either mismatch returns early with nothing
        /// changed. Only when both match are all three entries, the transponder included, set to
        /// "OFF" with a zero frequency.
        /// </summary>
        private void CheckOffLine()
        {
            ObjectManager objLat = m_Sim.GetSegmentByName(simVar_Lat);
            if (!objLat.Data.StartsWith("0.000407")) return;

            ObjectManager objLng = m_Sim.GetSegmentByName(simVar_Lon);
            if (!objLng.Data.StartsWith("0.013974")) return;

            // @ 0.000407,0.01397 .. Set to not power with no frequency
            foreach(Transceiver xcvr in m_transceivers)
            {
                xcvr.Powered = "OFF";
                xcvr.FrequencyStr = "000.000";
                xcvr.Frequency = 0.000f;
            }
        }

        /// <summary>
        /// Only 1 and 2 pass, so 0 (transponder or intercom) and any other number must be handled
        /// by the caller.
        /// </summary>
        private bool IsComValid(int iComRadio)
        {
            if (iComRadio == 1)
                return true;
            else if (iComRadio == 2)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Returns null for 0, so this call cannot reach the transponder.
        /// </summary>
        public Transceiver GetTransceiver(int iComRadio)
        {
            if (IsComValid(iComRadio))
                return m_transceivers[iComRadio];
            else
                return null;
        }

        /// <summary>
        /// 0 reads the intercom setting kept in DataStorage, not the transponder entry; any number
        /// other than 0, 1 or 2 reports "OFF".
        /// </summary>
        public String PowerStatus(int iComRadio)
        {
            if(iComRadio == 0)
                return m_dataManager.Intercom;
            if (IsComValid(iComRadio))
                return m_transceivers[iComRadio].Powered;
            return "OFF";
        }

        public String SpeakerStatus(int iComRadio)
        {
            if (IsComValid(iComRadio))
                return m_transceivers[iComRadio].Speaker;
            return "OFF";
        }

        /// <summary>
        /// For example, 0 gives "Intercom", 1 gives COM1's text such as "124.850", and 5 gives
        /// "000.000".
        /// </summary>
        public String GetActiveFrequency(int iComRadio)
        {
            if (iComRadio == 0)
                return "Intercom";
            else if (IsComValid(iComRadio))
                return m_transceivers[iComRadio].FrequencyStr;

            return "000.000";
        }

        /// <summary>
        /// Compares text, not numbers, so "124.85" against a stored "124.850" counts as a change.
        /// An empty string or an invalid radio always gives false.
        /// </summary>
        public bool HasFrequencyChanged(int iComRadio, string sFrequency)
        {
            bool bChanged = false;
            if (IsComValid(iComRadio) && sFrequency != "")
            {
                string sCurr = m_transceivers[iComRadio].FrequencyStr;
                if (sFrequency != sCurr)
                    bChanged = true;
            }
            return bChanged;
        }



        /// <summary>
        /// COM1 wins when both radios are on and selected. If neither qualifies, the result is
        /// still 1, so 2 comes back only when COM2 is on and selected and COM1 is not.
        /// </summary>
        public int GetActiveRadio()
        {
            if (m_transceivers[1].Powered == "ON")
                if (m_transceivers[1].Selected)
                {
                    return 1;
                }
            if (m_transceivers[2].Powered == "ON")
                if (m_transceivers[2].Selected)
                {
                    return 2;
                }
            return 1;
        }

        /// <summary>
        /// COM1 is checked first, so a frequency tuned on both radios gives 1. 0 means no radio is
        /// on that exact string.
        /// </summary>
        public int GetActiveRadio(string sFrequency)
        { 
            if (m_transceivers[1].FrequencyStr == sFrequency)
            {
                return 1;
            }
            else if (m_transceivers[2].FrequencyStr == sFrequency)
            {
                return 2;
            }
            return 0;
        }

        /// <summary>
        /// Returns the transponder's ToString, for example "1200 ALT", or "OFF" when it is
        /// unpowered.
        /// </summary>
        public String GetTransponder(bool bAlways_ALT)
        {
            return  m_transceivers[0].ToString();
        }



        /// <summary>
        /// Unlike ReceiveAs_URL, this plays whatever the radio's power and speaker state.
        /// </summary>
        public Boolean ReceiveAs_Chatter(int iRadioCom, string sURL_Target)
        {
            if (m_Sound == null) return false;
            if (!IsComValid(iRadioCom)) return false;

            string sFrequency = m_transceivers[iRadioCom].FrequencyStr;
            m_Sound.PlayAudio_URL(iRadioCom, sFrequency, sURL_Target, "chatter");

            return true;
        }

        /// <summary>
        /// Intercom audio uses channel 0 with "Intercom" as its frequency label, and plays only
        /// when DataStorage.Intercom is exactly "ON".
        /// </summary>
        public Boolean ReceiveAs_Intercom(string sURL_Target)
        {
            Boolean bPassed = false;
            if (m_Sound == null) return bPassed;

            // Check Intercom state
            if (m_dataManager.Intercom == "ON")
            {
                int iRadioCom = 0;                
                m_Sound.PlayAudio_URL(iRadioCom, "Intercom", sURL_Target,  "intercom");
                bPassed = true;
            }
            return bPassed;
        }


        /// <summary>
        /// Power is tested before the speaker, so an unpowered radio logs only the power failure.
        /// The audio is labelled with the radio's current frequency string, and the result is true
        /// only once the audio has gone to the player.
        /// </summary>
        public Boolean ReceiveAs_URL(int iRadioCom, string sFreq, string sURL_Target, string sRspText)
        {                  
            if (m_Sound == null) return false;            
            if (!IsComValid(iRadioCom)) {
                Logger.Report(1, logCat, string.Format("ERROR COM:{0} - ATC Audio Failed - Bad Com Number", iRadioCom));
                return false;
            }

            string sFrequency = m_transceivers[iRadioCom].FrequencyStr;
            Transceiver xcvr = m_transceivers[iRadioCom];
            if (xcvr.Powered == "ON")
            {
                if (xcvr.Speaker == "ON")
                {
                    m_Sound.PlayAudio_URL(iRadioCom, sFrequency, sURL_Target, sRspText);
                    Logger.Report(1, logCat, string.Format("COM -{0} - ATC Audio passed to output player", iRadioCom));
                    return true;
                }
                else
                {
                    Logger.Report(1, logCat, string.Format("COM -{0}  ATC Audio FAILED - Radio Speaker is OFF", iRadioCom));

                }
            }
            else
               Logger.Report(1, logCat, string.Format("COM -{0}  ATC Audio FAILED - Radio Power is OFF", iRadioCom));

            return false;
        }


        /// <summary>
        /// Stops the URL audio on a radio whose state no longer fits the audio it is playing.
        /// Nothing happens while ATIS is playing or when no frequency is given. iComRadio indexes
        /// the list with no IsComValid check, so it must be 0, 1 or 2, and m_Sound must not be
        /// null.
        /// </summary>
        public void CheckRadios(string sAudioFrequency, int iComRadio)
        {            
            int ATIS_Com;
            if (m_Sound.IsATISPlaying(out ATIS_Com))
            {
                return;
            }

            if (sAudioFrequency == "")
                return;

            // check for power off
            bool stop = false;
            // All three checks run even after one has set stop, so every reason gets logged, while
            // Stop_URLAudio is called once.
            if (m_transceivers[iComRadio].Powered == "OFF")
            {
                Logger.Report(1, logCat, string.Format("COM{0}: Audio Stopped - Radio Power went OFF", iComRadio));
                stop = true;
            }

            // check for speaker off
            if (m_transceivers[iComRadio].Speaker == "OFF")
            {
                Logger.Report(1, logCat, string.Format("COM{0}: Audio Stopped - Radio Speaker went OFF", iComRadio));
                stop = true;
            }

            // check for Frequency Switched
            
            Transceiver xcvr = m_transceivers[iComRadio];
            // For example, audio started on "124.850" is stopped once the radio reports "121.500".
            if ( xcvr.FrequencyStr != sAudioFrequency)
            {
                Logger.Report(1, logCat, string.Format("COM{0}: Audio Stopped - Frequency was Changed", iComRadio));
                stop = true;
            }

            if (stop) m_Sound.Stop_URLAudio(iComRadio);
        }

        /// <summary>
        /// COM1 has first claim. A COM1 ATIS match with its speaker off falls through to COM2. A
        /// null atisControl makes both searches return null, and iComRadio stays 0 whenever null is
        /// returned.
        /// </summary>
        public ATIS_Broadcast Check_ATIS_Start(ATISManager atisControl, out int iComRadio)
        {
            ATIS_Broadcast atis = null;
            iComRadio = 0;

            int ATIS_Com;
            if (m_Sound.IsATISPlaying(out ATIS_Com))
            {
                return null;
            }

            string sFreq_1 = m_transceivers[1].FrequencyStr;
            string sFreq_2 = m_transceivers[2].FrequencyStr;

            // PRECHECK the ATIS Frequency - from the SIM - before
            // Messing with ATIS Table
            // First check for COM1
            atis = atisControl?.Search(sFreq_1);
            if (atis != null)
            {
                if (m_transceivers[1].Speaker == "ON")
                {
                    iComRadio = 1;
                    return atis; // exit here
                }
            }

            // Second check for COM2
            atis = atisControl?.Search(sFreq_2);
            if (atis != null)
            {
                if (m_transceivers[2].Speaker == "ON")
                {
                    iComRadio = 2;
                    return atis; // exit here
                }
            }               

            return null;
        }

        public bool Check_ATIS_Stop(ATISManager atisControl)
        {
            int ATIS_Com;
            if (m_Sound.IsATISPlaying(out ATIS_Com))
            {
                // A playing ATIS is stopped when its radio's frequency text changed, its speaker
                // is off or its power is off, checked in that order. Any channel other than 1 or 2
                // is stopped outright. Nothing playing gives false.
                if (ATIS_Com == 1 || ATIS_Com == 2)
                {
                    string sFreq_1 = m_transceivers[ATIS_Com].FrequencyStr;
                    if (m_Sound.ATIS_Frequency != sFreq_1)
                    {
                        return true;
                         
                    }
                    else if (SpeakerStatus(ATIS_Com) == "OFF")
                    {                        
                        return true;
                    }
                    else if( PowerStatus(ATIS_Com) == "OFF" )
                    {
                        return true;
                    }
                }
                else  // ATIS was  for some other reason (Airport change)
                {                   
                    return true;
                }
            }

            return false;
        }


        public Boolean IntercomStatus()
        {
            Boolean bPower = false;
            ObjectManager obj_Intercom = m_Sim.GetSegmentByName(simVar_Intercom);
            // A missing segment yields null through the null-conditional, so only an exact "1"
            // counts as powered.
            if( obj_Intercom?.Data == "1")
            {
                bPower = true;
            }

            return bPower;
        }
    }
}
