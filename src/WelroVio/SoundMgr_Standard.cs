/*
 * Plays short sound files and looping background sounds, each on its own new thread through NAudio
 * on the device from GetAudioDevice. One-shot sounds share m_bIsWavPlaying and m_iWavCount: each
 * start sets the flag and increments the count, each finished thread decrements it, and the flag
 * drops to false when the count reaches zero or when StopAudio clears it, which ends every
 * one-shot thread at its next poll. Looping sounds share the single m_bIsLoopPlaying flag, so one
 * stop call ends every running loop. Play_ATCFailure instead plays on the calling thread and
 * blocks until the sound ends.
 */
using System;
using System.IO;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using System.Threading;

namespace WelroVio
{
    public class SoundMgr_Standard : PrinoTo.SoundManager_Master
    {
        int logCat = 5;
        /// <summary>
        /// Polled every 25 ms by each loop thread; clearing it ends all of them together.
        /// </summary>
        private bool m_bIsLoopPlaying = false;
        private bool m_bIsWavPlaying = false;
        /// <summary>
        /// Number of one-shot threads still running, changed only through Interlocked because
        /// starts and ends happen on different threads. Example: two sounds started give 2, the
        /// first end gives 1 and leaves the flag true, the second gives 0 and clears it.
        /// </summary>
        private int m_iWavCount = 0;
        public bool IsWavPlaying { get { return m_bIsWavPlaying; } }

        public SoundMgr_Standard(DataStorage dataManager, LogManager Logger) : base(dataManager, Logger)
        { }

        public override void PlayAudio(int com, string frequency, object arg1, object arg2)
        {
            // Only arg1 is used and must be a string path, otherwise the cast throws on the
            // caller's thread; com, frequency and arg2 are ignored.
            string sWavFile = (string)arg1;
            // A missing file is ignored: no thread starts and the flag and counter stay as they
            // were, keeping the count equal to running threads.
            if (File.Exists(sWavFile))
            {
                m_bIsWavPlaying = true;
                Interlocked.Increment(ref m_iWavCount);
                Thread t = new Thread(new ParameterizedThreadStart(WavAudio_Thread));
                // Background thread, so a sound still playing does not keep the process alive at
                // exit.
                t.IsBackground = true;
                t.Start(sWavFile);
            }
        }

        public override void StopAudio(int iCom)
        {
            // Leaves the counter alone, so threads still winding down decrement it normally.
            m_bIsWavPlaying = false;
        }
        
        public void WavAudio_Thread(object argument)
        {
            string sAudioFile = (string)argument;
            try
            {
                MMDevice device = GetAudioDevice();
                // Shared mode, event sync off and 300 ms latency.
                using (WasapiOut wo = new WasapiOut(device, AudioClientShareMode.Shared, false, 300))
                {
                    using (MediaFoundationReader mf = new MediaFoundationReader(sAudioFile))
                    {
                        wo.Init(mf);
                        wo.Play();

                        while (m_bIsWavPlaying && wo.PlaybackState == PlaybackState.Playing) Thread.Sleep(50);

                        // The wait ends when the file finishes or the flag is cleared; the 250 ms
                        // sleep delays disposal of the reader and output after Stop.
                        wo.Stop();
                        Thread.Sleep(250);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Report((int)SeverityLog.Warn, logCat, $"AUDIO Exception - in WavAudio_Thread  " + e.Message);
            }
            // This runs after a normal end and after an exception, so IsWavPlaying falls back to
            // false once the last one-shot sound has ended.
            if (Interlocked.Decrement(ref m_iWavCount) == 0) m_bIsWavPlaying = false;
        }

      
        public void Play_ATCFailure()
        {
            string sWavFile = @"Resources/Audio/buzz.mp3";
            // Uses a device index with WaveOutEvent and an Mp3FileReader, so this path only reads
            // MP3 files; it polls every 25 ms and no flag is set, so StopAudio cannot cut it
            // short.
            int iDevice = AudioDeviceIndex();
            using (var audioFile = new Mp3FileReader(sWavFile))
            using (var outputDevice = new WaveOutEvent { DeviceNumber = iDevice })
            {
                outputDevice.Init(audioFile);
                outputDevice.DesiredLatency = 300;
                outputDevice.Play();
                while (outputDevice.PlaybackState == PlaybackState.Playing)
                {
                    Thread.Sleep(25);
                }
            }
        }

        public void PlayMic_Squelch()
        {
            string sWavFile = @"Resources/Audio/squelch_burst.wav";
            m_bIsWavPlaying = true;
            // Same flag and counter steps as PlayAudio but with no file check, and this thread is
            // a foreground thread.
            Interlocked.Increment(ref m_iWavCount);
            Thread t = new Thread(new ParameterizedThreadStart(WavAudio_Thread));
            t.Start(sWavFile);
        }

        // plays a looping wav file
        public void StartPlay_GroundLoop()
        {
            string sAudioFile = @"Resources/Audio/ground_loop.wav";

            Thread t2 = new Thread(new ParameterizedThreadStart(GroundLoop_Thread));
            t2.IsBackground = true;
            // Set before Start and again at the top of the thread body.
            m_bIsLoopPlaying = true;
            t2.Start(sAudioFile);
        }

        public void Stop_GroundLoop()
        {
            m_bIsLoopPlaying = false;
        }

        public void Play_IntercomStatic(bool bStatus)
        {
            if(bStatus)
            {
                // Uses the same thread body and flag as the ground loop, so the static and the
                // ground loop stop together.
                string sAudioFile = @"Resources/Audio/tourguide_tx.mp3";
                Thread t2 = new Thread(new ParameterizedThreadStart(GroundLoop_Thread));
                t2.IsBackground = true;
                m_bIsLoopPlaying = true;
                t2.Start(sAudioFile);
            }
            else m_bIsLoopPlaying = false;

        }


        private void GroundLoop_Thread(object argument)
        {
            string sAudioFile = (string)argument;
            // Setting the flag here as well means a stop call made before this thread started
            // running is overridden and the loop plays on.
            m_bIsLoopPlaying = true;
            try
            {
                MMDevice device = GetAudioDevice();
                using (WasapiOut wo = new WasapiOut(device, AudioClientShareMode.Shared, false, 300))
                {
                    using (MediaFoundationReader mf = new MediaFoundationReader(sAudioFile))
                    {
                        // The wait below checks only the flag, not playback state, so this thread
                        // runs until a stop call clears it.
                        PrinoTo.LoopStream loop = new PrinoTo.LoopStream(mf);
                        wo.Init(loop);
                        wo.Play();

                        while (m_bIsLoopPlaying) Thread.Sleep(25);

                        // stop the playback
                        wo.Stop();
                        wo.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Report((int)SeverityLog.Warn, logCat, $"AUDIO Exception - in Start_GroundLoop  " + e.Message);
            }
        }

    }
}
