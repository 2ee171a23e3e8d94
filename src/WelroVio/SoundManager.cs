/*
 * Fronts the program's audio output: one-shot and looping effects go to a SoundMgr_Standard,
 * spoken weather broadcasts go to one PrinoTo.SoundMgr_ATIS, and received radio audio goes to
 * three PrinoTo.SoundMgr_URL players kept in a list indexed by COMRADIO value. The constructor
 * builds all of these, plays one short sound through the standard player, and then checks for an
 * installed en-US speech voice, leaving a user-facing text in ErrorMessage when none is usable. A
 * shared transmit lock set through Transmitter_Lock makes WavAudio_Play, PlayAudio_URL and
 * PlayATIS_ByReport drop their requests while it is on, and mutes the chosen radio player. Most
 * methods taking a radio number index m_PlayerList directly, so only 0, 1 and 2 are valid there.
 */
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Speech.Synthesis;

namespace WelroVio
{
    public class SoundManager
    {
        /// <summary>
        /// Radio numbers that double as indexes into m_PlayerList; the constructor adds the players
        /// in this same order, so intercom is index 0, com1 index 1 and com2 index 2.
        /// </summary>
        public enum COMRADIO : int
        {
            intercom = 0,
            com1 = 1,
            com2 = 2,
        }

        private SoundMgr_Standard m_SoundStd = null;
        private PrinoTo.SoundMgr_ATIS m_SoundATIS = null;
        /// <summary>
        /// Holds three players after construction, and list position must equal the COMRADIO value,
        /// since callers pass a radio number straight in as the index.
        /// </summary>
        private List<PrinoTo.SoundMgr_URL> m_PlayerList = null;

        /// <summary>
        /// Only read and written through MaleVoices and FemaleVoices; nothing in this class counts
        /// voices into them.
        /// </summary>
        private int m_iMaleVoices = 0;
        private int m_iFemaleVoices = 0;

        /// <summary>
        /// Starts false and is only assigned in the constructor, after the ATIS player has been
        /// created with the false value; PlayATIS_ByReport copies the final value onto the ATIS
        /// player before each broadcast.
        /// </summary>
        private bool m_bHasUS_Region = false;

        /// <summary>
        /// Log category for this class's reports; the missing-voice warning in the constructor uses
        /// category 10 instead.
        /// </summary>
        int logCat = 5;
        private LogManager Logger = null;
        private DataStorage m_dataManager = null;

        public string m_sErrMessage = "";
        /// <summary>
        /// Set by Transmitter_Lock; while true, new wav, stream and ATIS requests are dropped
        /// rather than queued, so nothing plays later when the lock is released.
        /// </summary>
        private bool m_bTransmitLock = false;

        /// <summary>
        /// Empty after construction unless the en-US voice check failed; callers may also overwrite
        /// it.
        /// </summary>
        public string ErrorMessage
        {
            get { return m_sErrMessage; }
            set { m_sErrMessage = value; }
        }

        // << --- Constructor Functions ------------------------------------------------------------ >>

        /// <summary>Sound Streaming Agent.</summary> 
        /// Do NOT set ANY Properties until AFTER calling this function!!
        public SoundManager(DataStorage data, LogManager log)
        {
            ErrorMessage = "";
            m_bHasUS_Region = false;
            
            m_dataManager = data;
            Logger = log;

            Logger.Report((int)SeverityLog.Note, logCat, $"SOUND MGR - Init Standard Audio Out");
            // The standard player is created first because the priming sound further down goes
            // through it.
            m_SoundStd = new SoundMgr_Standard(m_dataManager, Logger);

            Logger.Report((int)SeverityLog.Note, logCat, $"SOUND MGR - Init ATIS Audio Out");
            m_SoundATIS = new PrinoTo.SoundMgr_ATIS(m_dataManager, Logger, m_bHasUS_Region);

            // use the url play as a stream player
            m_PlayerList = new List<PrinoTo.SoundMgr_URL>();

            Logger.Report((int)SeverityLog.Note, logCat, $"SOUND MGR - Intercom Init Player");
            // Each player receives its radio number as the first argument, and adding them in
            // order 0, 1, 2 keeps list position equal to that number.
            PrinoTo.SoundMgr_URL player1 = new PrinoTo.SoundMgr_URL(0, m_dataManager, Logger);
            m_PlayerList.Add(player1);

            Logger.Report((int)SeverityLog.Note, logCat, $"SOUND MGR - Com1 Radio Init Player");
            PrinoTo.SoundMgr_URL player2 = new PrinoTo.SoundMgr_URL(1, m_dataManager, Logger);
            m_PlayerList.Add(player2);

            Logger.Report((int)SeverityLog.Note, logCat, $"SOUND MGR: Com2 Radio Init Player");
            PrinoTo.SoundMgr_URL player3 = new PrinoTo.SoundMgr_URL(2, m_dataManager, Logger);
            m_PlayerList.Add(player3);

            // ---Play a small task to load Mixer --- Don't remove this next line! --- 
           m_SoundStd.PlayAudio(0, "", @"Resources/Audio/intercom_on.mp3", "" );
            Logger.Report((int)SeverityLog.Note, logCat, $"SOUND MGR - Mixer Primed");

            // Runs after the ATIS player exists because IsRegionAvailable calls its
            // SelectVoiceByGender; the result is false both when no en-US voice is installed and
            // when that voice selection returns false.
            m_bHasUS_Region = IsRegionAvailable();
            if (!m_bHasUS_Region)
            {
                Logger.Report((int)SeverityLog.Warn, 10, $"ATIS AUDIO: Failed to find a vailed en-US region install");
                string sErrMessage = "ATIS AUDIO CAN NOT PLAY ON THIS COMPUTER. It does NOT have a valid usable 'en-US' voice package installed.";
                sErrMessage += "The required 'English (United States)' voice package can be loaded by going your Windows settings at:";
                sErrMessage += "Settings / Time & Lanuage / Speech";
                ErrorMessage = sErrMessage;
            }

            
        }

        /// <summary>Default Deconstuctor</summary> 
        ~SoundManager()
        {
            // Only drops references and empties the list; the players themselves get no stop or
            // dispose call here.
            m_SoundStd = null;
            m_SoundATIS = null;
            m_PlayerList.Clear();
            m_PlayerList = null;
        }

        /// <summary>Stop ANY audio output with the following function</summary> 
        public void Transmitter_Lock(bool bLock, int iComRadio)
        {
            m_bTransmitLock = bLock;    // global lock

            // can't play com radio while transmitting
            m_PlayerList[iComRadio].Mute = bLock;
            // The ATIS player hears about the lock only while it is playing; a broadcast requested
            // later is not muted by this call but is kept from starting by m_bTransmitLock in
            // PlayATIS_ByReport.
            if (m_SoundATIS?.IsPlaying == true)
            {
                m_SoundATIS?.MuteAudio(bLock, iComRadio);
            }
        }

        // << --- Regular Audio Outout ------------------------------------------------------------ >>
        public void PlayBuzzer()
        {
            // The buzzer and the squelch below ignore the transmit lock, unlike WavAudio_Play, so
            // they sound even while transmitting.
            string sWavFile = @"Resources/Audio/buzz.mp3";
            m_SoundStd.PlayAudio(0,"", sWavFile, "");
        }

        public void PlayMic_Squelch()
        {
            string sWavFile = @"Resources/Audio/squelch_burst.wav";
            m_SoundStd.PlayAudio(0, "", sWavFile, "");
        }

        public bool IsWavPlaying()
        {
            // True while at least one one-shot sound started through the standard player is still
            // running, as tracked by its thread counter.
            return m_SoundStd.IsWavPlaying;
        }

        public void WavAudio_Play(string sWavFile)
        {
            // Dropped without queuing while the transmit lock is on.
            if(!m_bTransmitLock) m_SoundStd.PlayAudio(0, "", sWavFile, "" );
        }
        public void WavAudio_Stop()
        {
            // Clears the standard player's shared playing flag, which ends every running one-shot
            // sound thread at its next 50 ms poll, not only the last one started.
            m_SoundStd.StopAudio(0);
        }

        public void StartPlay_GroundLoop()
        {
            // Plays until Stop_GroundLoop; it shares its stop flag with Play_IntercomStatic, so
            // stopping either stops both.
            m_SoundStd.StartPlay_GroundLoop();
        }

        public void Stop_GroundLoop()
        {
            m_SoundStd.Stop_GroundLoop();
        }

        public void Play_IntercomStatic(bool bStatus)
        {
            // Passing false clears the loop flag shared with the ground loop, so it also stops a
            // running ground loop.
            m_SoundStd.Play_IntercomStatic(bStatus);
        }

        // << --- AI Receiver Output -------------------------------------------------------- >>
        public void PlayAudio_URL(int iCom, string sFrequency, string urlLink, string urlText)
        {
            // iCom selects the player and is also passed on to it; the request is dropped while
            // transmitting.
            if(!m_bTransmitLock) m_PlayerList[iCom].PlayAudio(iCom, sFrequency, urlLink, urlText);
            
        }

        public void Stop_URLAudio(int iComRadio)
        {
            m_PlayerList[iComRadio].StopAudio(iComRadio);
        }
        
        public string GetFrequency(int iComRadio)
        {
            // Returns whatever frequency that radio's player currently holds.
            return m_PlayerList[iComRadio].Frequency;
        }

        public void ClearChatter(int iComRadio)
        {
            // Intercom (0) and any number other than 1 or 2 do nothing here, whereas the other
            // radio methods would throw ArgumentOutOfRangeException from the list indexer on an
            // invalid number.
            if (iComRadio == (int)COMRADIO.com1 || iComRadio == (int)COMRADIO.com2) m_PlayerList[iComRadio].Clear_Chatter();
        }
        
        public void ClearIntercom()
        {
            int iCom = 0;
            // Stops the intercom player, index 0, whatever it is playing.
            m_PlayerList[iCom].StopAudio(0);
        }


        public void MuteIntercom(bool bMute)
        {
            int iCom = 0;
            // Mute state of the intercom player alone; com1 and com2 are untouched.
            m_PlayerList[iCom].Mute = bMute;
        }
        
        // << --- ATIS Audio Output --------------------------------------------------------------- >>
        /// <summary>The the TTS with a weather brief.</summary> 
        public void PlayATIS_ByReport(int iCom, ATIS_Broadcast report)
        {
            // A null report or an active transmit lock drops the request silently.
            if (report != null && !m_bTransmitLock)
            {
                m_PlayerList[iCom].StopAudio(1); // stop the weather if playing
                m_PlayerList[iCom].StopAudio(2); // stop the weather if playing

                // Radio, frequency and the en-US flag are copied onto the one shared ATIS player
                // before each broadcast, so a broadcast on another radio retargets that same
                // player.
                m_SoundATIS.ComRadio = iCom;
                m_SoundATIS.Frequency = report.SelFrequency;
                m_SoundATIS.HasUS_Region = m_bHasUS_Region;

                string sFrequency = report.SelFrequency;
                string sDistance = report.Distance.ToString();
                string sWeather = report.PhoneticText;
                // PlayAudio receives frequency, distance as text and phonetic weather text in that
                // order.
                m_SoundATIS.PlayAudio(iCom, sFrequency, sDistance, sWeather);
            }
        }

        /// <summary>STOPS the TTS Audio.</summary> 
        public void StopATIS_TTS()
        {
            // Stops the single ATIS player whichever radio it was on.
            m_SoundATIS.StopAudio(0);
        }
        
        /// <summary>
        /// Builds a temporary synthesizer, asks for voices of the en-US culture, and only when at
        /// least one exists lets the ATIS player try to select a voice on it; the synthesizer is
        /// disposed before the result is returned.
        /// </summary>
        public bool IsRegionAvailable()
        {
            bool bHasRegion = false;

            string sLanguage = "en-US";
            SpeechSynthesizer sSynth = new SpeechSynthesizer();

            System.Collections.ObjectModel.ReadOnlyCollection<InstalledVoice> voices = sSynth.GetInstalledVoices(new System.Globalization.CultureInfo(sLanguage));
            if (voices.Count > 0)
            {
                bHasRegion = m_SoundATIS.SelectVoiceByGender(sSynth, "125.000");
            }
            sSynth.Dispose();
                return bHasRegion;
        }

        public bool IsATISPlaying(out int iCom)
        {
            // Both values come from the shared ATIS player, so iCom is the radio set by the last
            // broadcast or ATIS_Radio write, even when nothing is playing.
            iCom = m_SoundATIS.ComRadio;
            return m_SoundATIS.IsPlaying;
        }

        public int ATIS_Radio
        {
            get { return m_SoundATIS.ComRadio; }
            // Writes go straight to the ATIS player and are overwritten by the next
            // PlayATIS_ByReport.
            set { m_SoundATIS.ComRadio = value; }
        }

        public string ATIS_Frequency
        {
            get { return m_SoundATIS.Frequency; }
            set { m_SoundATIS.Frequency = value; }
        }

        // Determine Voice Availability
        public int MaleVoices
        {
            get { return m_iMaleVoices; }
            set { m_iMaleVoices = value; }
        }
        public int FemaleVoices
        {
            get { return m_iFemaleVoices; }
            set { m_iFemaleVoices = value; }
        }
        /// <summary>
        /// Read-only view of the constructor's en-US check; calling IsRegionAvailable later does
        /// not update it.
        /// </summary>
        public bool HasUS_Region { get { return m_bHasUS_Region; } }

    }
}
