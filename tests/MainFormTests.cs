using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Xunit;

namespace WelroVio.Tests
{
    /// <summary>
    /// The jobs through the main window as the program builds it: the timer is ticked by hand and
    /// the simulator is simulator.txt in the program folder.
    /// </summary>
    public class MainFormTests
    {
        internal const string Aircraft = "PLANE LATITUDE=47.45\nPLANE LONGITUDE=-122.30\nCOM TRANSMIT:1=1\nCOM RECEIVE:1=1\nCOM RECEIVE:2=1\n";
        /// <summary>A closed port on this machine: requests fail at once instead of going out.</summary>
        internal const string ClosedServer = "http://127.0.0.1:9";

        internal static void Fly(string lines)
        {
            File.WriteAllText(TestEnv.File("simulator.txt"), Aircraft + lines.Replace(';', '\n'));
        }

        internal static MainForm Start(string lines)
        {
            TestEnv.Init();
            File.WriteAllText(new DataStorage().GetFilePath("config.ini"), "PRIMARY_URL=" + ClosedServer + "\nINDEX_SVR_URL=0\n");
            if (lines == null) File.Delete(TestEnv.File("simulator.txt"));
            else Fly(lines);
            MainForm form = new MainForm();
            form.timerMain.Stop();   // ticked by hand: each Ticks(form, 10) is one pass of the radio checks
            Ticks(form, 3);
            return form;
        }

        internal static void Ticks(MainForm form, int count)
        {
            for (int i = 0; i < count; i++) form.timerMain_Tick(null, EventArgs.Empty);
        }

        /// <summary>The speaker files in the order they were started.</summary>
        internal static string[] Speaker()
        {
            string folder = TestEnv.File("speaker");
            if (!Directory.Exists(folder)) return new string[0];
            return Directory.GetFiles(folder).OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f).Split('_').Last())).ToArray();
        }

        /// <summary>A speaker file's sample rate (0 before its header is on disk), and its seconds once it is finished (-1 while it plays).</summary>
        internal static (int Rate, double Seconds) Wav(string file)
        {
            using (FileStream s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                byte[] h = new byte[28];
                if (s.Read(h, 0, h.Length) < h.Length) return (0, -1);
                if (BitConverter.ToInt32(h, 4) == 0) return (BitConverter.ToInt32(h, 24), -1);
                s.Position = 0;
                using (WaveFileReader r = new WaveFileReader(s)) return (r.WaveFormat.SampleRate, r.TotalTime.TotalSeconds);
            }
        }

        /// <summary>Waits until every speaker file is finished: nothing plays into the next test.</summary>
        internal static bool Quiet()
        {
            return TestEnv.WaitFor(() => Speaker().All(f => Wav(f).Seconds >= 0));
        }

        [Fact]
        public void StartsWithoutSimulatorAndLinksOnARetry()
        {
            TestEnv.Init();
            DataStorage saved = new DataStorage();
            saved.EMail = "pilot@example.com";
            saved.Password = "pw";
            saved.PrimaryURL = ClosedServer;
            saved.SaveUserSettings();
            File.Delete(TestEnv.File("simulator.txt"));

            using (MainForm form = new MainForm())
            {
                Assert.Equal("pilot@example.com", form.txtEmail.Text);
                Ticks(form, 10);
                Assert.Contains("not running", form.lblStatus.Text);

                Fly("COM ACTIVE FREQUENCY:1=119.900;COM ACTIVE FREQUENCY:2=121.300;TRANSPONDER CODE:1=775;TRANSPONDER STATE:1=4");
                Ticks(form, 126);
                Assert.True(form.simConnection.IsConnected);
                Ticks(form, 10);
                Assert.Contains("linked", form.lblStatus.Text);
                Assert.Contains("COM1 119.900 ON", form.lblStatus.Text);
                Assert.Contains("COM2 121.300 ON", form.lblStatus.Text);
                Assert.Contains("XPDR 0775 ALT", form.lblStatus.Text);
            }
        }

        [Fact]
        public void CredentialsEnteredInTheWindowAreSavedAtClose()
        {
            MainForm form = Start(null);
            form.txtEmail.Text = "pilot@example.com";
            form.txtPassword.Text = "pw";
            form.Close();
            DataStorage next = new DataStorage();
            Assert.Equal("pilot@example.com", next.EMail);
            Assert.Equal("pw", next.Password);
        }

        /// <summary>Waits until a speech pass of a broadcast started since the given files is playing.</summary>
        private static bool AtisSpeaking(string[] before)
        {
            return TestEnv.WaitFor(() => Speaker().Except(before).Any(f => Wav(f).Rate == 22050 && Wav(f).Seconds < 0));
        }

        [Fact]
        public void AtisPlaysOneBroadcastAtATimeWhenTunedAndNoneWhileTransmitting()
        {
            using (MainForm form = Start("COM ACTIVE FREQUENCY:1=119.900;COM ACTIVE FREQUENCY:2=121.300"))
            {
                string json = "{\"KSEA\":{\"atis_text\":\"KSEA information Alpha\",\"atis_phonetic\":\"Seattle information alpha\",\"atis_distance\":\"3\",\"atis_frequency\":[\"118.000\"]}," +
                    "\"KBFI\":{\"atis_text\":\"KBFI information Bravo\",\"atis_phonetic\":\"Boeing bravo\",\"atis_distance\":\"3\",\"atis_frequency\":[\"127.750\"]}}";
                form.m_ATISManager.Load(System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>>(json));

                // Tuned while the radio is keyed: nothing starts and nothing is shown until the release.
                form.RadioPTT(true);
                Fly("COM ACTIVE FREQUENCY:1=119.900;COM ACTIVE FREQUENCY:2=118.000");
                Ticks(form, 20);
                Assert.False(form.m_soundManager.IsATISPlaying(out _));
                form.RadioPTT(false);
                string[] before = Speaker();
                Ticks(form, 10);
                Assert.True(form.m_soundManager.IsATISPlaying(out int iCom));
                Assert.Equal(2, iCom);
                Assert.Single(form.txtATC.Lines, l => l.StartsWith("ATIS KSEA"));
                Assert.Contains("ATIS KSEA [118.000]: KSEA information Alpha", form.txtATC.Text);

                // Retuned straight to the other broadcast while the first speaks: the pass that stops
                // it starts none; the next, once it has ended, starts the new one.
                Assert.True(AtisSpeaking(before));
                Fly("COM ACTIVE FREQUENCY:1=119.900;COM ACTIVE FREQUENCY:2=127.750");
                Ticks(form, 10);
                Assert.False(form.m_soundManager.IsATISPlaying(out _));
                Assert.True(Quiet());
                before = Speaker();
                Ticks(form, 10);
                Assert.True(form.m_soundManager.IsATISPlaying(out iCom));
                Assert.Equal("127.750", form.m_soundManager.ATIS_Frequency);
                Assert.Contains("ATIS KBFI [127.750]: KBFI information Bravo", form.txtATC.Text);

                // Only the new broadcast plays: each speech pass since is its text, as long as its first.
                Func<double[]> passes = () => Speaker().Except(before).Select(Wav).Where(w => w.Rate == 22050 && w.Seconds >= 0).Select(w => w.Seconds).ToArray();
                Assert.True(TestEnv.WaitFor(() => passes().Length >= 2, 20));
                Assert.All(passes(), p => Assert.Equal(passes()[0], p, 2));

                // Retuned off the broadcasts: it stops.
                Assert.True(AtisSpeaking(before = Speaker()));
                Fly("COM ACTIVE FREQUENCY:1=119.900;COM ACTIVE FREQUENCY:2=121.300");
                Ticks(form, 10);
                Assert.False(form.m_soundManager.IsATISPlaying(out _));
                Assert.True(Quiet());
            }
        }

        /// <summary>The broadcasts of KSEA on 118.000 and KBFI on 127.750, 3 NM away.</summary>
        private static void LoadBroadcasts(MainForm form)
        {
            string json = "{\"KSEA\":{\"atis_text\":\"KSEA information Alpha\",\"atis_phonetic\":\"Seattle information alpha\",\"atis_distance\":\"3\",\"atis_frequency\":[\"118.000\"]}," +
                "\"KBFI\":{\"atis_text\":\"KBFI information Bravo\",\"atis_phonetic\":\"Boeing bravo\",\"atis_distance\":\"3\",\"atis_frequency\":[\"127.750\"]}}";
            form.m_ATISManager.Load(System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>>(json));
        }

        [Fact]
        public void AtisRetunedBetweenPassesGoesOnWithTheNewBroadcastOnly()
        {
            using (MainForm form = Start("COM ACTIVE FREQUENCY:1=119.900;COM ACTIVE FREQUENCY:2=118.000"))
            {
                LoadBroadcasts(form);
                string[] before = Speaker();
                Ticks(form, 10);

                // Retuned once a pass has ended, before the next: the pass that stops the first
                // broadcast and the one that starts the second come one right after the other.
                Assert.True(TestEnv.WaitFor(() => Speaker().Except(before).Any(f => Wav(f).Rate == 22050 && Wav(f).Seconds >= 0)));
                Fly("COM ACTIVE FREQUENCY:1=119.900;COM ACTIVE FREQUENCY:2=127.750");
                Ticks(form, 20);
                Assert.Equal("127.750", form.m_soundManager.ATIS_Frequency);

                // Each speech pass since is the new broadcast's, as long as its first.
                before = Speaker();
                Func<double[]> passes = () => Speaker().Except(before).Select(Wav).Where(w => w.Rate == 22050 && w.Seconds >= 0).Select(w => w.Seconds).ToArray();
                Assert.True(TestEnv.WaitFor(() => passes().Length >= 2, 20));
                Assert.All(passes(), p => Assert.Equal(passes()[0], p, 2));

                // Once it stops, every pass has let go of its static file.
                Fly("COM ACTIVE FREQUENCY:1=119.900;COM ACTIVE FREQUENCY:2=121.300");
                Ticks(form, 10);
                Assert.True(Quiet());
                File.Open(Path.Combine(TestEnv.File("Resources"), "Audio", "static_1.mp3"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            }
        }

        [Fact]
        public void AtisOnTheKeyedRadioRetunedWhileMutedEndsAndTheNextIsHeard()
        {
            using (MainForm form = Start("COM ACTIVE FREQUENCY:1=118.000;COM ACTIVE FREQUENCY:2=121.300"))
            {
                LoadBroadcasts(form);
                string[] before = Speaker();
                Ticks(form, 10);
                Assert.True(AtisSpeaking(before));

                // Keyed on COM1, the broadcast there is muted; retuned while keyed, it ends.
                form.RadioPTT(true);
                Fly("COM ACTIVE FREQUENCY:1=119.900;COM ACTIVE FREQUENCY:2=121.300");
                Ticks(form, 10);
                Assert.False(form.m_soundManager.IsATISPlaying(out _));
                form.RadioPTT(false);
                Assert.True(Quiet());

                // Tuned back after the release, the broadcast is heard again.
                Fly("COM ACTIVE FREQUENCY:1=118.000;COM ACTIVE FREQUENCY:2=121.300");
                Ticks(form, 10);
                Assert.True(AtisSpeaking(before = Speaker()));
                Fly("COM ACTIVE FREQUENCY:1=119.900;COM ACTIVE FREQUENCY:2=121.300");
                Ticks(form, 10);
                Assert.True(Quiet());
            }
        }

        [Fact]
        public void RadioAudioStopsWhenItsSpeakerGoesOffOrItIsRetuned()
        {
            using (MainForm form = Start("COM ACTIVE FREQUENCY:1=119.900"))
            {
                string tone = TestEnv.File("tone.wav");
                WaveFileWriter.CreateWaveFile16(tone, new SignalGenerator(8000, 1).Take(TimeSpan.FromSeconds(5)));
                foreach (string change in new[] { "COM ACTIVE FREQUENCY:1=119.900;COM RECEIVE:1=0", "COM ACTIVE FREQUENCY:1=120.500" })
                {
                    Fly("COM ACTIVE FREQUENCY:1=119.900");
                    Ticks(form, 10);
                    string[] before = Speaker();
                    form.m_soundManager.PlayAudio_URL(1, "119.900", tone, "text");
                    Assert.True(TestEnv.WaitFor(() => Speaker().Except(before).Any(f => Wav(f).Rate == 8000)));

                    // Cut short: its file ends before the tone's five seconds.
                    Fly(change);
                    Ticks(form, 10);
                    Assert.True(TestEnv.WaitFor(() => form.m_soundManager.GetFrequency(1) == ""));
                    Assert.True(Quiet());
                    Assert.InRange(Wav(Speaker().Except(before).Single(f => Wav(f).Rate == 8000)).Seconds, 0, 4.9);
                }
            }
        }

        [Fact]
        public void IntercomFollowsTheAircraftUntilTouchedAndTheControllerSwitches()
        {
            using (MainForm form = Start("INTERCOM SYSTEM ACTIVE=1"))
            {
                Ticks(form, 10);
                Assert.Equal("ON", form.m_dataManager.Intercom);
                Assert.True(form.chkIntercom.Checked);

                form.chkIntercom.Checked = false;
                Assert.Equal("OFF", form.m_dataManager.Intercom);
                Assert.Equal(2, form.m_dataManager.IntercomControl);
                Ticks(form, 10);
                Assert.Equal("OFF", form.m_dataManager.Intercom);

                // A toggle flips on each press and ignores the release; a switch follows its state.
                form.IntercomSwitch((int)USBDeviceObject.DEF_TYPE.IToggle, true);
                form.IntercomSwitch((int)USBDeviceObject.DEF_TYPE.IToggle, false);
                Assert.True(form.m_dataManager.Intercom_bool);
                form.IntercomSwitch((int)USBDeviceObject.DEF_TYPE.ISwitch, false);
                Assert.False(form.chkIntercom.Checked);

                form.TopMostSwitch((int)USBDeviceObject.DEF_TYPE.TMswitch, true);
                Assert.True(form.TopMost && form.m_dataManager.TopMost);
                form.TopMostSwitch((int)USBDeviceObject.DEF_TYPE.TMtoggle, true);
                Assert.False(form.TopMost || form.m_dataManager.TopMost);
            }
        }

        [Fact]
        public void PressIsRefusedWithTheBuzzerWhileATransmissionAwaitsItsReply()
        {
            using (MainForm form = Start("COM ACTIVE FREQUENCY:1=119.900"))
            {
                int ms = SpeechTests.SpeakIntoMicrophone("radio check");
                form.RadioPTT(true);
                Thread.Sleep(ms);   // held while the words are said
                form.RadioPTT(false);
                Assert.Equal(1, form.TransmitLock);

                // Pressed and released again while the words are recognised: the press is refused
                // with the buzzer (buzz.mp3), the release does nothing, and the transmission goes on
                // (to a closed port here: no reply, so the lock stays).
                string[] before = Speaker();
                form.RadioPTT(true);
                form.RadioPTT(false);
                Assert.True(TestEnv.WaitFor(() => Speaker().Except(before).Any(f => Wav(f).Rate == 44100)));
                Assert.True(TestEnv.WaitFor(() => form.txtATC.Text.Contains("No Response"), 20));
                Assert.Equal(1, form.TransmitLock);
                Assert.True(Quiet());
            }
        }

        [Fact]
        public void UnderACommaCultureFrequenciesKeepTheirPointAndTheRegionNamesTheCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
            try
            {
                using (MainForm form = Start("COM ACTIVE FREQUENCY:1=119.900;COM ACTIVE FREQUENCY:2=118.000"))
                {
                    Ticks(form, 10);
                    Assert.Contains("COM2 118.000 ON", form.lblStatus.Text);
                    Assert.StartsWith("fr-FR ", form.m_dataManager.Region);
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
