/*
 * Keeps the program's user settings in one object. In memory they are a list of tag/value pairs
 * that mirrors a config.ini file in a per-user local application data folder, and they are exposed
 * as typed properties. The constructor creates the logger, reads the file into the list, copies
 * each known tag into its property (adding any missing tag with its default), then takes version
 * data from UpdManager and picks the server URL. SaveUserSettings writes the properties back into
 * the existing pairs and rewrites the whole file, so a load must have run before any save. The
 * class also builds spoken phonetic callsigns from tail numbers and looks up the chosen NAudio
 * input device.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Security.Cryptography;
using System.Windows.Forms;

using NAudio.Wave;

using WelroVio.Properties;

namespace WelroVio
{
    public class DataStorage
    {
        //* *******************************
        public LogManager MasterLog { get { return m_Logger; } }
        /// <summary>
        /// Set from UpdManager in the constructor and then passed on to the logger; it is neither
        /// read from nor written to config.ini.
        /// </summary>
        public bool IsDevMaster { get { return m_bMaster; } set { m_bMaster = value; } }
        
        //* *******************************
        private string m_sDateTime = "";                                // Modification date of software
        /// <summary>
        /// Filled from UpdManager in the constructor rather than from config.ini, so a saved
        /// VERSION value never replaces it.
        /// </summary>
        private string m_sVersion = "";                                 // Current Version number and date
        private string m_sSimulator = "MSFS";
        private const string m_htmlFileName = "LastFreq.html";

        private string m_sLcallsign = "Skyhawk Five-Five-Three-Alpha-Zulu";
        private string m_sScallsign = "Skyhawk Three-Alpha-Zulu";
        private string m_sAircraftType = "Skyhawk";
        private string m_tailnumber = "N123AZ";
        private int m_iMPChatter = 1;
        private bool m_bPowerOverride = false;
        private int m_iMiltiplayer = 2;

        /// <summary>
        /// Created first in the constructor. The LogLevel setter writes to it, so it must exist
        /// before any setting is loaded.
        /// </summary>
        private LogManager m_Logger = null;
        private string m_speakerName = "Default";
        private string m_speakerID = "Default";
        private string m_microphoneName = "Default";
        private string m_microphoneID = "Default";

        private int m_iLogLevel = 1;
        private int m_ATC_ServerURLIndex = 0;
        private bool m_begmode = true;
        private bool m_micClick = true;
        private bool m_gndLoop = true;
        private bool m_useModeC = false;
        private string m_atcFontSz = "12";
        private bool m_bUseExpSpeech = false;
        private bool m_bKeepTopMost = false;

        private int m_DataRequestInterval = 5;
        private int m_TrafficRequestInterval = 1;
        private int m_iTrafficeDensity = 5;
        private string m_sSimBriefName = "";

        private string m_sIntercomLanguage = "en-US";
        private string m_sTourGuide = "Sarah";
        private int m_iTourGuideIndex = 1;

        /// <summary>
        /// These lists stay null until LoadUserSettings fills them from comma-separated strings.
        /// ListToString turns a null list into an empty string.
        /// </summary>
        private List<string> m_List_Aircraft = null;
        private List<string> m_List_TrailNum = null;
        private List<string> m_ListLongCall = null;
        private List<string> m_ListShortCall = null;

        private int m_ATIS_Request = 0;
        private string m_sCultureTag = "en-US";
        private string m_sCultureName = "English (United States)";

        private string m_email = "";
        private string m_password = "";
        private string m_sLanguage = "English(United States)";
        private string m_sLanguageID = "en-US";
        private int m_iLanguageIndex = 0;

        /// <summary>
        /// Filled once by InitLanuageDic. Dictionary.Add throws on a duplicate key, so a second
        /// call to that method would throw.
        /// </summary>
        private Dictionary<string, string> LanguageDic = new Dictionary<string, string>();

        /// <summary>
        /// The primary URL can be replaced by the PRIMARY_URL setting. The beta and development
        /// URLs are kept only in memory and are not saved.
        /// </summary>
        private string m_sPrimaryURL = "http://api.atc-voice.example:8888";
        private string m_sBetaURL = "http://beta.atc-voice.example:8886";
        private string m_sDevelopmentURL = "http://dev.atc-voice.example:8887";

        /// <summary>
        /// Stays empty until ATC_ServerURLIndex is 0, 1 or 2, because only those values select one
        /// of the three URLs.
        /// </summary>
        private string m_ATC_ServerURL = "";
        /// <summary>
        /// Comma-separated defaults used only when a list tag is absent from config.ini.
        /// StringToList splits them into items, for example five aircraft names here.
        /// </summary>
        private string m_sDefault_ACFT = "Skyhawk,Skylane,Cessna,Piper,Bonanza";
        private string m_sDefault_TN = "N123AZ,N813AZ";
        private string m_sDefault_Long = "Skyhawk Five-Six-Three-Alpha-Zulu,United Three-Twenty-Four";
        private string m_sDefault_Short = "Skyhawk Three-Alpha-Zulu,United Three-Twenty-Four";

        /// <summary>
        /// In-memory mirror of config.ini. Entries keep file order, and new tags are appended, so
        /// this order is the order SaveDataListing writes.
        /// </summary>
        private List<DataSegment> m_DataMasterList = new List<DataSegment>();

        private int m_iIntercomCtl = 0;                                 // 0 = Off, 1 = On, 2 = Off from UI
        private string m_sIntercom = "OFF";
        private string m_sIntercomText = "";
        private bool m_bMaster = false;
        private bool m_bReadFailed = false;                             // config.ini was not read to its end

        
        //* *******************************
        public DataStorage()
        {
            // Passing an empty name returns the settings folder itself, and the call also creates
            // that folder, so both the logger and config.ini have a directory to use.
            string sPath = GetFilePath("");
            // Nothing is loaded yet, so the logger starts with log level 1 and an empty user and
            // version. The lines after UpdManager update it.
            m_Logger = new LogManager(sPath, LogLevel, EMail, Version);
            // Must run before LoadUserSettings, which looks every tag up in this list.
            m_DataMasterList = ReadDataListing();
            // The LogLevel setter called inside writes to m_Logger, so this must follow the
            // logger's creation. A non-numeric or non-boolean stored value throws out of the
            // constructor from here.
            LoadUserSettings();
            DateTime dt = System.DateTime.Now;
            m_sDateTime = dt.ToString();

            // UpdManager's version, date and master flag replace whatever the settings held. The
            // using block disposes it once they are copied.
            using (UpdManager am = new UpdManager(m_Logger))
            {
                m_sVersion = am.AppVersion;
                m_sDateTime = am.DateVersion;
                IsDevMaster = am.IsMaster;
            }

            // The logger was created before the settings loaded, so it receives the loaded user
            // and the UpdManager version only now.
            m_Logger.User = EMail;
            m_Logger.Version = Version;
            m_Logger.IsMaster = IsDevMaster;
            m_Logger.Report(RPT.REPORT, RPT.INFO, 
                string.Format("LOGGING:  Level:{0} Version:{1} IsDevMaster:{2}", LogLevel, Version, IsDevMaster.ToString()));

            InitLanuageDic();

            // The URL is picked again from the loaded index, so it uses the PRIMARY_URL value read
            // from the file. An index outside 0 to 2 leaves the URL empty.
            if (m_ATC_ServerURLIndex == 0) m_ATC_ServerURL = m_sPrimaryURL;
            if (m_ATC_ServerURLIndex == 1) m_ATC_ServerURL = m_sBetaURL;
            if (m_ATC_ServerURLIndex == 2) m_ATC_ServerURL = m_sDevelopmentURL; 
        }


        /// <summary>
        /// Maps culture tags to display names. The Arabic entry uses a bare language tag with no
        /// region.
        /// </summary>
        private void InitLanuageDic()
        {
            LanguageDic.Add("en-US", "English - United States");
            LanguageDic.Add("en-GB", "English - United Kingdom");
            LanguageDic.Add("en-AU", "English - Australia");
            LanguageDic.Add("en-CA", "English - Canada");
            LanguageDic.Add("en-IN", "English - India");
            LanguageDic.Add("nl-NL", "Dutch");
            LanguageDic.Add("de-DE", "German");
            LanguageDic.Add("fr-FR", "French");
            LanguageDic.Add("it-IT", "Italian");
            LanguageDic.Add("pl-PL", "Polish");
            LanguageDic.Add("pt-PT", "Portuguese");
            LanguageDic.Add("es-ES", "Spanish");
            LanguageDic.Add("sv-SE", "Swedish");
            LanguageDic.Add("zh-CN", "Mandarin");
            LanguageDic.Add("ko-KR", "Korean");
            LanguageDic.Add("ru-RU", "Russian");
            LanguageDic.Add("ar", "Arabic");
            LanguageDic.Add("hi-IN", "Hindi");
        }

        //* *******************************
        public void SaveUserSettings()
        {
            if (!HasAccount()) return;     // Save logger must have email prior to any logging of error
            if (m_bReadFailed) return;     // keeps the stored settings a failed read did not load

            // Email and password are stored encrypted under GUID_1 and GUID_2, and
            // LoadUserSettings decrypts them.
            Encryption enc = new Encryption();
            Properties.Settings settings = new Properties.Settings();

            // SetSegment only updates tags already in the list. LoadUserSettings registers every
            // tag used here, so a tag added only to this method would never reach the file.
            SetSegment("GUID_1", enc.EncryptToString(EMail));
            SetSegment("GUID_2", enc.EncryptToString(Password));
            SetSegment("LOGLEVEL", LogLevel.ToString());
            SetSegment("DATE_TIME", DateTime);
            SetSegment("VERSION", Version);
            SetSegment("SIMULATOR", Simulator);
            SetSegment("LANGUAGE_ID", LanguageID);
            SetSegment("LANGUAGE", Language);
            SetSegment("AIRCRAFT", AircraftType);
            SetSegment("TAILNUMBER", TailNumber);
            SetSegment("L_CALLSIGN", LongCallsign);
            SetSegment("S_CALLSIGN", ShortCallsign);
            SetSegment("CHATTER_DEN", TrafficDensity.ToString());
            SetSegment("CHATTER", MPChatter.ToString());
            SetSegment("POWER_OVERRIDE", PowerOverride.ToString());
            SetSegment("SPKR_NAME", SpeakerName);                           // This config sets to default = if not selected value
            SetSegment("SPR_GUID", SpeakerID);
            SetSegment("MIC_NAME", MicrophoneName);
            SetSegment("MIC_GUID", Microphone_GUID);
            SetSegment("PRIMARY_URL", PrimaryURL);
            SetSegment("INDEX_SVR_URL", ATC_ServerURLIndex.ToString());

            SetSegment("IS_STUDENT", BeginMode.ToString());
            SetSegment("DO_MIC_CLICK", MicClick.ToString());
            SetSegment("DO_GND_LOOP", GroundLoop.ToString());
            SetSegment("DO_MODE_C", UseModeC.ToString());
            // Writes the field directly; the ATC_FontSz property reads and writes the same field.
            SetSegment("ATC_FONT_SZ", m_atcFontSz);
            SetSegment("DO_WIN_SPEECH", ExpSpeech.ToString());
            SetSegment("DO_TOPMOST", TopMost.ToString());
            SetSegment("DATA_INTERVAL", DataRequestInterval.ToString());
            SetSegment("TRAFFIC_INTERVAL", TrafficRequestInterval.ToString());
            SetSegment("MULTI_PLAYER", Multiplayer.ToString());
            SetSegment("SIMBRIEF_NM", SimBriefName);
            SetSegment("ICOM_LANG", IntercomLanguage);
            SetSegment("TOURGUIDE", TourGuide);
            SetSegment("IDX_TOURGUIDE", TourGuideIndex.ToString());

            // Lists are stored as comma-joined strings. An item that itself contains a comma comes
            // back as two items on the next load.
            SetSegment("LIST_AIRCRAFT", ListToString(List_Aircraft));
            SetSegment("LIST_TAILNUMBERS", ListToString(List_TrailNumbers));
            SetSegment("LIST_LCALLSIGNS", ListToString(LongCallsignList));
            SetSegment("LIST_SCALLSIGNS", ListToString(ShortCallsignList));

            // Rewrites config.ini from the whole list, including entries that only came from the
            // file and are not named above.
            SaveDataListing();
        }

        //* *******************************
        public void LoadUserSettings()
        {
            // Each Get call returns the stored value, or adds the tag with the property's current
            // value as its default. For example, a missing LOGLEVEL adds "LOGLEVEL=1" and returns
            // 1.
            Encryption enc = new Encryption();

            // When GUID_1 is absent, the entry added holds the unencrypted default. The next save
            // replaces it with encrypted text.
            EMail = enc.DecryptFromString(GetSegment("GUID_1", EMail));
            Password = enc.DecryptFromString(GetSegment("GUID_2", Password));
            // GetSegment_Int uses int.Parse, which throws FormatException on a non-numeric value.
            // Nothing here catches it.
            LogLevel = GetSegment_Int("LOGLEVEL", LogLevel);
            GetSegment("DATE_TIME", DateTime);      // read only to add the tag; UpdManager sets the value
            // The return value is ignored; the call only makes sure a VERSION entry exists for
            // SaveUserSettings to update.
            GetSegment("VERSION", Version);
            Simulator = GetSegment("SIMULATOR", Simulator);
            LanguageID = GetSegment("LANGUAGE_ID", LanguageID);
            Language = GetSegment("LANGUAGE", Language);
            AircraftType = GetSegment("AIRCRAFT", AircraftType);
            TailNumber = GetSegment("TAILNUMBER", TailNumber);
            LongCallsign = GetSegment("L_CALLSIGN", LongCallsign);
            ShortCallsign = GetSegment("S_CALLSIGN", ShortCallsign);
            TrafficDensity = GetSegment_Int("CHATTER_DEN", TrafficDensity);
            MPChatter = GetSegment_Int("CHATTER", MPChatter);
            // Convert.ToBoolean accepts "True" or "False" in any letter case, which is the form
            // bool.ToString writes on save. Any other text throws.
            PowerOverride = GetSegment_Bool("POWER_OVERRIDE", PowerOverride);
            SpeakerName = GetSegment("SPKR_NAME", SpeakerName);
            SpeakerID = GetSegment("SPR_GUID", SpeakerID);
            MicrophoneName = GetSegment("MIC_NAME", MicrophoneName);
            Microphone_GUID = GetSegment("MIC_GUID", Microphone_GUID);
            // Read before the index, so the index setter on the next line already uses the loaded
            // primary URL.
            PrimaryURL = GetSegment("PRIMARY_URL", PrimaryURL);
            ATC_ServerURLIndex = GetSegment_Int("INDEX_SVR_URL", ATC_ServerURLIndex);

            BeginMode = GetSegment_Bool("IS_STUDENT", BeginMode);
            MicClick = GetSegment_Bool("DO_MIC_CLICK", MicClick);
            GroundLoop = GetSegment_Bool("DO_GND_LOOP", GroundLoop);
            UseModeC = GetSegment_Bool("DO_MODE_C", UseModeC);
            m_atcFontSz = GetSegment("ATC_FONT_SZ", m_atcFontSz);
            ExpSpeech = GetSegment_Bool("DO_WIN_SPEECH", ExpSpeech);
            TopMost = GetSegment_Bool("DO_TOPMOST", TopMost);
            DataRequestInterval = GetSegment_Int("DATA_INTERVAL", DataRequestInterval);
            TrafficRequestInterval = GetSegment_Int("TRAFFIC_INTERVAL", TrafficRequestInterval);
            Multiplayer = GetSegment_Int("MULTI_PLAYER", Multiplayer);
            SimBriefName = GetSegment("SIMBRIEF_NM", SimBriefName);
            IntercomLanguage = GetSegment("ICOM_LANG", IntercomLanguage);
            TourGuide = GetSegment("TOURGUIDE", TourGuide);
            TourGuideIndex = GetSegment_Int("IDX_TOURGUIDE", TourGuideIndex);

            // List defaults are the comma-separated default strings, since the list properties are
            // still null at this point.
            List_Aircraft = StringToList(GetSegment("LIST_AIRCRAFT", m_sDefault_ACFT));
            List_TrailNumbers = StringToList(GetSegment("LIST_TAILNUMBERS", m_sDefault_TN));
           LongCallsignList = StringToList(GetSegment("LIST_LCALLSIGNS", m_sDefault_Long));
            ShortCallsignList = StringToList(GetSegment("LIST_SCALLSIGNS", m_sDefault_Short));

            // Settings that are no longer used
            RemoveSegment("CALLSIGN");
            // Removing these entries before the next save keeps them out of the rewritten file.
            // Only the first entry with each tag is removed.
            RemoveSegment("PTT_DEV_NAME");
            RemoveSegment("PTT_DEV_GUID");
            RemoveSegment("PTT_DEV_BUTTON");
        }

        //* *******************************
        private string GetSegment(string sTag,string sDefault)
        {
            // If config.ini holds the same tag twice, the first entry in file order wins.
            foreach (DataSegment ds in m_DataMasterList)
                if (ds.tag == sTag) return ds.value;
            // Registering the tag here is what lets SetSegment update it later, so that it is
            // written on save.
            DataSegment nds = new DataSegment(sTag, sDefault);
            m_DataMasterList.Add(nds);
            return sDefault;
        }

        //* *******************************
        private int GetSegment_Int(string sTag, int iDefault)
        {
            // For example, "5" gives 5, while an empty value or text throws from int.Parse.
            foreach (DataSegment ds in m_DataMasterList)
                if (ds.tag == sTag) return int.Parse(ds.value);
            DataSegment nds = new DataSegment(sTag, iDefault.ToString());
            m_DataMasterList.Add(nds);
            return iDefault;
        }

        //* *******************************
        private bool GetSegment_Bool(string sTag, bool bDefault)
        {
            // Same lookup as GetSegment, with the stored text converted to a bool by
            // Convert.ToBoolean.
            foreach (DataSegment ds in m_DataMasterList)
                if (ds.tag == sTag) return Convert.ToBoolean(ds.value);
            DataSegment nds = new DataSegment(sTag, bDefault.ToString());
            m_DataMasterList.Add(nds);
            return bDefault;
        }

        //* *******************************
        private void SetSegment(string sTag, string sValue)
        {
            // Updates every entry with this tag, so duplicate tags all get the value. A tag not in
            // the list is ignored without error.
            foreach (DataSegment ds in m_DataMasterList)
            {
                if (ds.tag == sTag)
                {
                    ds.value = sValue;
                }
            }
        }

        //* *******************************
        private void RemoveSegment(string sTag)
        {
            // The break right after Remove is needed: going on with the foreach after changing the
            // list would throw InvalidOperationException. As a result only the first matching
            // entry goes.
            foreach (DataSegment ds in m_DataMasterList)
            {
                if (ds.tag == sTag)
                {
                    m_DataMasterList.Remove(ds);
                    break;
                }
            }
        }

        //* *******************************
        private List<DataSegment> ReadDataListing()
        {
            List<DataSegment> dList = new List<DataSegment>();
            dList.Clear();

            // A missing file gives an empty list, so every setting loads its default and is added
            // by the Get methods.
            string path = GetFilePath("config.ini");
            if (File.Exists(path))
            {
                // A read failure is swallowed. The lines parsed before it are returned, and every
                // other setting loads as its default; SaveUserSettings then leaves the file alone.
                try
                {
                    using (StreamReader sr = new StreamReader(path))
                    {
                        string line = "";
                        while ((line = sr.ReadLine()) != null)
                        {
                            // "LOGLEVEL=1" splits into two parts and is kept. A value that
                            // contains '=' splits into three or more and is skipped, so that
                            // setting loads its default. Blank lines are skipped, and tags and
                            // values are not trimmed.
                            string[] components = line.Split('=');
                            if (components.Length == 2)
                            {
                                DataSegment ds = new DataSegment(components[0],  components[1]);
                                dList.Add(ds); 
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    m_bReadFailed = true;
                }
            }

            return dList;
        }

        //* *******************************
        private void SaveDataListing()
        {
            string path = GetFilePath("config.ini");

            try
            {
                // File.Create returns an open stream, which is closed at once so the StreamWriter
                // below can open the file.
                if (!File.Exists(path))
                    File.Create(path).Close();

                // StreamWriter truncates the file, so each save rewrites the whole file from the
                // list in memory. Write errors are logged and not passed on.
                using (StreamWriter sw = new StreamWriter(path))
                {
                    foreach (DataSegment ds in m_DataMasterList)
                    {
                        // Only entries whose action is 0 are written. The DataSegment constructor
                        // sets 0, so any other value keeps an entry out of the file.
                        if (ds.action == 0)
                            sw.WriteLine(ds.tag + "=" + ds.value);
                    }
                }
            }
            catch (Exception ex)
            {
                m_Logger.Report(RPT.ERROR, RPT.EXCEPTION, "SaveDataListing Failure .. " + ex.Message);
            }
        }


        //* *******************************
        public string GetFilePath(string sFileName)
        {
            // Only the local application data folder is used to build the result.
            string pUser = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            string aUser = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string lAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            string exeName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;

            // The folder is named after the executing assembly and sits under the user's local
            // application data.
            string appPath = System.IO.Path.Combine(lAppData, exeName);
            // File.Exists returns false for a directory, so CreateDirectory runs on every call. It
            // does nothing when the folder already exists.
            if (!System.IO.File.Exists(appPath)) System.IO.Directory.CreateDirectory(appPath);

            // An empty name returns the folder; any other name is joined to it with a backslash.
            if (sFileName == "") return appPath;
            else return appPath + @"\" + sFileName;
        }

        //* *******************************
        public bool HasAccount()
        {
            if (m_email == "") m_email = EMail;
            if (m_password == "") m_password = Password;

            // Both email and password must be non-empty. SaveUserSettings writes nothing when this
            // returns false.
            if (m_email.Length > 0 && m_password.Length > 0)
                return true;
            return false;
        }


        //* *******************************
        private string ListToString(List<string> targetList)
        {
            // A null list gives an empty string, so lists that were never loaded save as "".
            if (targetList != null)
            {
                string sTemp = "";
                // ["N123AZ","N813AZ"] builds "N123AZ,N813AZ," and the trim gives "N123AZ,N813AZ".
                // TrimEnd removes every trailing comma, so trailing empty items are lost, and an
                // empty list gives "".
                foreach (string sValue in targetList)
                    sTemp = sTemp + sValue + ",";
                string sRetValue = sTemp.TrimEnd(',');
                return sRetValue;
            }
            else return "";
        }


        //* *******************************
        private List<string> StringToList(string value)
        {
            List<string> targetList = new List<string>();
            // "N123AZ,N813AZ" gives two items. An empty string gives a list with one empty item,
            // and empty items between commas are kept.
            string[] values = value.Split(',');
            foreach (string sValue in values)
                targetList.Add(sValue);
            return targetList;
        }

        //* *******************************
        public string GetCurrentCulture()
        {
            // Sets the two fields that Region reads; until this runs, Region returns the en-US
            // defaults.
            CultureInfo ci = CultureInfo.CurrentCulture;
            Console.WriteLine("Current Culture: " + ci.Name);

            m_sCultureName = ci.DisplayName;
            m_sCultureTag = ci.Name;

            return m_sCultureName;
        }


        //* *******************************
        public WaveInCapabilities GetMicrophone(out int iDevIndex)
        {
            // -1 tells the caller that no device matched.
            iDevIndex = -1;

            try
            {
                // A microphone name starting with "Default" skips the search and returns an empty
                // capabilities value with index -1.
                if (!MicrophoneName.StartsWith("Default"))
                {
                    // Device indexes run from 0 to DeviceCount - 1 and are matched on the product
                    // GUID string. The first match wins, so two devices with the same product GUID
                    // give the lower index.
                    for (int i = 0; i < WaveIn.DeviceCount; i++)
                    {
                        WaveInCapabilities wIC = WaveIn.GetCapabilities(i);
                        if (Microphone_GUID == wIC.ProductGuid.ToString())
                        {
                            iDevIndex = i; 
                            return wIC;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is only logged; the method then returns the empty value with index
                // -1.
                m_Logger.Report(RPT.ERROR, RPT.EXCEPTION, "GetMicrophone Failure .. " + ex.Message);
            }

            WaveInCapabilities wI;
            // WaveInCapabilities is a struct, so this is a default value with no device data, not
            // null.
            return wI = new WaveInCapabilities();
        }


        //* *******************************
        public string AutoCallsign(int len, string sTailNumber, string aircraft)
        {
            // 2 = Short, Double Letter, 3 = Long

            string sPhrase = "";
            // The length check comes before non-alphanumerics are removed. "N-123AZ" has 7
            // characters and returns "", although it would be 6 once stripped.
            if (sTailNumber.Length > 6) return sPhrase;

            // Keeps only letters and digits, so for example a hyphen in the tail number is
            // dropped.
            sTailNumber = new string(sTailNumber.Where(c => char.IsLetterOrDigit(c)).ToArray());
            // Upper case is needed because GetDigitString indexes letters from 'A'.
            sTailNumber = sTailNumber.ToUpper();

            // Only characters at positions from Length - len on are spoken, which is the last len
            // characters. Example: len 3, "N123AZ" and "Skyhawk" give an index of 3, speak
            // positions 3 to 5, and return "Skyhawk-Three-Alpha-Zulu". A len larger than the length
            // speaks every character.
            int iIndex = sTailNumber.Length - len;
            int i = 0;
            foreach (char cDigit in sTailNumber)
            {
                if (i >= iIndex) sPhrase += GetDigitString(cDigit);
                i++;
            }

            // The aircraft name is joined directly, since every spoken character already starts
            // with a hyphen. For example, len 2 with "Skyhawk" and "N123AZ" gives an index of 4
            // and "Skyhawk-Alpha-Zulu".
            return aircraft + sPhrase;
        }


        //* *******************************
        private string GetDigitString(char cDigit)
        {
            // Characters above '9' are treated as letters; AutoCallsign passes only upper-case
            // letters and digits.
            if (cDigit > 0x39)
            {
                string[] phs = { "Alpha", "Bravo", "Charlie", "Delta", "Echo", "Foxtrot", "Golf", "Hotel", "India", "Juliet",
                                 "Kilo", "Lima", "Mike", "November","Oscar", "Papa", "Quebec","Romeo", "Sierra", "Tango",
                                 "Uniform", "Victor", "Whiskey", "X-Ray", "Yankee", "Zulu"};
                // 'A' (0x41) maps to index 0 and 'Z' (0x5A) to 25, which gives "-Zulu".
                return "-" + phs[cDigit - 0x41];
            }
            else
            {
                string[] digits = { "Zero", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine" };
                // For example, '7' (0x37) minus 0x30 gives 7, which returns "-Seven".
                int digitValue = cDigit - 0x30;

                return "-" + digits[digitValue];
            }
        }

        //* *******************************
        public int LogLevel
        {
            get { return m_iLogLevel; }
            // Also sets the logger's level, so it throws if m_Logger is null. This is why the
            // constructor creates the logger before loading.
            set { m_iLogLevel = value; m_Logger.LogLevel = value; }
        }
        //* *******************************
        public string EMail
        {
            get { return m_email; }
            set { m_email = value; }
        }
        //* *******************************
        public string Password
        {
            get { return m_password; }
            set { m_password = value; }
        }
        //* *******************************
        public string Version
        {
            get { return m_sVersion; }
            set { m_sVersion = value; }
        }
        //* *******************************
        public string DateTime
        {
            // Read-only; the value comes from UpdManager during construction.
            get { return m_sDateTime; }
        }

        //* *******************************
        public string Simulator
        {
            get { return m_sSimulator; }
            set { m_sSimulator = value; }
        }


        //* *******************************
        public string Language
        {
            get { return m_sLanguage; }
            set { m_sLanguage = value; }
        }


        //* *******************************
        public string LanguageID
        {
            get { return m_sLanguageID; }
            set { m_sLanguageID = value; }
        }
        //* *******************************
        public int LanguageIndex
        {
            get { return m_iLanguageIndex; }
            set { m_iLanguageIndex = value; }
        }

        //* *******************************
        public string TailNumber
        {
            get { return m_tailnumber; }
            set { m_tailnumber = value; }
        }


        //* *******************************
        public bool BeginMode
        {
            get { return m_begmode; }
            set { m_begmode = value; }
        }

        //* *******************************
        public bool MicClick
        {
            get { return m_micClick; }
            set { m_micClick = value; }
        }

        //* *******************************
        public bool GroundLoop
        {
            get { return m_gndLoop; }
            set { m_gndLoop = value; }
        }

        //* *******************************
        public string SpeakerName
        {
            get { return m_speakerName; }
            set { m_speakerName = value; }
        }

        //* *******************************
        public string SpeakerID
        {
            get { return m_speakerID; }
            set { m_speakerID = value; }
        }
        //* *******************************
        public string MicrophoneName
        {
            get { return m_microphoneName; }
            set { m_microphoneName = value; }
        }
        //* *******************************
        public string Microphone_GUID
        {
            get { return m_microphoneID; }
            set { m_microphoneID = value; }
        }

        //* *******************************
        public int DataRequestInterval
        {
            get { return m_DataRequestInterval; }
            set { m_DataRequestInterval = value; }
        }

        //* *******************************
        public int TrafficRequestInterval
        {
            get { return m_TrafficRequestInterval; }
            set { m_TrafficRequestInterval = value; }
        }
        //* *******************************
        public bool UseModeC
        {
            get { return m_useModeC; }
            set { m_useModeC = value; }
        }
        //* *******************************
        public bool PowerOverride
        {
            get { return m_bPowerOverride; }
            set { m_bPowerOverride = value; }
        }
        //* *******************************
        public int Multiplayer
        {
            get { return m_iMiltiplayer; }
            set { m_iMiltiplayer = value; }
        }
        //* *******************************
        public int MPChatter
        {
            get { return m_iMPChatter; }
            set { m_iMPChatter = value; }
        }
        //* *******************************
        public bool ExpSpeech
        {
            get { return m_bUseExpSpeech; }
            set { m_bUseExpSpeech = value; }
        }

        //* *******************************
        public string ATC_FontSz
        {
            get { return m_atcFontSz; }
            set { m_atcFontSz = value; }
        }
        //* *******************************
        public int ATIS_Request       // is there request in progress
        {
            get { return m_ATIS_Request; }
            set { m_ATIS_Request = value; }
        }
        //* *******************************
        public string ATC_ServerURL
        {
            get { return m_ATC_ServerURL; }
            set { m_ATC_ServerURL = value; }
        }
        //* *******************************
        public int ATC_ServerURLIndex
        {
            get { return m_ATC_ServerURLIndex; }
            set
            {
                // Index 0 selects the primary URL, 1 beta and 2 development, reading the URL
                // fields at the time of the call. Any other value is stored, but the previous URL
                // is kept.
                m_ATC_ServerURLIndex = value;
                if (value == 0) m_ATC_ServerURL = m_sPrimaryURL;
                if (value == 1) m_ATC_ServerURL = m_sBetaURL;
                if (value == 2) m_ATC_ServerURL = m_sDevelopmentURL;
            }
        }
        //* *******************************
        public bool TopMost
        {
            get { return m_bKeepTopMost; }
            set { m_bKeepTopMost = value; }
        }

        //* *******************************
        public string PrimaryURL
        {
            get { return m_sPrimaryURL; }
            set { m_sPrimaryURL = value; }
        }

        //* *******************************
        public string DevelopmentURL
        {
            get { return m_sDevelopmentURL; }
            set { m_sDevelopmentURL = value; }
        }

        //* *******************************
        public string BetaURL
        {
            get { return m_sBetaURL; }
            set { m_sBetaURL = value; }
        }

        //* *******************************
        public string Region
        {
            // The culture tag and display name joined by a space, for example "en-US English
            // (United States)" before GetCurrentCulture runs.
            get { return m_sCultureTag + " " + m_sCultureName; }
        }


        //* *******************************
        public int TrafficDensity
        {
            get { return m_iTrafficeDensity; }
            set { m_iTrafficeDensity = value; }
        }

        //* *******************************
        public List<string> List_Aircraft
        {
            get { return m_List_Aircraft; }
            set { m_List_Aircraft = value; }
        }
        //* *******************************
        public List<string> List_TrailNumbers
        {
            get { return m_List_TrailNum; }
            set { m_List_TrailNum = value; }
        }

        //* *******************************
        public List<string> LongCallsignList
        {
            get { return m_ListLongCall; }
            set { m_ListLongCall = value; }
        }

        //* *******************************
        public string LongCallsign
        {
            get { return m_sLcallsign; }
            set { m_sLcallsign = value; }
        }
        //* *******************************
        public string ShortCallsign
        {
            get { return m_sScallsign; }
            set { m_sScallsign = value; }
        }

        //* *******************************
        public string AircraftType
        {
            get { return m_sAircraftType; }
            set { m_sAircraftType = value; }
        }
        //* *******************************
        public List<string> ShortCallsignList
        {
            set { m_ListShortCall = value; }
            get { return m_ListShortCall; }
        }


        //* *******************************
        public string SimBriefName
        {
            get { return m_sSimBriefName; }
            set { m_sSimBriefName = value; }
        }
        //* *******************************
        public bool Intercom_bool
        {
            // True only for the exact, case-sensitive text "ON".
            get { if (m_sIntercom == "ON") return true; else return false; }
        }
        //* *******************************
        public string Intercom
        {
            get { return m_sIntercom; }
            set { m_sIntercom = value; }
        }

        //* *******************************
        public string IntercomText
        {
            get { return m_sIntercomText; }
            set { m_sIntercomText = value; }
        }
        //* *******************************
        public int IntercomControl
        {
            get { return m_iIntercomCtl; }
            set { m_iIntercomCtl = value; }
        }
        //* *******************************
        public string IntercomLanguage
        {
            get { return m_sIntercomLanguage; }
            set { m_sIntercomLanguage = value; }
        }
        //* *******************************
        public Dictionary<string, string> Language_Dic
        {
            // Returns the dictionary itself, so changes made by callers show up here too.
            get { return LanguageDic; }
        }
        //* *******************************
        public string TourGuide
        {
            get { return m_sTourGuide; }
            set { m_sTourGuide = value; }
        }
        //* *******************************
        public int TourGuideIndex
        {
            get { return m_iTourGuideIndex; }
            set { m_iTourGuideIndex = value; }
        }
    }

    //* ***************************************************
    //* ***************************************************
    //* ***************************************************
    public class DataSegment
    {
        /// <summary>
        /// 0 means SaveDataListing writes the entry; any other value leaves it out of config.ini.
        /// </summary>
        private int m_iAction = 0;
        private string m_sTag = "";
        private string m_sValue = "";

        //*  *************************************************
        public DataSegment(string sTag, string sValue)
        {
            m_iAction = 0;
            m_sTag = sTag;
            m_sValue = sValue;
        }

        //*  *************************************************
        public int action
        {
            get { return m_iAction; }
            set { m_iAction = value; }
        }

        //*  *************************************************
        public string tag
        {
            get { return m_sTag; }
            set { m_sTag = value; }
        }

        //*  *************************************************
        public string value
        {
            get { return m_sValue; }
            set { m_sValue = value; }
        }
    }
}
