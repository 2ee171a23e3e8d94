/*
 * Tests DataStorage and Globalizer: how credentials are written to config.ini, when nothing is
 * saved, how a callsign is built from a tail number, that many master-log reports all reach
 * debug.log, and how frequencies are parsed from point or comma input. Every test calls
 * TestEnv.Init first, and ConfigPath also deletes config.ini so that a test reads only what it
 * wrote itself.
 */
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
            // Removing the file is what lets NothingIsWrittenWithoutAnAccount tell a skipped save
            // from an earlier test's file.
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
            // For example, 'p' (112) is written as 115.
            Assert.Contains("GUID_2=115 122 ", lines);
        }

        [Fact]
        public void NothingIsWrittenWithoutAnAccount()
        {
            string path = ConfigPath();
            DataStorage data = new DataStorage();
            data.EMail = "a@b";
            // An empty password alone is enough for SaveUserSettings to write no file at all.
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
            // The cut picks how many trailing characters are spoken: 3 gives "3AZ", while 2 gives
            // only "AZ".
            Assert.Equal("Skyhawk-Alpha-Zulu", data.AutoCallsign(2, "N123AZ", "Skyhawk"));
            // Separators are dropped after the length check, and letters are upper-cased.
            Assert.Equal("Baron-Three-Alpha-Zulu", data.AutoCallsign(3, "n-3az", "Baron"));
            // With its dash counted, this tail fails the length check, so the result is empty
            // rather than a shortened callsign.
            Assert.Equal("", data.AutoCallsign(3, "N-123AZ", "Skyhawk"));
        }

        [Fact]
        public void MasterLogKeepsEveryLineOfReportsMadeAtOnce()
        {
            TestEnv.Init();
            DataStorage data = new DataStorage();
            data.MasterLog.IsMaster = true;
            // Longer than the rest of a line, so the file reaches its awaited size only with all 20.
            string tag = System.Guid.NewGuid().ToString("N").PadRight(1000, '-');
            string path = data.GetFilePath("debug.log");
            // The length is taken first because the log may already hold lines from earlier tests.
            long before = new FileInfo(path).Length;
            for (int i = 0; i < 20; i++) data.MasterLog.Report(RPT.ERROR, RPT.INFO, tag);
            // Not opened until then: under Mono a reader holding the file open refuses the next writer.
            Assert.True(TestEnv.WaitFor(() => new FileInfo(path).Length >= before + 20 * tag.Length));
            // Counting the tag checks that no report was lost or overwritten when they were made
            // together.
            Assert.Equal(20, Regex.Matches(File.ReadAllText(path), tag).Count);
        }

        [Fact]
        public void GlobalizerTakesInvariantAndCommaInput()
        {
            TestEnv.Init();
            using (Globalizer g = new Globalizer(null))
            {
                Assert.Equal(124.85f, g.Parse("124.850", out string sDot));
                Assert.Equal("124.850", sDot);
                // The comma is read as the decimal separator, and the text comes back with a point
                // and three decimals.
                Assert.Equal(118.3f, g.Parse("118,3", out string sComma));
                Assert.Equal("118.300", sComma);
                // Input that cannot be parsed gives 0 and zero-filled text instead of throwing.
                Assert.Equal(0f, g.Parse("COM", out string sBad));
                Assert.Equal("000.000", sBad);
                Assert.Equal(121.5f, g.FloatParse("121,5"));
            }
        }
    }
}
