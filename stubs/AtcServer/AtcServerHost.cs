// Stand-in for the ATC server at DataStorage.ATC_ServerURL: a small HTTP server on 127.0.0.1 that
// answers /api/api.html (the JSON array SimManager.GetJason posts) and /api/clearHistory.html
// (the account e-mail) from the request's own content, as the fields ReplyManager reads, and
// serves the reply audio, spoken by espeak-ng, under /audio/. ATIS stations come from stations.txt.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AtcServer
{
    /// <summary>
    /// The server on http://127.0.0.1:port/. Start() listens on a background thread, Stop() ends
    /// it and deletes the spoken audio.
    /// </summary>
    public class AtcServerHost
    {
        /// <summary>The reply_pingrate of every reply: "rate" or "rate,loglevel".</summary>
        public string PingRate = "10";
        /// <summary>Every how many automatic requests with traffic and chatter on a chatter reply comes (the first one too).</summary>
        private const int ChatterEvery = 3;

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly string[] m_phonetic = { "Alpha", "Bravo", "Charlie", "Delta", "Echo", "Foxtrot", "Golf", "Hotel", "India",
            "Juliett", "Kilo", "Lima", "Mike", "November", "Oscar", "Papa", "Quebec", "Romeo", "Sierra", "Tango", "Uniform", "Victor",
            "Whiskey", "X-ray", "Yankee", "Zulu" };
        private static readonly string[] m_digits = { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "niner" };

        private int m_iPort = 0;
        private HttpListener m_listener = null;
        private string m_sAudioDir = "";
        private int m_iAudioID = 0;
        private int m_iChatterCount = 0;
        private Dictionary<string, List<string[]>> m_history = new Dictionary<string, List<string[]>>();
        private List<string[]> m_stations = new List<string[]>();

        /// <summary>Reads stations.txt (ident lat lon frequency) from the assembly's folder.</summary>
        public AtcServerHost(int port)
        {
            m_iPort = port;
            m_sAudioDir = Path.Combine(Path.GetTempPath(), "atcserver-" + port);
            // CodeBase: the folder the assembly was built into, also when a test runner shadow-copies it.
            string sFile = Path.Combine(Path.GetDirectoryName(new Uri(typeof(AtcServerHost).Assembly.CodeBase).LocalPath), "stations.txt");
            if (!File.Exists(sFile)) return;
            foreach (string line in File.ReadAllLines(sFile))
            {
                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 4 && !line.StartsWith("#")) m_stations.Add(parts);
            }
        }

        /// <summary>Audio left by an earlier run on this port is deleted first.</summary>
        public void Start()
        {
            if (Directory.Exists(m_sAudioDir)) Directory.Delete(m_sAudioDir, true);
            Directory.CreateDirectory(m_sAudioDir);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", m_iPort));
            listener.Start();
            m_listener = listener;
            new Thread(() => Listen(listener)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            if (m_listener == null) return;
            m_listener.Close();
            m_listener = null;
            try { Directory.Delete(m_sAudioDir, true); } catch (Exception) { }
        }

        /// <summary>How many exchanges the account's history holds.</summary>
        public int HistoryCount(string sEmail)
        {
            lock (m_history) return m_history.TryGetValue(Key(sEmail), out List<string[]> hist) ? hist.Count : 0;
        }

        private void Listen(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            int iStatus = 200;
            string sType = "application/json";
            string sText = "";
            byte[] body = null;
            string sPath = ctx.Request.Url.AbsolutePath;
            try
            {
                string sBody = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string sFile = Path.Combine(m_sAudioDir, Path.GetFileName(sPath));
                if (sPath == "/api/api.html")
                {
                    sText = Reply(sBody, ctx.Request.Url.GetLeftPart(UriPartial.Authority));
                    if (sText == null)
                    {
                        iStatus = 400;
                        sText = "Request is not a JSON array";
                    }
                }
                else if (sPath == "/api/clearHistory.html")
                {
                    lock (m_history) m_history.Remove(Key(sBody.Trim().Trim('"')));
                    sText = "{\"response\": {}}";
                }
                else if (sPath.StartsWith("/audio/") && File.Exists(sFile))
                {
                    sType = "audio/wav";
                    body = File.ReadAllBytes(sFile);
                }
                else
                {
                    iStatus = 404;
                    sText = "Not found";
                }
            }
            catch (Exception ex)
            {
                iStatus = 500;
                sText = ex.Message;
            }
            Console.WriteLine("{0} {1} {2} {3}", DateTime.Now.ToString("HH:mm:ss"), ctx.Request.HttpMethod, sPath, iStatus);
            try
            {
                if (body == null) body = Encoding.UTF8.GetBytes(sText);
                ctx.Response.StatusCode = iStatus;
                ctx.Response.ContentType = iStatus == 200 ? sType : "text/plain";
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The {"response": {...}} to one request, or null when the body is not a JSON array.
        /// </summary>
        public string Reply(string sBody, string sBase)
        {
            JArray request;
            try { request = JArray.Parse(sBody); }
            catch (Exception) { return null; }

            // Name/Data pairs; traffic entries are "+NNNN_<simvar>", of which the ATC ID is kept.
            Dictionary<string, string> vars = new Dictionary<string, string>();
            List<string> traffic = new List<string>();
            foreach (JToken item in request.Where(t => t.Type == JTokenType.Object))
            {
                string sName = (string)item["Name"] ?? "";
                string sData = (string)item["Data"] ?? "";
                if (sName.StartsWith("+") && sName.EndsWith("_ATC ID")) traffic.Add(sData);
                else if (!vars.ContainsKey(sName)) vars[sName] = sData;
            }
            Func<string, string> V = n => vars.TryGetValue(n, out string s) ? (s ?? "").Trim() : "";

            JObject rsp = new JObject();
            string sEmail = V("_USER_EMAIL");
            if (sEmail == "")
            {
                rsp["reply_error"] = "Sign-in failed: no account e-mail";
                return Wrap(rsp);
            }

            double lat = Num(V("PLANE LATITUDE")), lon = Num(V("PLANE LONGITUDE"));
            rsp["reply_error"] = JValue.CreateNull();
            rsp["reply_pingrate"] = PingRate;
            rsp["reply_status_html"] = Table("Status", "Callsign", V("_CALL_SIGN"), "Position", string.Format(Inv, "{0:F4}, {1:F4}", lat, lon),
                "Altitude", V("INDICATED ALTITUDE") + " ft", "Squawk", V("TRANSPONDER CODE:1"));

            string sSaid = V("input"), sIntercom = V("_INTERCOM_TEXT");
            if (sSaid != "")
            {
                // A pilot call: answered on the transmitting radio by its station.
                int com = V("COM TRANSMIT:1") != "1" && V("COM TRANSMIT:2") == "1" ? 2 : 1;
                string sStation = Station(V("COM ACTIVE FREQ IDENT:" + com), V("COM ACTIVE FREQ TYPE:" + com), lat, lon);
                string sCall = V("_SHORT_CALL_SIGN") != "" ? V("_SHORT_CALL_SIGN") : V("_CALL_SIGN");
                List<string> sentences = new List<string>
                {
                    string.Format("{0}, {1}, {2}.", sCall, sStation, Answer(sSaid, V)),
                    string.Format(Inv, "Altimeter {0:F2}.", Altimeter(V))
                };
                string sText = string.Join(" ", sentences);
                rsp["reply_com"] = com;
                rsp["reply_position"] = sStation;
                rsp["reply_text"] = sText;
                for (int i = 0; i < sentences.Count && i < 5; i++)
                    rsp[i == 0 ? "reply_url" : "reply_url" + (i + 1)] = Speak(sentences[i], sBase, "en-us");
                lock (m_history)
                {
                    if (!m_history.TryGetValue(Key(sEmail), out List<string[]> hist)) m_history[Key(sEmail)] = hist = new List<string[]>();
                    hist.Add(new[] { DateTime.Now.ToString("HH:mm:ss"), V("_CALL_SIGN"), sSaid, sStation, sText });
                    rsp["reply_html"] = History(hist);
                }
                rsp["reply_freq_html"] = Table("Radios", "COM1", Freq(V("COM ACTIVE FREQUENCY:1")) + " / " + Freq(V("COM STANDBY FREQUENCY:1")),
                    "COM2", Freq(V("COM ACTIVE FREQUENCY:2")) + " / " + Freq(V("COM STANDBY FREQUENCY:2")));
            }
            else if (V("_INTERCOM_STATUS") == "ON" && sIntercom != "")
            {
                // The crew answers on the intercom.
                string sAnswer = "Copy that, captain. You said: " + sIntercom.TrimEnd('.', '?', '!') + ".";
                rsp["reply_text"] = "intercom " + sAnswer;
                rsp["reply_url"] = Speak(sAnswer, sBase, "en-us+f3");
            }
            else if (traffic.Count > 0 && Num(V("_CHATTER_TYPE")) > 0)
            {
                // Now and then one traffic aircraft is heard on COM1.
                int n = Interlocked.Increment(ref m_iChatterCount) - 1;
                if (n % ChatterEvery == 0)
                {
                    string sTalk = string.Format("{0}, {1}, radar contact, climb and maintain five thousand.",
                        traffic[(n / ChatterEvery) % traffic.Count], Station(V("COM ACTIVE FREQ IDENT:1"), V("COM ACTIVE FREQ TYPE:1"), lat, lon));
                    rsp["reply_com"] = 1;
                    rsp["reply_text"] = "chatter " + sTalk;
                    rsp["reply_url"] = Speak(sTalk, sBase, "en-us+m3");
                }
            }

            if (V("_ATIS_REFRESH") == "1") rsp["atis_dump"] = Atis(V, lat, lon);
            return Wrap(rsp);
        }

        /// <summary>The controller's answer to what was said.</summary>
        private static string Answer(string sSaid, Func<string, string> V)
        {
            string s = sSaid.ToLowerInvariant();
            int dir = (int)Math.Round(Num(V("AMBIENT WIND DIRECTION")));
            int rwy = (int)Math.Round(dir / 10.0) % 36;
            string sWind = string.Format("wind {0:000} at {1}, runway {2:00}", dir, (int)Math.Round(Num(V("AMBIENT WIND VELOCITY"))), rwy == 0 ? 36 : rwy);
            if (s.Contains("radio check")) return "reading you five by five";
            if (s.Contains("taxi")) return sWind.Substring(sWind.IndexOf("runway")) + ", taxi via Alpha, hold short";
            if (s.Contains("takeoff") || s.Contains("take off") || s.Contains("depart")) return sWind + ", cleared for takeoff";
            if (s.Contains("land") || s.Contains("approach")) return sWind + ", cleared to land";
            return "roger, " + sSaid.TrimEnd('.', '?', '!');
        }

        /// <summary>One broadcast per station, from the request's weather and position.</summary>
        private JObject Atis(Func<string, string> V, double lat, double lon)
        {
            int dir = (int)Math.Round(Num(V("AMBIENT WIND DIRECTION"))), vel = (int)Math.Round(Num(V("AMBIENT WIND VELOCITY")));
            int vis = (int)Math.Min(10, Math.Round(Num(V("AMBIENT VISIBILITY"))));
            int temp = (int)Math.Round(Num(V("AMBIENT TEMPERATURE")), MidpointRounding.AwayFromZero);
            string sAlt = Altimeter(V).ToString("F2", Inv);
            string sLetter = m_phonetic[DateTime.UtcNow.Hour];
            JObject dump = new JObject();
            foreach (string[] st in m_stations)
            {
                double d = Distance(lat, lon, Num(st[1]), Num(st[2]));
                dump[st[0]] = new JObject
                {
                    ["atis_text"] = string.Format("{0} information {1}. Wind {2:000} at {3}. Visibility {4}. Temperature {5}. Altimeter {6}.",
                        st[0], sLetter, dir, vel, vis, temp, sAlt),
                    ["atis_phonetic"] = string.Format("{0} information {1}. Wind {2} at {3}. Visibility {4}. Temperature {5}. Altimeter {6}.",
                        Spell(st[0]), sLetter, Spell(dir.ToString("000")), Spell(vel.ToString()), Spell(vis.ToString()), Spell(temp.ToString()), Spell(sAlt)),
                    ["atis_distance"] = d.ToString("F1", Inv),
                    ["atis_frequency"] = new JArray(Num(st[3]).ToString("F3", Inv))
                };
            }
            return dump;
        }

        /// <summary>Spoken audio under /audio/, or "" when espeak-ng fails.</summary>
        private string Speak(string sText, string sBase, string sVoice)
        {
            string sName = Interlocked.Increment(ref m_iAudioID) + ".wav";
            string sFile = Path.Combine(m_sAudioDir, sName);
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("espeak-ng", string.Format("-v {0} -s 165 --stdin -w \"{1}\"", sVoice, sFile))
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    CreateNoWindow = true
                };
                using (Process p = Process.Start(psi))
                {
                    p.StandardInput.Write(sText);
                    p.StandardInput.Close();
                    p.WaitForExit(20000);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("espeak-ng failed: " + ex.Message);
            }
            return File.Exists(sFile) ? sBase + "/audio/" + sName : "";
        }

        /// <summary>The station a radio talks to: its tuned ident and type, else the nearest station's tower.</summary>
        private string Station(string sIdent, string sType, double lat, double lon)
        {
            string[] types = { "TWR", "Tower", "GND", "Ground", "APPR", "Approach", "APP", "Approach", "DEP", "Departure", "CTR", "Center", "CLD", "Clearance" };
            int i = Array.IndexOf(types, sType.ToUpperInvariant());
            if (sIdent != "") return sIdent + " " + (sType == "" ? "Tower" : i >= 0 && i % 2 == 0 ? types[i + 1] : sType);
            string[] st = m_stations.OrderBy(s => Distance(lat, lon, Num(s[1]), Num(s[2]))).FirstOrDefault();
            return st == null ? "Center" : st[0] + " Tower";
        }

        private static double Altimeter(Func<string, string> V)
        {
            double mb = Num(V("SEA LEVEL PRESSURE"));
            double inHg = mb > 0 ? mb * 0.02953 : Num(V("AMBIENT PRESSURE"));
            return inHg > 0 ? inHg : 29.92;
        }

        private static string Spell(string s)
        {
            List<string> words = new List<string>();
            foreach (char c in s.ToUpperInvariant())
            {
                if (c >= 'A' && c <= 'Z') words.Add(m_phonetic[c - 'A']);
                else if (c >= '0' && c <= '9') words.Add(m_digits[c - '0']);
                else if (c == '-') words.Add("minus");
            }
            return string.Join(" ", words);
        }

        /// <summary>Great-circle distance in nautical miles.</summary>
        private static double Distance(double lat1, double lon1, double lat2, double lon2)
        {
            double r = Math.PI / 180, dLat = (lat2 - lat1) * r, dLon = (lon2 - lon1) * r;
            double a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(lat1 * r) * Math.Cos(lat2 * r) * Math.Pow(Math.Sin(dLon / 2), 2);
            return 2 * 3440.065 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
        }

        private static double Num(string s)
        {
            if (double.TryParse(s, NumberStyles.Float, Inv, out double d)) return d;
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.GetCultureInfo("fr-FR"), out d)) return d;
            return 0;
        }

        private static string Freq(string s)
        {
            return s == "" ? "---" : Num(s).ToString("F3", Inv);
        }

        private static string Key(string sEmail)
        {
            return sEmail.Trim().ToLowerInvariant();
        }

        private static string Table(string sTitle, params string[] cells)
        {
            StringBuilder sb = new StringBuilder("<html><body><table><tr><th colspan=\"2\">" + sTitle + "</th></tr>");
            for (int i = 0; i + 1 < cells.Length; i += 2)
                sb.AppendFormat("<tr><td>{0}</td><td>{1}</td></tr>", WebUtility.HtmlEncode(cells[i]), WebUtility.HtmlEncode(cells[i + 1]));
            return sb.Append("</table></body></html>").ToString();
        }

        private static string History(List<string[]> hist)
        {
            StringBuilder sb = new StringBuilder("<html><body><table>");
            foreach (string[] h in hist)
                sb.AppendFormat("<tr><td>{0}</td><td><b>{1}:</b> {2}</td></tr><tr><td></td><td><b>{3}:</b> {4}</td></tr>",
                    h.Select(WebUtility.HtmlEncode).ToArray());
            return sb.Append("</table></body></html>").ToString();
        }

        private static string Wrap(JObject rsp)
        {
            return new JObject { ["response"] = rsp }.ToString(Formatting.None);
        }
    }
}
