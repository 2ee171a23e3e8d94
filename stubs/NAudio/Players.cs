// Stand-in for NAudio's Windows players WasapiOut and WaveOutEvent: the "speaker" is a folder.
// Each playback reads its provider in real time and writes what it played into a WAV file of its
// own in speaker/ of the current directory. Pause holds, Stop ends; when the provider runs out the
// state becomes Stopped and PlaybackStopped is raised.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Stubs.Audio
{
    /// <summary>A player that plays into speaker/*.wav at the provider's own rate.</summary>
    public abstract class SpeakerPlayer : IDisposable
    {
        private static int s_count = 0;

        private readonly object m_lock = new object();
        private readonly Stopwatch m_clock = new Stopwatch();
        private IWaveProvider m_provider = null;
        private WaveFileWriter m_writer = null;
        private Thread m_thread = null;
        private PlaybackState m_state = PlaybackState.Stopped;
        private long m_played = 0;

        public event EventHandler<StoppedEventArgs> PlaybackStopped;

        public PlaybackState PlaybackState { get { return m_state; } }

        public void Init(IWaveProvider waveProvider)
        {
            Stop();
            m_provider = waveProvider ?? throw new ArgumentNullException(nameof(waveProvider));
        }

        /// <summary>Starts a new playback (and file), or resumes a paused one.</summary>
        public void Play()
        {
            if (m_provider == null) throw new InvalidOperationException("Init must be called before Play");
            lock (m_lock)
            {
                if (m_state == PlaybackState.Playing) return;
                if (m_state == PlaybackState.Paused)
                {
                    m_state = PlaybackState.Playing;
                    m_clock.Start();
                    Monitor.PulseAll(m_lock);
                    return;
                }
            }
            if (m_thread != null && m_thread != Thread.CurrentThread) m_thread.Join();

            string folder = Path.Combine(Environment.CurrentDirectory, "speaker");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "_" + Interlocked.Increment(ref s_count) + ".wav");
            lock (m_lock)
            {
                m_writer = new WaveFileWriter(file, m_provider.WaveFormat);
                m_played = 0;
                m_clock.Restart();
                m_state = PlaybackState.Playing;
                m_thread = new Thread(PlayThread) { IsBackground = true, Name = "speaker" };
                m_thread.Start();
            }
        }

        public void Pause()
        {
            lock (m_lock)
            {
                if (m_state != PlaybackState.Playing) return;
                m_state = PlaybackState.Paused;
                m_clock.Stop();
            }
        }

        /// <summary>Ends the playback; its file is complete when this returns.</summary>
        public void Stop()
        {
            lock (m_lock)
            {
                if (m_state == PlaybackState.Stopped) return;
                m_state = PlaybackState.Stopped;
                Monitor.PulseAll(m_lock);
            }
            if (m_thread != null && m_thread != Thread.CurrentThread) m_thread.Join();
        }

        public void Dispose()
        {
            Stop();
        }

        private void PlayThread()
        {
            WaveFormat format = m_provider.WaveFormat;
            int chunk = Math.Max(format.BlockAlign, format.AverageBytesPerSecond / 50 / format.BlockAlign * format.BlockAlign);
            byte[] buffer = new byte[chunk];
            Exception error = null;
            lock (m_lock)
            {
                try
                {
                    while (m_state != PlaybackState.Stopped)
                    {
                        // Each chunk is taken when its time comes: the file grows as it is heard.
                        long wait = m_played * 1000 / format.AverageBytesPerSecond - m_clock.ElapsedMilliseconds;
                        if (m_state == PlaybackState.Paused || wait > 0)
                        {
                            Monitor.Wait(m_lock, m_state == PlaybackState.Paused ? 100 : (int)Math.Min(wait, 100));
                            continue;
                        }
                        int read = m_provider.Read(buffer, 0, chunk);
                        if (read <= 0) break;
                        m_writer.Write(buffer, 0, read);
                        m_played += read;
                    }
                }
                catch (Exception e)
                {
                    error = e;
                }
                m_state = PlaybackState.Stopped;
                m_writer.Dispose();
                m_writer = null;
            }
            PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
        }
    }
}

namespace NAudio.Wave
{
    /// <summary>WASAPI output to the speaker folder; device, mode, sync and latency change nothing.</summary>
    public class WasapiOut : Stubs.Audio.SpeakerPlayer
    {
        public WasapiOut(MMDevice device, AudioClientShareMode shareMode, bool useEventSync, int latency)
        {
        }
    }

    /// <summary>WaveOut output to the speaker folder; any device number is the speaker.</summary>
    public class WaveOutEvent : Stubs.Audio.SpeakerPlayer
    {
        public int DeviceNumber { get; set; } = -1;
        public int DesiredLatency { get; set; } = 300;
    }
}
