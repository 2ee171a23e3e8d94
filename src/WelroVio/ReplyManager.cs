/*
 * Turns the "response" object of a JSON reply into string fields, plus one integer and an optional
 * element map, all read once in the constructor. Nothing in this class changes them afterwards;
 * callers read them through getters and classification checks (chatter, intercom, ATC, ATIS, HTML
 * kinds, empty) to decide how to handle the reply. A property that is missing keeps its empty
 * default, and a JSON null gives a null string. PacketStatus logs a summary, and GetPingRate
 * splits a "rate,level" string into numbers.
 */
using System;
using System.Windows.Forms;
using System.Text.Json;
using System.Collections.Generic;

namespace WelroVio
{
    public class ReplyManager : IDisposable
    {
        private string m_sRspText = "";
        private string m_sRspPhonetic = "";
        private string m_sRspURL = "";
        private string m_sRspURL2 = "";
        private string m_sRspURL3 = "";
        private string m_sRspURL4 = "";
        private string m_sRspURL5 = "";
        private string m_sRspHTML = "";
        private string m_sFrqHTML = "";
        private string m_sStaHTML = "";
        private string m_sSource = "";
        private string m_sRspDBG = "";
        private string m_sRspDist = "";
        private string m_sRspErr = "";
        private string m_sPingRate = "";
        /// <summary>
        /// Stays null unless "atis_dump" is present and is a JSON object.
        /// </summary>
        private Dictionary<String,JsonElement> m_subElements = null;
        private int     m_iRspCOM = 0;
        private MainForm.SRC_TYPE       m_eSrcType     = MainForm.SRC_TYPE.none;
        private LogManager Logger = null;
        /// <summary>
        /// Log category passed to every Logger.Report call in this class.
        /// </summary>
        private int        logCat = 3;

        public ReplyManager(MainForm.SRC_TYPE source, JsonDocument document, LogManager log)
        {
            Logger = log;
            m_eSrcType = source;
            m_sRspText = "";
            m_sRspURL = "";
            m_sRspURL2 = "";
            m_sRspURL3 = "";
            m_sRspURL4 = "";
            m_sRspURL5 = "";
            m_sRspHTML = "";
            m_sFrqHTML = "";
            m_sStaHTML = "";
            m_sRspDBG = "";
            m_sRspDist = "";
            m_iRspCOM = 0;
            m_sPingRate = "";
            m_subElements = null;

            // TryGetProperty throws when the root is not a JSON object, and this call sits outside
            // the try, so such an exception reaches the caller. With no "response" property, every
            // field keeps its default and IsEmpty returns true.
            if (document.RootElement.TryGetProperty("response", out JsonElement response)) 
            { 
                try
                {

                    // Reads run in order inside one try. A wrongly typed value, such as a string
                    // "reply_com" for GetInt32 or a number for GetString, throws here. That skips
                    // every later read, so those fields keep their defaults.
                    if (response.TryGetProperty("reply_com", out JsonElement rspcom)) m_iRspCOM = rspcom.GetInt32();
                    if (response.TryGetProperty("reply_pingrate", out JsonElement rsping)) m_sPingRate = rsping.GetString();
                    if (response.TryGetProperty("reply_text", out JsonElement rsptext)) m_sRspText = rsptext.GetString();
                    if (response.TryGetProperty("reply_phonetic", out JsonElement rspphon)) m_sRspPhonetic = rspphon.GetString();
                    if (response.TryGetProperty("reply_position", out JsonElement rspwhere)) m_sSource = rspwhere.GetString();
                    if (response.TryGetProperty("reply_url", out JsonElement rspurl)) m_sRspURL = rspurl.GetString();
                    if (response.TryGetProperty("reply_url2", out JsonElement rspurl2)) m_sRspURL2 = rspurl2.GetString();
                    if (response.TryGetProperty("reply_url3", out JsonElement rspurl3)) m_sRspURL3 = rspurl3.GetString();
                    if (response.TryGetProperty("reply_url4", out JsonElement rspurl4)) m_sRspURL4 = rspurl4.GetString();
                    if (response.TryGetProperty("reply_url5", out JsonElement rspurl5)) m_sRspURL5 = rspurl5.GetString();
                    if (response.TryGetProperty("reply_freq_html", out JsonElement frqhtml)) m_sFrqHTML = frqhtml.GetString();
                    if (response.TryGetProperty("reply_status_html", out JsonElement stahtml)) m_sStaHTML = stahtml.GetString();
                    if (response.TryGetProperty("reply_html", out JsonElement rsphtml)) m_sRspHTML = rsphtml.GetString();
                    if (response.TryGetProperty("reply_debug", out JsonElement rspdbg)) m_sRspDBG = rspdbg.GetString();
                    if (response.TryGetProperty("reply_error", out JsonElement rsperr)) m_sRspErr = rsperr.GetString();
                    if (response.TryGetProperty("reply_distance", out JsonElement rspdist)) m_sRspDist = rspdist.GetString();
                    if (response.TryGetProperty("atis_dump", out JsonElement rspparse))
                    {
                        // Values of any other kind, such as an array or a string, are ignored and
                        // ATIS_JSON stays null.
                        if ( rspparse.ValueKind == JsonValueKind.Object )
                        {
                            m_subElements = new Dictionary<String, JsonElement>();
                            foreach (var prop in rspparse.EnumerateObject())
                            {
                                // The stored JsonElements point into the caller's JsonDocument and
                                // can only be used while that document is not disposed. If the
                                // object repeats a property name, Add throws and the catch below
                                // logs it, leaving the map holding only the entries added so far.
                                m_subElements.Add( prop.Name, prop.Value );
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Parse failures are logged at level 1 and not rethrown, so the object is
                    // still built with whatever was read.
                    Logger.Report(1, logCat, String.Format( "EXCEPTION in ReplyManager: while processing response packet."));
                    Logger.Report(1, logCat, e.Message);
                }
            }

        }

        /// <summary>
        /// Holds nothing that needs releasing, so there is nothing to do here.
        /// </summary>
        public void Dispose()
        { 
        }

        /// <summary>
        /// Indexes run from 1 to 5; any other value, such as 0 or 6, returns "".
        /// </summary>
        public string GetURL(int index)
        {
            switch (index)
            {
                case 1:
                    return m_sRspURL;
                case 2:
                    return m_sRspURL2;
                case 3:
                    return m_sRspURL3;
                case 4:
                    return m_sRspURL4;
                case 5:
                    return m_sRspURL5;
                default:
                    return "";
            }
        }

        /// <summary>
        /// COM and TEXT are logged at level 3, and the other lines at level 1. HTML fields are
        /// reported only as "YES", not by content. The test != "" also passes for null, so null
        /// fields get logged too. The ping rate is always logged.
        /// </summary>
        public void PacketStatus()
        {
            string m = "RSP Packet --------------------------------------------------->";
            string y = "YES";
            Logger.Report(3, logCat, String.Format("{0} COM-{1}", m, m_iRspCOM) );
            Logger.Report(3, logCat, m + " TEXT-" + m_sRspText);
            if (m_sRspURL != "") Logger.Report(1, logCat, m + " URL  -" + m_sRspURL);
            if (m_sRspURL2 != "") Logger.Report(1, logCat, m + " URL2- " + m_sRspURL2);
            if (m_sRspURL3 != "") Logger.Report(1, logCat, m + " URL3- " + m_sRspURL3);
            if (m_sRspURL4 != "") Logger.Report(1, logCat, m + " URL4- " + m_sRspURL4);
            if (m_sRspURL5 != "") Logger.Report(1, logCat, m + " URL5- " + m_sRspURL5);
            if (m_sRspHTML != "") Logger.Report(1, logCat, m + "    HTML- " + y);
            if (m_sFrqHTML != "") Logger.Report(1, logCat, m + " FrqHTML- " + y);
            if (m_sStaHTML != "") Logger.Report(1, logCat, m + " StaHTML- " + y);
            if (m_sRspDBG != "") Logger.Report(1, logCat, m + " Debug- " + m_sRspDBG);
            if (m_sRspDist != "") Logger.Report(1, logCat, m + " Distance- " + m_sRspDist);
            Logger.Report(1, logCat, m + " Ping Rate- " + m_sPingRate);
        }

        /// <summary>
        /// Same result as string.IsNullOrEmpty; it treats null and "" alike as absent.
        /// </summary>
        bool HasValue(String text)
        {
            if (text is null) return false;
            if (text == "") return false;
            return true;
        }

        /// <summary>
        /// "30,2" gives a return of 30 with loglevel 2. "45" gives 45 with loglevel 0. Null or ""
        /// gives 0. Anything after a second comma is ignored, and text that is not numeric makes
        /// Convert.ToInt32 throw a FormatException, which is not caught here.
        /// </summary>
        public int GetPingRate(out int loglevel)
        {
            loglevel = 0;
            if (string.IsNullOrEmpty(m_sPingRate)) return 0;
            String[] sub = m_sPingRate.Split( new char[] {','} );
            if (sub.Length > 1)
            {
                loglevel = Convert.ToInt32(sub[1]);
                return Convert.ToInt32(sub[0]);
            }
            return (Convert.ToInt32(m_sPingRate));
        }

        /// <summary>
        /// Zero when "reply_com" was absent or parsing stopped before it was read.
        /// </summary>
        public int COM
        {
            get { return (m_iRspCOM); }
        }

        /// <summary>
        /// Null unless "atis_dump" was a JSON object.
        /// </summary>
        public Dictionary<String, JsonElement> ATIS_JSON
        {
            get { return m_subElements; }
        }

        /// <summary>
        /// A prefix match, so any text beginning with "chatter" counts.
        /// </summary>
        public bool IsChatter()
        {
            if (m_sRspText is not null)
            {
                if (m_sRspText.StartsWith("chatter")) return true;
            }
            return false;
        }

        public bool IsIntercom()
        {
            if (m_sRspText is not null)
            {
                if (m_sRspText.StartsWith("intercom")) return true;
            }
            return false;
        }

        /// <summary>
        /// Needs both a URL and history HTML. Text may be empty, but chatter or intercom text rules
        /// the reply out.
        /// </summary>
        public bool IsATC_Response()
        {
            if (!HasValue(m_sRspURL)) return false;
            if (!HasValue(m_sRspHTML)) return false;
            if (HasValue(m_sRspText))
            {
                if (m_sRspText.StartsWith("chatter")) return false;
                if (m_sRspText.StartsWith("intercom")) return false;
            }
            return true;
        }

        /// <summary>
        /// Needs no URL, which makes it exclusive with IsATC_Response. Both the text and its
        /// phonetic form must be present.
        /// </summary>
        public bool IsATIS()
        {
            if (HasValue(m_sRspURL)) return false;
            if (!HasValue(m_sRspText)) return false;
            if (!HasValue(m_sRspPhonetic)) return false;
            return true;
        }

        public bool IsFreqHTML()
        {
            if (HasValue(m_sFrqHTML)) return true;
            return false;
        }

        public bool IsHistoryHTML()
        {
            if (HasValue(m_sRspHTML)) return true;
            return false;
        }

        public bool IsStatusHTML()
        {
            if (HasValue(m_sStaHTML)) return true;
            return false;
        }

        /// <summary>
        /// Only the text and the URL are checked. A reply carrying only "reply_freq_html" is
        /// therefore empty even though IsFreqHTML returns true.
        /// </summary>
        public bool IsEmpty()
        {
            if (!HasValue(m_sRspText) && !HasValue(m_sRspURL)) return true;
            return false;
        }

        public string Text       
        {
            get { return (m_sRspText); }
        }

        public string Phonetic
        {
            get { return (m_sRspPhonetic); }
        }

        public string URL
        {
            get { return (m_sRspURL); }
        }

        public string HTML
        {
            get { return (m_sRspHTML); }
        }

        public string FreqHTML
        {
            get { return (m_sFrqHTML); }
        }

        public string StatusHTML
        {
            get { return (m_sStaHTML); }
        }

        /// <summary>
        /// Filled from "reply_position", not from a "source" property.
        /// </summary>
        public string Source 
        {
            get { return (m_sSource); }
        }

        public string Debug
        {
            get { return (m_sRspDBG); }
        }

        public string Distance
        {
            get { return (m_sRspDist); }
        }

        /// <summary>
        /// Filled from "reply_error". This is the server's text; parse exceptions are logged, not
        /// stored here.
        /// </summary>
        public string Error
        {
            get { return (m_sRspErr); }
        }

    }
}
