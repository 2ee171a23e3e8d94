/*
 * Keeps the list of ATIS broadcasts and looks them up by tuned frequency. The keyed JSON Load
 * rebuilds the list, and while it runs m_updateBlock makes Search return null, so lookups never
 * see a half-built list. The finally block lifts the block even when parsing throws. Search
 * compares the parsed request with each broadcast's parsed frequency list and records the matched
 * string on that broadcast. The two-frequency overload also reports which COM radio matched.
 */
using System;

using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;

using System.Windows.Forms;

namespace WelroVio
{
    public class ATISManager
    {


        // Gracefully Stop Updates.
        private bool m_updateBlock = false; // no updates when true.


        // Datamanager Instance
        private DataStorage m_dataManager = null;


        // Listing of all ATIS
        private List<ATIS_Broadcast> m_atisListing = null;


        // LogManager Instance
        private LogManager Logger = null;
        private int logCat = 10;



        public ATISManager(DataStorage data, LogManager log)
        {
            m_dataManager = data;
            Logger = log;

            m_updateBlock = false;

            m_atisListing = new List<ATIS_Broadcast>();

        } // End of constructor


        public int BufferCount()
        {

            if (m_atisListing == null)
                return (0);

            return (m_atisListing.Count);

        } // End of BufferCount

        /// <summary>
        /// Returns the first entry without removing it, or null when the list is empty.
        /// </summary>
        public ATIS_Broadcast GetBuffer()
        {


            ATIS_Broadcast returnObj = null;

            if ((m_atisListing != null) && (m_atisListing.Count > 0))
                returnObj = m_atisListing[0];

            return (returnObj);




        } // End of GetBuffer



        /// <summary>
        /// COM1's frequency is tried first, so when both radios tune the same station, com is 1.
        /// With no match, com is 0 and null is returned.
        /// </summary>
        public ATIS_Broadcast Search(string frequency1, string frequency2, out int com)
        {
            ATIS_Broadcast returnObj;




            returnObj = Search(frequency1);
            if (returnObj != null)
            {
                com = 1;
                return (returnObj);
            }



            returnObj = Search(frequency2);
            if (returnObj != null)
            {
                com = 2;
                return (returnObj);
            }



            com = 0;

            return (null);
        } // End of Search



        /// <summary>
        /// Matches by exact float equality after both sides go through Globalizer parsing, so
        /// "118.65" matches a broadcast whose list holds 118.65 parsed the same way. Broadcasts
        /// with no frequency list are skipped.
        /// </summary>
        public ATIS_Broadcast Search (string frequency)
        {

            if (!m_updateBlock)
            {
                float fRequestFrequency = 0.0f;
                using (var parser = new Globalizer(Logger))
                {
                    // Sim Frequencies Should always be American....
                    fRequestFrequency = parser.Parse(frequency, out _);
                }
                foreach (var atis in m_atisListing)
                {
                    List<float> fLst = atis.Frequencies;
                    if (fLst == null)
                        continue;
                    foreach (var atisF in fLst)
                    {
                        // Each checked frequency clears SelFrequency first, so only the returned
                        // broadcast keeps the requested string. Broadcasts checked before it end
                        // up with an empty one.
                        atis.SelFrequency = "";
                        if (fRequestFrequency == atisF)
                        {
                            atis.SelFrequency = frequency;
                            return (atis);
                        }
                    }


                } // End ForEach

            } // End Block

            return (null);
        } // End of Search



        /// <summary>
        /// Adds an entry only when no broadcast already answers this frequency. The entry built
        /// here has no frequency list, so Search never returns it.
        /// </summary>
        public void Load(string frequency, string distance, string text, string phonetic)
        {
            if (Search(frequency) == null)
            {
                ATIS_Broadcast aObj = new ATIS_Broadcast(Logger, frequency, distance, text, phonetic);

                if (aObj != null)
                    m_atisListing.Add(aObj);


            }

        } // End of Load

        public void Load (Dictionary<string, JsonElement> atisData)
        {
            m_updateBlock = true;
            Logger.Report(1, logCat, "ATIS: Update - Rebuilding Buffer");

            try
            {
                // An empty dictionary leaves the current list untouched rather than clearing it.
                if (atisData.Count > 0)
                {
                    m_atisListing.Clear();
                    foreach (var atisEntry in atisData)
                    {
                        ATIS_Broadcast broascatObj = new ATIS_Broadcast(Logger, atisEntry.Key, atisEntry.Value);
                        if (broascatObj != null)
                        {
                            m_atisListing.Add(broascatObj);
                        }


                    }
                }
            }
            finally
            {
                // Update block released
                m_updateBlock = false;
            }


        } // End of Load



        /// <summary>
        /// Returns 0 when at least one broadcast is held and 1 when the list is empty.
        /// </summary>
        public int Request()

        {
            if ((m_atisListing != null) && (m_atisListing.Count > 0))
                return (0);     // Good Send, new data..


            return (1);         // Keep Existing...





        } // End of Request



    } // End of Class



} // End of Name Space
