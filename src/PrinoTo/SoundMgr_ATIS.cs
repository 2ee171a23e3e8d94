using System;
using System.IO;

using System.Threading;
using System.Speech.Synthesis;


using NAudio.Wave;
using NAudio.CoreAudioApi;

using WelroVio;
using System.Collections.Concurrent;




namespace PrinoTo
{
    /// <summary>
    /// Replays one ATIS text at a time over looping static on a background thread until StopAudio
    /// clears the playing flag.
    /// </summary>
    public class SoundMgr_ATIS : SoundManager_Master
    {



        // ATIS Play Control Flags
        private bool m_IsATIS_Playing = false;
        public bool IsPlaying { get { return (m_IsATIS_Playing); } }

        // The broadcast's own thread; an older one ends when a newer broadcast replaces it.
        private Thread m_atisThread = null;



        // Current Assigned ATIS Text
        public string m_atisText = "";


        // Class Logging
        private int    logATIS = 10;


        // Supports US Region or Not
        private bool    m_bMute = false;
        private bool    m_bHasUS_Region = false;
        public bool     HasUS_Region { get { return (m_bHasUS_Region); } set {  m_bHasUS_Region = value; } }



        public SoundMgr_ATIS(DataStorage dataManager, LogManager Logger, bool region) : base (dataManager, Logger)
        {

            m_bHasUS_Region = region;

        }// End of Constructor.



        /// <summary>
        /// Picks an en-US voice by frequency digit: third character below '4' gives female,
        /// otherwise male. For example, "121.25" gives female and "128.55" gives male. Strings of
        /// three characters or fewer stay male. If no voice of that gender exists, the first
        /// installed voice is used. Returns false when no en-US voice is installed or the lookup
        /// throws.
        /// </summary>
        public bool SelectVoiceByGender(SpeechSynthesizer synthesizer, string sFrq)
        {
                                                                // Non - US Region instances will not call this function.

            string readingCulture = "en-US";                    // Since it is supporting via Voice Manager.



            try
            {

                VoiceGender gender = VoiceGender.Male;

                if (sFrq.Length > 3)
                    if (sFrq[2] < '4') gender = VoiceGender.Female;



                var installedVoices = synthesizer.GetInstalledVoices(new System.Globalization.CultureInfo(readingCulture));



                if ( installedVoices.Count > 0)

                {




                    foreach (var voice in installedVoices)

                    {

                        if (voice.VoiceInfo.Gender == gender)

                        {

                            synthesizer.SelectVoice(voice.VoiceInfo.Name);

                            return (true);

                        }

                    }



                    // If here, grab first available.

                    synthesizer.SelectVoice(installedVoices[0].VoiceInfo.Name);

                    return (true);



                }



            } catch (Exception ex)
            {
                Logger.Report(1, logATIS, "ATIS EXCEPTION: SelectVoiceByGender - " + ex.Message);

            }


            return (false);



        } // End Of SelectVoiceByGender.



        /// <summary>
        /// Distance picks one of five static files in bands of 10. For example, 25.0 gives static_3
        /// and anything from 40 up gives static_5.
        /// </summary>
        private string BackGround_Static(float fDistance)
        {

            string basePath = "Resources/Audio/";



            if (fDistance < 10.0f)

            {

                return (basePath + "static_1.mp3");



            } else if (fDistance < 20.0f )

            {

                return (basePath + "static_2.mp3");



            } else if (fDistance < 30.0f)

            {

                return (basePath + "static_3.mp3");



            } else if (fDistance < 40.0f)

            {

                return (basePath + "static_4.mp3");
            }



            return (basePath + "static_5.mp3");



        } // End of BackGround_Static



        /// <summary>
        /// Clearing the flag ends the replay loop after the current pass and breaks the playback
        /// wait loop within one 25 ms tick, a muted one too: the mute ends with the broadcast.
        /// </summary>
        public override void StopAudio(int iCom)

        {



            m_IsATIS_Playing = false;

            m_bMute = false;



            Frequency = "";

            ComRadio = 0;

        } // End of StopAudio.



        /// <summary>
        /// A mute request for a radio other than the one carrying ATIS clears the mute instead of
        /// setting it.
        /// </summary>
        public void MuteAudio(bool bMute, int iCom)

        {

            // Mute Audio, only if com selected is using ATIS

            if (bMute && (ComRadio == iCom))

                m_bMute = true;



            else

                m_bMute = false;



        } // End of MuteAudio.



        public override void PlayAudio(int com, string frequency, object arg1, object arg2)

        {



            // While a broadcast is active, further requests are ignored until StopAudio runs.
            if (m_IsATIS_Playing)

            {

                // Already Playing ATIS Audio, Ignore and just return.


            } else

            {

                // The flag is set before the region check. Without US region support no audio
                // plays, yet later requests are still refused until StopAudio.
                m_IsATIS_Playing = true;



                // No US_Region ATIS, so ignore and just diaplay text.

                if (!m_bHasUS_Region)
                    return;



                ComRadio = com;

                Frequency = frequency;


                // Holds 1.0 in case parsing arg1 does not assign a value.
                Distance = 1.0f;

                using (var globalParser = new Globalizer(Logger))

                {

                    // arg1 carries the distance as text and arg2 the ATIS text.
                    string sDist = (string)arg1;



                    Distance = globalParser.FloatParse(sDist);



                }





                ComRadio = com;

                m_atisText = (string) arg2;





                Logger.Report(6, logATIS, "Playing ATIS Audio: " + m_atisText);



                Thread playback_atring = new Thread(PlayATIS_Thread);

                playback_atring.IsBackground = true;

                m_atisThread = playback_atring;

                playback_atring.Start(m_atisText);


            }





        } // End of PlayAudio



        /// <summary>
        /// Plays a partial first pass, then the full text repeatedly with a one-second gap for as
        /// long as the playing flag stays set and this thread is the broadcast's.
        /// </summary>
        private void PlayATIS_Thread(object argument)

        {

            string speakText = (string)argument;



            string preText = speakText;

            int iLength = speakText.Length;

            // Texts over 25 characters start partway through. iPos is drawn from [5, length-5) and
            // the tail of iPos characters is spoken. For example, with length 100 and iPos 40 the
            // pass starts at index 60.
            if (iLength > 25)

            {

                // play startup audio first...

                Random rnd = new Random(); // Create a single instance of Random

                int iPos = rnd.Next(5, iLength - 5);



                int sPos = iLength - iPos;



                preText = speakText.Substring(sPos);



            }



            // Play First Segment

            MainATIS_AUDIO(preText);



            while (m_IsATIS_Playing)

            {

                Thread.Sleep(1000);



                // Stopped or replaced during the gap: no further pass starts.
                if (!m_IsATIS_Playing || (m_atisThread != Thread.CurrentThread)) break;

                MainATIS_AUDIO(speakText);



            } // End While



        } // End of PlayATIS_Thread



        /// <summary>
        /// Each pass builds its own synthesizer and two output streams on the same device. Speech
        /// is rendered fully into memory before playback starts.
        /// </summary>
        private void MainATIS_AUDIO(string textToSpeak)
        {

            WasapiOut waveOutBackground;



            using SpeechSynthesizer synthesizer = new SpeechSynthesizer();

            // Frequency is read here, so PlayAudio must assign it before starting the thread.
            if (!SelectVoiceByGender(synthesizer, Frequency))
            {

                // No Voice Found -- Skip Voice Frames.....
                Logger.Report(1, logATIS, "ATIS AUDIO ERROR - No US English Voice Available");
                return;

            }



            var audioDevice = GetAudioDevice();

            waveOutBackground = new WasapiOut(audioDevice, AudioClientShareMode.Shared, true, 300);



            // Initialize the background static looping stream

            string staticFile = BackGround_Static(Distance); // Path to your background static file



            using AudioFileReader staticFileReader = new AudioFileReader(staticFile);

            LoopStream loopingStaticStream = new LoopStream(staticFileReader);



            // Initialize the speech output device

            WasapiOut waveOutSpeech = null;

            try

            {

                waveOutSpeech = new WasapiOut(audioDevice, AudioClientShareMode.Shared, true, 300);



            } catch (Exception ex)

            {

                Logger.Report(1, logATIS, "ATIS - MainATIS_AUDIO: EXCEPTION: " + ex.Message);

                waveOutBackground.Dispose();

                return;



            }



            // Stream the speech synthesizer's speech output

            using (waveOutBackground)
            using (waveOutSpeech)
            using (var stream = new MemoryStream())

            {

                synthesizer.SetOutputToWaveStream(stream); // Direct output to a memory stream

                synthesizer.Speak(textToSpeak); // Speak the text instead of reading the file



                // After speaking, reset the stream position and initialize playback

                try

                {



                    stream.Seek(0, SeekOrigin.Begin);

                    using (var waveReader = new WaveFileReader(stream))

                    {

                        waveOutBackground.Init(loopingStaticStream);

                        waveOutBackground.Play();

                        waveOutSpeech.Init(waveReader);

                        waveOutSpeech.Play();



                        // Static has no end of its own, so it is stopped when speech playback
                        // stops.
                        waveOutSpeech.PlaybackStopped += (sender, e) => waveOutBackground.Stop();





                        // The loop exits when StopAudio clears the flag, a newer broadcast takes
                        // over or the speech finishes. Mute pauses both streams until MuteAudio
                        // or StopAudio clears it.
                        while (m_IsATIS_Playing && (m_atisThread == Thread.CurrentThread) && (waveOutSpeech.PlaybackState == PlaybackState.Playing))

                        {

                            // Check for mute state

                            if (m_bMute)

                            {

                                // Pause and Wait  for Pause state to be cleared....

                                waveOutSpeech.Pause();

                                waveOutBackground.Pause();



                                while (m_bMute) System.Threading.Thread.Sleep(100);



                                waveOutBackground.Play();

                                waveOutSpeech.Play();



                            }



                            System.Threading.Thread.Sleep(25);

                        }



                        // A stopped broadcast ends here, before its reader and stream close.
                        waveOutSpeech.Stop();

                        waveOutBackground.Stop();



                    }



                }

                catch (Exception ex)

                {

                    Logger.Report(1, logATIS, "StartPlayATIS_TTS: EXCEPTION: " + ex.Message);

                }

            } // End of MemoryStream


        } // End Of MainATIS_AUDIO





    } // End Class SoundMgr_ATIS



} // End Namespace
