using System;
using System.Collections;
using System.Linq;
using System.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace TLPPService
{
	// Some functions to ease programing

	public static class Common
	{
		/// <summary>
		/// Check if string is up/float positive value
		/// </summary>
		/// <param name="strNumber">Number to check.</param>
		/// <returns>True if number</returns>
		static internal bool IsPositiveNumber(String strNumber)
		{
			// Accepts only digits with at most one dot and a trailing digit: "3.14" and ".5" pass,
			// "5.", "1.2.3", "" and null fail.
			Regex objNotPositivePattern = new Regex("[^0-9.]");
			Regex objPositivePattern = new Regex("^[.][0-9]+$|[0-9]*[.]*[0-9]+$");
			Regex objTwoDotPattern = new Regex("[0-9]*[.][0-9]*[.][0-9]*");

			return strNumber != null
					&& !objNotPositivePattern.IsMatch(strNumber)
					&& objPositivePattern.IsMatch(strNumber)
					&& !objTwoDotPattern.IsMatch(strNumber);
		}

		/// <summary>
		/// Check if all values of the hashtable are up/float positive values.
		/// </summary>
		/// <param name="input">Values to check.</param>
		/// <returns>True if all values are numbers</returns>
		static internal bool IsPositiveNumber(Hashtable input)
		{
			bool isPositive = true;
			Regex objNotPositivePattern = new Regex("[^0-9.]");
			Regex objPositivePattern = new Regex("^[.][0-9]+$|[0-9]*[.]*[0-9]+$");
			Regex objTwoDotPattern = new Regex("[0-9]*[.][0-9]*[.][0-9]*");
            
			// Null values are skipped and count as positive, so an empty table returns true.
			foreach (System.Collections.DictionaryEntry item in input)
			{
				if (item.Value != null
						&& (objNotPositivePattern.IsMatch(item.Value.ToString())
						|| !objPositivePattern.IsMatch(item.Value.ToString())
						|| objTwoDotPattern.IsMatch(item.Value.ToString())))
				{
					isPositive = false;
					break;
				}
			}
			return isPositive;
		}

		static internal byte[] StringToByte(String inputstring)
		{
			return (System.Text.Encoding.ASCII.GetBytes(inputstring));
		}

		static internal String ByteToStringASCII(byte[] inputByte)
		{
			// Trim('\0') strips NUL padding at both ends of a fixed-size buffer.
			return (System.Text.Encoding.ASCII.GetString(inputByte, 0, inputByte.Length).Trim('\0'));
		}

		static internal String ByteToStringUTF8(byte[] inputByte)
		{
			return (System.Text.Encoding.UTF8.GetString(inputByte, 0, inputByte.Length).Trim('\0'));
		}


		static internal String ByteToString(byte[] inputByte, int inputByteLength)
		{
			return (System.Text.Encoding.UTF8.GetString(inputByte, 0, inputByteLength).Trim('\0'));
		}

		static internal String GetControlToken(byte[] inputBytes, int inputBytesLength, int outputLength)
		{
			// Returns empty unless at least outputLength bytes were received; the token is the
			// leading outputLength bytes read as ASCII.
			if (inputBytesLength < outputLength)
			{
				return (string.Empty);
			}

			byte[] outBytes = new byte[outputLength];

			for (int i = 0; i < outputLength; i++)
			{
				outBytes[i] = inputBytes[i];
			}

			return (ByteToStringASCII(outBytes));
		}

		static internal String GetRequestedString(byte[] inputBytes, int inputBytesLength)
		{
			// The first five bytes are a header. With 12 received bytes, bytes 5 to 11 give a
			// 7-byte UTF-8 payload. inputBytesLength must not exceed inputBytes.Length.
			if (inputBytes.Length < 6 || inputBytesLength < 6)
			{
				return (string.Empty);
			}

			byte[] requestBytes = new byte[inputBytesLength - 5];

			for (int i = 5; i < inputBytesLength; i++)
			{
				requestBytes[i - 5] = inputBytes[i];
			}

			return (ByteToStringUTF8(requestBytes));
		}

		/// <summary>
		/// Get string inbetween two strings
		/// </summary>
		/// <param name="strBegin">String start in source string (BEGIN contained in return string if includeBegin)</param>
		/// <param name="strEnd">String end in source (END contained in return string if includeEnd)</param>
		/// <param name="strSource">Source string</param>
		/// <returns>Empty string, return[0]=String inbetween BEGIN and END in strSource, return[1]=Rest of strSource</returns>
		public static string[] GetStringInBetween(string strBegin, string strEnd, string strSource, bool includeBegin, bool includeEnd)
		{
			// BEGIN<return1>END<return2> BEGIN .... END<return3> BEGIN....END
			//                                        ---------- check from here

			string[] result = { "", "" };
			int iIndexOfBegin;
			iIndexOfBegin = strSource.IndexOf(strBegin);

			if (iIndexOfBegin != -1)
			{
				// we found the characters we were looking for
				if (includeBegin)
				{
					// Moving back by BEGIN's length makes the later Substring start at BEGIN
					// itself.
					iIndexOfBegin -= strBegin.Length;
				}
				strSource = strSource.Substring(iIndexOfBegin + strBegin.Length);

				// now that we've shortened the string to exclude characters we're not looking for
				// Let's do the same thing to find the end of the string we want
				int iEnd;
				iEnd = strSource.IndexOf(strEnd);

				// If END does not follow BEGIN, both entries stay empty.
				if (iEnd != -1)
				{
					if (includeEnd)
					{
						iEnd += strEnd.Length;
					}
					result[0] = strSource.Substring(0, iEnd);
					// once again, we have found what we're looking for
					// Let's truncate our original string to exclude stuff
					// we're not interested in so we can continue with more searches
					if ((iEnd + strEnd.Length) < strSource.Length)
					{
						result[1] = strSource.Substring(iEnd + strEnd.Length);
					}
				}
			}
			else
			{
				// Not found return original string
				result[1] = strSource;
			}
			return (result);
		}

		public static long IPStringToLong(String ipAddress)
		{
			ipAddress = ipAddress.Trim(' ');
			IPAddress address;
			if (IPAddress.TryParse(ipAddress, out address))
			{
				return (((long)address.GetAddressBytes()[0] << 24) | ((long)address.GetAddressBytes()[1] << 16) | ((long)address.GetAddressBytes()[2] << 8) | ((long)address.GetAddressBytes()[3]));
			}
			else
			{
				return 0;
			}
		}

		public static String getRandomPWString(Int16 Length)
		{

			StringBuilder sb = new StringBuilder();
			using (RNGCryptoServiceProvider r = new RNGCryptoServiceProvider())
			{
				byte[] randomBytes = new byte[4];
				for (Int16 i = 0; i < Length; i++)
				{
					r.GetBytes(randomBytes);
					// Modulo 25 maps each draw to 65 to 89, so characters are 'A' to 'Y'. A Length
					// of zero or less gives an empty string.
					sb.Append((Convert.ToChar(65 + (int)(BitConverter.ToUInt32(randomBytes, 0) % 25)).ToString()));
				}
			}
			return (Convert.ToString(sb));
		}
		
	}
}
