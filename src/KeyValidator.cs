/*
 * Checks a key against a device identifier by deriving the expected key from the identifier and a
 * starting number, then comparing the two strings.
 */
using System;
using System.Text;
using System.Windows.Forms;

namespace MDEServer
{
    public class KeyValidator
    {
        /// <summary>
        /// Dashes and case are ignored on both sides. Identifiers shorter than ten characters,
        /// counted before dashes are removed, are rejected. The expected key has one character per
        /// UTF-8 byte of the cleaned identifier, so a key of any other length never matches.
        /// </summary>
        public static bool CheckKey(int prev, string deviceID, string key)
        {
            StringBuilder feld = new StringBuilder();
            if (deviceID.Length < 10)
                return false;
            int[] ct = new int[9] { 23, 15, 8, 31, 123, 115, 108, 131, 223 }; // mind. 9
            deviceID = deviceID.Replace("-", "");
            deviceID = deviceID.ToUpper();
            key = key.Replace("-", "");
            key = key.ToUpper();
            byte[] iVal = Encoding.UTF8.GetBytes(deviceID);
            byte[] bKey = new byte[255];
            int keyc = 0;
            int h = 0;
            int number;

            for (h = 0; h < iVal.Length; h++)
            {
                number = iVal[h];
                int mod = h % ct.Length;
                int modc = ct[mod];
                number = number * (1 + (mod % 5))
                                + ct[mod]
                                + (prev * (1 + (mod % 3)) * (1 + (prev % 7)))
                                + iVal[iVal.Length - h - 1]
                                + iVal[prev % iVal.Length];
                // Each step passes its result to the next through prev, so every key character
                // depends on all earlier ones and on the starting value.
                prev = number % 255;
                // in das 10er - 36er-System wandeln
                number = number % 36;
                // The value, 0 to 35, becomes a digit '0' to '9' or a letter 'A' to 'Z'; for
                // example, 47 % 36 = 11 gives 'B'.
                if (number < 10)
                {
                    bKey[keyc] = (byte)((byte)number + 48);
                }
                else
                {
                    number = number - 10;
                    bKey[keyc] = (byte)((byte)number + 65);
                }

                keyc++;
            }
            string schluessel = Encoding.UTF8.GetString(bKey, 0, keyc);
            if (schluessel == key.ToUpper())
                return true;
            else
                return false;
        }
    }
}
