/*
 * Recognises push-to-talk speech with the Windows System.Speech engine, listening on the default
 * audio input. The constructor loads free dictation plus a small grammar of single words, and the
 * recognised-speech handler appends each new phrase to the speech buffer and sets m_bHaveResult.
 * StartRecording_Core clears the buffer and starts recognition that keeps running until
 * StopRecording_Core.
 */
using System;

using NAudio.Wave;
using NAudio.CoreAudioApi;
using System.Speech.Recognition;

namespace WelroVio
{
    public class SpeechManager_Windows : SpeechManager
    {
        private SpeechRecognitionEngine m_Recorder = null;

        /// <summary>
        /// Prefix of the user-facing text that the constructor shows when the engine cannot be set
        /// up.
        /// </summary>
        private string sErrMsg = $"WARNING: Windows Speech failed to Initilize.\n Check your audio input device settings.";
        public SpeechManager_Windows(DataStorage dataManager) : base(dataManager) 
        {
            m_DataManager = dataManager;
            ErrorMessage = "";
            try
            {
                m_Recorder = new SpeechRecognitionEngine();
                // Listens on the system default input, while the base class records from the
                // microphone DataStorage names, so the two can be different devices.
                m_Recorder.SetInputToDefaultAudioDevice();
                // Dictation is loaded first, and the word list from AddTraining is added as a
                // second grammar alongside it.
                m_Recorder.LoadGrammar(new DictationGrammar());

                // Instead of #string, add training..
                AddTraining();

                m_Recorder.SpeechRecognized += OnIncomming_Speech;
            }
            catch (Exception e)
            {
                m_sErrMessage = e.Message;
                Logger.Report((int)SeverityLog.Warn, logCat, $"SpeechManager_Windows: " + e.Message);
                ErrorMessage = $"{sErrMsg} \n " + e.Message;
            }
        }

        public override void StartRecording_Core(int iComRadio, string sFrequency)
        {
            m_bHaveResult = false;
            m_sSpeechBuffer = "";
            try
            {
                // Multiple keeps recognising phrase after phrase until RecognizeAsyncStop;
                // starting while already running throws, and that is only logged.
                m_Recorder.RecognizeAsync(RecognizeMode.Multiple);
            }
            catch(Exception e)
            {
                m_sErrMessage = e.Message;
                Logger.Report((int)SeverityLog.Warn, logCat, $"SpeechManager_Windows: " + e.Message);
            }
        }

        public override void StopRecording_Core()
        {
            // RecognizeAsyncStop lets the phrase in progress finish, so one more SpeechRecognized
            // event can still arrive after this call.
            m_Recorder.RecognizeAsyncStop();
		}

        public void OnIncomming_Speech(object sender, SpeechRecognizedEventArgs args)
        {
            string sSpeech = args.Result.Text;
            // A phrase already contained in the buffer is skipped and others are appended without
            // a separator; m_bHaveResult is set after every phrase, skipped or not.
            if (!m_sSpeechBuffer.Contains(sSpeech)) m_sSpeechBuffer += sSpeech;
            m_bHaveResult = true;

			Logger.Report((int)SeverityLog.Warn, logCat, $"\nWINDOWS SPEECH: {m_sSpeechBuffer} \n");

		}

        private void AddTraining()
        {
            // Checking out basic concepts here...
            //  NOTE: - Adding chart words doesn't help - poor dirty training does!

            Choices choices = new Choices(new string[] { "request", "ground", "taxi", "skyhawk", "take-off", "flight", "following",
                                "cleared", "bravo", "charlie", "delta", "alpha", "echo","hold", "short", "Altimeter", "Wind",
                                "below", "East", "West", "South", "North", "Tower", "Departure", "Arrival", "Check", "Radio",
                                "Ramp", "Permission", "Progressive", "Level", "Altitude", "Runway", "Active", "Hold", "short",
                                "Take-Off", "Contact", "Over", "Climbing", "Descending", "Vector", "Foxtrot", "Golf", "Hotel",
                                "India", "Juliet", "Kilo", "Lima", "november", "oscar", "papa", "quebec", "sierra", "tango",
                                "uniform", "victor", "whiskey", "zulu", "yankee", "X-ray", "Land", "Landing", "Say-again",
                                "repeat", "looking", "in-sight", "Gas", "Fuel", "transition", "below", "above", "Skylane",
                                "Cessna", "Piper", "Bonanza", "Mooney", "diamond", "Helicopter", "VFR", "IFR", "mayday", "emergency"});
            // Choices built this way form a grammar that matches one listed word per recognition;
            // repeated words in the list do not change that.
            Grammar grammar = new Grammar(new GrammarBuilder(choices));
            m_Recorder.LoadGrammar(grammar);
        }
    }
}
