using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Speech.Synthesis;
using System.Threading;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Xunit;

namespace WelroVio.Tests
{
    public class SpeechTests
    {
        /// <summary>Speaks the text with espeak-ng into microphone.wav (16 kHz mono); returns its length in ms.</summary>
        internal static int SpeakIntoMicrophone(string text)
        {
            string spoken = TestEnv.File("spoken.wav");
            ProcessStartInfo info = new ProcessStartInfo("espeak-ng", $"-v en-us -w \"{spoken}\" \"{text}\"");
            info.UseShellExecute = false;
            using (Process p = Process.Start(info)) p.WaitForExit();
            using (WaveFileReader reader = new WaveFileReader(spoken))
            {
                WaveFileWriter.CreateWaveFile16(TestEnv.File("microphone.wav"), new WdlResamplingSampleProvider(reader.ToSampleProvider(), 16000));
                return (int)reader.TotalTime.TotalMilliseconds;
            }
        }

        /// <summary>Push-to-talk on COM1 held for the given time, as MainForm does it.</summary>
        private static void Transmit(SpeechManager speech, string frequency, int ms)
        {
            speech.StartRecording(1, frequency);
            Thread.Sleep(ms);
            speech.StopRecording();
        }

        [Fact]
        public void CloudRecogniserHearsTheWordsSpokenDuringPushToTalk()
        {
            TestEnv.Init();
            int ms = SpeakIntoMicrophone("request taxi to runway two seven");
            SpeechManager_Azure speech = new SpeechManager_Azure(new DataStorage());
            Assert.Equal("", speech.ErrorMessage);

            Transmit(speech, "121.500", ms + 300);
            Assert.True(TestEnv.WaitFor(() => speech.HaveResult, 8));
            Assert.NotEqual("", speech.SpeechBuffer.Trim());
        }

        [Fact]
        public void WindowsRecogniserHearsTheWordsSpokenDuringPushToTalk()
        {
            TestEnv.Init();
            int ms = SpeakIntoMicrophone("request taxi to runway two seven");
            DataStorage data = new DataStorage();
            data.ExpSpeech = true;
            SpeechManager speech = new SpeechManager_Windows(data);
            Assert.Equal("", speech.ErrorMessage);

            Transmit(speech, "121.500", ms + 300);
            Assert.True(TestEnv.WaitFor(() => speech.HaveResult, 8));
            Assert.NotEqual("", speech.SpeechBuffer.Trim());
        }

        [Fact]
        public void CtafFrequencySkipsRecognitionAndGivesItsFixedText()
        {
            TestEnv.Init();
            SpeakIntoMicrophone("request taxi");
            SpeechManager_Azure speech = new SpeechManager_Azure(new DataStorage());

            Transmit(speech, "999.000", 300);
            Thread.Sleep(500);
            Assert.Equal("CTAF on COM:1 999.000", speech.SpeechBuffer);
        }

        [Fact]
        public void FailedCloudRecognitionEndsTheSessionAndReconnects()
        {
            TestEnv.Init();
            File.Delete(TestEnv.File("microphone.wav"));
            DataStorage data = new DataStorage();
            SpeechManager_Azure speech = new SpeechManager_Azure(data);
            data.LanguageID = "en-GB";

            // With no audio the recogniser cancels with an error: the session still ends, empty,
            // and the recogniser is built anew from the current settings.
            Transmit(speech, "121.500", 200);
            Assert.True(TestEnv.WaitFor(() => speech.HaveResult, 8));
            Assert.Equal("", speech.SpeechBuffer);
            Assert.Equal("en-GB", speech.LanguageID);
            Assert.Equal("", speech.ErrorMessage);
        }

        [Fact]
        public void AtisPlaysSpeechOverStaticUntilStopped()
        {
            TestEnv.Init();
            DataStorage data = new DataStorage();
            SoundManager sound = new SoundManager(data, data.MasterLog);
            Assert.True(sound.HasUS_Region);
            Thread.Sleep(500);  // lets the mixer priming sound start its own file first

            string speaker = TestEnv.File("speaker");
            Directory.CreateDirectory(speaker);
            HashSet<string> before = new HashSet<string>(Directory.GetFiles(speaker));
            Func<string[]> played = () => Directory.GetFiles(speaker).Where(f => !before.Contains(f)).OrderBy(f => f).ToArray();

            ATIS_Broadcast report = new ATIS_Broadcast(data.MasterLog, "121.250", "25", "KXXX information alpha", "Information alpha");
            report.SelFrequency = "121.250";
            sound.PlayATIS_ByReport(1, report);

            // Speech and static each play into a speaker file of their own.
            Assert.True(TestEnv.WaitFor(() => played().Length >= 2, 5));
            Assert.True(sound.IsATISPlaying(out int iCom));
            Assert.Equal(1, iCom);

            sound.StopATIS_TTS();
            Assert.False(sound.IsATISPlaying(out iCom));
            Thread.Sleep(500);
            string[] files = played();
            long[] sizes = files.Select(f => new FileInfo(f).Length).ToArray();
            Thread.Sleep(1500);
            Assert.Equal(files, played());
            Assert.Equal(sizes, files.Select(f => new FileInfo(f).Length).ToArray());

            // The speech file holds espeak-ng's voice (22,050 Hz), not silence.
            string speech = files.First(f => { using (WaveFileReader r = new WaveFileReader(f)) return r.WaveFormat.SampleRate == 22050; });
            using (WaveFileReader r = new WaveFileReader(speech))
            {
                float[] samples = new float[r.SampleCount];
                r.ToSampleProvider().Read(samples, 0, samples.Length);
                Assert.True(samples.Max(Math.Abs) > 0.05f);
            }
        }

        [Fact]
        public void AtisVoiceIsFemaleBelowDigitFourAndMaleOtherwise()
        {
            TestEnv.Init();
            DataStorage data = new DataStorage();
            PrinoTo.SoundMgr_ATIS atis = new PrinoTo.SoundMgr_ATIS(data, data.MasterLog, true);
            List<InstalledVoice> voices = new SpeechSynthesizer().GetInstalledVoices(new System.Globalization.CultureInfo("en-US")).ToList();
            string female = voices.First(v => v.VoiceInfo.Gender == VoiceGender.Female).VoiceInfo.Name;
            string male = voices.First(v => v.VoiceInfo.Gender == VoiceGender.Male).VoiceInfo.Name;

            // A voice is known by what it speaks: the same voice gives the same WAV.
            Func<Action<SpeechSynthesizer>, byte[]> spoken = choose =>
            {
                SpeechSynthesizer synth = new SpeechSynthesizer();
                choose(synth);
                using (MemoryStream stream = new MemoryStream())
                {
                    synth.SetOutputToWaveStream(stream);
                    synth.Speak("one two");
                    return stream.ToArray();
                }
            };
            byte[] femaleWav = spoken(s => s.SelectVoice(female));
            byte[] maleWav = spoken(s => s.SelectVoice(male));
            Assert.NotEqual(femaleWav, maleWav);

            Assert.Equal(femaleWav, spoken(s => Assert.True(atis.SelectVoiceByGender(s, "121.25"))));
            Assert.Equal(maleWav, spoken(s => Assert.True(atis.SelectVoiceByGender(s, "128.55"))));
        }
    }
}
