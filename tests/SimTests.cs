using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.FlightSimulator.SimConnect;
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
        private const string User = "COM ACTIVE FREQUENCY:1=124.850\nATC ID=N172SP\nPLANE LATITUDE=47.4582\nPLANE LONGITUDE=8.5555\n";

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

        /// <summary>TrafficManager's aircraft list.</summary>
        private static List<AircraftObj> Traffic(SimManager sim)
        {
            object trf = typeof(SimManager).GetField("m_trfManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sim);
            return ((TrafficManager)trf).GetTrafficList();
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
            // GetJason hands each pass's traffic on once.
            Assert.Null(Data(Entries(sim), "+0001_ATC ID"));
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

        [Fact]
        public void Replies_RoutedByDefineId()
        {
            // Define ID 1000 is the first segment (AIRSPEED INDICATED), 100 the first traffic property.
            SimManager sim = Start(User, 0);
            MethodInfo handler = typeof(SimManager).GetMethod("OnRcvSimObjectDataType", BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (uint define in new uint[] { 1000, 100 })
            {
                SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data = new SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE
                {
                    dwDefineID = define, dwRequestID = define, dwObjectID = 7, dwentrynumber = 1,
                    dwData = new object[] { new ObjectManager.structInt32 { iValue = (int)define + 5 } }
                };
                handler.Invoke(sim, new object[] { sim.m_simConnect, data });
            }
            Assert.Equal("1005", sim.PullSegment("AIRSPEED INDICATED"));
            JToken[] entries = Entries(sim);
            Assert.Equal("105", Data(entries, "+0001_AIRSPEED INDICATED"));
            Assert.Equal(1, entries.Count(e => ((string)e["Name"]).StartsWith("+")));
        }

        [Fact]
        public void FlightStatus_ParkedUpTo30FeetAboveGround()
        {
            List<AircraftObj> traffic = Traffic(Start(User + AI(101, "A", 47.46, 30) + AI(102, "B", 47.46, 31), 4));
            Assert.Equal(new[] { TrafficManager.PARKED, TrafficManager.AIRBORNE }, traffic.OrderBy(a => a.Index).Select(a => a.FlightStatus));
        }
    }
}
