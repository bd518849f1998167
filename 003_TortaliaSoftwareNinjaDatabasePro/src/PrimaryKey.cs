/*
 * Holds a primary key value with the id of its table and an offset, all fixed by the constructor.
 */
namespace TortaliaSoftware.NinjaDatabasePro
{
    internal sealed class PrimaryKey
    {
        public PrimaryKey(int tableId, long value, long offset)
        {
            TableId = tableId;
            Value = value;
            Offset = offset;
        }


        public int TableId { get; private set; }
        public long Value { get; private set; }
        public long Offset { get; private set; }

    }
}
