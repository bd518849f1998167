/*
 * Holds the table ids, primary key values and index file offsets of one parent and child link.
 */
namespace TortaliaSoftware.NinjaDatabasePro
{
    /// <summary>
    /// Link between a parent record and a child record, as stored in the index file
    /// </summary>
    internal sealed class ForeignKey
    {
        /// <summary>
        /// The table ids and key values are fixed once constructed; only the two offsets can be
        /// changed afterwards.
        /// </summary>
        public ForeignKey(int parentTableId, int childTableId, long parentPrimaryKeyValue, long childPrimaryKeyValue, long parentOffset, long childOffset)
        {
            ParentTableId = parentTableId;
            ChildTableId = childTableId;
            ParentPrimaryKeyValue = parentPrimaryKeyValue;
            ChildPrimaryKeyValue = childPrimaryKeyValue;
            ParentOffset = parentOffset;
            ChildOffset = childOffset;
        }

        public int ParentTableId { get; private set; }
        public int ChildTableId { get; private set; }
        public long ParentPrimaryKeyValue { get; private set; }
        public long ChildPrimaryKeyValue { get; private set; }
        public long ParentOffset { get; set; }
        public long ChildOffset { get; set; }
    }
}
