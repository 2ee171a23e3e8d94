/*
 * Abstract base for push-to-talk capture. StartRecording clears the previous take, lets the
 * subclass start its recogniser through StartRecording_Core, then records 8 kHz 16-bit mono from
 * the microphone DataStorage names into a memory stream, boosting every sample fourfold as it
 * arrives. StopRecording stops the subclass first, then capture, saves the raw stream as a WAV
 * file, encodes it to MP3 both in memory and on disk, and turns that MP3 into a Base64 string.
 * Subclasses collect recognised text in m_sSpeechBuffer and use m_bHaveResult to signal that a
 * result has arrived.
 */
using System;
using System.IO;
using NAudio.Wave;
using NAudio.Lame;
using NAudio.CoreAudioApi;
using System.Collections.Generic;

using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;

namespace WelroVio
{
    public abstract class SpeechManager
    {
        public abstract void StartRecording_Core(int iCom, string sFreq);
        public abstract void StopRecording_Core();

        public DataStorage m_DataManager = null;
        public LogManager Logger = null;
        public int logCat = 6;

        public string m_sSpeechBuffer = "";
        public string m_MicName = "";
        public string m_MicID = "";
        public string m_LanguageID = "";

        /// <summary>
        /// Read by capture, WAV writing and MP3 encoding alike, so all three stay consistent when
        /// it changes.
        /// </summary>
        private int m_iSampleRate = 8000;
        private WaveIn m_waveIn = null;
        /// <summary>
        /// Created anew by each StartRecording and filled by OnAudioAvailable on NAudio's capture
        /// callback.
        /// </summary>
        private MemoryStream m_RawMemoryStream = null;
        private MemoryStream m_MP3MemoryStream = null;

        private string m_sBase64 = "";
        /// <summary>
        /// Both file names are relative, so the files land in the process's working directory and
        /// are overwritten each take.
        /// </summary>
        private string m_sAudioWav = "HoldAudio.wav";
        private string m_sAudioMP3 = "HoldAudio.mp3";

        public string m_sErrMessage = "";
        public bool m_IsRecording = false;
        /// <summary>
        /// Cleared by the subclasses when a take starts and set by them when recognition reports a
        /// result or its session ends.
        /// </summary>
        public bool m_bHaveResult = false;

        public string SpeechBuffer
        {
            get { return m_sSpeechBuffer; }
            set { m_sSpeechBuffer = value; }
        }

        public string MicrophoneName { get { return m_MicName; } }
        public string LanguageID { get { return m_LanguageID; } }

        public MemoryStream GetMP3MemoryStream
        {
            get { return m_MP3MemoryStream; }
            set { m_MP3MemoryStream = value; }
        }

        public string GetBase64
        {
            get { return m_sBase64; }
            set { m_sBase64 = value; }
        }

        public string GetAudioWav
        {
            get { return m_sAudioWav; }
            set { m_sAudioWav = value; }
        }

        public string GetAudioMP3
        {
            get { return m_sAudioMP3; }
            set { m_sAudioMP3 = value; }
        }

        public string ErrorMessage
        {
            get { return m_sErrMessage; }
            set { m_sErrMessage = value; }
        }

        /// <summary>
        /// Write-only: assigning any value, even a non-empty one, empties the error text.
        /// </summary>
        public string ResetErrorMessage { set { m_sErrMessage = ""; } }

        public bool IsRecording
        {
            get { return m_IsRecording; }
            set { m_IsRecording = value; }
        }

        public bool HaveResult
        {
            get { return m_bHaveResult; }
            set { m_bHaveResult = value; }
        }


        public SpeechManager(DataStorage dataManager) 
        {
            m_DataManager = dataManager;
            // The logger is taken from the DataStorage, so dataManager must not be null.
            Logger = m_DataManager.MasterLog;

        }

        ~SpeechManager()
        {
            ClearAudioMemory();
        }

        /// <summary>
        /// Deletes both files and releases the capture device and streams of the previous take;
        /// File.Delete does not throw on a missing file, but any other failure is logged and the
        /// remaining steps are skipped.
        /// </summary>
        private void ClearAudioMemory()
        {
            try
            {
                File.Delete(m_sAudioWav);
                File.Delete(m_sAudioMP3);
                m_sBase64 = "";
                m_waveIn?.Dispose();
                m_RawMemoryStream?.Dispose();
                m_MP3MemoryStream?.Dispose();

                if (m_RawMemoryStream != null)
                {
                    m_RawMemoryStream.Close();
                    m_RawMemoryStream?.Dispose();
                    m_RawMemoryStream = null;
                }
                if (m_MP3MemoryStream != null)
                {
                    m_MP3MemoryStream.Close();
                    m_MP3MemoryStream?.Dispose();
                    m_MP3MemoryStream = null;
                }
            }
            catch(Exception e)
            {
                Logger.Report((int)SeverityLog.Warn, logCat, $"EXCEPTION in ClearAudioMemory: " + e.Message);
            }
        }

        public void StartRecording(int iComRadio, string sFrequency)
        {
            // The flag is set and old data cleared before the subclass starts, so each take begins
            // with no leftover streams or files.
            IsRecording = true;
            ClearAudioMemory();

            StartRecording_Core(iComRadio, sFrequency);

            // Created after StartRecording_Core; the capture started below is what writes into it.
            m_RawMemoryStream = new MemoryStream();
            if (m_RawMemoryStream != null) m_RawMemoryStream.Position = 0;

            WaveInCapabilities devices = m_DataManager.GetMicrophone(out int iDeviceNum);
            // An empty product name means no microphone was picked: capture is skipped, and
            // StopRecording later saves and encodes an empty stream.
            if (devices.ProductName != "")
            {
                m_waveIn = new WaveIn();
                if (m_waveIn != null)
                {
                    m_waveIn.DeviceNumber = iDeviceNum; // m_iAudioInputDevice;
                    // WaveFormat(rate, channels) is 16-bit PCM, which matches the two-byte steps
                    // in OnAudioAvailable and the formats used when saving and encoding.
                    m_waveIn.WaveFormat = new WaveFormat(m_iSampleRate, 1);

                    m_waveIn.DataAvailable += OnAudioAvailable;
                    try { m_waveIn.StartRecording(); }
                    catch (Exception e)
                    {
                        Logger.Report((int)SeverityLog.Warn, logCat, $"RECORDING EXCEPTION: In StartRecording: " + e.Message);
                    }
                }
            }
        }

        public void StopRecording()
        {
            // The recogniser is stopped before capture; the saved files then hold everything
            // captured up to this point.
            StopRecording_Core();

            m_waveIn?.StopRecording();

            // The WAV is written before MP3 encoding; each rewinds the raw stream itself, so both
            // read the whole take.
            SaveRecording(m_RawMemoryStream, m_sAudioWav);

            m_MP3MemoryStream = ConvertTo_MP3(m_RawMemoryStream);
            // ConvertTo_MP3 always returns a stream, empty or partly written after a failure, so
            // the null check in ConvertMp3StreamToBase64 does not fire here.
            m_sBase64 = ConvertMp3StreamToBase64(m_MP3MemoryStream);

            m_waveIn?.Dispose();
            IsRecording = false;
            m_waveIn = null;
        }

        // Raw ---------------------------------------------------------------

        private void OnAudioAvailable(object sender, WaveInEventArgs e)
        {
            // The 'amplitude' is the max we wan to boast too ... still no over modulate this value
            for (int i = 0; i < e.BytesRecorded; i += 2)
            {
                // Samples are little-endian 16-bit, low byte first. Example: bytes 0x10, 0x02 give
                // 528, boosted to 2112 = 0x0840 and written back as 0x40, 0x08.
                short sample = (short)((e.Buffer[i + 1] << 8) | e.Buffer[i]);

                float audioBoost = 4.0f;
                int boostedSample = (int)(sample * audioBoost);

                // Clamping stops loud input from wrapping: 10000 times 4 is 40000, which is cut to
                // 32767 instead of turning negative.
                if (boostedSample > short.MaxValue) boostedSample = short.MaxValue;
                if (boostedSample < short.MinValue) boostedSample = short.MinValue;

                e.Buffer[i] = (byte)(boostedSample & 0xFF);
                e.Buffer[i + 1] = (byte)((boostedSample >> 8) & 0xFF);
            }
            // The boosted bytes replace the raw ones; only the first BytesRecorded bytes of the
            // buffer are valid.
            m_RawMemoryStream.Write(e.Buffer, 0, e.BytesRecorded);
        }

        public void SaveRecording(MemoryStream rawAudioStream, string outputPath)
        {
            if (rawAudioStream != null)
            {
                try
                {
                    // Rewinds because capture leaves the position at the end, where CopyTo would
                    // find nothing to copy.
                    rawAudioStream.Position = 0;

                    int sampleRate = m_iSampleRate;     // sample rate remains the same
                    int channels = 1;                   // switch to mono to make this smaller
                    int bits = 16;                      // was 8 for lower quality

                    // WaveFileWriter writes its header from this format, which must match the
                    // captured 8 kHz 16-bit mono data for the file to play at the right speed.
                    WaveFormat targetFormat = new WaveFormat(sampleRate, bits, channels);
                    using (WaveFileWriter writer = new WaveFileWriter(outputPath, targetFormat))
                    {
                        // Write the raw audio data to the WAV file
                        rawAudioStream.CopyTo(writer);
                    }
                }
                catch (Exception e)
                {
                    Logger.Report((int)SeverityLog.Warn, logCat, "EXCEPTION - While Recording Audio  " + e.Message);
                }
            }
        }

        public void DeleteRecording()
        {
            // Only the files are deleted; streams and the Base64 text stay in memory until the
            // next ClearAudioMemory.
            File.Delete(m_sAudioWav);
            File.Delete(m_sAudioMP3);
        }

        // Format ------------------------------------------------------------

        private MemoryStream ConvertTo_MP3(MemoryStream rawStream) // MemoryStream = m_RawMemoryStream
        {
            // Created outside the try so the caller always receives a stream, empty when rawStream
            // is null or encoding fails early.
            MemoryStream memoryStream = new MemoryStream();

            try
            {
                if (rawStream != null)
                {
                    rawStream.Position = 0;
                    WaveFormat waveFormat = new WaveFormat(m_iSampleRate, 16, 1);
                    using (RawSourceWaveStream rawSourceWaveStream = new RawSourceWaveStream(rawStream, waveFormat))
                    {
                        // The last argument is the MP3 bitrate in kbit/s.
                        using (LameMP3FileWriter mp3Writer = new LameMP3FileWriter(memoryStream, rawSourceWaveStream.WaveFormat, 128))
                        {
                            rawSourceWaveStream.CopyTo(mp3Writer);
                            mp3Writer.Dispose(); // writes the last frames before the copy below

                            memoryStream.Position = 0; // Reset the position of the memory stream
                            // The same bytes are written to m_sAudioMP3, replacing any earlier
                            // file.
                            using (FileStream fileStream = new FileStream(m_sAudioMP3, FileMode.Create, FileAccess.Write))
                            {
                                memoryStream.CopyTo(fileStream);
                            }

                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Report((int)SeverityLog.Warn, logCat, $"EXCEPTION - Converting Raw Audio in ConvertTo_MP3 .. " + e.Message);
            }
            return memoryStream;
        }

        public static string ConvertMp3StreamToBase64(MemoryStream mp3Stream)
        {
            if (mp3Stream == null)
            {
                throw new ArgumentNullException(nameof(mp3Stream));
            }

            // Make sure to reset the stream position before reading it
            mp3Stream.Position = 0;

            // Convert the MP3 MemoryStream to a byte array
            byte[] mp3Bytes = mp3Stream.ToArray();

            // Convert the byte array to a Base64 string
            return Convert.ToBase64String(mp3Bytes);
        }
    }
}
