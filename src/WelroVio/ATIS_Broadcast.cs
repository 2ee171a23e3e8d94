/*
 * Holds one ATIS station: its name, spoken and phonetic text, distance as a string, and the list
 * of frequencies it broadcasts on. ATISManager.Search sets SelFrequency to the string that
 * matched. The simple constructor names the station "KXXX" and leaves the frequency list null. The
 * JSON constructor reads optional properties and parses each frequency with Globalizer.
 */
using System;


using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;

using System.Windows.Forms;
using System.ComponentModel.Design;

namespace WelroVio
{
    public class ATIS_Broadcast

    {
        /// <summary>
        /// Returns the held list itself, which stays null until an atis_frequency array has been
        /// parsed.
        /// </summary>
        public List<float> Frequencies { get { return (m_frequencyList); } }

        private int    m_iVoice = 0;

        private string m_sDistance = "";

        private string m_SpeechText = "";

        public string  m_PhoneticText = "";


        public string m_selectedFreq = "";


        public string m_sName = "";


        // LogManager Instance
        private LogManager Logger = null;
        private int logCat = 10;


        private List<float> m_frequencyList = null;


        public ATIS_Broadcast(LogManager log, string frequency, string distance, string text, string phonetic)

        {
            Logger = log;

            m_sName = "KXXX"; // No Phonetic Airport Name.
            // A null distance makes this call throw, so callers must pass a string.
            m_sDistance = distance.ToString();
            m_SpeechText = text;
            m_PhoneticText = phonetic;

            m_selectedFreq = "";

        } // End of Construct Simple


        public ATIS_Broadcast(LogManager log, string name, JsonElement dataElement)
        {
            Logger = log;

            m_sName = name;
            m_iVoice = 0;     // Standard Voice.. For Now not used.


            // A missing property keeps its initial value. GetString throws when a present value is
            // neither a JSON string nor null, and the catch logs that error while keeping any
            // fields already set.
            try
            {
                JsonElement element;
                if (dataElement.TryGetProperty("atis_text", out element))
                    m_SpeechText = element.GetString();

                if (dataElement.TryGetProperty("atis_phonetic", out element))
                    m_PhoneticText = element.GetString();


                if (dataElement.TryGetProperty("atis_distance", out element))
                    m_sDistance = element.GetString();

                if (dataElement.TryGetProperty("atis_frequency", out element))
                {

                    // A non-array atis_frequency leaves the list null, so Search skips this
                    // broadcast.
                    if (element.ValueKind == JsonValueKind.Array)
                    {
                        m_frequencyList = new List<float>();
                        foreach (JsonElement frequencyElement in element.EnumerateArray())
                        {
                            // A parser is created and disposed for each element, and the list
                            // keeps whatever Parse returns, in array order.
                            using (var parser = new Globalizer(Logger))
                            {
                                string boradCastFreq = frequencyElement.GetString();
                                float fParsedFreq = parser.Parse(boradCastFreq, out _);

                                m_frequencyList.Add(fParsedFreq); 
                            }

                        }
                    }
                }

            } catch (Exception ex)
            {
                Logger.Report(1, logCat, "ATIS Parse Exception:  " + ex.Message);
            }

        }



        public string Name { get { return (m_sName); } set { m_sName = value; } }

        public string PhoneticText { get { return (m_PhoneticText); } set { m_PhoneticText = value; } }

        public string MainText { get { return (m_SpeechText); } set { m_SpeechText = value; } }

        public string Distance { get { return (m_sDistance); } set { m_sDistance = value; } }

        public int Voice { get { return (m_iVoice); } set { m_iVoice = value; } }

        public string SelFrequency { get {  return (m_selectedFreq); } set { m_selectedFreq = value; } }





    } // End of Class



} // End of Name Space
