/*
 * Reversible character-wise XOR transform with a fixed key; both public methods run one shared
 * routine and return empty text on any exception.
 */
using System;

namespace Zalrifen.Shared.Utility
{
	internal class Crypto
	{
		private const string CRYPTO_KEY = "<crypto-key>";

		public Crypto()
		{
		}

		/// <summary>
		/// Its input fills the plainText slot, so non-blank input chains on input characters; null
		/// or blank input yields empty.
		/// </summary>
		public static string StringDecrypt(string encryptedValue) 
		{      
			string _cipherText = "";
			try
			{
				Encrypt( ref encryptedValue, ref _cipherText, CRYPTO_KEY);
			}
			catch
			{
				_cipherText = "";
			}
			return _cipherText;
		}     
		
		/// <summary>
		/// Input fills the cipherText slot, so chaining follows output characters, inverting
		/// StringDecrypt; null input throws and yields empty.
		/// </summary>
		public static string StringEncrypt(string plainTextValue) 
		{      
			string _plainText = "";
			try
			{
				Encrypt(ref _plainText, ref plainTextValue, CRYPTO_KEY);
			}
			catch
			{
				_plainText = "";
			}

			return  _plainText;
		}

		static void Encrypt( ref string plainText, ref string cipherText, string keyValue)
		{
			bool _encrypt = false;
			var _inputValue = "";

			if (!string.IsNullOrWhiteSpace(plainText))
			{
				_encrypt = true;
				_inputValue = plainText;
			}
			else
			{
				_inputValue = cipherText;
			}

			char _startKey = 'J';
			var _keyPos = 1;
			var _keyLen = keyValue.Length;
			char[] _keyArray = keyValue.ToCharArray();
			char[] _inputArray = _inputValue.ToCharArray();
			var _OutputString = "";

			for (var i = 1; i <= _inputValue.Length; i++)
			{
				char _inputChar = _inputArray[(i - 1)];
				// % binds before ^, and Convert.ToInt32 rounds half to even, so i=3 adds 0 and i=4
				// adds 1.
				char _OutputChar = (char)(_inputChar ^ _keyArray[(_keyPos - 1)] ^ _startKey ^ Convert.ToInt32((i / 6.0)) % 255);
				_OutputString = _OutputString + _OutputChar;
				_startKey = (_encrypt ? _inputChar : _OutputChar);
				_keyPos++;

				if ((_keyPos > _keyLen))
				{
					_keyPos = 1;
				}
			}

			if (_encrypt)
			{
				cipherText = _OutputString;
			}
			else
			{
				plainText = _OutputString;
			}
		}
	}
}
