// Stand-in for System.Speech.Synthesis (absent under Mono): speech is made by the espeak-ng program.
// en-US has two installed voices, a male and a female espeak-ng variant; other cultures have none.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace System.Speech.Synthesis
{
    public enum VoiceGender
    {
        Male,
        Female
    }

    /// <summary>A voice: its name, gender and the espeak-ng voice that speaks it.</summary>
    public class VoiceInfo
    {
        internal VoiceInfo(string name, VoiceGender gender, string espeakVoice)
        {
            Name = name;
            Gender = gender;
            EspeakVoice = espeakVoice;
        }

        public string Name { get; }
        public VoiceGender Gender { get; }
        internal string EspeakVoice { get; }
    }

    public class InstalledVoice
    {
        internal InstalledVoice(VoiceInfo info)
        {
            VoiceInfo = info;
        }

        public VoiceInfo VoiceInfo { get; }
    }

    /// <summary>Speaks text with espeak-ng into the WAV stream set by SetOutputToWaveStream.</summary>
    public class SpeechSynthesizer : IDisposable
    {
        private static readonly VoiceInfo[] m_voices =
        {
            new VoiceInfo("eSpeak English (United States) Male", VoiceGender.Male, "en-us+m3"),
            new VoiceInfo("eSpeak English (United States) Female", VoiceGender.Female, "en-us+f3")
        };

        private VoiceInfo m_voice = m_voices[0];
        private Stream m_output = null;

        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices(CultureInfo culture)
        {
            List<InstalledVoice> list = new List<InstalledVoice>();
            if (culture.Name == "en-US")
            {
                foreach (VoiceInfo v in m_voices) list.Add(new InstalledVoice(v));
            }
            return list.AsReadOnly();
        }

        /// <summary>Throws ArgumentException for a name that is not installed.</summary>
        public void SelectVoice(string name)
        {
            foreach (VoiceInfo v in m_voices)
            {
                if (v.Name == name)
                {
                    m_voice = v;
                    return;
                }
            }
            throw new ArgumentException("Cannot set voice. No matching voice is installed or the voice was disabled.", nameof(name));
        }

        public void SetOutputToWaveStream(Stream audioDestination)
        {
            m_output = audioDestination;
        }

        /// <summary>Blocks until the whole text is spoken into the output stream.</summary>
        public void Speak(string textToSpeak)
        {
            if (m_output == null) throw new InvalidOperationException("No output set: call SetOutputToWaveStream first.");
            string wavFile = Path.Combine(Path.GetTempPath(), "tts-" + Guid.NewGuid().ToString("N") + ".wav");
            try
            {
                ProcessStartInfo info = new ProcessStartInfo("espeak-ng", $"-v {m_voice.EspeakVoice} --stdin -w \"{wavFile}\"");
                info.UseShellExecute = false;
                info.RedirectStandardInput = true;
                using (Process p = Process.Start(info))
                {
                    byte[] text = Encoding.UTF8.GetBytes(textToSpeak ?? "");
                    p.StandardInput.BaseStream.Write(text, 0, text.Length);
                    p.StandardInput.Close();
                    p.WaitForExit();
                    if (p.ExitCode != 0) throw new InvalidOperationException("espeak-ng failed with exit code " + p.ExitCode);
                }
                byte[] wav = File.ReadAllBytes(wavFile);
                m_output.Write(wav, 0, wav.Length);
            }
            finally
            {
                File.Delete(wavFile);
            }
        }

        /// <summary>Holds nothing to release: each Speak runs espeak-ng to its end.</summary>
        public void Dispose()
        {
        }
    }
}
