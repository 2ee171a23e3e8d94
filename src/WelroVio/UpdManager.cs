using System;
using System.IO;
using System.Xml.Linq;
using System.Diagnostics;
using System.Net.NetworkInformation;


namespace WelroVio
{
    /// <summary>
    /// Provides the app version, and on the developer machine only, a build stamp and a
    /// release-notes file.
    /// </summary>
    class UpdManager : IDisposable
    {
        // Developer use only
        const string m_sMasterAddr = "CAE39M200YQ";
        const string m_sMasterName = "DEV_LAPTOP";

        public bool IsMaster { get { return m_bIsMaster; } }
        public string AppVersion { get { return m_sAppVersion; } }
        public string DateVersion { get { return m_sDatVersion; } }
        
        private LogManager Logger = null;
        private string m_sRelPath = "C:\\Projects\\WelroVioClient\\Installer";     // NOTE: NO PATH VARS HERE
        private string m_sPrjPath = "C:\\Projects\\WelroVioClient\\ATC_Client";    // NOTE: NO PATH VARS HERE
        private bool m_bIsMaster = false;
        private string m_sAppVersion = "";
        private string m_sDatVersion = "";

        public UpdManager (LogManager log)
        {
            Logger = log;
            m_sAppVersion = GetAppVersion();
            m_sDatVersion = GetDateVersion (m_sAppVersion);
        }

        public void Dispose()
        {

        }
        /// <summary>
        /// Returns the serial of the last baseboard row, or an empty string when WMI returns no
        /// rows.
        /// </summary>
        private string GetSerialNumber ()       // ONLY FOR DEVELOPER
        {
            string sAddr = "";
            using (var searcher = new System.Management.ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
            using (var results = searcher.Get())
            foreach (var obj in results)
            {
                sAddr = obj["SerialNumber"]?.ToString();
            }
            return sAddr;
        }
        /// <summary>
        /// IsMaster is set and the notes file written only when both the machine name and the
        /// baseboard serial match the constants. Everywhere else the result is "undefined".
        /// </summary>
        public string GetDateVersion (string sReleaseVersion)
        {
            string sDateVersion = "undefined";

            string sComputerName = System.Environment.MachineName;
            string sAddr = GetSerialNumber();

            if (sComputerName == m_sMasterName && sAddr == m_sMasterAddr)
            {
                m_bIsMaster = true;

                string sXeyn = "Build:";
                sXeyn += "Release";
#if DEBUG
                sXeyn = "Build:";
                sXeyn += "Debug";
#endif

                // The stamp uses the assembly file's last write time in yyyy.MM.dd.HH.mm form, so
                // it changes with each rebuild, not with the app version.
                string sFileDate = System.IO.File.GetLastWriteTime(this.GetType().Assembly.Location).ToString("yyyy.MM.dd.HH.mm");
                sDateVersion = sFileDate + " " + sXeyn;

                Logger.Report(1, 1, "Generating NEW Version Number as " + sDateVersion);
                // The notes file name uses the manifest version passed in, not this stamp.
                WriteReleaseVersion (sReleaseVersion, sDateVersion);        // Based on App version, not file version

                return sDateVersion;
            }
            return sDateVersion;
        }
        private void WriteReleaseVersion(string sAppVersion, string sDateVersion)
        {
            string sFilePath = m_sRelPath + "\\ReleaseNotes_" + sAppVersion + ".txt";
            string sNotePath = m_sPrjPath + "\\ReleaseNotes.txt";
            try
            {
                // Runs first so that after the write only this version's notes file is left. It
                // removes every .txt file in the folder.
                RmvVersionNotes(m_sRelPath);

                // The file holds a release line, then the stamp, then ReleaseNotes.txt copied line
                // by line.
                using (var oFile = System.IO.File.CreateText(sFilePath))
                {
                    oFile.WriteLine("Release: " + sAppVersion);
                    oFile.WriteLine(sDateVersion);
                    using (var oFileWrt = System.IO.File.OpenText(sNotePath))
                    {
                        string sLine;
                        while ((sLine = oFileWrt.ReadLine()) != null)
                        {
                            oFile.WriteLine(sLine);
                        }
                        oFileWrt.Close();
                    }
                    oFile.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Report(1, 1, "Release Notes Not Written - " + ex.Message);
            }
        }
        private void RmvVersionNotes (string directoryPath)
        {
            try
            {
                string[] files = Directory.GetFiles(directoryPath, "*.txt");
                foreach (string file in files)
                {
                    File.Delete(file);
                    Console.WriteLine("Deleted file: " + file);
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Reads the version attribute of assemblyIdentity from "&lt;assembly
        /// name&gt;.exe.manifest", resolved against the current directory. Any failure returns
        /// "Unknown".
        /// </summary>
        private string GetAppVersion()
        {
            string sData = "Unknown";
            try
            {
                string sAppName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
                string sConfigFile = sAppName + ".exe.manifest";

                XDocument doc = XDocument.Load(sConfigFile);
                XNamespace ns = doc.Root.Name.Namespace;
                XElement manifest = doc.Root.Element(ns + "assemblyIdentity");
                sData = manifest.Attribute("version").Value;
            }
            catch (Exception)
            {
            }
            return sData;
        }
    }
}
