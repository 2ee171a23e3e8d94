/*
 * Reads numeric text first under the invariant culture and then under fr-FR, so that both "124.85"
 * and "124,85" parse. Parse also returns a three-decimal text form with a dot separator. Any
 * exception is logged under the OTHER category and the defaults come back.
 */
using System;

using System.Globalization;


namespace WelroVio
{
    class Globalizer : IDisposable
    {
        LogManager logger = null;

        public Globalizer(LogManager log)
        {
            logger = log;
        }
        public void Dispose()
        { }

        /// <summary>
        /// NumberStyles.Float does not allow group separators, so "124,85" fails the invariant pass
        /// and parses as 124.85 under fr-FR. Both forms give 124.85f and "124.850". Text neither
        /// culture accepts leaves 0 and "000.000".
        /// </summary>
        public float Parse(string input, out string strFormat)
        {
            float output = 0.0f;
            strFormat = "000.000";
            try
            {
                // Parse Double, with International Formatting
                if (float.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out float result))
                {
                    strFormat = string.Format(CultureInfo.InvariantCulture, "{0:F3}", result);
                    output = result;
                    return output;
                }

                // Parse Double, with International Formatting
                if (float.TryParse(input, NumberStyles.Float, new CultureInfo("fr-FR"), out float resultA))
                {
                    // This format uses the current culture, which may emit a comma; the Replace
                    // turns it back into a dot.
                    var check = string.Format("{0:F3}", resultA);
                    strFormat = check.ToString().Replace(',', '.');
                    output = resultA;
                    return output;
                }
            }
            catch (Exception ex)
            {
                logger.Report(1, (int)LogManager.CAT.other, "INTERNATIONAL PARSE- Doing Parse for: " + input + " ");
                logger.Report(1, (int)LogManager.CAT.other, "INTERNATIONAL PARSE- Exception: " + ex.Message + " ");
            }

            return output;
        }

        /// <summary>
        /// Tries the same culture order as Parse but returns only the number, 0 on failure.
        /// </summary>
        public float FloatParse(string input)
        {
            float output = 0.0f;
            try
            {
                // Parse Double, with International Formatting
                if (float.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out float result))
                {
                    output = result;
                    return output;
                }

                // Parse Double, with International Formatting
                if (float.TryParse(input, NumberStyles.Float, new CultureInfo("fr-FR"), out float resultA))
                {
                    output = resultA;
                    return output;
                }
            }
            catch (Exception ex)
            {
                logger.Report(1, (int)LogManager.CAT.other, "INTERNATIONAL PARSE- FloatParse for: " + input + " ");
                logger.Report(1, (int)LogManager.CAT.other, "INTERNATIONAL PARSE- Exception: " + ex.Message + " ");
            }

            return output;
        }
    }
}
