using System;
using System.Security.Cryptography;
using System.IO;
using System.Text;

namespace TMService
{
	/// <summary>
	/// Helpers that turn a password or key into a 32-byte key and a 16-byte IV. Encrypt/Decrypt and
	/// EncryptString/DecryptString must be used as matching pairs, because each pair builds its
	/// salt differently.
	/// </summary>
	public class DESEncryption
	{

		private static readonly Aes aes;

		static DESEncryption()
		{
         aes = Aes.Create();
		}

		public static byte[] Decrypt(byte[] dataToDecrypt, byte[] key)
		{
			byte[] database = dataToDecrypt;
			byte[] salt = key;
			// The salt is the key itself, so the same key always gives the same key and IV. The 32
			// bytes are taken before the 16, and Decrypt has to follow the same order.
			PasswordDeriveBytes pdb= new PasswordDeriveBytes(key, salt);

			ICryptoTransform decryptor= aes.CreateDecryptor(pdb.GetBytes(32), pdb.GetBytes(16));

			MemoryStream inS = new MemoryStream(database);
			CryptoStream cs= new CryptoStream(inS, decryptor, 
				CryptoStreamMode.Read);
			// With padding, ciphertext is never shorter than the plaintext, so this buffer always
			// fits. Resize then trims it, e.g. a 20-byte input gives 32 bytes of ciphertext and
			// the result is cut back to 20.
			byte[] output = new byte[database.Length];
			int bytesRead= 0, n;
			while ((n = cs.Read(output, bytesRead, output.Length - bytesRead)) > 0)
				bytesRead += n;
			Array.Resize(ref output, bytesRead);

			inS.Close();
			cs.Close();
			return output;
		}

		public static byte[] Encrypt(byte[] data, byte[] key)
		{
			byte[] input = data;
			byte[] salt = key;
			PasswordDeriveBytes pdb= new PasswordDeriveBytes(key, salt);

			ICryptoTransform encryptor= aes.CreateEncryptor(pdb.GetBytes(32), pdb.GetBytes(16));

			MemoryStream inS = new MemoryStream();
			CryptoStream cs= new CryptoStream(inS, encryptor, 
				CryptoStreamMode.Write);

			cs.Write(input, 0, input.Length);
			// This writes the padded final block. Calling ToArray before it would leave the last
			// block out.
			cs.FlushFinalBlock();

			byte[] output = inS.ToArray();

			inS.Close();
			cs.Close();
			return output;
		}


      //
      // Encrypt the given string using the specified key.
      // Return the encrypted string.
      public static string EncryptString(string InputText, string Password)
      {

         // First we need to turn the input string into a byte array.
         RijndaelManaged RijndaelCipher = new RijndaelManaged();
         // The text is encoded as UTF-16, so DecryptString must decode it with Encoding.Unicode.
         byte[] PlainText = System.Text.Encoding.Unicode.GetBytes(InputText);

         // Then, we need to turn the password into Key and IV 
         // We are using salt to make it harder to guess our key
         // using a dictionary attack - 
         // trying to guess a password by enumerating all possible words.
         byte[] Salt = Encoding.ASCII.GetBytes(Password.Length.ToString());
         // The salt is the ASCII digits of the password length, e.g. a 6-character password gives
         // the one-byte salt "6".
         PasswordDeriveBytes SecretKey = new PasswordDeriveBytes(Password, Salt);

         // Actual key and salt
         ICryptoTransform Encryptor = 
            RijndaelCipher.CreateEncryptor(SecretKey.GetBytes(32), SecretKey.GetBytes(16));

         //create encryption stream
         MemoryStream memoryStream = new MemoryStream();
         CryptoStream cryptoStream = 
            new CryptoStream(memoryStream, Encryptor, CryptoStreamMode.Write);

         // Starting the actual encryption
         cryptoStream.Write(PlainText, 0, PlainText.Length);
         cryptoStream.FlushFinalBlock();

         // Returning encrypted result as byte array.
         byte[] CipherBytes = memoryStream.ToArray();
         memoryStream.Close();
         cryptoStream.Close();

         // Encode cryptedresult as base64.
         string EncryptedData = Convert.ToBase64String(CipherBytes);

         return EncryptedData;
      }

	
		//
      // Decrypts the string.
      public static string DecryptString(string InputText, string Password)
      {

         // First we need to turn the input string into a byte array.
         // We presume that Base64 encoding was used
         RijndaelManaged RijndaelCipher = new RijndaelManaged();
         // Throws FormatException if the input is not valid Base64.
         byte[] EncryptedData = Convert.FromBase64String(InputText);
         byte[] Salt = Encoding.ASCII.GetBytes(Password.Length.ToString());

         // Making of the key for decryption
         PasswordDeriveBytes SecretKey = new PasswordDeriveBytes(Password, Salt);
         // Creates a symmetric Rijndael decryptor
         ICryptoTransform Decryptor = 
            RijndaelCipher.CreateDecryptor(SecretKey.GetBytes(32), SecretKey.GetBytes(16)); 

         MemoryStream memoryStream = new MemoryStream(EncryptedData);
         //create decryption stream
         CryptoStream cryptoStream = 
            new CryptoStream(memoryStream, Decryptor, CryptoStreamMode.Read);
         // Cryptographic stream returns decrypted data stream.
         byte[] PlainText = new byte[EncryptedData.Length];  

         int DecryptedCount = 
            cryptoStream.Read(PlainText, 0, PlainText.Length);

         memoryStream.Close();
         cryptoStream.Close();//release of resources

         // Only DecryptedCount bytes are decoded, so the unused rest of the buffer is never turned
         // into characters.
         string DecryptedData = 
            Encoding.Unicode.GetString(PlainText, 0, DecryptedCount);

         return DecryptedData;
      }

		public static string GetMd5Sum(string str)
		{
			// First we need to convert the string into bytes, which
			// means using a text encoder.
			Encoder enc = Encoding.Unicode.GetEncoder();

			// Create a buffer large enough to hold the string
			byte[] unicodeText = new byte[str.Length * 2];
			// UTF-16 uses two bytes per char, so the buffer fits exactly, e.g. "abc" gives 6
			// bytes.
			enc.GetBytes(str.ToCharArray(), 0, str.Length, unicodeText, 0, true);

			// Now that we have a byte array we can ask the CSP to hash it
			MD5 md5 = new MD5CryptoServiceProvider();
			byte[] result = md5.ComputeHash(unicodeText);

			// Build the final string by converting each byte
			// into hex and appending it to a StringBuilder
			StringBuilder sb = new StringBuilder();
			for (int i=0;i<result.Length;i++)
			{
				// "X2" writes two uppercase hex digits per byte, so the 16-byte MD5 result becomes
				// a 32-character string.
				sb.Append(result[i].ToString("X2"));
			}

			// And return it
			return sb.ToString();
		}
	}
}
