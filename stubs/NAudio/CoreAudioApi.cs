// Stand-in for NAudio's NAudio.CoreAudioApi (Windows MMDevice enumeration): one render endpoint, the
// speaker (players write WAV files into speaker/), and one capture endpoint, the microphone
// (WaveIn reads microphone.wav). Both are active; the speaker is the default.
using System;
using System.Collections.Generic;

namespace NAudio.CoreAudioApi
{
    /// <summary>Direction of an endpoint.</summary>
    public enum DataFlow
    {
        Render,
        Capture,
    }

    /// <summary>Endpoint state.</summary>
    public enum DeviceState
    {
        Active = 1,
    }

    /// <summary>Role of a default endpoint.</summary>
    public enum Role
    {
        Multimedia,
    }

    /// <summary>Share mode of an audio client.</summary>
    public enum AudioClientShareMode
    {
        Shared,
    }

    /// <summary>One audio endpoint.</summary>
    public class MMDevice
    {
        private readonly string m_id;
        private readonly string m_name;
        private readonly DataFlow m_flow;

        internal MMDevice(string id, string name, DataFlow flow)
        {
            m_id = id;
            m_name = name;
            m_flow = flow;
        }

        public string ID { get { return m_id; } }
        public string FriendlyName { get { return m_name; } }
        internal DataFlow Flow { get { return m_flow; } }
    }

    /// <summary>Lists the two endpoints.</summary>
    public class MMDeviceEnumerator : IDisposable
    {
        internal static readonly MMDevice Speaker = new MMDevice("{0.0.0.00000000}.{speaker}", "Speakers (speaker folder)", DataFlow.Render);
        internal static readonly MMDevice Microphone = new MMDevice("{0.0.1.00000000}.{microphone}", "Microphone (microphone.wav)", DataFlow.Capture);

        /// <summary>The endpoints of a direction; both are active.</summary>
        public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask)
        {
            List<MMDevice> list = new List<MMDevice>();
            foreach (MMDevice d in new[] { Speaker, Microphone })
            {
                if (d.Flow == dataFlow) list.Add(d);
            }
            return list;
        }

        /// <summary>The speaker, whatever the role; the client asks only for the Render default.</summary>
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            return Speaker;
        }

        public void Dispose()
        {
        }
    }
}
