using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelroVio.Tests
{
    /// <summary>
    /// The folder the program starts in, and LocalApplicationData, both under a temporary
    /// folder: config.ini, simulator.txt, controllers.txt, microphone.wav and speaker/ land there.
    /// </summary>
    public static class TestEnv
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "welrovio-tests-" + Guid.NewGuid().ToString("N"));

        static TestEnv()
        {
            string binDir = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "appdata"));
            CopyFolder(Path.Combine(binDir, "Resources"), Path.Combine(Root, "Resources"));
            Environment.CurrentDirectory = Root;
        }

        /// <summary>Call first in a test: sets the folders up once and returns the program folder.</summary>
        public static string Init()
        {
            return Root;
        }

        /// <summary>A path in the program folder.</summary>
        public static string File(string name)
        {
            return Path.Combine(Root, name);
        }

        /// <summary>Runs the window messages until done() holds or the seconds are out (replies arrive off the UI thread).</summary>
        public static bool WaitFor(Func<bool> done, int seconds = 10)
        {
            for (int i = 0; i < seconds * 20 && !done(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return done();
        }

        private static void CopyFolder(string from, string to)
        {
            if (!Directory.Exists(from)) return;
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from)) System.IO.File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
            foreach (string d in Directory.GetDirectories(from)) CopyFolder(d, Path.Combine(to, Path.GetFileName(d)));
        }
    }
}
