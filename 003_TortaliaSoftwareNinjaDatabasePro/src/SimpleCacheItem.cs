/*
 * Wraps a byte array for caching, recording its length as Size and a LastUsed time that is stamped
 * at construction and can be changed later.
 */
using System;

namespace TortaliaSoftware.NinjaDatabasePro
{
    internal class SimpleCacheItem
    {
        public byte[] Bytes { get; private set; }
        public long Size { get; private set; }
        public DateTime LastUsed { get; set; }

        public SimpleCacheItem(byte[] bytes)
        {
            LastUsed = DateTime.Now;
            Bytes = bytes;
            this.Size = 0;

            // A null array leaves Size at zero.
            if (Bytes != null)
            {
                this.Size = Bytes.Length;
            }
        }
    }
}
