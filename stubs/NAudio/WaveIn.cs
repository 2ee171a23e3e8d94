// Stand-in for NAudio's Windows WaveIn recorder: the "microphone" is microphone.wav in the current
// directory. Each StartRecording streams it from its beginning, converted to the WaveFormat asked
// (16-bit mono, at any sample rate), in real time through DataAvailable (every 100 ms); after its
// end, or without the file, silence.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave
{
    /// <summary>Name and product id of a recording device.</summary>
    public struct WaveInCapabilities
    {
        private readonly string m_name;
        private readonly Guid m_guid;

        internal WaveInCapabilities(string name, Guid guid)
        {
            m_name = name;
            m_guid = guid;
        }

        public string ProductName { get { return m_name; } }
        public Guid ProductGuid { get { return m_guid; } }
    }

    /// <summary>Records from microphone.wav; there is one device (0), and -1 is the default, the same one.</summary>
    public class WaveIn : IDisposable
    {
        private static readonly Guid s_product = new Guid("6d1c4a52-0f3e-4d1b-9a55-4d6963726f70");

        private readonly object m_lock = new object();
        private Thread m_thread = null;
        private bool m_recording = false;

        public int DeviceNumber { get; set; } = 0;
        public WaveFormat WaveFormat { get; set; } = new WaveFormat(8000, 16, 1);
        public event EventHandler<WaveInEventArgs> DataAvailable;

        public static int DeviceCount { get { return 1; } }

        public static WaveInCapabilities GetCapabilities(int devNumber)
        {
            return new WaveInCapabilities(MMDeviceEnumerator.Microphone.FriendlyName, s_product);
        }

        public void StartRecording()
        {
            if (m_recording) throw new InvalidOperationException("Already recording");
            IWaveProvider source = OpenMicrophone(WaveFormat, out WaveFileReader reader);
            m_recording = true;
            m_thread = new Thread(() => RecordThread(source, reader)) { IsBackground = true, Name = "microphone" };
            m_thread.Start();
        }

        /// <summary>Delivers the audio up to now and returns once no more DataAvailable comes.</summary>
        public void StopRecording()
        {
            lock (m_lock)
            {
                m_recording = false;
                Monitor.PulseAll(m_lock);
            }
            if (m_thread != null && m_thread != Thread.CurrentThread) m_thread.Join();
            m_thread = null;
        }

        public void Dispose()
        {
            StopRecording();
        }

        /// <summary>microphone.wav converted to the format asked, or null when there is no file.</summary>
        private static IWaveProvider OpenMicrophone(WaveFormat format, out WaveFileReader reader)
        {
            reader = null;
            string file = Path.Combine(Environment.CurrentDirectory, "microphone.wav");
            if (!File.Exists(file)) return null;
            reader = new WaveFileReader(file);
            ISampleProvider samples = reader.ToSampleProvider();
            if (samples.WaveFormat.Channels == 2 && format.Channels == 1) samples = new StereoToMonoSampleProvider(samples);
            if (samples.WaveFormat.SampleRate != format.SampleRate) samples = new WdlResamplingSampleProvider(samples, format.SampleRate);
            return new SampleToWaveProvider16(samples);
        }

        private void RecordThread(IWaveProvider source, WaveFileReader reader)
        {
            WaveFormat format = WaveFormat;
            int block = format.BlockAlign;
            Stopwatch clock = Stopwatch.StartNew();
            long delivered = 0;
            bool last = false;
            while (!last)
            {
                lock (m_lock)
                {
                    if (m_recording) Monitor.Wait(m_lock, 100);
                    last = !m_recording;
                }
                // Everything heard up to now, in whole sample frames.
                long due = clock.ElapsedMilliseconds * format.AverageBytesPerSecond / 1000 / block * block;
                int count = (int)(due - delivered);
                if (count <= 0) continue;
                byte[] buffer = new byte[count];
                int read = 0;
                while (source != null && read < count)
                {
                    int n = source.Read(buffer, read, count - read);
                    if (n <= 0) source = null;
                    read += Math.Max(n, 0);
                }
                delivered += count;
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, count));
            }
            reader?.Dispose();
        }
    }
}
