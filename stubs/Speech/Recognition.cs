// Stand-in for System.Speech.Recognition (absent under Mono): the default audio device is
// microphone.wav, and what it played between RecognizeAsync and RecognizeAsyncStop is recognised
// by pocketsphinx once stopped (see Listener.cs).
using System.Collections.Generic;
using System.Threading;
using Stubs.Speech;

namespace System.Speech.Recognition
{
    public enum RecognizeMode
    {
        Multiple
    }

    /// <summary>A list of words to recognise, spelled as they should come back.</summary>
    public class Choices
    {
        internal readonly string[] m_words;

        public Choices(params string[] phrases)
        {
            m_words = phrases;
        }
    }

    public class GrammarBuilder
    {
        internal readonly Choices m_choices;

        public GrammarBuilder(Choices alternateChoices)
        {
            m_choices = alternateChoices;
        }
    }

    public class Grammar
    {
        internal readonly Choices m_choices;

        protected Grammar()
        {
        }

        public Grammar(GrammarBuilder builder)
        {
            m_choices = builder.m_choices;
        }
    }

    /// <summary>Free dictation: pocketsphinx's general English model.</summary>
    public class DictationGrammar : Grammar
    {
    }

    public class RecognitionResult
    {
        internal RecognitionResult(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    public class SpeechRecognizedEventArgs : EventArgs
    {
        internal SpeechRecognizedEventArgs(RecognitionResult result)
        {
            Result = result;
        }

        public RecognitionResult Result { get; }
    }

    /// <summary>
    /// Recognises the microphone span between RecognizeAsync and RecognizeAsyncStop. The phrases
    /// are raised on a background thread after the stop; words of a loaded word list come back in
    /// its spelling.
    /// </summary>
    public class SpeechRecognitionEngine
    {
        private readonly Listener m_listener = new Listener();
        private readonly List<Grammar> m_grammars = new List<Grammar>();

        public event EventHandler<SpeechRecognizedEventArgs> SpeechRecognized;

        public void SetInputToDefaultAudioDevice()
        {
        }

        public void LoadGrammar(Grammar grammar)
        {
            m_grammars.Add(grammar);
        }

        /// <summary>Throws InvalidOperationException when already running.</summary>
        public void RecognizeAsync(RecognizeMode mode)
        {
            if (m_listener.IsListening) throw new InvalidOperationException("Cannot perform this operation while the recognizer is doing recognition.");
            m_listener.Start();
        }

        public void RecognizeAsyncStop()
        {
            if (!m_listener.IsListening) return;
            TimeSpan heard = m_listener.Stop();
            Thread worker = new Thread(() => RaisePhrases(heard));
            worker.IsBackground = true;
            worker.Start();
        }

        private void RaisePhrases(TimeSpan heard)
        {
            List<string> phrases;
            try { phrases = Listener.Recognize(heard); }
            catch (Exception) { return; }   // nothing recognised
            foreach (string phrase in phrases)
            {
                SpeechRecognized?.Invoke(this, new SpeechRecognizedEventArgs(new RecognitionResult(Respell(phrase))));
            }
        }

        private string Respell(string phrase)
        {
            string[] words = phrase.Split(' ');
            for (int i = 0; i < words.Length; i++)
            {
                words[i] = Listed(words[i]) ?? words[i];
            }
            return string.Join(" ", words);
        }

        /// <summary>The first word-list spelling of a word, or null.</summary>
        private string Listed(string word)
        {
            foreach (Grammar g in m_grammars)
            {
                if (g.m_choices == null) continue;
                foreach (string w in g.m_choices.m_words)
                {
                    if (string.Equals(w, word, StringComparison.OrdinalIgnoreCase)) return w;
                }
            }
            return null;
        }
    }
}
