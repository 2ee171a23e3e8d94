using System;
using System.IO;
using System.Collections.Generic;

using System.Threading;
using System.Speech.Synthesis;


using NAudio.Wave;
using NAudio.CoreAudioApi;
using WelroVio;



namespace PrinoTo
{
    /// <summary>
    /// One instance per radio. A single worker thread plays queued audio links in order, and ATC
    /// audio cancels pending chatter.
    /// </summary>
    public class SoundMgr_URL : SoundManager_Master
    {

        // CONSTANTS
        private const int _ATC = 0;
        private const int _CHATTER = 1;
        private const int _INTERCOM = 2;
        /// <summary>
        /// Any positive value keeps the worker loop alive. The worker stops once this drops to zero
        /// or below.
        /// </summary>
        private const int MAX_QUEUE_TICKER = 128;


        // Background Thread Instance
        private Thread m_urlThread = null;

        // Playback queue
        public int     m_urlPlayQueue = 0;
        private int    m_urlObjectID = 0;

        // Callers add to and walk the queue while the worker thread reads and removes its head:
        // those touches hold its lock.
        private List<QueueObject> m_soundQueue = null;

        // Playback Timeout
        private long    m_lTimeOut      = 3000;

        // Format
        private int m_sampleRate = 44100;
        /// <summary>
        /// Used only to estimate how far to skip after a pause. MuteAudio takes them from the
        /// paused reader's own format.
        /// </summary>
        private int m_bitDepth = 8;
        private int m_channels = 1;

        // Assigned Radio Managed
        private int  m_iAssignedRadio = 0;


        // Mute Mgmnt
        private bool    m_bMute = false;
        public bool     Mute { get { return (m_bMute); } set { m_bMute = value; } }



        // Class Logging
        private int    logCat = 5;


        public SoundMgr_URL(int iAssignedCOM, DataStorage dataManager, LogManager Logger) : base(dataManager, Logger)
        {

            m_iAssignedRadio = iAssignedCOM;

            // Radio 0 gets a shorter limit of 2500 ticks, about 62.5 s.
            if (m_iAssignedRadio == 0) m_lTimeOut = 2500;



            m_soundQueue = new List<QueueObject>();



            // Start Playback Thread.
            StartAudioPlayer_Thread();

        } // End of SoundMgr_URL Constructor



        /// <summary>
        /// Marks every queued item cancelled rather than removing it. The worker drops them from
        /// the head one per 500 ms tick, and the item now playing stops at its next tick.
        /// </summary>
        public override void StopAudio(int iCom)
        {

            // Stop Queue of Audio Files


            if (m_soundQueue.Count > 0)

            {



                lock (m_soundQueue)
                foreach (QueueObject item in m_soundQueue)

                {

                    // Clear Queue / Kill it all....

                    Logger.Report(3, logCat, $"COM{m_iAssignedRadio}:{Frequency} Was CANCELLED Ref:{item.ID}" );

                    item.Cancelled = true;

                } // End for-each

            } // End Null Check

            Frequency = "";



        } // End of StopAudio



        private void StartAudioPlayer_Thread()
        {

            // Starts the worker only once per instance. It also resets the queue and restarts IDs
            // so the first item gets 1.
            if (m_urlThread == null)
            {
                Logger.Report(3, logCat, $"COM{m_iAssignedRadio} Start Continuous Audio Thread");



                // Clear / Flush Queue

                m_soundQueue.Clear();
                m_urlObjectID = 0;


                // Allocate the queue, launch timer thread....
                m_urlPlayQueue = MAX_QUEUE_TICKER;



                m_urlThread = new Thread(Start_urlAudioThread);

                m_urlThread.IsBackground = true;

                m_urlThread.Start();



            } // End Thread Null



        } // End of StartAudioPlayer_Thread



        /// <summary>
        /// Only chatter is cancelled; ATC and intercom items stay queued.
        /// </summary>
        public void Clear_Chatter()
        {


            if (m_soundQueue.Count > 0)

            {


                Logger.Report(3, logCat, $"COM{m_iAssignedRadio}:{Frequency} Sound Queue .. Chatter Cleared");

                lock (m_soundQueue)
                foreach(QueueObject item in m_soundQueue)

                {



                    if (item.Type == _CHATTER)

                    {

                        item.Cancelled = true; // Clear Item from Queue....

                    } // End Chatter



                } // End Foreach





            } // End Null Check







        } // End of Clear_Chatter



        /// <summary>
        /// True while items are waiting and the worker loop is still running.
        /// </summary>
        public bool IsURLAudioPlaying()
        {


            if ((m_soundQueue.Count > 0) && (m_urlPlayQueue > 0))
                return (true);



            // Queue is Empty

            return (false);

        } // End of IsUPLAudioPlaying





        public override void PlayAudio(int iCom, string sFrequency, object arg1, object arg2)
        {



            Frequency = sFrequency;



            string url = (string)arg1;

            string responseText = (string)arg2;



            // An empty link enqueues nothing, though Frequency has already been overwritten.
            if (url.Length > 0)

            {



                // Determine Type

                int iType = _ATC;   // Default

                // The type comes from the response text prefix. Anything else, including empty
                // text, counts as ATC.
                if (responseText != "")

                {

                    if (responseText.StartsWith("chatter")) iType = _CHATTER;

                    if (responseText.StartsWith("intercom")) iType = _INTERCOM;



                } // End



                // Pending chatter is cancelled before the ATC item is added, so the new ATC item
                // itself is never cancelled by this call.
                if (iType == _ATC)

                {

                    // Incoming ATC Audio, clear chatter

                    Clear_Chatter();

                } // End _ATC



                // Chatter arriving during transmit is dropped, not deferred.
                if ((TransmitLock) && (iType == _CHATTER))

                {

                    return; // Do NOT let Chatter  play while mic is actively TXing.

                }



                // Create Queue URL Object

                QueueObject singleObject = new QueueObject(++m_urlObjectID);

                if (singleObject != null)

                {

                    singleObject.Type = iType;



                    singleObject.Frequency = sFrequency;

                    singleObject.Radio = iCom;



                    singleObject.Link = url;

                    singleObject.RspText = responseText;



                    singleObject.Playing = false;

                    singleObject.Cancelled = false;



                    Logger.Report(1, logCat, $"Adding Type:{iType} to Queue:{m_iAssignedRadio} Ref:{singleObject.ID}");



                    // Place Into Queue....

                    lock (m_soundQueue) m_soundQueue.Add(singleObject);


                } // End of NU




            } // End of Url Lenth Check.




        } // End of PlayAudio



        /// <summary>
        /// Worker loop. Each 500 ms tick handles at most the head item, and playback blocks this
        /// loop until the item finishes or is cancelled.
        /// </summary>
        public void Start_urlAudioThread()
        {

            int ms_InternalTickTime = 500;      // Every 1/2 second.

            QueueObject playingItem = null;



            // Run until building closes...., or Comm frequency request to close ?

            while ( m_urlPlayQueue > 0)

            {




                // While transmitting, the head item is held and nothing is removed.
                if ((m_soundQueue.Count > 0)  && (!TransmitLock))

                {

                    // Audio in Queue


                    lock (m_soundQueue) playingItem = m_soundQueue[0];



                    if ((playingItem != null) && (!playingItem.Cancelled))

                    {


                        ComRadio = playingItem.Radio;

                        Frequency = playingItem.Frequency;



                        Logger.Report(3, logCat, $"COM{m_iAssignedRadio}:{Frequency} Play Type:{playingItem.Type} Ref:{playingItem.ID}" );

                        PlayURLaudio_Thread(playingItem);


                        Frequency = "";


                    } // End Null Check



                    // Remove Item from Queue....


                    Logger.Report(3, logCat, $"COM{m_iAssignedRadio} Complete or Cancelled Ref:{playingItem.ID}");


                    // The head is removed whether it played or was cancelled.
                    lock (m_soundQueue) m_soundQueue?.RemoveAt(0);

                    Logger.Report(3, logCat, $"COM{m_iAssignedRadio} Queue Holding {m_soundQueue.Count}");




                } // End of Count




                Thread.Sleep(ms_InternalTickTime);



            } // End WHILE URL PLAying



            Logger.Report(2, logCat, $"COM{m_iAssignedRadio} WARNING");

            Logger.Report(2, logCat, $"COM{m_iAssignedRadio} Background Player Thread has Stopped");

            Logger.Report(2, logCat, $"COM{m_iAssignedRadio} WARNING");



        } // End of UrlAudioThread



        /// <summary>
        /// Plays one item synchronously on the calling worker thread. It returns once the item
        /// ends, is cancelled or times out, and any open or play failure is logged and swallowed.
        /// </summary>
        private void PlayURLaudio_Thread(QueueObject queueItem)
        {


            if (queueItem == null) return;



            string url = queueItem.Link;

            Frequency = queueItem.Frequency;

            queueItem.Playing = true;



            if (string.IsNullOrEmpty(url))

            {

                Logger.Report(2, logCat, $"COM{m_iAssignedRadio} WARNING - Provided Audio File is empty");



            } else

            {




                int ms_InternalTickTime = 25;      // Every 1/2 10 of a second, loop internals during playback.



                long countDown = 0;



                int ind = AudioDeviceIndex();

                var audioDevice = GetAudioDevice();



                try

                {

                    // Shared mode, no event sync, 300 ms latency.
                    using (WasapiOut waveOut = new WasapiOut(audioDevice, AudioClientShareMode.Shared, false, 300))

                    {

                        using (MediaFoundationReader audioReader = new MediaFoundationReader(url))

                        {



                            countDown = 0;
                            waveOut.Init(audioReader);
                            waveOut.Play();



                            while ((!queueItem.Cancelled) && (waveOut.PlaybackState == PlaybackState.Playing))
                            {

                                // Stop Flag Break Condition


                                    if (m_bMute)

                                    {

                                        MuteAudio(waveOut, audioReader);

                                        // The flag is consumed here, so a later mute needs a fresh
                                        // set.
                                        m_bMute = false; // Reet attention flag...

                                    }




                                // One tick per 25 ms loop, so timeout is reached after about
                                // m_lTimeOut × 25 ms. For example, 3000 ticks is about 75 s.
                                if ( ( countDown += 1) > m_lTimeOut)
                                    queueItem.Cancelled = true; // Shut down if taking too long, unlikely but we need to break when doors close.....




                                Thread.Sleep(ms_InternalTickTime);



                            } // End File Playing



                            // Needed ? Just in Case....
                            waveOut.Stop();

                            Thread.Sleep(250);
                            Logger.Report (3, logCat, $"Finished with Player stat = {countDown} of {m_lTimeOut}");

                            // When playback used over 75% of the limit, the limit grows by 500
                            // ticks, about 12.5 s. For example, 2400 of 3000 is 0.8, so the limit
                            // becomes 3500.
                            if ( (((float)countDown) / m_lTimeOut) > 0.75f )

                            {

                                m_lTimeOut += 500; // Add 1/2 Second to model.

                                Logger.Report(3, logCat, $"AUDIO: Flushed");

                            }



                        } // End Using MediaReader



                    } // End Using waveOut Device



                } catch (Exception ex)

                {

                    // Failed to open wave.


                    Logger.Report(1, logCat, $"COM{m_iAssignedRadio} Player Failed .. Exception: {ex.Message}");

                    Logger.Report(1, logCat, $"COM{m_iAssignedRadio} Failed URL = {url}");



                } // End of EXCPETION



            } // Finished



        } // End of Thread



        /// <summary>
        /// Pauses until mute clears or 200 ticks of 100 ms pass, about 20 s. It then moves the
        /// reader forward by the time spent paused.
        /// </summary>
        private void MuteAudio(WasapiOut audioOutput, MediaFoundationReader audioReader)

        {



            int ms_InternalTickTime = 100;      // mS delay.

            int tickCount           = 0;        // Number of ticks to nuet for...

            int ticksP              = 20 * 1000 / ms_InternalTickTime;  // 20 seconds max, or message taking too long ?



            // What was the last position before mute....

            audioOutput.Pause();

            DateTime startPause = DateTime.Now; // Time pause started



            // Record the current playback position

            long currentPosition = audioReader.Position;



            Logger.Report(3, logCat, $"AUDIO COM{m_iAssignedRadio}:{Frequency} PAUSE ON - Pausing Audio");

            while ((m_bMute) && (++tickCount <  ticksP)) Thread.Sleep(ms_InternalTickTime);

            Logger.Report(3, logCat, $"COM{m_iAssignedRadio} PAUSE OFF - Resume Audio");



            DateTime endPause = DateTime.Now; // Time pause ended.



            // Calculate the duration of the pause

            double pauseDuration = (endPause - startPause).TotalSeconds;



            // Calculate the discrepancy in samples

            m_sampleRate = audioReader.WaveFormat.SampleRate;

            m_channels = audioReader.WaveFormat.Channels;

            m_bitDepth = audioReader.WaveFormat.BitsPerSample;

            long discrepancySamples = (long)(m_sampleRate * m_channels * (m_bitDepth / 8) * pauseDuration);

            discrepancySamples -= discrepancySamples % audioReader.WaveFormat.BlockAlign;   // whole sample frames



            // Adjust the playback position based on the discrepancy

            long adjustedPosition = currentPosition + discrepancySamples;

            // Clamped so the position never passes the end of the reader.
            adjustedPosition = Math.Min(adjustedPosition, audioReader.Length); // Ensure it doesn't exceed file length



            audioReader.Position = adjustedPosition;



            audioOutput.Play();

        } // End of MuteAudio



    } // End of Class

} // End of Name Space
