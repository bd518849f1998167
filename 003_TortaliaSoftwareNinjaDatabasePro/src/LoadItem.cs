using System;
using System.Reflection;

namespace TortaliaSoftware.NinjaDatabasePro
{
    /// <summary>
    /// A record queued for loading, with the related record it is loaded for
    /// </summary>
    internal class LoadItem : IBaseItem
    {
        public object Value { get; set; }
        public Type Type { get; set; }
        public long PrimaryKey { get; set; }
        public byte[] Bytes { get; set; }
        public Relationship? Relationship { get; set; }
        public Type RelationshipType { get; set; }
        public object RelationshipValue { get; set; }
        public long RelationshipPrimaryKey { get; set; }
        public PropertyInfo Property { get; set; }
        public FieldInfo Field { get; set; }
    }
}
