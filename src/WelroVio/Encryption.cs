/*
 * Turns text into integer tokens by adding a fixed key of 3 to each character code, and turns them
 * back by subtracting the key. The string form joins the tokens with a space after each one, and
 * DecryptFromString relies on that trailing space to find the last token. Decrypting a token list
 * made with the same key returns the input.
 */
using System;

namespace WelroVio
{
    class Encryption : IDisposable
    {
        /// <summary>
        /// Added on the way in and subtracted on the way out, so both directions must see the same
        /// value.
        /// </summary>
        int m_key = 3;

        public Encryption()
        {
            // do nothing
        }
        public void Dispose()
        {
            // do nothing
        }

        /// <summary>
        /// For example, "AB" becomes [68, 69]. An empty string gives an empty array, and a null
        /// string throws on Length.
        /// </summary>
        public int[] Encrypt(string target)
        {
            int[] bytes = new int[target.Length];
            if (target.Length > 0)
            {
                int count = 0;
                foreach (char c in target)
                {
                    int mod = c + m_key;
                    bytes[count++] = mod;
                }
            }
            return bytes;
        }

        /// <summary>
        /// "AB" gives "68 69 ", with the trailing space the parser expects.
        /// </summary>
        public string EncryptToString(string target)
        {
            String crypt = "";
            int[] tokens = Encrypt(target);
            foreach (int b in tokens)
            {
                crypt += b.ToString() + " ";
            }
            return crypt;
        }


        /// <summary>
        /// A null array gives an empty string.
        /// </summary>
        public string Decrypt(int[] crypted)
        {
            String original = "";

            if (crypted != null)
            {
                foreach (var c in crypted)
                {
                    original += (char)(c - m_key);
                }
            }
            return original;
        }

        public string DecryptFromString(string crypted)
        {
            String original;
            int[] bytes = new int[0];
            try
            {
                String[] tokens = crypted.Split(' ');
                // Splitting "68 69 " yields "68", "69" and "", and the size leaves out the final
                // piece. Input without the trailing space therefore loses its last real token.
                bytes = new int[tokens.Length - 1];
                for (int i = 0; i < tokens.Length - 1; i++)
                {
                    if (tokens[i] != "")
                        bytes[i] = int.Parse(tokens[i]);
                }
            }
            catch (Exception)
            {
            }
            // Empty pieces, and any entries after a failed int.Parse, stay 0 in the array. A null
            // input throws inside the try, leaves the empty array, and so returns "".
            original = Decrypt(bytes);
            return original;
        }
    }    
}
