using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using AtcServer;
using Xunit;

namespace WelroVio.Tests
{
    /// <summary>
    /// ATCServer against the ATC server stand-in on a free loopback port (J3, J4, J10), and the
    /// ReplyManager rules they rest on.
    /// </summary>
    public class AtcTests
    {
        /// <summary>
        /// The key=value lines the simulator connection reads from simulator.txt. COM2 is the
        /// transmitting radio, at 119.900, and is tuned to KSEA TWR. The AI 101 lines give one
        /// traffic aircraft.
        /// </summary>
        private const string Simulator =
            "TITLE=Cessna Skyhawk\nATC ID=N123AB\nPLANE LATITUDE=47.45\nPLANE LONGITUDE=-122.31\nINDICATED ALTITUDE=433\n" +
            "TRANSPONDER CODE:1=1200\nCOM ACTIVE FREQUENCY:1=118.000\nCOM ACTIVE FREQUENCY:2=119.900\n" +
            "COM TRANSMIT:1=0\nCOM TRANSMIT:2=1\nCOM RECEIVE:1=1\nCOM RECEIVE:2=1\n" +
            "COM ACTIVE FREQ IDENT:2=KSEA\nCOM ACTIVE FREQ TYPE:2=TWR\n" +
            "AMBIENT WIND DIRECTION=340\nAMBIENT WIND VELOCITY=8\nSEA LEVEL PRESSURE=1013\n" +
            "AI 101 ATC ID=N456CD\nAI 101 PLANE LATITUDE=47.46\nAI 101 PLANE LONGITUDE=-122.30\n";

        /// <summary>The stand-in on a free port, and the main window pointed at it by config.ini.</summary>
        private sealed class Rig : IDisposable
        {
            public AtcServerHost Host;
            public string Url;
            public MainForm Form;

            public Rig()
            {
                TestEnv.Init();
                int port = FreePort();
                Url = "http://127.0.0.1:" + port;
                Host = new AtcServerHost(port);
                Host.Start();

                // Both files are written before the MainForm is constructed. The rewrite in the
                // retune test shows that later changes to simulator.txt are picked up by polling.
                File.WriteAllText(TestEnv.File("simulator.txt"), Simulator);
                File.WriteAllText(new DataStorage().GetFilePath("config.ini"), "PRIMARY_URL=" + Url + "\nINDEX_SVR_URL=0\n");
                Form = new MainForm();
                // The timer is stopped, so requests happen only when a test ticks it with
                // MainFormTests.Ticks or calls Send.
                Form.timerMain.Stop();   // the tests tick it: no automatic request (and its chatter) of its own
                Form.m_dataManager.EMail = "pilot@example.com";
                Form.m_dataManager.ShortCallsign = "Skyhawk Three-Alpha-Bravo";
                // Ten passes: the aircraft's data and (every fourth pass) its traffic arrive.
                for (int i = 0; i < 10; i++)
                {
                    // Each call is one polling pass. The 20 ms pause spaces the ten passes.
                    Form.simConnection.RequestSimulatorData();
                    Thread.Sleep(20);
                }
            }

            /// <summary>A request as MainForm sends it, on the radio and frequency it had.</summary>
            public void Send(MainForm.SRC_TYPE source, int radio, string frequency, string said)
            {
                // A new ATCServer is made for each request and bound to the radio and frequency
                // given. The last argument is passed as an empty string.
                new ATCServer(Form, radio, frequency).SendRequest(source, said, "");
            }

            public void Dispose()
            {
                Form.Dispose();
                Host.Stop();
            }
        }

        /// <summary>A listener in front of the stand-in that holds each request back until Release is set.</summary>
        private sealed class Gate : IDisposable
        {
            /// <summary>
            /// Arrived is set once a request body has been read. Release is never reset, so after
            /// it is set every later request passes through without waiting.
            /// </summary>
            public readonly ManualResetEventSlim Arrived = new ManualResetEventSlim();
            public readonly ManualResetEventSlim Release = new ManualResetEventSlim();
            public readonly string Url = "http://127.0.0.1:" + FreePort();
            /// <summary>When set, the reply body sent instead of the stand-in's.</summary>
            public string Body;
            private readonly HttpListener m_listener = new HttpListener();

            public Gate(Rig rig)
            {
                m_listener.Prefixes.Add(Url + "/");
                m_listener.Start();
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            // GetContext blocks until a request arrives. Closing the listener
                            // makes it throw, which ends the loop.
                            HttpListenerContext c = m_listener.GetContext();
                            string body = new StreamReader(c.Request.InputStream).ReadToEnd();
                            Arrived.Set();
                            Release.Wait();
                            byte[] reply = Encoding.UTF8.GetBytes(Body ?? rig.Host.Reply(body, rig.Url));
                            c.Response.OutputStream.Write(reply, 0, reply.Length);
                            c.Response.Close();
                        }
                    }
                    catch (Exception)
                    {
                        // the listener was closed
                    }
                }) { IsBackground = true }.Start();
            }

            public void Dispose()
            {
                // Release is set first, so a handler thread that is still holding a request is
                // freed before the listener closes.
                Release.Set();
                m_listener.Close();
            }
        }

        private static int FreePort()
        {
            // Port 0 asks the system for an unused loopback port. The listener is then stopped so
            // that the caller can bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        /// <summary>Holds a push-to-talk while the words play from microphone.wav.</summary>
        private static void Talk(Action<bool> ptt, string words)
        {
            // SpeakIntoMicrophone returns the clip's length in milliseconds. The push-to-talk is
            // held for that long plus 300 ms, because only the span between press and release is
            // recognised.
            int ms = SpeechTests.SpeakIntoMicrophone(words);
            ptt(true);
            Thread.Sleep(ms + 300);
            ptt(false);
        }

        [Fact]
        public void RadioPushToTalkIsAnsweredShownAndPlayedOnItsRadio()
        {
            using (Rig rig = new Rig())
            {
                MainForm form = rig.Form;
                string[] before = MainFormTests.Speaker();
                Talk(form.RadioPTT, "Seattle tower ready for takeoff");
                // Right after release the lock is 1. It drops to 0 only once the tower's reply has
                // been shown.
                Assert.Equal(1, form.TransmitLock);

                Assert.True(TestEnv.WaitFor(() => form.txtATC.Text.Contains("KSEA Tower"), 20));
                // The prefix combines COM2's ident and type from simulator.txt with its frequency.
                Assert.StartsWith("KSEA Tower [119.900]: Skyhawk Three-Alpha-Bravo, KSEA Tower, ", form.txtATC.Text);
                Assert.Equal(0, form.TransmitLock);
                // Handed to the COM2 player, which plays it, and its second sentence (reply_url2),
                // into the speaker folder in espeak-ng's 22,050 Hz.
                Assert.Equal("119.900", form.m_soundManager.GetFrequency(2));
                // An empty frequency on COM1 shows that nothing, chatter included, was handed to
                // that radio during the exchange.
                Assert.Equal("", form.m_soundManager.GetFrequency(1));
                Assert.True(TestEnv.WaitFor(() => MainFormTests.Speaker().Except(before).Count(f => MainFormTests.Wav(f).Rate == 22050) >= 2, 20));
                // Panes 1 to 3 are filled on another thread. The test waits for pane 3 and then
                // checks the station, the transponder and the frequency in panes 1 to 3.
                Assert.True(TestEnv.WaitFor(() => form.m_sPaneHtml[3] != null));
                Assert.Contains("119.900", form.m_sPaneHtml[3]);
                Assert.Contains("1200", form.m_sPaneHtml[2]);
                Assert.Contains("KSEA Tower", form.m_sPaneHtml[1]);
                Assert.True(MainFormTests.Quiet());
            }
        }

        [Fact]
        public void ReplyIsDroppedWhenItsRadioIsRetunedWhileItIsAwaited()
        {
            using (Rig rig = new Rig())
            using (Gate gate = new Gate(rig))
            {
                MainForm form = rig.Form;
                form.m_dataManager.ATC_ServerURL = gate.Url;
                // The ATC_ServerURL set above sends this request to the Gate. The reply stays held
                // until Release is set.
                Talk(form.RadioPTT, "radio check");
                Assert.True(TestEnv.WaitFor(() => gate.Arrived.IsSet, 20));

                // Retuned while the server works on the reply: the window goes on polling the simulator.
                File.WriteAllText(TestEnv.File("simulator.txt"), Simulator.Replace("FREQUENCY:2=119.900", "FREQUENCY:2=120.500"));
                // Ticks are repeated until the status line shows the new COM2 frequency, so the
                // retune has been seen before the reply is let go.
                Assert.True(TestEnv.WaitFor(() => { MainFormTests.Ticks(form, 10); return form.lblStatus.Text.Contains("COM2 120.500"); }));
                gate.Release.Set();
                Assert.True(TestEnv.WaitFor(() => !form.m_bSending));
                // DoEvents runs any UI work still queued, so a reply posted to the form would
                // already be visible to the assertion below.
                Application.DoEvents();
                Assert.DoesNotContain("KSEA Tower", form.txtATC.Text);
                // The lock stays at 1 because the dropped reply never reached the point where the
                // lock is cleared.
                Assert.Equal(1, form.TransmitLock);
            }
        }

        [Fact]
        public void IntercomPushToTalkSendsItsTextAndPlaysTheReplyOnTheIntercom()
        {
            using (Rig rig = new Rig())
            {
                MainForm form = rig.Form;
                form.chkIntercom.Checked = true;
                Talk(form.IntercomPTT, "how long is the flight");
                Assert.True(TestEnv.WaitFor(() => form.m_soundManager.GetFrequency(0) == "Intercom", 20));
                // After the exchange, IntercomText is left empty, and the reply is on player 0
                // under the name Intercom.
                Assert.Equal("", form.m_dataManager.IntercomText);
                Assert.True(MainFormTests.Quiet());
            }
        }

        [Fact]
        public void AutomaticRequestTakesPingRateAndLogLevelAndPlaysChatterOnCom1()
        {
            using (Rig rig = new Rig())
            {
                MainForm form = rig.Form;
                rig.Host.PingRate = "7,2";
                MainFormTests.Ticks(form, form.PingRate * 10);

                Assert.True(TestEnv.WaitFor(() => form.PingRate == 7));
                Assert.Equal(2, form.m_dataManager.LogLevel);
                Assert.True(TestEnv.WaitFor(() => form.m_soundManager.GetFrequency(1) == "118.000"));
                // The stations' broadcasts came along (the ATIS refresh was asked for).
                Assert.True(TestEnv.WaitFor(() => form.m_ATISManager.Search("118.000") != null));
                Assert.True(MainFormTests.Quiet());
            }
        }

        [Fact]
        public void ReplyErrorKeepsTheTransmitLock()
        {
            using (Rig rig = new Rig())
            {
                MainForm form = rig.Form;
                form.m_dataManager.EMail = "";
                // Send skips the push-to-talk, so the lock is set by hand, as a push-to-talk would
                // have set it.
                form.TransmitLock = 1;
                rig.Send(MainForm.SRC_TYPE.radio, 2, "119.900", "radio check");

                Assert.True(TestEnv.WaitFor(() => form.txtATC.Text.Contains("No Response")));
                Assert.Equal(1, form.TransmitLock);
            }
        }

        [Fact]
        public void ResetEmptiesTheHistory()
        {
            using (Rig rig = new Rig())
            {
                MainForm form = rig.Form;
                form.TransmitLock = 1;
                rig.Send(MainForm.SRC_TYPE.radio, 2, "119.900", "radio check");
                Assert.True(TestEnv.WaitFor(() => form.TransmitLock == 0));
                // One exchange leaves exactly one history entry under the form's EMail.
                Assert.Equal(1, rig.Host.HistoryCount("pilot@example.com"));

                form.btnReset_Click(null, EventArgs.Empty);
                Assert.True(TestEnv.WaitFor(() => form.txtATC.Text.Contains("ATC history was reset")));
                Assert.Equal(0, rig.Host.HistoryCount("pilot@example.com"));
            }
        }

        [Fact]
        public void EmptyReplyIsTakenAsEmptyNotAsAJsonError()
        {
            using (Rig rig = new Rig())
            using (Gate gate = new Gate(rig) { Body = "" })
            {
                rig.Form.m_dataManager.ATC_ServerURL = gate.Url;
                // Release is set before the request, so the Gate answers at once with the empty
                // Body.
                gate.Release.Set();
                ATCServer atc = new ATCServer(rig.Form, 2, "119.900");
                atc.SendRequest(MainForm.SRC_TYPE.radio, "radio check", "");
                // No wait is made here. The check relies on SendRequest returning only after the
                // exchange is finished.
                Assert.True(gate.Arrived.IsSet);
                Assert.Equal(0, atc.ErrorFlag);
            }
        }

        private static ReplyManager Reply(string response)
        {
            TestEnv.Init();
            // The given members are wrapped as {"response": {...}}. For example,
            // "\"reply_pingrate\": \"45\"" becomes {"response": {"reply_pingrate": "45"}}.
            return new ReplyManager(MainForm.SRC_TYPE.radio, JsonDocument.Parse("{\"response\": {" + response + "}}"), new DataStorage().MasterLog);
        }

        [Fact]
        public void AtcResponseNeedsUrlAndHtmlAndNoChatterOrIntercomPrefix()
        {
            // An ATC response needs both reply_url and reply_html. Leaving out either one fails
            // the check.
            Assert.True(Reply("\"reply_url\": \"u\", \"reply_html\": \"h\", \"reply_text\": \"Tower, go ahead\"").IsATC_Response());
            Assert.False(Reply("\"reply_url\": \"u\"").IsATC_Response());
            Assert.False(Reply("\"reply_html\": \"h\", \"reply_text\": \"t\"").IsATC_Response());

            // A reply_text that starts with "chatter" or "intercom" classifies the reply as
            // chatter or intercom, never as an ATC response.
            ReplyManager chatter = Reply("\"reply_url\": \"u\", \"reply_html\": \"h\", \"reply_text\": \"chatter N456CD, climb\"");
            Assert.True(chatter.IsChatter());
            Assert.False(chatter.IsATC_Response());
            ReplyManager intercom = Reply("\"reply_url\": \"u\", \"reply_html\": \"h\", \"reply_text\": \"intercom Copy that\"");
            Assert.True(intercom.IsIntercom());
            Assert.False(intercom.IsChatter());
            Assert.False(intercom.IsATC_Response());
        }

        [Fact]
        public void AtisReplyHasTextAndPhoneticAndNoUrl()
        {
            Assert.True(Reply("\"reply_text\": \"KSEA information Alpha\", \"reply_phonetic\": \"Seattle information alpha\"").IsATIS());
            // Adding reply_url to the text and phonetic is enough to stop a reply from counting as
            // ATIS.
            Assert.False(Reply("\"reply_url\": \"u\", \"reply_text\": \"t\", \"reply_phonetic\": \"p\"").IsATIS());
        }

        [Fact]
        public void PingRateComesAloneOrWithALogLevel()
        {
            int level;
            // A lone number gives the ping rate with log level 0. An empty response gives ping
            // rate 0.
            Assert.Equal(45, Reply("\"reply_pingrate\": \"45\"").GetPingRate(out level));
            Assert.Equal(0, level);
            Assert.Equal(0, Reply("").GetPingRate(out level));
        }

        [Fact]
        public void AtisDumpIsTakenOnlyAsAnObject()
        {
            ReplyManager dump = Reply("\"atis_dump\": {\"KSEA\": {\"atis_frequency\": [\"118.000\"]}, \"KBFI\": {}}");
            Assert.Equal(new[] { "KBFI", "KSEA" }, dump.ATIS_JSON.Keys.OrderBy(k => k).ToArray());
            // Only an object is read for atis_dump. An array gives null, even when it holds
            // station entries.
            Assert.Null(Reply("\"atis_dump\": [{\"KSEA\": {}}]").ATIS_JSON);
        }

        [Fact]
        public void AtisDumpEntryWithANumberLeavesTheOtherBroadcastsFound()
        {
            // KSEA carries only a number under atis_distance and no frequency list. KBFI must
            // still be found by its 127.750 frequency.
            ReplyManager dump = Reply("\"atis_dump\": {\"KSEA\": {\"atis_distance\": 3}, \"KBFI\": {\"atis_frequency\": [\"127.750\"]}}");
            DataStorage data = new DataStorage();
            ATISManager atis = new ATISManager(data, data.MasterLog);
            atis.Load(dump.ATIS_JSON);
            Assert.Equal("KBFI", atis.Search("127.750")?.Name);
        }
    }
}
