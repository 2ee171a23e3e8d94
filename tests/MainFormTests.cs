using System;
using System.IO;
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

        internal static void Fly(string lines)
        {
            File.WriteAllText(TestEnv.File("simulator.txt"), Aircraft + lines.Replace(';', '\n'));
        }

        internal static MainForm Start(string lines)
        {
            TestEnv.Init();
            File.Delete(new DataStorage().GetFilePath("config.ini"));
            if (lines == null) File.Delete(TestEnv.File("simulator.txt"));
            else Fly(lines);
            MainForm form = new MainForm();
            Ticks(form, 3);
            return form;
        }

        internal static void Ticks(MainForm form, int count)
        {
            for (int i = 0; i < count; i++) form.timerMain_Tick(null, EventArgs.Empty);
        }

        [Fact]
        public void StartsWithoutSimulatorAndLinksOnARetry()
        {
            TestEnv.Init();
            DataStorage saved = new DataStorage();
            saved.EMail = "pilot@example.com";
            saved.Password = "pw";
            saved.SaveUserSettings();
            File.Delete(TestEnv.File("simulator.txt"));

            using (MainForm form = new MainForm())
            {
                Assert.Equal("pilot@example.com", form.txtEmail.Text);
                Ticks(form, 10);
                Assert.Contains("not running", form.lblStatus.Text);

                Fly("COM ACTIVE FREQUENCY:1=119.900;COM ACTIVE FREQUENCY:2=121.300");
                Ticks(form, 126);
                Assert.True(form.simConnection.IsConnected);
                Ticks(form, 10);
                Assert.Contains("linked", form.lblStatus.Text);
                Assert.Contains("COM1 119.900 ON", form.lblStatus.Text);
                Assert.Contains("COM2 121.300 ON", form.lblStatus.Text);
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

        [Fact]
        public void AtisPlaysWhenTunedAndStopsOnRetune()
        {
            using (MainForm form = Start("COM ACTIVE FREQUENCY:1=119.900;COM ACTIVE FREQUENCY:2=121.300"))
            {
                string json = "{\"KSEA\":{\"atis_text\":\"KSEA information Alpha\",\"atis_phonetic\":\"Seattle information alpha\",\"atis_distance\":\"3\",\"atis_frequency\":[\"118.000\"]}}";
                form.m_ATISManager.Load(System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>>(json));
                Ticks(form, 10);
                Assert.False(form.m_soundManager.IsATISPlaying(out _));

                Fly("COM ACTIVE FREQUENCY:1=119.900;COM ACTIVE FREQUENCY:2=118.000");
                Ticks(form, 10);
                Assert.True(form.m_soundManager.IsATISPlaying(out int iCom));
                Assert.Equal(2, iCom);
                Assert.Contains("ATIS KSEA [118.000]: KSEA information Alpha", form.txtATC.Text);

                Fly("COM ACTIVE FREQUENCY:1=119.900;COM ACTIVE FREQUENCY:2=121.300");
                Ticks(form, 10);
                Assert.True(TestEnv.WaitFor(() => !form.m_soundManager.IsATISPlaying(out _), 3));
            }
        }

        [Fact]
        public void RadioAudioStopsWhenItsSpeakerGoesOff()
        {
            using (MainForm form = Start("COM ACTIVE FREQUENCY:1=119.900"))
            {
                string tone = TestEnv.File("tone.wav");
                WaveFileWriter.CreateWaveFile16(tone, new SignalGenerator(8000, 1).Take(TimeSpan.FromSeconds(5)));
                form.m_soundManager.PlayAudio_URL(1, "119.900", tone, "text");
                Assert.True(TestEnv.WaitFor(() => form.m_soundManager.GetFrequency(1) == "119.900", 2));

                Fly("COM ACTIVE FREQUENCY:1=119.900;COM RECEIVE:1=0");
                Ticks(form, 10);
                Assert.True(TestEnv.WaitFor(() => form.m_soundManager.GetFrequency(1) == "", 2));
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
        public void PressIsRefusedWithTheBuzzerWhileAReplyIsAwaited()
        {
            using (MainForm form = Start("COM ACTIVE FREQUENCY:1=119.900"))
            {
                string speaker = TestEnv.File("speaker");
                Thread.Sleep(1000);
                int before = Directory.Exists(speaker) ? Directory.GetFiles(speaker).Length : 0;

                form.TransmitLock = 1;
                form.RadioPTT(true);
                Assert.True(TestEnv.WaitFor(() => Directory.GetFiles(speaker).Length == before + 1, 2));
                Thread.Sleep(600);
                Assert.Equal(before + 1, Directory.GetFiles(speaker).Length);
                form.RadioPTT(false);
                Assert.Equal(1, form.TransmitLock);
            }
        }
    }
}
