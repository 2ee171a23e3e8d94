using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace WelroVio.Tests
{
    public class DataStorageTests
    {
        private static string ConfigPath()
        {
            TestEnv.Init();
            string path = new DataStorage().GetFilePath("config.ini");
            File.Delete(path);
            return path;
        }

        [Fact]
        public void CredentialsAreWrittenEncoded()
        {
            string path = ConfigPath();
            DataStorage data = new DataStorage();
            data.EMail = "a@b";
            data.Password = "pw";
            data.SaveUserSettings();

            string[] lines = File.ReadAllLines(path);
            // Each character is written as its code plus 3, followed by a space.
            Assert.Contains("GUID_1=100 67 101 ", lines);
            Assert.Contains("GUID_2=115 122 ", lines);
        }

        [Fact]
        public void NothingIsWrittenWithoutAnAccount()
        {
            string path = ConfigPath();
            DataStorage data = new DataStorage();
            data.EMail = "a@b";
            data.Password = "";
            data.SaveUserSettings();
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void AutoCallsignSpeaksTheTailAfterTheCut()
        {
            TestEnv.Init();
            DataStorage data = new DataStorage();
            Assert.Equal("Skyhawk-Three-Alpha-Zulu", data.AutoCallsign(3, "N123AZ", "Skyhawk"));
            Assert.Equal("Skyhawk-Alpha-Zulu", data.AutoCallsign(2, "N123AZ", "Skyhawk"));
            // Separators are dropped after the length check, and letters are upper-cased.
            Assert.Equal("Baron-Three-Alpha-Zulu", data.AutoCallsign(3, "n-3az", "Baron"));
            Assert.Equal("", data.AutoCallsign(3, "N-123AZ", "Skyhawk"));
        }

        [Fact]
        public void MasterLogKeepsEveryLineOfReportsMadeAtOnce()
        {
            TestEnv.Init();
            DataStorage data = new DataStorage();
            data.MasterLog.IsMaster = true;
            string tag = System.Guid.NewGuid().ToString("N");
            for (int i = 0; i < 20; i++) data.MasterLog.Report(RPT.ERROR, RPT.INFO, tag);
            string path = data.GetFilePath("debug.log");
            Assert.True(TestEnv.WaitFor(() =>
            {
                using (StreamReader r = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return Regex.Matches(r.ReadToEnd(), tag).Count == 20;
            }));
        }

        [Fact]
        public void GlobalizerTakesInvariantAndCommaInput()
        {
            TestEnv.Init();
            using (Globalizer g = new Globalizer(null))
            {
                Assert.Equal(124.85f, g.Parse("124.850", out string sDot));
                Assert.Equal("124.850", sDot);
                Assert.Equal(118.3f, g.Parse("118,3", out string sComma));
                Assert.Equal("118.300", sComma);
                Assert.Equal(0f, g.Parse("COM", out string sBad));
                Assert.Equal("000.000", sBad);
                Assert.Equal(121.5f, g.FloatParse("121,5"));
            }
        }
    }
}
