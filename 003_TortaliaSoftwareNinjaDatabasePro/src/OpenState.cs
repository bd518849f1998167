/*
 * Whether the database is closed or open; zero means Closed.
 */
namespace TortaliaSoftware.NinjaDatabasePro
{
    internal enum OpenState
    {
        Closed = 0,
        Open = 1
    }
}
