/*
 * Runs the main window. The constructor builds the storage, simulator, sound, ATIS, speech and USB
 * managers, and then a 100 ms timer takes over: it polls the simulator, refreshes the radio status
 * once a second and posts an automatic request every PingRate seconds. A push-to-talk from the
 * buttons or from controller events (moved onto the UI thread) records speech. On release, a
 * worker thread waits for the recognised text and posts it through ATCServer. The flags
 * m_bTransmitting, m_bSending and TransmitLock keep presses and requests from overlapping.
 * ShowAudioText and ShowInBrowser may be called from any thread because they re-post themselves to
 * the UI thread.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace WelroVio
{
    /// <summary>
    /// The main window. It creates the managers, polls the simulator ten times a second, keys the
    /// radio and the intercom, sends the automatic requests and shows what the ATC server answers.
    /// Every other setting lives in config.ini.
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// Who started a request. ATCServer shows "No Response" only for the sources above auto.
        /// </summary>
        public enum SRC_TYPE
        {
            none = 0,
            auto = 1,
            radio = 2,
            intercom = 3
        }

        /// <summary>
        /// Names of the SRC_TYPE values, indexed by the enum's number (radio = 2 gives "radio"), so
        /// both must keep the same order and length.
        /// </summary>
        public string[] transSource = { "none", "auto", "radio", "intercom" };

        public SimManager simConnection = null;
        public DataStorage m_dataManager = null;
        public SoundManager m_soundManager = null;
        public ATISManager m_ATISManager = null;

        public int PingRate = 5;                                        // seconds between automatic requests
        public int TransmitLock = 0;                                    // 1 from a radio release until its reply is handled

        internal SpeechManager m_speechManager = null;
        internal USBDeviceManager m_usbManager = null;
        private LogManager Logger = null;

        internal bool m_bSending = false;                               // a request is built and posted

        /// <summary>
        /// Counts 100 ms timer ticks. At 10 it resets and the radio status refresh runs, so the
        /// refresh happens once a second.
        /// </summary>
        private int m_iTicks = 0;
        /// <summary>
        /// Counts timer ticks toward the next automatic request; with PingRate 5 that is 50 ticks,
        /// or 5 seconds.
        /// </summary>
        private int m_iPingTicks = 0;
        private bool m_bTransmitting = false;                           // a push-to-talk is held or waits for its text
        /// <summary>
        /// Radio (1 or 2) of the current push-to-talk. Radio 0 marks an intercom transmission, and
        /// the radio release test relies on that.
        /// </summary>
        private int m_iTxRadio = 0;
        private string m_sTxFrequency = "";
        /// <summary>
        /// True while SetIntercom sets the checkbox itself, so chkIntercom_CheckedChanged does not
        /// take that for a user click.
        /// </summary>
        private bool m_bUpdating = false;
        internal string[] m_sPaneHtml = new string[4];                 // the HTML each pane was given (Mono's WebBrowser keeps none)

        //* *******************************
        public MainForm()
        {
            // The designer controls must exist before the text boxes are filled below and before
            // the timer starts.
            InitializeComponent();

            // DataStorage comes first because every other manager and the settings read below take
            // it.
            m_dataManager = new DataStorage();
            m_dataManager.GetCurrentCulture();
            Logger = m_dataManager.MasterLog;
            // The interval from config.ini replaces the default of 5; the tick compares its
            // counter against PingRate * 10.
            PingRate = m_dataManager.DataRequestInterval;

            // Reading Handle makes WinForms create the window handle now, before the form is
            // shown, so SimManager is given a real one.
            simConnection = new SimManager(m_dataManager, Handle, Logger);
            m_soundManager = new SoundManager(m_dataManager, Logger);
            m_ATISManager = new ATISManager(m_dataManager, Logger);
            if (m_dataManager.ExpSpeech) m_speechManager = new SpeechManager_Windows(m_dataManager);
            else m_speechManager = new SpeechManager_Azure(m_dataManager);

            m_usbManager = new USBDeviceManager(Logger);
            // Controller events arrive on scanner threads, so each handler is wrapped in
            // OnUiThread before it touches controls or the transmit flags.
            m_usbManager.Event_PTTChanged += (bTransmit) => OnUiThread(() => RadioPTT(bTransmit));
            m_usbManager.Event_PTTIntercom += (bTransmit) => OnUiThread(() => IntercomPTT(bTransmit));
            m_usbManager.Event_SWTIntercom += (iFunk, iSwitch, bState) => OnUiThread(() => IntercomSwitch(iSwitch, bState));
            m_usbManager.Event_SWTTopMost += (index, bState) => OnUiThread(() => TopMostSwitch(index, bState));

            // Start-up errors of the audio and speech managers are shown as notices (type 3) and
            // do not stop the form.
            if (m_soundManager.ErrorMessage != "") ShowAudioText("", m_soundManager.ErrorMessage, 3);
            if (m_speechManager.ErrorMessage != "") ShowAudioText("", m_speechManager.ErrorMessage, 3);

            TopMost = m_dataManager.TopMost;
            // Setting the text fires TextChanged, which writes the same value back to
            // m_dataManager.
            txtEmail.Text = m_dataManager.EMail;
            txtPassword.Text = m_dataManager.Password;

            // Started last, so the first tick finds every manager built.
            timerMain.Start();
        }

        //* *******************************
        public void ShowAudioText(string header, string text, int type)
        {
            // 0 = ATC, 2 = ATIS, 3 = notice
            if (InvokeRequired)
            {
                // BeginInvoke queues the call on the UI thread without waiting, so a worker thread
                // calling in is not held up by the UI.
                BeginInvoke(new Action(() => ShowAudioText(header, text, type)));
                return;
            }
            string[] sKind = { "", "", "ATIS ", "NOTICE: " };
            // Types 0 and 1, and any value outside 2 to 3, add no prefix. For example, type 2 with
            // header "ABC [118.000]: " writes "ATIS ABC [118.000]: " before the text.
            if (type > 1 && type < sKind.Length) header = sKind[type] + header;
            txtATC.AppendText(header + text + Environment.NewLine);
        }

        //* *******************************
        public void ShowInBrowser(int pane, string html)
        {
            // 1 = history, 2 = status, 3 = frequency
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => ShowInBrowser(pane, html)));
                return;
            }
            // pane indexes the four-slot array, so it must be 0 to 3; pane 0 is only stored and is
            // shown in no browser.
            m_sPaneHtml[pane] = html;
            if (pane == 1) webHistory.DocumentText = html;
            if (pane == 2) webStatus.DocumentText = html;
            if (pane == 3) webFrequency.DocumentText = html;
        }

        //* *******************************
        private void OnUiThread(Action action)
        {
            // The controller events come from the device scanner threads.
            if (InvokeRequired) BeginInvoke(action);
            else action();
        }

        //* *******************************
        internal void timerMain_Tick(object sender, EventArgs e)
        {
            // A request holds the link only while ATCServer builds its payload (GetJason).
            if (Monitor.TryEnter(simConnection))
            {
                // If another thread holds the lock, this tick skips the poll instead of blocking
                // the UI thread; the next try comes 100 ms later.
                try { simConnection.RequestSimulatorData(); }
                finally { Monitor.Exit(simConnection); }
            }

            if (++m_iTicks >= 10)
            {
                m_iTicks = 0;
                CheckRadios();
            }

            // With PingRate 5 this fires every 50 ticks; a PingRate of 0 or less makes it fire on
            // every tick.
            if (++m_iPingTicks >= PingRate * 10)
            {
                // The counter resets even when the request below is skipped, so a skipped ping
                // waits a full interval.
                m_iPingTicks = 0;
                // Sends only once the simulator has delivered data, and not while a push-to-talk
                // or another request is in progress.
                if (simConnection.DataCount() > 0 && !m_bTransmitting && !m_bSending)
                {
                    COM_Manager com = new COM_Manager(simConnection, m_soundManager, m_dataManager);
                    int iRadio = com.GetActiveRadio();
                    // The ATIS request is stored in m_dataManager before SendRequest starts its
                    // thread.
                    m_dataManager.ATIS_Request = m_ATISManager.Request();
                    SendRequest(SRC_TYPE.auto, iRadio, com.GetActiveFrequency(iRadio), "", "");
                }
            }
        }

        //* *******************************
        private void CheckRadios()
        {
            COM_Manager com = new COM_Manager(simConnection, m_soundManager, m_dataManager);

            // Refreshed once a second from the same COM_Manager used for the checks below.
            lblStatus.Text = string.Format("{0} {1}   COM1 {2} {3}   COM2 {4} {5}   XPDR {6}",
                simConnection.SimName, simConnection.IsConnected ? "linked" : "not running",
                com.GetActiveFrequency(1), com.PowerStatus(1), com.GetActiveFrequency(2), com.PowerStatus(2),
                com.GetTransponder(m_dataManager.UseModeC));

            com.CheckRadios(m_soundManager.GetFrequency(1), 1);
            com.CheckRadios(m_soundManager.GetFrequency(2), 2);

            // A pass that stops a broadcast starts none, so the old one has ended before the next
            // starts; while the transmitter is keyed none can start.
            if (com.Check_ATIS_Stop(m_ATISManager)) m_soundManager.StopATIS_TTS();
            else if (!m_speechManager.IsRecording)
            {
                ATIS_Broadcast atis = com.Check_ATIS_Start(m_ATISManager, out int iCom);
                if (atis != null)
                {
                    m_soundManager.PlayATIS_ByReport(iCom, atis);
                    ShowAudioText(string.Format("{0} [{1}]: ", atis.Name, atis.SelFrequency), atis.MainText, 2);
                }
            }

            // The aircraft's intercom switch rules until the user or a controller touches it.
            if (m_dataManager.IntercomControl == 0) SetIntercom(com.IntercomStatus());
        }

        //* *******************************
        private void SendRequest(SRC_TYPE eSource, int iRadio, string sFrequency, string sText, string sAudio)
        {
            // Set on the calling thread before the worker starts, so the next timer tick already
            // sees a request in flight. The worker clears it once ATCServer.SendRequest returns.
            m_bSending = true;
            Thread t = new Thread(() =>
            {
                new ATCServer(this, iRadio, sFrequency).SendRequest(eSource, sText, sAudio);
                m_bSending = false;
            });
            // Background threads do not keep the process alive after the form closes.
            t.IsBackground = true;
            t.Start();
        }

        //* *******************************
        internal void RadioPTT(bool bTransmit)
        {
            if (bTransmit)
            {
                // While TransmitLock is 1, a new radio press only buzzes; m_iTxRadio keeps its old
                // value and nothing is recorded.
                if (TransmitLock == 1)
                {
                    // The last transmission still waits for its reply.
                    m_soundManager.PlayBuzzer();
                    return;
                }
                // A second press while a radio or intercom transmission is running is ignored.
                if (m_bTransmitting) return;
                COM_Manager com = new COM_Manager(simConnection, m_soundManager, m_dataManager);
                m_iTxRadio = com.GetActiveRadio();
                m_sTxFrequency = com.GetActiveFrequency(m_iTxRadio);

                m_bTransmitting = true;
                // The transmitter lock is taken before recording starts, and the release branch
                // frees it before the text is sent.
                m_soundManager.Transmitter_Lock(true, m_iTxRadio);
                if (m_dataManager.GroundLoop) m_soundManager.StartPlay_GroundLoop();
                m_speechManager.StartRecording(m_iTxRadio, m_sTxFrequency);
            }
            else if (m_speechManager.IsRecording && m_iTxRadio != 0)   // a refused or ignored press records nothing
            {
                m_speechManager.StopRecording();
                m_soundManager.Transmitter_Lock(false, m_iTxRadio);
                m_soundManager.Stop_GroundLoop();
                if (m_dataManager.MicClick) m_soundManager.PlayMic_Squelch();
                // Raised here and lowered elsewhere once the reply is handled. m_bTransmitting
                // stays true until the SendWhenRecognised thread has posted the request.
                TransmitLock = 1;
                SendWhenRecognised(SRC_TYPE.radio);
            }
        }

        //* *******************************
        internal void IntercomPTT(bool bTransmit)
        {
            if (bTransmit)
            {
                // The intercom can be keyed only while it is on and nothing else is transmitting;
                // TransmitLock does not apply here.
                if (m_bTransmitting || !m_dataManager.Intercom_bool) return;
                // Radio 0 marks the transmission as intercom, so a radio release, which needs
                // m_iTxRadio != 0, cannot end it.
                m_iTxRadio = 0;
                m_sTxFrequency = "Intercom";

                m_bTransmitting = true;
                m_soundManager.Transmitter_Lock(true, m_iTxRadio);
                m_soundManager.Play_IntercomStatic(true);
                m_speechManager.StartRecording(m_iTxRadio, m_sTxFrequency);
            }
            else if (m_speechManager.IsRecording && m_iTxRadio == 0)
            {
                m_speechManager.StopRecording();
                m_soundManager.Transmitter_Lock(false, m_iTxRadio);
                m_soundManager.Play_IntercomStatic(false);
                if (m_dataManager.MicClick) m_soundManager.PlayMic_Squelch();
                // Unlike the radio release, the intercom release sets no TransmitLock.
                SendWhenRecognised(SRC_TYPE.intercom);
            }
        }

        //* *******************************
        private void SendWhenRecognised(SRC_TYPE eSource)
        {
            // Radio and frequency are copied into locals on the UI thread before the worker
            // starts.
            int iRadio = m_iTxRadio;
            string sFrequency = m_sTxFrequency;
            Thread t = new Thread(() =>
            {
                // The recogniser hands its text over after the release; a few seconds at most.
                for (int i = 0; i < 80 && !m_speechManager.HaveResult; i++) Thread.Sleep(100);

                // After at most 80 waits of 100 ms (8 seconds), the request goes out with whatever
                // the speech buffer holds. Intercom text travels in m_dataManager.IntercomText,
                // with empty text and audio arguments; a radio call passes the text and the base64
                // audio directly.
                if (eSource == SRC_TYPE.intercom)
                {
                    m_dataManager.IntercomText = m_speechManager.SpeechBuffer;
                    SendRequest(eSource, iRadio, sFrequency, "", "");
                }
                else SendRequest(eSource, iRadio, sFrequency, m_speechManager.SpeechBuffer, m_speechManager.GetBase64);
                // Cleared only after SendRequest has set m_bSending, so the timer cannot slip an
                // automatic request in between.
                m_bTransmitting = false;
            });
            t.IsBackground = true;
            t.Start();
        }

        //* *******************************
        private void SetIntercom(bool bOn)
        {
            // When nothing changes, nothing is done and the checkbox is left alone.
            if (bOn == m_dataManager.Intercom_bool) return;
            m_dataManager.Intercom = bOn ? "ON" : "OFF";
            if (!bOn) m_soundManager.ClearIntercom();

            m_bUpdating = true;
            chkIntercom.Checked = bOn;
            m_bUpdating = false;
        }

        //* *******************************
        private void chkIntercom_CheckedChanged(object sender, EventArgs e)
        {
            if (m_bUpdating) return;
            // A user click takes control from the aircraft switch: 1 forces the intercom on and 2
            // forces it off. CheckRadios follows the aircraft only while this is 0.
            m_dataManager.IntercomControl = chkIntercom.Checked ? 1 : 2;
            SetIntercom(chkIntercom.Checked);
        }

        //* *******************************
        internal void IntercomSwitch(int iSwitch, bool bState)
        {
            // A toggle switch acts on press only: the press flips the current state and the
            // release is ignored. Other switch types pass their position as the state. For
            // example, a toggle press with the intercom on gives bState false and IntercomControl
            // 2.
            if (iSwitch == (int)USBDeviceObject.DEF_TYPE.IToggle)
            {
                if (!bState) return;
                bState = !m_dataManager.Intercom_bool;
            }
            m_dataManager.IntercomControl = bState ? 1 : 2;
            SetIntercom(bState);
        }

        //* *******************************
        internal void TopMostSwitch(int index, bool bState)
        {
            // Same toggle rule as IntercomSwitch: only a press flips TopMost, and other types set
            // it directly.
            if (index == (int)USBDeviceObject.DEF_TYPE.TMtoggle)
            {
                if (!bState) return;
                bState = !m_dataManager.TopMost;
            }
            m_dataManager.TopMost = bState;
            TopMost = bState;
        }

        //* *******************************
        private void btnPTT_MouseDown(object sender, MouseEventArgs e)
        {
            // Mouse down and up map straight to press and release; RadioPTT ignores the release of
            // a press it refused.
            RadioPTT(true);
        }

        private void btnPTT_MouseUp(object sender, MouseEventArgs e)
        {
            RadioPTT(false);
        }

        private void btnIntercomPTT_MouseDown(object sender, MouseEventArgs e)
        {
            IntercomPTT(true);
        }

        private void btnIntercomPTT_MouseUp(object sender, MouseEventArgs e)
        {
            IntercomPTT(false);
        }

        //* *******************************
        internal void btnReset_Click(object sender, EventArgs e)
        {
            // The reset runs on a worker thread so the UI stays responsive. Its result comes back
            // through ShowAudioText, which re-posts to the UI thread.
            Thread t = new Thread(() =>
            {
                bool bAnswered = new ATCServer(this, 0, "").ATC_Reset();
                ShowAudioText("", bAnswered ? "ATC history was reset" : "ATC server did not answer the reset", 3);
            });
            t.IsBackground = true;
            t.Start();
        }

        //* *******************************
        private void txtEmail_TextChanged(object sender, EventArgs e)
        {
            // Each keystroke copies the whole text into m_dataManager.
            m_dataManager.EMail = txtEmail.Text;
        }

        private void txtPassword_TextChanged(object sender, EventArgs e)
        {
            m_dataManager.Password = txtPassword.Text;
        }

        //* *******************************
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The timer stops first, so no tick polls or sends while the settings are saved.
            timerMain.Stop();
            m_dataManager.SaveUserSettings();
        }
    }
}
