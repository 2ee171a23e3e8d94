/*
 * LogEvent is a record that serialises to JSON. LogManager drops reports above its level and hands
 * each accepted one to its own low-priority thread. A non-master instance posts the JSON to a web
 * endpoint, and a master instance appends a line to debug.log instead. The constructor ensures the
 * log file exists, writes a start line, and moves an oversized file aside.
 */
using System;
using System.IO;
using System.Threading;
using System.Text;
using System.Net.Http;

using Newtonsoft.Json;



namespace WelroVio
{
    public class LogEvent
    {
        /// <summary>
        /// Set from local time when the event is built.
        /// </summary>
        string m_time = null;

        string m_emaill = null;
        string m_version = null;

        int m_level = 0;
        string m_category = null;
        string m_message = null;


        public LogEvent(string email, string version, int level, string category, string message)
        {
            m_level = level;
            m_version = version;
            m_emaill = email;
            m_category = category;
            m_message = message;
            m_time = DateTime.Now.ToString();
        }

        /// <summary>
        /// Newtonsoft serialises the public properties, so the JSON carries Level, Version, Email,
        /// Category, Message and Time, not the private fields.
        /// </summary>
        public string ToJson()
        {
            string json = JsonConvert.SerializeObject(this);
            return json;
        }


        public int Level
        {
            get { return m_level; }
            set
            {
                m_level = value;
            }
        }

        public string Version
        {
            get { return m_version; }
            set
            {
                m_version = value;
            }
        }

        public string Email
        {
            get { return m_emaill; }
            set
            {
                m_emaill = value;
            }
        }

        public string Category
        {
            get { return m_category; }
            set
            {
                m_category = value;
            }
        }

        public string Message
        {
            get { return m_message; }
            set
            {
                m_message = value;
            }
        }


        public string Time
        {
            get { return m_time; }
            set
            {
                m_time = value;
            }
        }

    }

    public class LogManager
    {

        /// <summary>
        /// Indexed by CAT values, so the order must match the enum: SimConnect (11) maps to "MSFS"
        /// and XPlane (12) to "XPLANE".
        /// </summary>
        private string[] category = { "CRASH", "OTHER", "INIT", "ATC", "DEVICE", 
            "AUDIO", "SPEECH", "NETWORK", "INTERCOM", "COM", 
            "ATIS", "MSFS", "XPLANE"};

        int m_iLogLevel = 0;
        string m_sUser = "";
        string m_sVersion = "";
        bool m_bIsMaster = false;

        private string m_sFilePath = "";
        private string m_logFile = "debug.log";
        private string m_oldFile = "debug_old.log";
        private object m_fileLock = new object();      // report threads write the file one at a time

        bool m_bDebug = false;
        /// <summary>
        /// In bytes, and checked only by CheckLogFiles.
        /// </summary>
        int m_iMaxLogFileSize = 250000;

        private const string m_url = "https://portal.atc-service.example/api/app_debug";

        public enum CAT
        {
            crash = 0,
            other ,
            Init ,
            ATC,
            Device ,
            Audio,
            Speech,
            NetWork,
            Intercom,
            Com,
            ATIS,
            SimConnect,
            XPlane

        }



        /// <summary>
        /// Reset runs before CheckLogFiles because it creates the file; FileInfo.Length would throw
        /// FileNotFoundException on a missing file. Setting m_bDebug makes every Write echo to the
        /// console.
        /// </summary>
        public LogManager(string filepath, int level, string email, string version)
        {
            m_bDebug = true;

            m_sFilePath = filepath;
            
            LogLevel = level;
            m_sUser = email;
            m_sVersion = version;
            Reset(level);
            CheckLogFiles();
        }

        public int LogLevel
        {
            get { return m_iLogLevel; }
            set
            {
                m_iLogLevel = value;
            }
        }

        public string User
        {
            get { return m_sUser; }
            set
            {
                m_sUser = value;
            }
        }
        public string Version
        {
            get { return m_sVersion; }
            set
            {
                m_sVersion = value;
            }
        }
        

        public bool IsMaster
        {
            get { return m_bIsMaster; }
            set
            {
                m_bIsMaster = value;

            }
        }

        /// <summary>
        /// Lower numbers mean more important reports; one passes only when level ≤ LogLevel, so
        /// LogLevel 0 drops every level-1 report. Each report gets its own thread, so lines may
        /// land out of call order.
        /// </summary>
        public void Report(int level, int cat, string message)
        {       
            if (level > m_iLogLevel) return;

            Thread thread = new Thread(Report_Thread);
            thread.Priority = ThreadPriority.Lowest;
            Tuple<int, int, string> arg = Tuple.Create<int, int, string>(level, cat, message);
            thread.Start(arg);
        }


        /// <summary>
        /// cat must lie in 0 to 12, or the category lookup throws on this background thread.
        /// </summary>
        private void Report_Thread(object argument)
        {
            Tuple<int, int, string> report = (Tuple<int, int, string>)argument;
            int iLvl = report.Item1;
            int iCat = report.Item2;
            string strMsg = report.Item3;

            LogEvent log = new LogEvent(User, Version, iLvl, category[iCat], strMsg);
            string json = log.ToJson();

            // A new HttpClient is made per report, and the blocking POST can hold this thread for
            // up to 20 seconds. Failures are only printed to the console.
            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromMilliseconds(20000);
                try
                {
                    if (!IsMaster)
                    {
                        var requestData = new StringContent(json, Encoding.UTF8, "application/json");
                        HttpResponseMessage response = client.PostAsync(m_url, requestData).GetAwaiter().GetResult();
                        if (response != null) {  /*do nothing */}
                    }
                }
                catch(Exception ex)
                {
                    Console.WriteLine("LOG EXCEPTION: " + ex.Message);
                }
            }

            // Produces a line such as "1:COM: COM1: Audio Stopped - Radio Power went OFF".
            if (IsMaster ) Write(string.Format("{0}:{1}: {2}", iLvl, category[iCat], strMsg));
            return;
        }

        public void Write(string logStatement)
        {
            string logfilepath = m_sFilePath + "\\" + m_logFile;
            try
            {
                // The lock makes report threads append one at a time. Each line gets a
                // general-format timestamp, and write failures go only to the console.
                lock (m_fileLock)
                using (StreamWriter logFile = File.AppendText(logfilepath))
                {                    
                    string message = string.Format("{0:G}: {1}", DateTime.Now, logStatement);
                    logFile.WriteLine(message);

                    if (m_bDebug) Console.WriteLine(message);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }


        /// <summary>
        /// Expects the log file to exist. When it is over 250000 bytes, any old copy is deleted
        /// first so the move can succeed, and the next Write starts a new file through AppendText.
        /// </summary>
        public void CheckLogFiles()
        {
            string logfilepath = m_sFilePath + "\\" + m_logFile;
            string oldfilepath = m_sFilePath + "\\" + m_oldFile;

            FileInfo logInfo = new FileInfo(logfilepath);
            if (logInfo.Length > m_iMaxLogFileSize)
            {
                File.Delete(oldfilepath);
                File.Move(logfilepath, oldfilepath);
            }
        }
        /// <summary>
        /// Appends a banner with the level rather than emptying the file, so earlier entries stay
        /// until CheckLogFiles moves the file.
        /// </summary>
        public void Reset(int loglevel)
        {
            string logfilepath = m_sFilePath + "\\" + m_logFile;
            if (!File.Exists(logfilepath))
                File.Create(logfilepath).Close();

            // Now start the Debugging with a fresh log
            using (StreamWriter logFile = File.AppendText(logfilepath))
            {
                logFile.WriteLine(string.Format("\n\n{0:G}: Level:{1} ElveRa.AI .. Logging Started", DateTime.Now, loglevel));
            }
        }
    }
}
