using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NAudio.Utils;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Xunit;

namespace WelroVio.Tests
{
    /// <summary>
    /// J3's recording, J11's sound effects and the radio players' rules, through SpeechManager and
    /// SoundManager as the program makes them. What was played is read back from speaker/.
    /// </summary>
    public class AudioTests
    {
        // J3: the push-to-talk recording becomes HoldAudio.wav, an MP3 and its Base64.
        [Fact]
        public void Ptt_RecordingBecomesWavMp3AndBase64()
        {
            TestEnv.Init();
            GC.Collect();   // earlier tests' recorders delete HoldAudio.* when they are finalized
            GC.WaitForPendingFinalizers();
            // A 22.05 kHz stereo microphone, recorded as 8 kHz mono and boosted four times.
            WaveFileWriter.CreateWaveFile(TestEnv.File("microphone.wav"), Tone(22050, 2, 0.05, 2.0).ToWaveProvider16());
            DataStorage data = new DataStorage();
            SpeechManager speech = data.ExpSpeech ? (SpeechManager)new SpeechManager_Windows(data) : new SpeechManager_Azure(data);

            Stopwatch held = new Stopwatch();
            try
            {
                speech.StartRecording(1, "118.300");
                held.Start();
                Thread.Sleep(800);
                held.Stop();
                speech.StopRecording();
            }
            finally
            {
                File.Delete(TestEnv.File("microphone.wav"));
            }

            TimeSpan recorded;
            using (WaveFileReader wav = new WaveFileReader(TestEnv.File(speech.GetAudioWav)))
            {
                Assert.Equal(8000, wav.WaveFormat.SampleRate);
                Assert.Equal(1, wav.WaveFormat.Channels);
                recorded = wav.TotalTime;
                Assert.True(recorded.Ticks > held.Elapsed.Ticks / 2, "the whole hold is recorded");
                Assert.InRange(Rms(wav), 0.11, 0.17);   // 0.2 / sqrt(2)
            }

            byte[] mp3 = Convert.FromBase64String(speech.GetBase64);
            Assert.Equal(speech.GetMP3MemoryStream.ToArray(), mp3);
            Assert.Equal(mp3, File.ReadAllBytes(TestEnv.File(speech.GetAudioMP3)));   // the saved MP3 is the one sent
            string decoded = TestEnv.File("decoded.mp3");
            File.WriteAllBytes(decoded, mp3);
            using (Mp3FileReader reader = new Mp3FileReader(decoded))
            {
                Assert.Equal(8000, reader.WaveFormat.SampleRate);
                Assert.Equal(1, reader.WaveFormat.Channels);
                // MP3 frames round the length up by a little, never by half.
                Assert.True(reader.TotalTime >= recorded && reader.TotalTime.Ticks < recorded.Ticks * 3 / 2, "the MP3 holds the recording");
            }
        }

        // J11: mic click and ground-loop hum through SoundManager and SoundMgr_Standard.
        [Fact]
        public void SoundEffects_PlayToTheSpeaker()
        {
            SoundManager sound = NewSoundManager(out HashSet<string> before);
            string loop = Path.Combine(TestEnv.File("Resources"), "Audio", "ground_loop.wav");
            double click = MainFormTests.Wav(Path.Combine(TestEnv.File("Resources"), "Audio", "squelch_burst.wav")).Seconds;
            double pass = MainFormTests.Wav(loop).Seconds;

            sound.PlayMic_Squelch();
            Assert.True(sound.IsWavPlaying());
            Wait(() => !sound.IsWavPlaying());

            // The hum loops while held: it is let go once the speaker has played more than one pass.
            sound.StartPlay_GroundLoop();
            Wait(() => NewPaths(before).Count == 2 && new FileInfo(NewPaths(before)[1]).Length > new FileInfo(loop).Length);
            sound.Stop_GroundLoop();
            Wait(() => Finished(before, 2));

            List<(int Rate, double Seconds)> played = NewFiles(before);
            Assert.Equal(11025, played[0].Rate);                  // squelch_burst.wav, once and whole
            Assert.Equal(click, played[0].Seconds, 2);
            Assert.Equal(11025, played[1].Rate);                  // ground_loop.wav, looped until stopped
            Assert.True(played[1].Seconds > pass);
        }

        // J11: the standard player's own squelch burst is heard whole, not stopped as it starts.
        [Fact]
        public void StandardPlayerSquelch_PlaysWhole()
        {
            TestEnv.Init();
            DataStorage data = new DataStorage();
            SoundMgr_Standard player = new SoundMgr_Standard(data, data.MasterLog);
            HashSet<string> before = new HashSet<string>(MainFormTests.Speaker());
            double click = MainFormTests.Wav(Path.Combine(TestEnv.File("Resources"), "Audio", "squelch_burst.wav")).Seconds;

            player.PlayMic_Squelch();
            Wait(() => Finished(before, 1));
            Assert.Equal(click, NewFiles(before).Single().Seconds, 2);
        }

        // J3: while the transmit lock is set, radio audio is dropped, not kept for later.
        [Fact]
        public void UrlAudio_DroppedWhileTransmitting()
        {
            using (AudioServer server = new AudioServer())
            {
                string dropped = server.Add("dropped.wav", 11025, 0.5);
                string reply = server.Add("reply.wav", 16000, 0.5);
                SoundManager sound = NewSoundManager(out HashSet<string> before);

                sound.Transmitter_Lock(true, 1);
                sound.PlayAudio_URL(1, "121.500", dropped, "");
                sound.Transmitter_Lock(false, 1);

                // The next audio on the radio is the only one heard.
                sound.PlayAudio_URL(1, "118.300", reply, "");
                Assert.Equal("118.300", sound.GetFrequency(1));
                Wait(() => NewFileCount(before) == 1 && sound.GetFrequency(1) == "");
                Assert.Equal(16000, NewFiles(before).Single().Rate);
            }
        }

        // J4: ATC audio cancels the chatter queued on its radio, the one playing included.
        [Fact]
        public void UrlAudio_AtcCancelsQueuedChatter()
        {
            using (AudioServer server = new AudioServer())
            {
                double chatterSeconds = 3.0, atcSeconds = 0.5;
                string chatter1 = server.Add("chatter1.wav", 8000, chatterSeconds);
                string chatter2 = server.Add("chatter2.wav", 11025, 0.5);
                string atc = server.Add("atc.wav", 16000, atcSeconds);
                SoundManager sound = NewSoundManager(out HashSet<string> before);

                sound.PlayAudio_URL(1, "121.500", chatter1, "chatter: N123AB ready to taxi");
                sound.PlayAudio_URL(1, "121.500", chatter2, "chatter: N456CD holding short");
                Wait(() => NewFileCount(before) == 1);
                sound.PlayAudio_URL(1, "118.300", atc, "");
                Wait(() => NewFileCount(before) == 2);
                Wait(() => sound.GetFrequency(1) == "");

                List<(int Rate, double Seconds)> played = NewFiles(before);
                Assert.Equal(2, played.Count);
                Assert.Equal(8000, played[0].Rate);
                Assert.True(played[0].Seconds < chatterSeconds, "the playing chatter is cut short");
                Assert.Equal(16000, played[1].Rate);              // the second chatter never plays
                Assert.Equal(atcSeconds, played[1].Seconds, 2);
            }
        }

        // J4: a radio stopped again and again while its worker drops the cancelled items: the
        // queue never changes under the stop, and the worker empties it.
        [Fact]
        public void UrlAudio_StoppedWhileTheWorkerDropsCancelledItems()
        {
            using (AudioServer server = new AudioServer())
            {
                string chatter = server.Add("chatter.wav", 8000, 0.5);
                TestEnv.Init();
                DataStorage data = new DataStorage();
                // COM1's player, as SoundManager makes it.
                PrinoTo.SoundMgr_URL radio = new PrinoTo.SoundMgr_URL(1, data, data.MasterLog);
                for (int i = 0; i < 8; i++) radio.PlayAudio(1, "121.500", chatter, "chatter: N123AB ready to taxi");
                // Stopped over and over, with no pause, until the worker has dropped them all.
                Wait(() =>
                {
                    for (int i = 0; i < 100000 && radio.IsURLAudioPlaying(); i++) radio.StopAudio(1);
                    return !radio.IsURLAudioPlaying();
                });
            }
        }

        // ---- helpers ----------------------------------------------------------------------

        private static string Speaker { get { return TestEnv.File("speaker"); } }

        /// <summary>A SoundManager as the program makes it, once its priming sound has played.</summary>
        private static SoundManager NewSoundManager(out HashSet<string> before)
        {
            TestEnv.Init();
            DataStorage data = new DataStorage();
            SoundManager sound = new SoundManager(data, data.MasterLog);
            Wait(() => !sound.IsWavPlaying());
            before = new HashSet<string>(Directory.Exists(Speaker) ? Directory.GetFiles(Speaker) : new string[0]);
            return sound;
        }

        private static int NewFileCount(HashSet<string> before)
        {
            return Directory.Exists(Speaker) ? Directory.GetFiles(Speaker).Count(f => !before.Contains(f)) : 0;
        }

        /// <summary>The files played since, in the order they were started.</summary>
        private static List<string> NewPaths(HashSet<string> before)
        {
            return MainFormTests.Speaker().Where(f => !before.Contains(f)).ToList();
        }

        private static List<(int Rate, double Seconds)> NewFiles(HashSet<string> before)
        {
            return NewPaths(before).Select(MainFormTests.Wav).ToList();
        }

        /// <summary>n files played since, each closed.</summary>
        private static bool Finished(HashSet<string> before, int n)
        {
            List<(int Rate, double Seconds)> played = NewFiles(before);
            return played.Count == n && played.All(p => p.Seconds > 0);
        }

        private static void Wait(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(20);
            }
        }

        private static ISampleProvider Tone(int rate, int channels, double gain, double seconds)
        {
            return new SignalGenerator(rate, channels) { Frequency = 440, Gain = gain }.Take(TimeSpan.FromSeconds(seconds));
        }

        private static double Rms(WaveStream stream)
        {
            ISampleProvider samples = stream.ToSampleProvider();
            float[] buffer = new float[4096];
            double sum = 0;
            long count = 0;
            int read;
            while ((read = samples.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < read; i++) sum += buffer[i] * buffer[i];
                count += read;
            }
            return Math.Sqrt(sum / Math.Max(1, count));
        }

        /// <summary>Serves WAV tones on loopback, as the ATC server serves reply audio.</summary>
        private class AudioServer : IDisposable
        {
            private readonly HttpListener m_listener = new HttpListener();
            private readonly Dictionary<string, byte[]> m_files = new Dictionary<string, byte[]>();
            private readonly string m_prefix;

            public AudioServer()
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                m_prefix = "http://127.0.0.1:" + port + "/";
                m_listener.Prefixes.Add(m_prefix);
                m_listener.Start();
                new Thread(Serve) { IsBackground = true }.Start();
            }

            public string Add(string name, int rate, double seconds)
            {
                MemoryStream ms = new MemoryStream();
                using (WaveFileWriter w = new WaveFileWriter(new IgnoreDisposeStream(ms), new WaveFormat(rate, 16, 1)))
                {
                    byte[] pcm = new byte[(int)(rate * seconds) * 2];
                    int n = Tone(rate, 1, 0.2, seconds).ToWaveProvider16().Read(pcm, 0, pcm.Length);
                    w.Write(pcm, 0, n);
                }
                lock (m_files) m_files[name] = ms.ToArray();
                return m_prefix + "audio/" + name;
            }

            private void Serve()
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext c = m_listener.GetContext();
                        byte[] body;
                        lock (m_files) m_files.TryGetValue(Path.GetFileName(c.Request.Url.AbsolutePath), out body);
                        c.Response.StatusCode = body == null ? 404 : 200;
                        c.Response.ContentType = "audio/wav";
                        if (body != null) c.Response.OutputStream.Write(body, 0, body.Length);
                        c.Response.Close();
                    }
                }
                catch (Exception)
                {
                    // the listener was stopped
                }
            }

            public void Dispose()
            {
                m_listener.Stop();
                m_listener.Close();
            }
        }
    }
}
