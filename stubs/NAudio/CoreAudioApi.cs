// Stand-in for NAudio's NAudio.CoreAudioApi (Windows MMDevice enumeration): one render endpoint, the
// speaker (players write WAV files into speaker/), and one capture endpoint, the microphone
// (WaveIn reads microphone.wav). Both are active and both are the defaults.
using System;
using System.Collections.Generic;

namespace NAudio.CoreAudioApi
{
    /// <summary>Direction of an endpoint.</summary>
    public enum DataFlow
    {
        Render,
        Capture,
        All,
    }

    /// <summary>Endpoint states, combinable as in the device API.</summary>
    [Flags]
    public enum DeviceState
    {
        Active = 1,
        Disabled = 2,
        NotPresent = 4,
        Unplugged = 8,
        All = 15,
    }

    /// <summary>Role of a default endpoint.</summary>
    public enum Role
    {
        Console,
        Multimedia,
        Communications,
    }

    /// <summary>Share mode of an audio client.</summary>
    public enum AudioClientShareMode
    {
        Shared,
        Exclusive,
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

        /// <summary>The endpoints of a direction; both are active, so only other states give none.</summary>
        public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask)
        {
            List<MMDevice> list = new List<MMDevice>();
            if ((stateMask & DeviceState.Active) == 0) return list;
            foreach (MMDevice d in new[] { Speaker, Microphone })
            {
                if (dataFlow == DataFlow.All || d.Flow == dataFlow) list.Add(d);
            }
            return list;
        }

        /// <summary>The speaker for Render, the microphone for Capture, whatever the role.</summary>
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            if (dataFlow == DataFlow.Render) return Speaker;
            if (dataFlow == DataFlow.Capture) return Microphone;
            throw new ArgumentException("No default endpoint for " + dataFlow);
        }

        public void Dispose()
        {
        }
    }
}
