using System;

namespace WelroVio
{
    /// <summary>
    /// The X-Plane link. SimManager never selects X-Plane, so this holds only what SimManager
    /// calls: it is not connected and Monitor reports no data.
    /// </summary>
    public class XPlaneConnect
    {
        private SimManager m_simManager = null;
        private LogManager Logger = null;

        public XPlaneConnect(SimManager sim, LogManager log)
        {
            m_simManager = sim;
            Logger = log;
        }

        /// <summary>
        /// Waits for data from X-Plane up to timeout; returns the time it waited, in ticks of 10 ms.
        /// </summary>
        public int Monitor(int timeout)
        {
            return 0;
        }
    }
}
