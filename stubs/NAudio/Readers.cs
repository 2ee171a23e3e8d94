// Stand-in for NAudio's Windows decoders MediaFoundationReader, Mp3FileReader and AudioFileReader:
// WAV is read by NAudio.Core's WaveFileReader; MP3 frames are found by NAudio.Core's
// Mp3FileReaderBase and decoded by NLayer. An http(s) source is downloaded first.
using System;
using System.IO;
using System.Net;
using NAudio.Wave;
using NLayer;

namespace Stubs.Audio
{
    /// <summary>
    /// Decodes MP3 frames with NLayer into 16-bit PCM or 32-bit float. The frames come from
    /// NAudio.Core (NLayer 1.14's own file parser takes MPEG-2/2.5 frames for twice their length).
    /// NLayer 1.14 decodes MPEG-1 (32-48 kHz) and MPEG-2.5 (8-12 kHz) well, MPEG-2 (16-24 kHz) badly.
    /// </summary>
    public class NLayerDecompressor : IMp3FrameDecompressor
    {
        private readonly MpegFrameDecoder m_decoder = new MpegFrameDecoder();
        private readonly float[] m_samples = new float[1152 * 2];
        private readonly bool m_float;

        public NLayerDecompressor(WaveFormat mp3Format, bool floatOutput)
        {
            m_float = floatOutput;
            OutputFormat = floatOutput
                ? WaveFormat.CreateIeeeFloatWaveFormat(mp3Format.SampleRate, mp3Format.Channels)
                : new WaveFormat(mp3Format.SampleRate, 16, mp3Format.Channels);
        }

        public WaveFormat OutputFormat { get; }

        public int DecompressFrame(Mp3Frame frame, byte[] dest, int destOffset)
        {
            int count = m_decoder.DecodeFrame(new FrameBits(frame), m_samples, 0);
            if (m_float)
            {
                Buffer.BlockCopy(m_samples, 0, dest, destOffset, count * 4);
                return count * 4;
            }
            for (int i = 0; i < count; i++)
            {
                short s = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(m_samples[i] * 32767f)));
                dest[destOffset + 2 * i] = (byte)(s & 0xFF);
                dest[destOffset + 2 * i + 1] = (byte)((s >> 8) & 0xFF);
            }
            return count * 2;
        }

        public void Reset()
        {
            m_decoder.Reset();
        }

        public void Dispose()
        {
        }

        /// <summary>One frame as NLayer reads it: header fields and its bits after header and CRC.</summary>
        private class FrameBits : IMpegFrame
        {
            private readonly Mp3Frame m_frame;
            private readonly byte[] m_data;
            private int m_bit;

            public FrameBits(Mp3Frame frame)
            {
                m_frame = frame;
                m_data = frame.RawData;
                Reset();
            }

            private int Header(int shift, int mask) { return (m_data[1] << 16 | m_data[2] << 8 | m_data[3]) >> shift & mask; }

            public int SampleRate { get { return m_frame.SampleRate; } }
            public int SampleRateIndex { get { return Header(10, 3); } }
            public int FrameLength { get { return m_frame.FrameLength; } }
            public int BitRate { get { return m_frame.BitRate; } }
            public NLayer.MpegVersion Version { get { int v = Header(19, 3); return v == 3 ? NLayer.MpegVersion.Version1 : v == 2 ? NLayer.MpegVersion.Version2 : NLayer.MpegVersion.Version25; } }
            public NLayer.MpegLayer Layer { get { return (NLayer.MpegLayer)(4 - Header(17, 3)); } }
            public MpegChannelMode ChannelMode { get { return (MpegChannelMode)Header(6, 3); } }
            public int ChannelModeExtension { get { return Header(4, 3); } }
            public int SampleCount { get { return m_frame.SampleCount; } }
            public int BitRateIndex { get { return Header(12, 15); } }
            public bool IsCopyrighted { get { return Header(3, 1) == 1; } }
            public bool HasCrc { get { return Header(16, 1) == 0; } }
            public bool IsCorrupted { get { return false; } }

            public void Reset()
            {
                m_bit = (HasCrc ? 6 : 4) * 8;
            }

            /// <summary>The next bits, first bit highest; -1 past the end of the frame.</summary>
            public int ReadBits(int bitCount)
            {
                if (m_bit + bitCount > Math.Min(m_data.Length, m_frame.FrameLength) * 8) return -1;
                int value = 0;
                for (int i = 0; i < bitCount; i++, m_bit++)
                {
                    value = value << 1 | (m_data[m_bit >> 3] >> (7 - (m_bit & 7)) & 1);
                }
                return value;
            }
        }
    }

    /// <summary>A WAV or MP3 file or http(s) URL as a seekable WaveStream; MP3 as 16-bit PCM or float.</summary>
    public abstract class DecodedReader : WaveStream
    {
        private readonly Stream m_input;
        private readonly WaveStream m_inner;

        protected DecodedReader(string source, bool floatOutput)
        {
            if (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || source.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                using (WebClient client = new WebClient())
                {
                    m_input = new MemoryStream(client.DownloadData(source));
                }
            }
            else
            {
                m_input = File.OpenRead(source);
            }
            byte[] head = new byte[4];
            int got = m_input.Read(head, 0, 4);
            m_input.Position = 0;
            if (got == 4 && head[0] == 'R' && head[1] == 'I' && head[2] == 'F' && head[3] == 'F')
            {
                m_inner = new WaveFileReader(m_input);
            }
            else
            {
                m_inner = new Mp3FileReaderBase(m_input, format => new NLayerDecompressor(format, floatOutput));
            }
        }

        public override WaveFormat WaveFormat { get { return m_inner.WaveFormat; } }
        public override long Length { get { return m_inner.Length; } }
        public override long Position { get { return m_inner.Position; } set { m_inner.Position = value; } }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return m_inner.Read(buffer, offset, count);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_inner.Dispose();
                m_input.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}

namespace NAudio.Wave
{
    /// <summary>A WAV or MP3 file or http(s) URL; MP3 as 16-bit PCM.</summary>
    public class MediaFoundationReader : Stubs.Audio.DecodedReader
    {
        public MediaFoundationReader(string url) : base(url, false)
        {
        }
    }

    /// <summary>An MP3 file as 16-bit PCM.</summary>
    public class Mp3FileReader : Mp3FileReaderBase
    {
        public Mp3FileReader(string mp3FileName) : base(mp3FileName, format => new Stubs.Audio.NLayerDecompressor(format, false))
        {
        }
    }

    /// <summary>A WAV or MP3 file; MP3 as 32-bit float samples.</summary>
    public class AudioFileReader : Stubs.Audio.DecodedReader
    {
        public AudioFileReader(string fileName) : base(fileName, true)
        {
        }
    }
}
