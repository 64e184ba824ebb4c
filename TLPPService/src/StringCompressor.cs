/*
 * Packs a string as Base64 of a 4-byte length prefix followed by GZip data of its UTF-8 bytes, and
 * unpacks that form again. The prefix holds the uncompressed byte count in BitConverter's machine
 * byte order, so both ends must share it; for "abc" the prefix is 3.
 */
using System;
using System.IO;
using System.Text;


using System.IO.Compression;


using System.Security.Cryptography;


namespace TLPPService
{
    static class StringCompressor
    {
        /// <summary>
        /// Compresses the string.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns></returns>
        public static string CompressString(string text)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(text);
            var memoryStream = new MemoryStream();
            // leaveOpen is true so that disposing the GZip stream flushes its trailer while
            // memoryStream stays readable for the copy below.
            using (var gZipStream = new GZipStream(memoryStream, CompressionMode.Compress, true))
            {
                gZipStream.Write(buffer, 0, buffer.Length);
            }

            memoryStream.Position = 0;

            var compressedData = new byte[memoryStream.Length];
            memoryStream.Read(compressedData, 0, compressedData.Length);

            // Compressed bytes start at offset 4, leaving room for the length prefix written next.
            var gZipBuffer = new byte[compressedData.Length + 4];
            Buffer.BlockCopy(compressedData, 0, gZipBuffer, 4, compressedData.Length);
            Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, gZipBuffer, 0, 4);
            return Convert.ToBase64String(gZipBuffer);
        }

        /// <summary>
        /// Decompresses the string.
        /// </summary>
        /// <param name="compressedText">The compressed text.</param>
        /// <returns></returns>
        public static string DecompressString(string compressedText)
        {
            byte[] gZipBuffer = Convert.FromBase64String(compressedText);
            using (var memoryStream = new MemoryStream())
            {
                // dataLength sizes the output buffer; an empty input string round-trips with
                // prefix 0 and yields an empty string.
                int dataLength = BitConverter.ToInt32(gZipBuffer, 0);
                memoryStream.Write(gZipBuffer, 4, gZipBuffer.Length - 4);

                var buffer = new byte[dataLength];
                int bytesRead = 0, n;

                memoryStream.Position = 0;
                using (var gZipStream = new GZipStream(memoryStream, CompressionMode.Decompress))
                {
                    // GZipStream may return fewer bytes than asked, so reading repeats until the
                    // buffer is full or the stream ends, and only bytesRead bytes are decoded.
                    while (bytesRead < buffer.Length && (n = gZipStream.Read(buffer, bytesRead, buffer.Length - bytesRead)) > 0)
                        bytesRead += n;
                }

                return Encoding.UTF8.GetString(buffer, 0, bytesRead);
            }
        }
    }
}
