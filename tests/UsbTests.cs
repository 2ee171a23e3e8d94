using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace WelroVio.Tests
{
    /// <summary>
    /// J9: game-controller buttons, held in controllers.txt, drive the events MainForm hooks.
    /// </summary>
    public class UsbTests
    {
        /// <summary>
        /// A controller button assigned to radio PTT in its .dat keys the main window's radio:
        /// held, the window records; released, the recording ends and the transmission waits for
        /// its reply.
        /// </summary>
        [Fact]
        public void J9_ControllerButtonKeysTheRadioThroughTheWindow()
        {
            TestEnv.Init();
            // A closed loopback port: the request sent on release goes nowhere outside; no automatic requests.
            File.WriteAllText(new DataStorage().GetFilePath("config.ini"), "PRIMARY_URL=http://127.0.0.1:9\nINDEX_SVR_URL=0\nDATA_INTERVAL=3600\n");
            File.WriteAllText(TestEnv.File("simulator.txt"), MainFormTests.Aircraft + "COM ACTIVE FREQUENCY:1=119.900\n");
            Guid guid = Guid.NewGuid();
            File.WriteAllLines(DatPath(guid), new[] { "10  Stick", guid.ToString(), "3:1" });
            Controllers(guid, "Joystick", "");

            MainForm form = new MainForm();
            SpeechManager speech = form.m_speechManager;
            try
            {
                MainFormTests.Ticks(form, 3);
                Controllers(guid, "Joystick", "3");
                Assert.True(TestEnv.WaitFor(() => speech.IsRecording, 5));
                Controllers(guid, "Joystick", "");
                Assert.True(TestEnv.WaitFor(() => !speech.IsRecording && form.TransmitLock == 1, 5));
                // The request finds no server; the window says so before it closes.
                Assert.True(TestEnv.WaitFor(() => form.txtATC.Text.Contains("No Response") && !form.m_soundManager.IsWavPlaying(), 15));
            }
            finally
            {
                form.Dispose();
                Stop(form.m_usbManager);
            }
        }

        /// <summary>
        /// Assigned buttons raise the intercom PTT, intercom switch and top-most toggle events.
        /// </summary>
        [Fact]
        public void AssignedButtonsDriveIntercomAndTopMost()
        {
            TestEnv.Init();
            Guid guid = Guid.NewGuid();
            // The .dat the user writes: name, GUID, then "button:type" lines.
            File.WriteAllLines(DatPath(guid), new[] { "10  Stick", guid.ToString(), "6:2", "7:3", "9:6" });
            Controllers(guid, "Joystick", "");

            USBDeviceManager usb = new USBDeviceManager(new DataStorage().MasterLog);
            ConcurrentQueue<string> events = new ConcurrentQueue<string>();
            usb.Event_PTTIntercom += (b) => events.Enqueue("IC " + b);
            usb.Event_SWTIntercom += (f, s, b) => events.Enqueue(string.Format("ICSW {0} {1} {2}", f, s, b));
            usb.Event_SWTTopMost += (i, b) => events.Enqueue(string.Format("TM {0} {1}", i, b));
            try
            {
                Controllers(guid, "Joystick", "6 7 9");
                List<string> got = Take(events, 3);
                got.Sort();
                Assert.Equal(new[] { "IC True", "ICSW 1 3 True", "TM 6 True" }, got);
            }
            finally
            {
                Stop(usb);
            }
        }

        /// <summary>A mouse's first two buttons are never read, its third is.</summary>
        [Fact]
        public void MouseSkipsFirstTwoButtons()
        {
            TestEnv.Init();
            Guid guid = Guid.NewGuid();
            File.WriteAllLines(DatPath(guid), new[] { "10  USB Mouse", guid.ToString(), "1:1", "2:1" });
            Controllers(guid, "Mouse", "");

            USBDeviceManager usb = new USBDeviceManager(new DataStorage().MasterLog);
            ConcurrentQueue<string> events = new ConcurrentQueue<string>();
            usb.Event_PTTChanged += (b) => events.Enqueue("PTT " + b);
            try
            {
                USBDeviceObject dev = Assert.Single(usb.GetDeviceList());
                Controllers(guid, "Mouse", "0 1 2");
                WaitDown(dev, 2, true);
                int type;
                Assert.False(dev.IsButtonDown(1, out type));
                Assert.Equal(new[] { "PTT True" }, Take(events, 1));
                Assert.Empty(events);
            }
            finally
            {
                Stop(usb);
            }
        }

        private static string DatPath(Guid guid)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelroVio");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, guid + ".dat");
        }

        private static void Controllers(Guid guid, string type, string held)
        {
            File.WriteAllText(TestEnv.File("controllers.txt"), string.Format("{0} | {1} | {2} | {3}\n", guid, type, type == "Mouse" ? "USB Mouse" : "Stick", held));
        }

        /// <summary>The next n events, failing after 3 s.</summary>
        private static List<string> Take(ConcurrentQueue<string> events, int n)
        {
            List<string> got = new List<string>();
            DateTime end = DateTime.Now.AddSeconds(3);
            string e;
            while (got.Count < n && DateTime.Now < end)
            {
                if (events.TryDequeue(out e)) got.Add(e);
                else Thread.Sleep(20);
            }
            return got;
        }

        private static void WaitDown(USBDeviceObject dev, int index, bool down)
        {
            int type;
            DateTime end = DateTime.Now.AddSeconds(3);
            while (dev.IsButtonDown(index, out type) != down && DateTime.Now < end) Thread.Sleep(20);
            Assert.Equal(down, dev.IsButtonDown(index, out type));
        }

        /// <summary>Ends the scanner threads (nothing assigned stops them) and removes the controllers.</summary>
        private static void Stop(USBDeviceManager usb)
        {
            foreach (USBDeviceObject dev in usb.GetDeviceList())
            {
                dev.ButtonReset();
                dev.Restart_Scanner();
            }
            File.Delete(TestEnv.File("controllers.txt"));
        }
    }
}
