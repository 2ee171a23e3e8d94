/*
 * Tests speech recognition and ATIS voice choice by feeding synthesized audio through the
 * program's own speech classes. SpeakIntoMicrophone has espeak-ng speak a phrase into spoken.wav,
 * then resamples it into microphone.wav, which both files rewrite on every call. Transmit keys and
 * releases the radio like a push-to-talk press. Each recognition test then either reads
 * SpeechBuffer at once or polls HaveResult through TestEnv.WaitFor, which pumps window messages.
 * The ATIS test identifies a chosen voice by comparing the WAV bytes it produces for the same
 * word.
 */
using System;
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
            // Waiting for exit ensures espeak-ng has finished writing spoken.wav before the reader
            // opens it.
            using (Process p = Process.Start(info)) p.WaitForExit();
            using (WaveFileReader reader = new WaveFileReader(spoken))
            {
                // Converts espeak-ng's output to 16000 Hz and writes it as 16-bit PCM.
                WaveFileWriter.CreateWaveFile16(TestEnv.File("microphone.wav"), new WdlResamplingSampleProvider(reader.ToSampleProvider(), 16000));
                // Reports the duration of the unresampled clip, which resampling leaves unchanged,
                // so callers know how long to hold the key.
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
        public void WindowsRecogniserHearsTheWordsSpokenDuringPushToTalk()
        {
            TestEnv.Init();
            int ms = SpeakIntoMicrophone("request taxi to runway two seven");
            DataStorage data = new DataStorage();
            data.ExpSpeech = true;
            SpeechManager speech = new SpeechManager_Windows(data);
            Assert.Equal("", speech.ErrorMessage);

            // Holding the key 300 ms longer than the clip keeps the whole phrase inside the
            // recording.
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

            // No wait follows StopRecording, so the fixed CTAF text must already be in
            // SpeechBuffer when recording stops.
            Transmit(speech, "999.000", 300);
            Assert.Equal("CTAF on COM:1 999.000", speech.SpeechBuffer);
        }

        [Fact]
        public void FailedCloudRecognitionEndsTheSessionAndReconnects()
        {
            TestEnv.Init();
            // Deleting microphone.wav leaves the recogniser with no audio to read.
            File.Delete(TestEnv.File("microphone.wav"));
            DataStorage data = new DataStorage();
            SpeechManager_Azure speech = new SpeechManager_Azure(data);
            // LanguageID is changed after construction, so the check below shows the rebuilt
            // recogniser picked up the new value.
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
        public void AtisVoiceIsFemaleBelowDigitFourAndMaleOtherwise()
        {
            TestEnv.Init();
            DataStorage data = new DataStorage();
            PrinoTo.SoundMgr_ATIS atis = new PrinoTo.SoundMgr_ATIS(data, data.MasterLog, true);
            // First throws if no female en-US voice is installed, failing the test before any
            // comparison.
            string female = new SpeechSynthesizer().GetInstalledVoices(new System.Globalization.CultureInfo("en-US"))
                .First(v => v.VoiceInfo.Gender == VoiceGender.Female).VoiceInfo.Name;

            // A voice is known by what it speaks: the same voice gives the same WAV. One case a branch.
            Func<Action<SpeechSynthesizer>, byte[]> spoken = choose =>
            {
                SpeechSynthesizer synth = new SpeechSynthesizer();
                choose(synth);
                using (MemoryStream stream = new MemoryStream())
                {
                    synth.SetOutputToWaveStream(stream);
                    // Every call speaks the same word, so only the voice can make the bytes
                    // differ.
                    synth.Speak("one");
                    return stream.ToArray();
                }
            };
            byte[] femaleWav = spoken(s => s.SelectVoice(female));
            // SelectVoiceByGender must return true for both frequencies, and only 121.25 may match
            // the female voice's bytes.
            Assert.Equal(femaleWav, spoken(s => Assert.True(atis.SelectVoiceByGender(s, "121.25"))));
            Assert.NotEqual(femaleWav, spoken(s => Assert.True(atis.SelectVoiceByGender(s, "128.55"))));
        }
    }
}
