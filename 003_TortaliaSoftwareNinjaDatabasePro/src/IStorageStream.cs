using System;
using System.IO;

namespace TortaliaSoftware.NinjaDatabasePro
{
    /// <summary>
    /// A stream of a database file, whatever storage holds it
    /// </summary>
    public interface IStorageStream : IDisposable
    {
        void Write(byte[] buffer, int offset, int count);

        /// <summary>
        /// Reads until count bytes are read or the end of the stream is reached
        /// </summary>
        int Read(byte[] buffer, int offset, int count);

        void Flush();

        void Close();

        long Seek(long offset, SeekOrigin origin);

        void WriteByte(byte value);

        /// <summary>
        /// Returns -1 at the end of the stream
        /// </summary>
        int ReadByte();

        long Position { get; }

        long Length { get; }
    }
}
