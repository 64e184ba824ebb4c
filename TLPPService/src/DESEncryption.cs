/*
 * Static helpers for symmetric encryption and hashing. Encrypt and Decrypt pass byte arrays
 * through one shared AES instance, with key and IV derived from the given key bytes. EncryptString
 * and DecryptString do the same for text with a Rijndael cipher and Base64 output. GetMd5Sum
 * returns the uppercase hex MD5 of a string's UTF-16 bytes. Each pair derives key and IV in the
 * same way, so data only round-trips through its own pair with the same key or password.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace TLPPService
{
    public class DESEncryption
    {
        /// <summary>
        /// Created once and shared by every Encrypt and Decrypt call; its own Key and IV are not
        /// used, because each call passes explicit ones to CreateEncryptor or CreateDecryptor.
        /// </summary>
        private static readonly Aes aes;

        static DESEncryption()
        {
            aes = Aes.Create();
        }

        public static byte[] Decrypt(byte[] dataToDecrypt, byte[] key)
        {
            byte[] originalBuffer = dataToDecrypt;
            byte[] passBytes = key;
            // The key bytes serve as both password and salt. The first 32 derived bytes become the
            // AES key and the next 16 the IV, the same sequence Encrypt draws, which is what makes
            // the two match.
            PasswordDeriveBytes secret = new PasswordDeriveBytes(key, passBytes);

            ICryptoTransform decryptor = aes.CreateDecryptor(secret.GetBytes(32), secret.GetBytes(16));
            MemoryStream memStreamIn = new MemoryStream(originalBuffer);
            CryptoStream decStream = new CryptoStream(memStreamIn, decryptor, CryptoStreamMode.Read);

            // Padding makes ciphertext at least as long as its plaintext, so a buffer of the input
            // length fits; the loop reads until the stream ends, and Array.Resize trims to the
            // bytes produced.
            byte[] resultBuffer = new byte[originalBuffer.Length];
            int bytesRead = 0, n;
            while ((n = decStream.Read(resultBuffer, bytesRead, resultBuffer.Length - bytesRead)) > 0)
                bytesRead += n;
            Array.Resize(ref resultBuffer, bytesRead);

            memStreamIn.Close();
            decStream.Close();

            return resultBuffer;
        }

        public static byte[] Encrypt(byte[] data, byte[] key)
        {
            byte[] originalBuffer = data;
            byte[] passBytes = key;
            PasswordDeriveBytes secret = new PasswordDeriveBytes(key, passBytes);

            ICryptoTransform encryptor = aes.CreateEncryptor(secret.GetBytes(32), secret.GetBytes(16));
            MemoryStream memStreamOut = new MemoryStream();
            CryptoStream encStream = new CryptoStream(memStreamOut, encryptor, CryptoStreamMode.Write);

            encStream.Write(originalBuffer, 0, originalBuffer.Length);
            // FlushFinalBlock writes the padded last block; without it ToArray would lack the end
            // of the ciphertext.
            encStream.FlushFinalBlock();
            byte[] resultBuffer = memStreamOut.ToArray();

            memStreamOut.Close();
            encStream.Close();

            return resultBuffer;
        }

        public static string EncryptString(string InputText, string Password)
        {
            RijndaelManaged RijndaelCipher = new RijndaelManaged();

            byte[] PlainText = System.Text.Encoding.Unicode.GetBytes(InputText);
            // The salt is the ASCII text of the password length, so an 8-character password uses
            // the single byte of "8" and a 12-character one the two bytes of "12".
            byte[] Salt = Encoding.ASCII.GetBytes(Password.Length.ToString());

            PasswordDeriveBytes SecretKey = new PasswordDeriveBytes(Password, Salt);

            ICryptoTransform Encryptor = RijndaelCipher.CreateEncryptor(SecretKey.GetBytes(32), SecretKey.GetBytes(16));

            MemoryStream memoryStream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, Encryptor, CryptoStreamMode.Write);
            cryptoStream.Write(PlainText, 0, PlainText.Length);
            cryptoStream.FlushFinalBlock();
            byte[] CipherBytes = memoryStream.ToArray();
            memoryStream.Close();
            cryptoStream.Close();
            string EncryptedData = Convert.ToBase64String(CipherBytes);

            return EncryptedData;
        }

        public static string DecryptString(string InputText, string Password)
        {
            RijndaelManaged RijndaelCipher = new RijndaelManaged();

            byte[] EncryptedData = Convert.FromBase64String(InputText);
            byte[] Salt = Encoding.ASCII.GetBytes(Password.Length.ToString());

            PasswordDeriveBytes SecretKey = new PasswordDeriveBytes(Password, Salt);
            ICryptoTransform Decryptor = RijndaelCipher.CreateDecryptor(SecretKey.GetBytes(32), SecretKey.GetBytes(16));

            MemoryStream memoryStream = new MemoryStream(EncryptedData);
            CryptoStream cryptoStream = new CryptoStream(memoryStream, Decryptor, CryptoStreamMode.Read);
            byte[] PlainText = new byte[EncryptedData.Length];
            int DecryptedCount = cryptoStream.Read(PlainText, 0, PlainText.Length);
            memoryStream.Close();
            cryptoStream.Close();

            string DecryptedData = Encoding.Unicode.GetString(PlainText, 0, DecryptedCount);

            return DecryptedData;
        }

        public static string GetMd5Sum(string str)
        {
            // First we need to convert the string into bytes, which
            // means using a text encoder.
            Encoder enc = System.Text.Encoding.Unicode.GetEncoder();

            // Create a buffer large enough to hold the string
            byte[] unicodeText = new byte[str.Length * 2];
            // UTF-16 uses two bytes per char, so str.Length * 2 is exactly the encoded size.
            enc.GetBytes(str.ToCharArray(), 0, str.Length, unicodeText, 0, true);

            // Now that we have a byte array we can ask the CSP to hash it
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] result = md5.ComputeHash(unicodeText);

            // Build the final string by converting each byte
            // into hex and appending it to a StringBuilder
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < result.Length; i++)
            {
                // X2 gives two uppercase hex digits per byte, so the 16-byte MD5 becomes a
                // 32-character string.
                sb.Append(result[i].ToString("X2"));
            }

            // And return it
            return sb.ToString();
        }

    }
}
