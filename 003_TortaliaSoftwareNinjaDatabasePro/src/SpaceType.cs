/*
 * Labels kinds of file space; most members are distinct powers of two, while Normal,
 * FreeOnRollback and IndexPadding are not.
 */
namespace TortaliaSoftware.NinjaDatabasePro
{
    public enum SpaceType
    {
        Free = 1,
        Flipped = 2,
        Record = 4,
        Table = 8,
        Structure = 16,
        Header = 32,
        Freespace = 64,
        PrimaryKey = 128,
        Normal = 0,
        FreeOnRollback = 3,
        IndexPadding = 5

    }
}
