// Stand-in for NAudio.Lame's LameMP3FileWriter (which loads LAME's Windows DLLs): encodes 16-bit mono
// PCM written to it with Debian's libmp3lame (libmp3lame0), writing MP3 frames into the output stream
// as they come and the rest at Dispose.
using System;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.Lame
{
    /// <summary>A write-only stream taking PCM and writing MP3 into another stream.</summary>
    public class LameMP3FileWriter : Stream
    {
        private const string Lib = "libmp3lame.so.0";

        [DllImport(Lib)] private static extern IntPtr lame_init();
        [DllImport(Lib)] private static extern int lame_set_in_samplerate(IntPtr gfp, int rate);
        [DllImport(Lib)] private static extern int lame_set_num_channels(IntPtr gfp, int channels);
        [DllImport(Lib)] private static extern int lame_set_brate(IntPtr gfp, int kbps);
        [DllImport(Lib)] private static extern int lame_init_params(IntPtr gfp);
        [DllImport(Lib)] private static extern int lame_encode_buffer(IntPtr gfp, short[] left, short[] right, int samples, byte[] mp3, int size);
        [DllImport(Lib)] private static extern int lame_encode_flush(IntPtr gfp, byte[] mp3, int size);
        [DllImport(Lib)] private static extern int lame_close(IntPtr gfp);

        private readonly Stream m_output;
        private IntPtr m_lame;
        private byte[] m_pending = new byte[0];
        private int m_pendingCount = 0;

        public LameMP3FileWriter(Stream outStream, WaveFormat format, int bitRate)
        {
            m_output = outStream;
            m_lame = lame_init();
            if (m_lame == IntPtr.Zero) throw new InvalidOperationException("LAME failed to start");
            lame_set_in_samplerate(m_lame, format.SampleRate);
            lame_set_num_channels(m_lame, format.Channels);
            lame_set_brate(m_lame, bitRate);
            if (lame_init_params(m_lame) < 0)
            {
                lame_close(m_lame);
                m_lame = IntPtr.Zero;
                throw new ArgumentException("LAME refused the format or bit rate");
            }
        }

        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return m_lame != IntPtr.Zero; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }

        /// <summary>Encodes the whole sample frames given; a partial frame waits for the next write.</summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (m_lame == IntPtr.Zero) throw new ObjectDisposedException(nameof(LameMP3FileWriter));
            if (m_pending.Length < m_pendingCount + count) Array.Resize(ref m_pending, m_pendingCount + count);
            Buffer.BlockCopy(buffer, offset, m_pending, m_pendingCount, count);
            m_pendingCount += count;

            // Every two bytes are read as one 16-bit sample, and each sample is passed as both the
            // left and the right channel, whatever bit depth or channel count the format names.
            // NAudio.Lame's writer instead encodes the input according to the format it was given.
            int frames = m_pendingCount / 2;
            if (frames == 0) return;
            short[] pcm = new short[frames];
            Buffer.BlockCopy(m_pending, 0, pcm, 0, pcm.Length * 2);
            m_pendingCount -= pcm.Length * 2;
            Buffer.BlockCopy(m_pending, pcm.Length * 2, m_pending, 0, m_pendingCount);

            byte[] mp3 = new byte[frames * 5 / 4 + 7200];
            int n = lame_encode_buffer(m_lame, pcm, pcm, frames, mp3, mp3.Length);
            if (n < 0) throw new IOException("LAME encoding failed (" + n + ")");
            m_output.Write(mp3, 0, n);
        }

        public override void Flush()
        {
            m_output.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }

        /// <summary>Writes LAME's last frames into the output stream, which stays open.</summary>
        protected override void Dispose(bool disposing)
        {
            if (m_lame != IntPtr.Zero)
            {
                byte[] mp3 = new byte[7200];
                int n = lame_encode_flush(m_lame, mp3, mp3.Length);
                if (n > 0 && disposing) m_output.Write(mp3, 0, n);
                lame_close(m_lame);
                m_lame = IntPtr.Zero;
            }
            base.Dispose(disposing);
        }
    }
}
