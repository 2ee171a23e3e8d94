using System;

namespace PrinoTo
{

    /// <summary>
    /// One queued playback request. The producer sets Cancelled, and the worker thread reads it
    /// each tick to stop or skip the item.
    /// </summary>
    public class QueueObject

    {

        private int m_type = 0;

        private int m_id = 0;

        private string m_frequency = "";

        private string m_link = "";

        private string m_rspText = "";

        private int m_radio = 0;



        private bool m_playing = false;

        private bool m_cancelled = false;



        // Construct New Instance with ID

        public QueueObject(int id)

        {

            m_id = id;



        } // End of QueueObject



        // Cancel Playing Instance.

        public bool Cancelled { get { return (m_cancelled); } set { m_cancelled = value; } }



        // Object Type, 0=Standard Audio Link OR Based on Recipe Type....

        public int Type { get { return (m_type); } set { m_type = value; } }



        // Object ID

        public int ID { get { return (m_id); } }



        // Play on Frequency

        public string Frequency { get { return (m_frequency); } set { m_frequency = value; } }



        // URL to Play

        public string Link { get { return (m_link); } set { m_link = value; } }



        // For Chatter or InterCom, set the ResponseText that is associated with the Embeded Link

        public string RspText { get { return (m_rspText); } set { m_rspText = value; } }



        // Assigned Radio

        public int Radio { get { return (m_radio); } set { m_radio = value; } }



        // True / False if Playing

        public bool Playing { get { return (m_playing); } set { m_playing = value; } }



    } // End of Class



} // End of Name Space
