/*
 * Whether the database is closed, open, or inside a transaction.
 */
namespace TortaliaSoftware.NinjaDatabasePro
{
    internal enum DatabaseState
    {
        Closed = 0,
        Open = 1,
        Transaction = 2
    }
}
