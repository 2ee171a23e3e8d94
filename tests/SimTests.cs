using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WelroVio.Tests
{
    /// <summary>
    /// The simulator link (J1) and AI traffic (J8) through SimManager and TrafficManager, with the
    /// simulator's state in simulator.txt.
    /// </summary>
    public class SimTests
    {
        private const string User = "COM ACTIVE FREQUENCY:1=124.850\nATC ID=N172SP\nPLANE LATITUDE=47.4582\nPLANE LONGITUDE=8.5555\nPLANE HEADING DEGREES TRUE=1.5708\n";

        private static string AI(int id, string tail, double lat, int agl)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "AI {0} ATC ID={1}\nAI {0} PLANE LATITUDE={2}\nAI {0} PLANE LONGITUDE=8.5555\nAI {0} PLANE ALT ABOVE GROUND MINUS CG={3}\n", id, tail, lat, agl);
        }

        /// <summary>A SimManager as MainForm builds it (no window messages), polled n times.</summary>
        private static SimManager Start(string simulator, int passes)
        {
            TestEnv.Init();
            if (simulator == null) File.Delete(TestEnv.File("simulator.txt"));
            else File.WriteAllText(TestEnv.File("simulator.txt"), simulator);
            DataStorage data = new DataStorage();
            data.TrafficRequestInterval = 1;   // traffic rides on every request without audio
            SimManager sim = new SimManager(data, IntPtr.Zero, new LogManager(TestEnv.Root, 0, "", ""));
            Poll(sim, passes);
            return sim;
        }

        private static void Poll(SimManager sim, int passes)
        {
            for (int i = 0; i < passes; i++) sim.RequestSimulatorData();
        }

        /// <summary>GetJason's entries by name.</summary>
        private static JToken[] Entries(SimManager sim)
        {
            return JArray.Parse(sim.GetJason("", "auto", "", "")).ToArray();
        }

        private static string Data(JToken[] entries, string name)
        {
            return (string)entries.FirstOrDefault(e => (string)e["Name"] == name)?["Data"];
        }

        [Fact]
        public void J8_AITrafficRidesAlongInGetJason()
        {
            // Traffic is requested on every 4th pass; same-named user variables keep the user's values.
            SimManager sim = Start(User + AI(101, "HBJVA", 47.46, 4) + AI(102, "DLH4", 47.5, 3000), 4);
            JToken[] entries = Entries(sim);
            Assert.Equal("HBJVA", Data(entries, "+0001_ATC ID"));
            Assert.Equal("DLH4", Data(entries, "+0002_ATC ID"));
            Assert.Equal("47.5", Data(entries, "+0002_PLANE LATITUDE"));
            Assert.Null(Data(entries, "+0003_ATC ID"));
            Assert.Equal("N172SP", Data(entries, "ATC ID"));
            Assert.Equal("47.4582", Data(entries, "PLANE LATITUDE"));
            Assert.Equal("124.85", Data(entries, "COM ACTIVE FREQUENCY:1"));
            Assert.Equal("1.5708", Data(entries, "PLANE HEADING DEGREES TRUE"));
            // GetJason hands each pass's traffic on once.
            Assert.Null(Data(Entries(sim), "+0001_ATC ID"));
        }

        [Fact]
        public void J8_EachAircraftKeepsItsOwnDataWhenEntryNumbersShift()
        {
            SimManager sim = Start(User + AI(101, "HBJVA", 47.46, 4) + AI(102, "DLH4", 47.5, 3000), 4);
            // Before the next request: HBJVA leaves the radius, N3 comes in ahead of DLH4, which moves.
            File.WriteAllText(TestEnv.File("simulator.txt"), User + AI(103, "N3", 47.47, 4) + AI(101, "HBJVA", 48.5, 4) + AI(102, "DLH4", 47.49, 3000));
            Poll(sim, 4);
            JToken[] entries = Entries(sim);
            Assert.Equal("HBJVA", Data(entries, "+0001_ATC ID"));
            Assert.Equal("DLH4", Data(entries, "+0002_ATC ID"));
            Assert.Equal("47.49", Data(entries, "+0002_PLANE LATITUDE"));
            Assert.Equal("N3", Data(entries, "+0003_ATC ID"));
        }

        [Fact]
        public void J1_LinkRetriedEvery126PassesUntilSimulatorRuns()
        {
            SimManager sim = Start(null, 125);
            Assert.False(sim.IsConnected);
            File.WriteAllText(TestEnv.File("simulator.txt"), User + AI(101, "HBJVA", 47.46, 4));
            Poll(sim, 1);
            Assert.True(sim.IsConnected);
            // A link made by a retry also carries the traffic.
            Poll(sim, 4);
            JToken[] entries = Entries(sim);
            Assert.Equal("124.85", Data(entries, "COM ACTIVE FREQUENCY:1"));
            Assert.Equal("HBJVA", Data(entries, "+0001_ATC ID"));
            // Simulator gone: the link drops at the next pass.
            File.Delete(TestEnv.File("simulator.txt"));
            Poll(sim, 1);
            Assert.False(sim.IsConnected);
        }

        [Fact]
        public void GetJason_SendsAtMost99Aircraft()
        {
            string file = User;
            for (int i = 1; i <= 100; i++) file += AI(100 + i, "T" + i, 47.46, 4);
            JToken[] entries = Entries(Start(file, 4));
            Assert.Equal("T99", Data(entries, "+0099_ATC ID"));
            Assert.Null(Data(entries, "+0100_ATC ID"));
        }
    }
}
