/*
 * Wraps a Stream behind IStorageStream and passes most calls straight through; only Read differs,
 * looping until the requested count is filled or the stream ends.
 */
using System.IO;

namespace TortaliaSoftware.NinjaDatabasePro
{
    /// <summary>
    /// Uses a file stream of the file system
    /// </summary>
    internal class FileStreamAdapter : IStorageStream
    {
        /// <summary>
        /// Stream for all file operations
        /// </summary>
        private readonly Stream _stream;

        /// <summary>
        /// Opens the file with the given mode and access; the FileStream constructor throws if it
        /// cannot.
        /// </summary>
        public FileStreamAdapter(string path, FileMode fileMode, FileAccess fileAccess)
            : this(new FileStream(path, fileMode, fileAccess))
        {
        }

        /// <summary>
        /// Lets derived adapters wrap any Stream rather than a file.
        /// </summary>
        protected FileStreamAdapter(Stream stream)
        {
            _stream = stream;
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            _stream.Write(buffer, offset, count);
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked: asking for 10 and getting 6 then 4
        /// returns 10, and a total below count means the end was reached.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            int total = 0;
            int read;
            while (total < count && (read = _stream.Read(buffer, offset + total, count - total)) > 0)
            {
                total += read;
            }
            return total;
        }

        public void Flush()
        {
            _stream.Flush();
        }

        /// <summary>
        /// Virtual, and Dispose goes through it, so an override also runs on dispose.
        /// </summary>
        public virtual void Close()
        {
            _stream.Close();
        }

        public long Seek(long offset, SeekOrigin origin)
        {
            return _stream.Seek(offset, origin);
        }

        public void WriteByte(byte value)
        {
            _stream.WriteByte(value);
        }

        public int ReadByte()
        {
            return _stream.ReadByte();
        }

        public long Position
        {
            get { return _stream.Position; }
        }

        public long Length
        {
            get { return _stream.Length; }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
