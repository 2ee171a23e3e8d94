// Stand-in for Microsoft.CognitiveServices.Speech (the cloud speech SDK, not available here): the
// "microphone" is microphone.wav, and what it played between start and stop is recognised by
// pocketsphinx once stopped (see Listener.cs). The subscription key and region are not checked;
// pocketsphinx's en-US model is used whatever the recognition language.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.CognitiveServices.Speech.Audio;
using Stubs.Speech;

namespace Microsoft.CognitiveServices.Speech
{
    public enum ResultReason
    {
        Canceled,
        RecognizedSpeech
    }

    public enum CancellationReason
    {
        Error
    }

    public class SpeechConfig
    {
        private SpeechConfig()
        {
        }

        public static SpeechConfig FromSubscription(string subscriptionKey, string region)
        {
            return new SpeechConfig();
        }

        public string SpeechRecognitionLanguage { get; set; }
    }

    public class SpeechRecognitionResult
    {
        internal SpeechRecognitionResult(ResultReason reason, string text, string errorDetails)
        {
            Reason = reason;
            Text = text;
            ErrorDetails = errorDetails;
        }

        public ResultReason Reason { get; }
        public string Text { get; }
        internal string ErrorDetails { get; }
    }

    public class SessionEventArgs : EventArgs
    {
    }

    public class SpeechRecognitionEventArgs : EventArgs
    {
        internal SpeechRecognitionEventArgs(SpeechRecognitionResult result)
        {
            Result = result;
        }

        public SpeechRecognitionResult Result { get; }
    }

    public class SpeechRecognitionCanceledEventArgs : EventArgs
    {
        internal SpeechRecognitionCanceledEventArgs(SpeechRecognitionResult result)
        {
            Result = result;
        }

        public SpeechRecognitionResult Result { get; }
        public CancellationReason Reason { get { return CancellationReason.Error; } }
    }

    public class CancellationDetails
    {
        private CancellationDetails(string errorDetails)
        {
            ErrorDetails = errorDetails;
        }

        public static CancellationDetails FromResult(SpeechRecognitionResult result)
        {
            return new CancellationDetails(result.ErrorDetails);
        }

        public CancellationReason Reason { get { return CancellationReason.Error; } }
        public string ErrorDetails { get; }
    }

    /// <summary>
    /// Start opens a session and starts listening; stop recognises what was heard on a background
    /// task, raising Recognized per phrase (or Canceled with an error when recognition cannot run)
    /// and then SessionStopped. Stop without a start does nothing.
    /// </summary>
    public class SpeechRecognizer : IDisposable
    {
        private readonly Listener m_listener = new Listener();

        public event EventHandler<SpeechRecognitionEventArgs> Recognized;
        public event EventHandler<SpeechRecognitionCanceledEventArgs> Canceled;
        public event EventHandler<SessionEventArgs> SessionStarted;
        public event EventHandler<SessionEventArgs> SessionStopped;

        public SpeechRecognizer(SpeechConfig speechConfig, AudioConfig audioConfig)
        {
        }

        public Task StartContinuousRecognitionAsync()
        {
            if (m_listener.IsListening) return Task.CompletedTask;
            m_listener.Start();
            return Task.Run(() => SessionStarted?.Invoke(this, new SessionEventArgs()));
        }

        public Task StopContinuousRecognitionAsync()
        {
            if (!m_listener.IsListening) return Task.CompletedTask;
            TimeSpan heard = m_listener.Stop();
            return Task.Run(() => Recognize(heard));
        }

        private void Recognize(TimeSpan heard)
        {
            List<string> phrases = null;
            try { phrases = Listener.Recognize(heard); }
            catch (Exception e)
            {
                SpeechRecognitionResult failed = new SpeechRecognitionResult(ResultReason.Canceled, "", e.Message);
                Canceled?.Invoke(this, new SpeechRecognitionCanceledEventArgs(failed));
            }
            if (phrases != null)
            {
                foreach (string phrase in phrases)
                {
                    SpeechRecognitionResult result = new SpeechRecognitionResult(ResultReason.RecognizedSpeech, phrase, "");
                    Recognized?.Invoke(this, new SpeechRecognitionEventArgs(result));
                }
            }
            SessionStopped?.Invoke(this, new SessionEventArgs());
        }

        public void Dispose()
        {
        }
    }
}

namespace Microsoft.CognitiveServices.Speech.Audio
{
    /// <summary>The microphone: whatever device is named, the one microphone here is microphone.wav.</summary>
    public class AudioConfig
    {
        private AudioConfig()
        {
        }

        public static AudioConfig FromMicrophoneInput(string deviceName)
        {
            return new AudioConfig();
        }
    }
}
