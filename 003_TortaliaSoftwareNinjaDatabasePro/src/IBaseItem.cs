using System;

namespace TortaliaSoftware.NinjaDatabasePro
{
    /// <summary>
    /// A record with its serialized bytes, as held in the record cache
    /// </summary>
    internal interface IBaseItem
    {
        Type Type { get; set; }

        long PrimaryKey { get; set; }

        byte[] Bytes { get; set; }
    }
}
