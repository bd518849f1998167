using System;

namespace TortaliaSoftware.NinjaDatabasePro
{
    /// <summary>
    /// A record queued for saving, with the related record it is saved for
    /// </summary>
    internal class SaveItem : IBaseItem
    {
        public object Value { get; set; }
        public Type Type { get; set; }
        public long PrimaryKey { get; set; }
        public long Offset { get; set; }
        public byte[] Bytes { get; set; }
        public bool IsNew { get; set; }
        public Relationship? Relationship { get; set; }
        public Type RelationshipType { get; set; }
        public object RelationshipValue { get; set; }
    }
}
