/*
 * Base for the radio sound managers. It stores the shared playback state (transmit lock, distance,
 * frequency and COM radio) and picks the Windows render endpoint that the DataStorage speaker
 * settings name. Subclasses supply PlayAudio and StopAudio, and the base only holds the state they
 * read and write. Device lookup runs NAudio's MMDeviceEnumerator over active render endpoints.
 * LoopStream wraps a wave stream and rewinds its source whenever a read reaches the end.
 */
using System;

using NAudio.Wave;

using NAudio.Wave.SampleProviders;
using NAudio.CoreAudioApi;

using WelroVio;



namespace PrinoTo

{
    /// <summary>
    /// The constructor stores both arguments as given. AudioDeviceIndex and GetAudioDevice
    /// dereference dataManager and its SpeakerName, so both must be non-null before either method
    /// is called.
    /// </summary>
    public abstract class SoundManager_Master

    {

        // Master Clocking

        private bool m_bTransmitLock = false;

        private float m_distance = 0.0f;


        // Data Manager Instance

        public DataStorage dataManager = null;


        // Log Manager Instance

        public LogManager Logger = null;


        // Instance Props

        private string      m_sFrequency = "";

        private int         m_iRadio = 0;



        // Class Instance

        public SoundManager_Master(DataStorage manager, LogManager logger)

        {

            dataManager = manager;

            Logger = logger;



        } // End of Constructor.



        /// <summary>
        /// Returns the zero-based position, in enumeration order, of the active render endpoint
        /// whose ID equals SpeakerID. It returns -1 when the speaker name starts with "Default" and
        /// also when no ID matches. For example, with three active endpoints and SpeakerID equal to
        /// the second one's ID, the loop returns 1. This method matches by ID, while GetAudioDevice
        /// matches by friendly name.
        /// </summary>
        public int AudioDeviceIndex()

        {



            using (var audioDeviceEnum = new MMDeviceEnumerator())

            {

                var audioEndpoints = audioDeviceEnum.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);



                if (dataManager.SpeakerName.StartsWith("Default"))

                {



                    var defaultDevice = audioDeviceEnum.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);

                    return(-1);



                } else

                { // Not Default,



                    int iDevice = 0;

                    foreach (var audioDevice in audioEndpoints)

                    {

                        if (audioDevice.ID == dataManager.SpeakerID)

                        {

                            return (iDevice);

                        }



                        iDevice += 1;

                    }

                }

                



            }



            return (-1);

        } // End of AudioDeviceIndex.



        /// <summary>
        /// Compares each active render endpoint's FriendlyName with SpeakerName. A name starting
        /// with "Default" and a name that matches nothing both return the system default multimedia
        /// endpoint.
        /// </summary>
        public MMDevice GetAudioDevice()

        {

            using var enumerator = new MMDeviceEnumerator();

            var defaultDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);



            if (dataManager.SpeakerName.StartsWith("Default"))

            {

                return (defaultDevice);



            } else

            { // Not Default,

                int iDevice = 0;

                var audioDevices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);

                foreach (var audioDevice in audioDevices)

                {

                    if (audioDevice.FriendlyName == dataManager.SpeakerName)

                    {

                        return (audioDevice);

                    }

                    iDevice++;

                }

            }



            return (defaultDevice);

        } // End of GetAudioDevice.

 

        public bool TransmitLock { get { return (m_bTransmitLock); } set { m_bTransmitLock = value; } }

        public float Distance { get { return (m_distance); } set { m_distance = value; } }



        public string Frequency { get { return (m_sFrequency); } set { m_sFrequency = value; } }



        public int     ComRadio { get { return (m_iRadio); } set { m_iRadio = value; } }



        public abstract void PlayAudio(int com, string freq, object arg1, object arg2);

        public abstract void StopAudio(int iCom);

    } // End of Class SoundManager_Master.



    // Custom looping stream to seamlessly loop audio

    public class LoopStream : WaveStream

    {

        private WaveStream _sourceStream;



        public LoopStream(WaveStream sourceStream)

        {

            _sourceStream = sourceStream;

            IsLoopingEnabled = true;

        }



        public bool IsLoopingEnabled { get; set; }



        public override WaveFormat WaveFormat => _sourceStream.WaveFormat;

        public override long Length => _sourceStream.Length;

        public override long Position { get => _sourceStream.Position; set => _sourceStream.Position = value; }



        /// <summary>
        /// While looping is on, the whole requested count is filled: when the source returns 0 it
        /// is rewound and reading continues from the start. With 1000 bytes left and count 4096,
        /// the first pass reads 1000, the next returns 0 and rewinds, and the next reads the
        /// remaining 3096 from the beginning. With looping off the loop breaks at the end, so a
        /// short or zero count marks the end of the stream.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)

        {

            int bytesRead = 0;

            while (bytesRead < count)

            {

                int read = _sourceStream.Read(buffer, offset + bytesRead, count - bytesRead);

                if (read == 0)

                {

                    if (IsLoopingEnabled)

                    {

                        _sourceStream.Position = 0; // Seek back to the beginning for looping

                    }

                    else

                    {

                        break; // Stop reading if looping is disabled

                    }

                }

                bytesRead += read;

            }

            return bytesRead;

        }

    } // End of LoopStreamClass



} // End of Namespace
