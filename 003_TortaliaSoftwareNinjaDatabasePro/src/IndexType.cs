/*
 * Kinds of index, primary key or foreign key, numbered from one.
 */
namespace TortaliaSoftware.NinjaDatabasePro
{
    internal enum IndexType
    {
        PrimaryKey = 1,
        ForeignKey = 2
    }
}
