/*
 * Describes a region of unused space by offset, length and type; instances compare by Length
 * alone, so sorting puts the smallest region first.
 */
using System;

namespace TortaliaSoftware.NinjaDatabasePro
{
    internal sealed class UnusedSpace : IComparable<UnusedSpace>
    {
        public int CompareTo(UnusedSpace other)
        {
            if (other.Length > this.Length)
                return -1;

            if (other.Length == this.Length)
                return 0;

            return 1;
        }

        public SpaceType UnusedSpaceType { get; set; }
        public long Offset { get; set; }
        public long Length { get; set; }


    }
}
