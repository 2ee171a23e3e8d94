/*
 * Sends a transmit request to a remote server and routes the reply back into the application.
 * SendRequest builds a JSON payload from the SimManager while holding a lock on it, posts it, and
 * waits for the reply on the calling thread. It then checks that the radio's frequency is
 * unchanged and hands the parsed reply to ReplyManager. The pieces of that reply go to COM_Manager
 * for playback, to MainForm for text, browser panes, ping rate and transmit lock, and to the ATIS
 * manager. Failures are stored in ErrorFlag and passed to SendErrorNotice. ATC_Reset and
 * ATC_ATIS_Request post the stored e-mail string to other endpoints.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace WelroVio
{
    /// <summary>
    /// Each instance is tied to the COM radio and frequency given at construction, and SendRequest
    /// checks the reply against them.
    /// </summary>
    internal class ATCServer : IDisposable
    {
        /// <summary>
        /// 120000 ms is 120 seconds; SendRequest, ATC_Reset and ATC_ATIS_Request all use it as
        /// their HttpClient timeout.
        /// </summary>
        private const int MAX_CLIENT_WAIT = 120000; //milli-seconds
        /// <summary>
        /// SendRequest sets this to 0 at its start, 100 when the reply is not JSON, and 301 when
        /// the request path throws; the 300 code for a non-success status is only logged and sent
        /// as a notice, not stored here.
        /// </summary>
        public int ErrorFlag
        {
            get { return m_iErrFlag; }
        }

        private MainForm m_parent = null;

        /// <summary>
        /// Holds the bare server URL after construction; SendRequest overwrites it with the full
        /// endpoint before posting.
        /// </summary>
        private string m_apiUrl = "";
        /// <summary>
        /// Display type codes passed to MainForm.ShowAudioText; SendRequest shows ATC text with
        /// m_iTypeATC and "No Response" with m_iTypeNOT.
        /// </summary>
        private int m_iTypeATC = 0;
        private int m_iTypeNOT = 0;
        private int m_iTypeATIS = 0;
        private int m_iTypeHTML = 0;

        /// <summary>
        /// The radio index and frequency the request was made on; for requests that are not auto, a
        /// reply is dropped if this radio's active frequency no longer matches m_sFrequency.
        /// </summary>
        private int m_iComRadio = 0;
        private string m_sFrequency = "";

        private SimManager m_SimManager = null;
        private DataStorage m_dataManager = null;
        private SoundManager m_soundManager = null;

        private LogManager Logger = null;

        private int m_iErrFlag = 0; //No Error

        /// <summary>
        /// Takes the sim connection, data storage and sound manager from the parent, so these must
        /// already be set on MainForm; MasterLog is read right away from the data manager.
        /// </summary>
        public ATCServer(MainForm parent, int iComRadio, string sFrequency)
        {
            m_parent = parent;
            m_iComRadio = iComRadio;
            m_sFrequency = sFrequency;

            m_SimManager = parent.simConnection;
            m_dataManager = parent.m_dataManager;
            m_soundManager = m_parent.m_soundManager;

            Logger = m_dataManager.MasterLog;

            m_apiUrl = m_dataManager.ATC_ServerURL;

            m_iTypeATC = 0;
            m_iTypeNOT = 3;
            m_iTypeATIS = 2;
            m_iTypeHTML = 4;
        }

        ~ATCServer()
        {
        }

        public void Dispose()
        {
        }


        /// <summary>
        /// Builds the payload, posts it, and waits for the result with GetAwaiter().GetResult(), so
        /// the caller's thread blocks until the reply or the 120 s timeout. Only reading the body
        /// is awaited. Because the method is async void, callers cannot await it and see the
        /// outcome only through ErrorFlag, the log and MainForm state.
        /// </summary>
        public async void SendRequest(MainForm.SRC_TYPE iSource, String speechBuffer, String sAudio64)
        {
            m_iErrFlag = 0; //No Errors
            // The source enum's integer value indexes MainForm.transSource, and the string found
            // there is passed to GetJason.
            string sSrcSpeech = m_parent.transSource[(int)iSource];
            string responseContent = "";

            // Set the full API endpoint URL
            m_apiUrl = m_dataManager.ATC_ServerURL + "/api/api.html";
            // Create the JSON payload; the main window skips its poll of the simulator meanwhile
            string jsonPayload;
            // The lock is held only while the payload is built, not during the network call.
            lock (m_SimManager) jsonPayload = m_SimManager.GetJason("TRANSMIT", sSrcSpeech, speechBuffer, sAudio64);

            //  Transmit packet is less than 15 characters
            if (jsonPayload.Length < 15)
            {
                // A payload shorter than 15 characters ends the request with no network call, and
                // ErrorFlag is left at 0.
                Logger.Report(1, 3, "OUT GOING PACKET ERROR" +  " - Outgoing Packet Failure (No JSON) -------------------------------------");
                return;
            }

            // Use HttpClient to make the POST request
            using (var client = new HttpClient())
            {
                try
                {
                    client.Timeout = TimeSpan.FromMilliseconds(MAX_CLIENT_WAIT);
                    var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                    if (iSource != MainForm.SRC_TYPE.auto)
                        Logger.Report(5, 4, string.Format("Pakcet Request Sent - Timeout set for {0}", client.Timeout));
                    // A timeout or connection failure throws here and lands in the outer catch,
                    // which sets ErrorFlag to 301.
                    var response = client.PostAsync(m_apiUrl, content).GetAwaiter().GetResult();
                        if (iSource != MainForm.SRC_TYPE.auto)
                        {
                        // Response received
                        string sRsp1 = response.ToString();
                        // response.ToString() gives the status line and headers, so only the first
                        // 75 characters go to the log.
                        if (sRsp1.Length > 75) sRsp1 = sRsp1.Substring(0, 75);
                            Logger.Report(5, 4, "Packet Request Recieved = " + sRsp1);
                    }

                    // A new COM_Manager is created for every request; it is used for the frequency
                    // check and for all playback below.
                    COM_Manager comManager = new COM_Manager(m_SimManager, m_soundManager, m_dataManager);

                    // if the request was not automatic, and the frequency was changed, just abandon the request - (just drop it)
                    if (iSource != MainForm.SRC_TYPE.auto)
                    {
                        // For a request that is not auto, a changed frequency returns before the
                        // body is read, so the ping rate, the ATIS data and TransmitLock are all
                        // left as they were.
                        if (comManager?.HasFrequencyChanged(m_iComRadio, m_sFrequency) ?? false)
                        {
                            // COM frequency has changed, dropping request
                            string sCurFreq = comManager?.GetActiveFrequency(m_iComRadio);
                            Logger.Report(4, 3, "Freqeuncy Changed Response Ignored - " + m_sFrequency + " to " + sCurFreq);
                            return;
                        }
                    }

                    // Do NOT use Response = await ...
                    // This make simConnect to detect and timeout Wait for a response

                    // Check if the request was successful
                    if (response.IsSuccessStatusCode)
                    {
                        // Read the response content
                         responseContent = await response.Content.ReadAsStringAsync();
                        
                        // An empty body goes to the else branch, which only logs and keeps
                        // ErrorFlag at 0.
                        if (!string.IsNullOrEmpty(responseContent))
                        {
                            JsonDocument jReply;
                            try
                            {
                                jReply = JsonDocument.Parse(responseContent, new JsonDocumentOptions());

                            }
                            catch (Exception ex)
                            {
                                //  Invalid JSON = "WARNING: Response Packet is Not JSON"
                                string sMsg = "WARNING 100 - [JSON EXCEPTION] Response Packet is Not JSON .. " + ex.Message;
                                Logger.Report(1, 3, sMsg);
                                // Returning here skips ReplyManager, so TransmitLock keeps
                                // whatever value it had before the request.
                                m_iErrFlag = 100;
                                return;
                            }

                            // The using block disposes the ReplyManager on every exit, including
                            // the early return on a response error.
                            using (ReplyManager jRsp = new ReplyManager(iSource, jReply, Logger))
                            {
                                int i;
                                // The first call only tests for a positive rate and its level
                                // output is dropped; the second call reads the level that is
                                // applied below.
                                int irate = jRsp.GetPingRate(out i);
                                if (irate > 0)
                                {
                                    // remote ping rate msg
                                    int ilvl;
                                    irate = jRsp.GetPingRate(out ilvl);
                                    // PingRate is written only when it differs from the current
                                    // value, so a repeated rate produces no log entry.
                                    if (irate != m_parent.PingRate)
                                    {
                                        Logger.Report(5, 3, string.Format("Recieved New ATC Ping Rate: {0} seconds", irate));
                                        m_parent.PingRate = irate;
                                    }

                                    // Accept logLevel ONLY if greater than zero
                                    if (ilvl > 0)
                                    {
                                        // A level of zero or less keeps the current LogLevel.
                                        m_dataManager.LogLevel = ilvl;
                                    }
                                }

                                // send chatter
                                if (jRsp.IsChatter())
                                {
                                    // Chatter is played on the reply's COM radio from the reply's
                                    // URL.
                                    comManager?.ReceiveAs_Chatter(jRsp.COM, jRsp.URL);
                                }

                                // send intercom
                                if (jRsp.IsIntercom())
                                {
                                    comManager?.ReceiveAs_Intercom( jRsp.URL);
                                }

                                /////////////////////////////////////////////////////////////////////////
                                /// HTML Debug Frequency Data Received
                                if (jRsp.FreqHTML != null)
                                {
                                    // Browser slots are numbered by kind: 3 for frequency HTML, 2
                                    // for status HTML and 1 for history HTML.
                                    if (jRsp.IsFreqHTML())
                                    {
                                        m_parent.ShowInBrowser(3, jRsp.FreqHTML);
                                    }
                                }

                                ///////////////////////////////////////////////////////////////////////////
                                /// HTML Debug Status Received
                                ///
                                if (jRsp.StatusHTML != null)
                                {
                                    if (jRsp.IsStatusHTML())
                                    {
                                        m_parent.ShowInBrowser(2, jRsp.StatusHTML);
                                    }
                                }

                                if (jRsp.IsHistoryHTML())
                                {
                                    // Kick HTML over to the Browser as Debug HTML
                                    if (jRsp.HTML != null) m_parent.ShowInBrowser(1, jRsp.HTML);
                                }

                                // if true then ATC response else Pilot Response
                                if (jRsp.IsATC_Response() )
                                {
                                    // Set up to Play as ATC Frequency Receiver
                                    if (comManager?.ReceiveAs_URL(jRsp.COM, m_sFrequency, jRsp.URL, jRsp.Text) ?? false)
                                    {
                                        string sFreq = comManager.GetActiveFrequency(jRsp.COM);
                                        string sHeader = string.Format("{0} [{1}]: ", jRsp.Source, sFreq);
                                        m_parent.ShowAudioText(sHeader, jRsp.Text, m_iTypeATC);
                                    }
                                }

                                // Checks URL slots 2 through 5, four in all; an empty string skips
                                // a slot, and each URL found is played on the same COM radio with
                                // no text.
                                int iUrl = 2;
                                string sUrl = "";
                                while (iUrl <= 5)
                                {
                                    sUrl = jRsp.GetURL(iUrl);
                                    if (sUrl != "")
                                    {
                                        Logger.Report(5, 3, string.Format("Recvd Additional URL: {0} {1}", iUrl, sUrl));
                                        comManager?.ReceiveAs_URL(jRsp.COM, m_sFrequency, sUrl, "");
                                    }
                                    iUrl += 1;
                                }

                                ///////////////
                                // Deal with ATIS data
                                // This is specific to the user request and should be passed (due to threading)
                                if (jRsp.ATIS_JSON != null)
                                {
                                    // The ATIS dictionary from this reply is loaded into
                                    // MainForm's ATIS manager.
                                    Dictionary <string, JsonElement> atisData = jRsp.ATIS_JSON;
                                    if (atisData != null) m_parent.m_ATISManager.Load(atisData);
                                }

                                if (jRsp.IsEmpty() )
                                {
                                    // "No Response" is shown only for source values whose integer
                                    // is greater than 1.
                                    if ((int)iSource > 1)
                                        m_parent.ShowAudioText("", "No Response", m_iTypeNOT);
                                }

                                if (jRsp.Error != null)
                                {
                                    // Keep transmit lock set in case of error from response
                                    Logger.Report(5, 3, "Response Error Flag: " + jRsp.Error);
                                    // On a response error, TransmitLock is set to 1 and the method
                                    // returns before the release below.
                                    m_parent.TransmitLock = 1;
                                    return;
                                }

                                // Release Transmit Lock
                                m_parent.TransmitLock = 0;

                            }
                        }
                        else
                        {
                            m_iErrFlag = 0;
                            Logger.Report(5, 3, "WARNING: API response is empty");
                        }
                    }
                    else
                    {
                        // A non-success status is logged as code 300, for example "Status code:
                        // 300", and reported by SendErrorNotice; ErrorFlag stays 0 on this path.
                        int iErr = 300;
                        string rspContent = await response.Content.ReadAsStringAsync();
                        String debug = string.Format(string.Format("Status code: {0}",iErr));
                        Logger.Report(1, 3, debug);
                        SendErrorNotice(iErr);
                    }
                }
                catch(Exception ex)
                {
                    // Any exception from the post, the frequency check or the reply handling ends
                    // up here; "No Response" is shown whatever the source.
                    m_iErrFlag = 301;
                    String debug = string.Format("ATC Packet Status code: {0} {1}", m_iErrFlag, ex.Message);
                    Logger.Report(1, 3, debug);
                    m_parent.ShowAudioText("", "No Response", m_iTypeNOT);
                    SendErrorNotice(m_iErrFlag);
                }
            }
        }


        /// <summary>
        /// Sends the error code as the id query value with a synchronous GET; for example, code 301
        /// becomes id=301. The 500 ms timeout keeps the block short, and every exception is caught
        /// and logged, so calling this from SendRequest's catch block cannot throw again.
        /// </summary>
        private void SendErrorNotice( int iErrCode)
        {
            int TIMEOUT = 500;
            try
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromMilliseconds(TIMEOUT);
                    string sUrl = "https://portal.example/error_report/report.html?id=" + iErrCode.ToString();
                    client.GetAsync(sUrl).GetAwaiter().GetResult();
                    Logger.Report(1, 3, "Error Notice Sent");
                }
            }
            catch (Exception ex)
            {
                Logger.Report(1, 3, "ERROR REPORT - " + ex.Message);
            }
        }


        /// <summary>
        /// Posts the stored e-mail string as the body, labelled as JSON, to the clearHistory
        /// endpoint, and blocks for up to 120 s. It returns true whenever a response object comes
        /// back, whatever its status code, and false when the post throws. The "history Cleared"
        /// log line is written before the request is sent.
        /// </summary>
        public bool ATC_Reset()
        {
            bool bRet = false;

            string sEmail = m_dataManager.EMail;

            Logger.Report(5, 3, "ATC history Cleared");

            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromMilliseconds(MAX_CLIENT_WAIT);
                try
                {
                    var clearContent = new StringContent(sEmail, Encoding.UTF8, "application/json");
                    string sResetURL = m_dataManager.ATC_ServerURL + "/api/clearHistory.html";
                    var clearResponse = client.PostAsync(sResetURL, clearContent).GetAwaiter().GetResult();

                    // Only the presence of a response is checked; the status code and body are not
                    // examined.
                    if (clearResponse != null)
                    {
                        // Response received
                        bRet = true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Report(1, 3, "POSSIBLE ATC TIMEOUT - " + ex.Message);
                }
            }
            return bRet;
        }


        /// <summary>
        /// Posts the stored e-mail string as the body in the same way as ATC_Reset and blocks for
        /// up to 120 s. It returns true when a response object comes back and false when the post
        /// throws or times out.
        /// </summary>
        public bool ATC_ATIS_Request(ATISManager manager)
        {
            bool bRet = false;

            string sEmail = m_dataManager.EMail;

            Logger.Report(1, 10, "ATC Request and Process ATIS Data");

            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromMilliseconds(MAX_CLIENT_WAIT);
                try
                {
                    var clearContent = new StringContent(sEmail, Encoding.UTF8, "application/json");
                    string sResetURL = m_dataManager.ATC_ServerURL + "/api/XXXXXXXXXXXXX.html";
                    var clearResponse = client.PostAsync(sResetURL, clearContent).GetAwaiter().GetResult();
                    if (clearResponse != null)
                    {
                        // Response received
                        bRet = true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Report(1, 10, "Possible ATIS Request Timeout - " + ex.Message);
                }
            }

            return bRet;
        }

    }

}
