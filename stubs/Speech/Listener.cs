// Shared by the speech recognition stand-ins (System.Speech.Recognition and
// Microsoft.CognitiveServices.Speech): the microphone is microphone.wav in the current directory,
// played from its start when listening starts; at stop the part heard so far is recognised by
// Debian's pocketsphinx_continuous.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Stubs.Speech
{
    /// <summary>Times one listening span and recognises the microphone audio of that span.</summary>
    internal class Listener
    {
        public const string MicrophoneFile = "microphone.wav";

        private Stopwatch m_watch = null;

        public bool IsListening { get { return m_watch != null; } }

        public void Start()
        {
            m_watch = Stopwatch.StartNew();
        }

        /// <summary>Ends the span and returns how long it lasted.</summary>
        public TimeSpan Stop()
        {
            TimeSpan heard = m_watch == null ? TimeSpan.Zero : m_watch.Elapsed;
            m_watch = null;
            return heard;
        }

        /// <summary>
        /// The phrases pocketsphinx finds in the first 'heard' of microphone.wav (converted to
        /// 16 kHz mono 16-bit as it needs). Throws when the file or the recogniser fails.
        /// </summary>
        public static List<string> Recognize(TimeSpan heard)
        {
            string slice = Path.Combine(Path.GetTempPath(), "mic-" + Guid.NewGuid().ToString("N") + ".wav");
            try
            {
                using (WaveFileReader reader = new WaveFileReader(MicrophoneFile))
                {
                    ISampleProvider samples = reader.ToSampleProvider();
                    if (samples.WaveFormat.Channels == 2) samples = samples.ToMono();
                    samples = samples.Take(heard);
                    if (samples.WaveFormat.SampleRate != 16000) samples = new WdlResamplingSampleProvider(samples, 16000);
                    WaveFileWriter.CreateWaveFile16(slice, samples);
                }

                ProcessStartInfo info = new ProcessStartInfo("pocketsphinx_continuous", $"-infile \"{slice}\"");
                info.UseShellExecute = false;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
                string lastError = "";
                List<string> phrases = new List<string>();
                using (Process p = new Process())
                {
                    p.StartInfo = info;
                    // The log goes to stderr; it is drained so the process cannot block on it.
                    p.ErrorDataReceived += (s, e) => { if (!string.IsNullOrEmpty(e.Data)) lastError = e.Data; };
                    p.Start();
                    p.BeginErrorReadLine();
                    string line;
                    while ((line = p.StandardOutput.ReadLine()) != null)
                    {
                        if (line.Trim() != "") phrases.Add(line.Trim());
                    }
                    p.WaitForExit();
                    if (p.ExitCode != 0) throw new InvalidOperationException("pocketsphinx failed: " + lastError);
                }
                return phrases;
            }
            finally
            {
                File.Delete(slice);
            }
        }
    }
}
