/*
 * Compresses and decompresses whole byte arrays in memory with Deflate, and DecompressBytes
 * reverses CompressBytes.
 */
using System.IO;
using System.IO.Compression;

namespace TortaliaSoftware.Serialization
{
    /// <summary>
    /// Deflate compression of record bytes.
    /// </summary>
    internal class Compression
    {
        /// <summary>
        /// Compresses the bytes.
        /// </summary>
        public byte[] CompressBytes(byte[] inputBytes)
        {
            using (MemoryStream memStream = new MemoryStream())
            {
                // Disposing the deflate stream writes its final block into memStream, so the bytes
                // must be taken only after this block ends.
                using (DeflateStream deflate = new DeflateStream(memStream, CompressionMode.Compress))
                {
                    deflate.Write(inputBytes, 0, inputBytes.Length);
                }

                // ToArray still works after the deflate stream has closed memStream.
                return memStream.ToArray();
            }
        }

        /// <summary>
        /// Decompresses bytes made by CompressBytes.
        /// </summary>
        public byte[] DecompressBytes(byte[] inputBytes)
        {
            using (MemoryStream output = new MemoryStream())
            {
                using (DeflateStream deflate = new DeflateStream(new MemoryStream(inputBytes), CompressionMode.Decompress))
                {
                    deflate.CopyTo(output);
                }

                return output.ToArray();
            }
        }
    }
}
