/*
 * Recognises push-to-talk speech with the Azure Speech SDK. The constructor builds one
 * SpeechRecognizer for the language and microphone named in DataStorage, matching the microphone
 * against active capture endpoints by the first 30 characters of its name. StartRecording_Core
 * starts continuous recognition unless the frequency is in m_BandList, in which case it only
 * writes a fixed note into the speech buffer; StopRecording_Core stops it. Recognised phrases are
 * appended to m_sSpeechBuffer, a session stop sets m_bHaveResult, and an error cancellation swaps
 * in a freshly built recogniser, restarting it when a take is in progress.
 */
using System;
using NAudio.Wave;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using System.Collections.Generic;

using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;


namespace WelroVio
{
    public class SpeechManager_Azure : SpeechManager
    {
        
        private const string m_subscriptionKey = "YOUR_SPEECH_SUBSCRIPTION_KEY";
        private const string m_region = "westus";

        /// <summary>
        /// True between StartRecording_Core and StopRecording_Core; OnCanceled reads it to decide
        /// whether the rebuilt recogniser should resume listening.
        /// </summary>
        private bool m_bRecording = false;
        private Thread m_listenThread = null;
 
        private string m_EndpointId = "YOUR_SPEECH_ENDPOINT_ID";

        private SpeechRecognizer m_SpeechRecorder = null;
        private DataStorage m_dataManager = null;

        /// <summary>
        /// Frequencies for which recognition is skipped, compared by exact string equality, so the
        /// caller's frequency text must use the same format.
        /// </summary>
        private List<string> m_BandList = new List<string> { "999.000" };   // magic numbers.... hhhmm

        /// <summary>
        /// Hides the base property with the same body; both read m_sSpeechBuffer, so either view of
        /// the object sees the same text.
        /// </summary>
        public new string SpeechBuffer
        {
            get { return m_sSpeechBuffer; }
            set { m_sSpeechBuffer = value; }
        }
        
        public SpeechManager_Azure(DataStorage dataManager) : base(dataManager)
        {
            m_dataManager = dataManager;
            // Stays null when initialisation fails; the start and stop methods check for that.
            m_SpeechRecorder = Initialize();
        }

        private SpeechRecognizer Initialize()
        {
            SpeechRecognizer sReconizer = null;
            ErrorMessage = "";
            try 
            {
                m_LanguageID = m_dataManager.LanguageID;
                var speechConfig = SpeechConfig.FromSubscription(m_subscriptionKey, m_region);
                speechConfig.SpeechRecognitionLanguage = m_LanguageID;

                m_MicName = m_DataManager.MicrophoneName;
                var enumerator = new MMDeviceEnumerator();
                foreach (MMDevice endpoint in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                {
                    // Compares at most the first 30 characters of each endpoint name with the
                    // stored microphone name, and the first match wins. Example: two microphones
                    // whose names agree in their first 30 characters both match, and the one
                    // enumerated first is chosen.
                    string sInput = endpoint.FriendlyName.Substring(0, Math.Min(endpoint.FriendlyName.Length, 30));
                    string sCheck = m_MicName.Substring(0, Math.Min(m_MicName.Length, 30));
                    Logger.Report((int)SeverityLog.Warn, logCat, "microphone: " + sInput + " Mic name " + m_MicName);
                    if (sInput == sCheck)
                    {
                        m_MicID = endpoint.ID;
                        break;
                    }
                }

                // When no endpoint matched, m_MicID keeps whatever value it held before, empty on
                // the first build.
                var audioConfig = AudioConfig.FromMicrophoneInput(m_MicID);

                Logger.Report((int)SeverityLog.Warn, logCat, "microphone Selected: " + m_MicName + "    " + m_MicID);
                sReconizer = new SpeechRecognizer(speechConfig, audioConfig);

                // Handlers are attached to every recogniser built here, including the replacements
                // built by OnCanceled.
                sReconizer.Recognized += OnRecognizedSpeech;
                sReconizer.Canceled += OnCanceled;
                sReconizer.SessionStarted += OnSessionStarted;
                sReconizer.SessionStopped += OnSessionStopped;

                Logger.Report((int)SeverityLog.Warn, logCat, "SPEECH - Speech Manager Initialized");

                // Start Recording to Kill receiver hold at Cold Start/.. // ISSUE 278
                sReconizer.StopContinuousRecognitionAsync().ConfigureAwait(false);

            }
            catch (Exception e)
            {
                Logger.Report(logCat, logCat, "SPEECH - Initililization Failure: " + e.Message);
                Logger.Report((int)SeverityLog.Warn, logCat, "WARNING - When Loading microphone - " + m_MicName);
                // The recogniser stays null after this failure, which StartRecording_Core later
                // reports as no microphone.
                ErrorMessage = $"WARNING: Microphone Device Initialization Failed.\n No microphone was found..\n\n " + e.Message;
            }
            return sReconizer;
        }


        public override void StartRecording_Core(int iComRadio, string sFrequency)
        {
            m_bRecording = true;
            m_bHaveResult = false;
            m_sSpeechBuffer = "";

            // Listed frequencies skip recognition, and the buffer holds a note instead. Example:
            // radio 1 on a listed frequency gives "CTAF on COM:1" followed by that frequency.
            if (!IsBandFrequency(sFrequency))
            {
                try 
                {
                    if (m_SpeechRecorder == null)
                    {
                        ErrorMessage = "ERROR: No microphone was found.";
                        m_sSpeechBuffer = "";  
                        Logger.Report((int)SeverityLog.Warn, logCat, ErrorMessage);
                        return;
                    }
                    // The start task is not awaited, so only exceptions thrown while making the
                    // call reach the catch below.
                    m_SpeechRecorder.StartContinuousRecognitionAsync().ConfigureAwait(false);
                }
                catch(Exception e)
                {
                    Logger.Report((int)SeverityLog.Warn, logCat, "The Main Voice Listener Failed to start");
                    Logger.Report((int)SeverityLog.Warn, logCat, "Start Recording Failed to open: " + e.Message);
                }
            }
            else // Ctaf Mode Disable - GPU resourse saver
            {
                m_sSpeechBuffer = $"CTAF on COM:{iComRadio} {sFrequency}";
                Logger.Report((int)SeverityLog.Warn, logCat, "Using CTAF - Receiver Disabled on this Frequency: " + sFrequency);
            }
        }

        public override void StopRecording_Core()
        {
            m_bRecording = false;

            // Stopping is not awaited either; a null recogniser makes this a no-op.
            try { if (m_SpeechRecorder != null) m_SpeechRecorder.StopContinuousRecognitionAsync().ConfigureAwait(false); }
            catch (Exception e)
            {
                Logger.Report((int)SeverityLog.Warn, logCat, "Recording Failed to close: " + e.Message);
            }
        }

        private void OnRecognizedSpeech(object sender, SpeechRecognitionEventArgs e)
        {
            string sResult = "";
            if (e.Result.Reason == ResultReason.RecognizedSpeech)
            {
                sResult = e.Result.Text;
                // A phrase already contained anywhere in the buffer is skipped and new ones are
                // appended with no separator. Example: a buffer holding "taxi to runway" stays
                // unchanged when "runway" arrives.
                if (!m_sSpeechBuffer.Contains(sResult))
                {
                    m_sSpeechBuffer += sResult;

                }

            }
        }

        private void OnCanceled(object sender, SpeechRecognitionCanceledEventArgs e)
        {
            // Reopen and attempt to Connect
            CancellationDetails cancellation = CancellationDetails.FromResult(e.Result);

            Logger.Report((int)SeverityLog.Note, logCat, $"SPEECH CONNECTION FAILURE - Possible Network Drop");
            Logger.Report((int)SeverityLog.Warn, logCat, $"Speech Warning - Status: {e.Result.Reason}");
            Logger.Report((int)SeverityLog.Warn, logCat, $"Speech Warning - Reason: {cancellation.Reason}");
            Logger.Report((int)SeverityLog.Warn, logCat, $"Speech Warning - Details: {cancellation.ErrorDetails}");

            // Only error cancellations trigger a rebuild; other reasons are just logged.
            if (e.Reason == CancellationReason.Error)
            {
                // This is a hack - but Need a dedicated thread to shutdown this receiver
                // Will hit a 2sec lockout if we try to continue
                if (m_SpeechRecorder != null)
                {
                    Logger.Report((int)SeverityLog.Warn, logCat, "Attempting to Stop Receiver");
                    // The old recogniser is disposed on that thread once its stop has run, not in its own event.
                    SpeechRecognizer oldRecorder = m_SpeechRecorder;
                    Task task = Task.Run(async () => { await oldRecorder.StopContinuousRecognitionAsync().ConfigureAwait(false); oldRecorder.Dispose(); });
                    // The field is cleared before rebuilding so start and stop calls in between
                    // see no recogniser rather than the one being shut down.
                    m_SpeechRecorder = null;
                }
                Logger.Report((int)SeverityLog.Warn, logCat, "Speech Attempting Reconnect");
                // Builds a new recogniser with fresh handlers; if that fails the field stays null
                // and ErrorMessage says why.
                m_SpeechRecorder = Initialize();
                // Listening resumes only when a take was in progress at the time of the error.
                if (m_bRecording) m_SpeechRecorder?.StartContinuousRecognitionAsync().ConfigureAwait(false);
            }
        }

        private void OnSessionStarted(object sender, SessionEventArgs e)
        {
        }

        private void OnSessionStopped(object sender, SessionEventArgs e)
        {
            // Set on every session stop, whether or not any phrase was recognised.
            m_bHaveResult = true;
        }


        /// <summary>
        /// Exact string match against each listed frequency; anything not listed, including null,
        /// gives false.
        /// </summary>
        private bool IsBandFrequency(string sFrequency)
        {
            bool bIsBand = false;
            foreach (string sValue in m_BandList)
            {
                if (sValue == sFrequency)
                {
                    bIsBand = true;
                    break;
                }
            }
            return bIsBand;
        }
    }
}
