/*
 * Converts text to and from a Base64 string that holds a 4-byte length of the UTF-8 text, in
 * BitConverter byte order, followed by its GZip data; DecompressString reverses CompressString.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace TMService
{
  internal static class StringCompressor
  {
    public static String CompressString(String text)
    {
      byte[] buffer = System.Text.Encoding.UTF8.GetBytes(text);
      MemoryStream ms = new MemoryStream();
      // leaveOpen keeps the MemoryStream usable after the GZipStream is disposed, which writes the
      // last compressed bytes.
      using (GZipStream zip = new GZipStream(ms, CompressionMode.Compress, true))
      {
        zip.Write(buffer, 0, buffer.Length);
      }
      ms.Position = 0;
      byte[] compressed = new byte[ms.Length];
      ms.Read(compressed, 0, compressed.Length);
      byte[] gzBuffer = new byte[compressed.Length + 4];
      System.Buffer.BlockCopy(compressed, 0, gzBuffer, 4, compressed.Length);
      System.Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, gzBuffer, 0, 4);
      return Convert.ToBase64String(gzBuffer);
    }

    public static String DecompressString(String compressedText)
    {
      byte[] gzBuffer = Convert.FromBase64String(compressedText);
      using (MemoryStream ms = new MemoryStream())
      {
        int msgLength = BitConverter.ToInt32(gzBuffer, 0);
        ms.Write(gzBuffer, 4, gzBuffer.Length - 4);

        byte[] buffer = new byte[msgLength];
        int bytesRead = 0, n;

        ms.Position = 0;
        using (GZipStream zip = new GZipStream(ms, CompressionMode.Decompress))
        {
          // Reads until the length from the prefix is filled or the data ends, and the result uses
          // only the bytes actually read.
          while (bytesRead < buffer.Length && (n = zip.Read(buffer, bytesRead, buffer.Length - bytesRead)) > 0)
            bytesRead += n;
        }

        return Encoding.UTF8.GetString(buffer, 0, bytesRead);
      }
    }
  }
}
