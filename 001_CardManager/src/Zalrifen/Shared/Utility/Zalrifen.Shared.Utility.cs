using System;

namespace Zalrifen.Shared.Utility
{
    class Crypto
    {
        private const string CRYPTO_KEY = "<crypto-key>";

        public static string StringDecrypt(string encryptedValue)
        {
            string value = "";
            try
            {
                Crypto.Encrypt(ref encryptedValue, ref value, CRYPTO_KEY);
            }
            catch
            {
                value = "";
            }
            return value;
        }

        public static string StringEncrypt(string plainTextValue)
        {
            string value = "";
            try
            {
                Crypto.Encrypt(ref value, ref plainTextValue, CRYPTO_KEY);
            }
            catch
            {
                value = "";
            }
            return value;
        }

        static Crypto()
        {
        }
        private static void Encrypt(ref string plainText, ref string cipherText, string keyValue)
        {
            bool flag = false;
            string text;
            if (! string.IsNullOrWhiteSpace(plainText))
            {
                flag = true;
                text = plainText;
            }
            else
            {
                text = cipherText;
            }
            char c = 'J';
            int num = 1;
            int length = keyValue.Length;
            char[] array = keyValue.ToCharArray();
            char[] array2 = text.ToCharArray();
            string text2 = "";
            for (int i = 1; i <= text.Length; i++)
            {
                char c2 = array2[i - 1];
                char value = (char)((int)c2 ^ (int)array[num - 1] ^ (int)c ^ Convert.ToInt32((double)i / 6.0) % 255);
                text2 += value.ToString();
                if (flag)
                {
                    c = c2;
                }
                else
                {
                    c = value;
                }
                num++;
                if (num > length)
                {
                    num = 1;
                }
            }
            if (flag)
            {
                cipherText = text2;
                return;
            }
            plainText = text2;
        }
    }
}
