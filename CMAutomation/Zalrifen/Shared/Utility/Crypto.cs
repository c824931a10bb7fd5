/*
 * Applies a reversible per-character XOR transform to strings, such as the stored passwords, using
 * a built-in key. Each output character mixes the input character, a cycling key character, a
 * chaining character and a position term. StringEncrypt and StringDecrypt wrap the transform and
 * return "" on any exception.
 */
using System;

namespace Zalrifen.Shared.Utility
{
    class Crypto
    {
        private const string CRYPTO_KEY = "<crypto-key>";

        /// <summary>
        /// Passes the input in the plainText slot, so Encrypt chains on input characters (the
        /// ciphertext here); empty or whitespace input gives "".
        /// </summary>
        public static string StringDecrypt(string encryptedValue)
        {
            string value = "";
            try
            {
                Encrypt(ref encryptedValue, ref value, CRYPTO_KEY);
            }
            catch
            {
                value = "";
            }
            return value;
        }

        /// <summary>
        /// Passes "" as plainText, so Encrypt chains on its outputs, again the ciphertext, which is
        /// why the two wrappers undo each other.
        /// </summary>
        public static string StringEncrypt(string plainTextValue)
        {
            string value = "";
            try
            {
                Encrypt(ref value, ref plainTextValue, CRYPTO_KEY);
            }
            catch
            {
                value = "";
            }
            return value;
        }

        private static void Encrypt(ref string plainText, ref string cipherText, string keyValue)
        {
            bool encrypt = false;
            string inputValue;
            if (! string.IsNullOrWhiteSpace(plainText))
            {
                encrypt = true;
                inputValue = plainText;
            }
            else
            {
                inputValue = cipherText;
            }
            char startKey = 'J';
            int keyPos = 1;
            int keyLen = keyValue.Length;
            char[] keyArray = keyValue.ToCharArray();
            char[] inputArray = inputValue.ToCharArray();
            string outputString = "";
            for (int i = 1; i <= inputValue.Length; i++)
            {
                char inputChar = inputArray[i - 1];
                // % binds tighter than ^, and Convert.ToInt32 rounds halves to even: i = 3 gives
                // 0.5 → 0, and i = 9 gives 1.5 → 2.
                char outputChar = (char)(inputChar ^ keyArray[keyPos - 1] ^ startKey ^ Convert.ToInt32(i / 6.0) % 255);
                outputString += outputChar;
                if (encrypt)
                {
                    startKey = inputChar;
                }
                else
                {
                    startKey = outputChar;
                }
                keyPos++;
                if (keyPos > keyLen)
                {
                    keyPos = 1;
                }
            }
            if (encrypt)
            {
                cipherText = outputString;
                return;
            }
            plainText = outputString;
        }
    }
}
