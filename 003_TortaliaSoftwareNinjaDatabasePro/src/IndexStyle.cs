/*
 * Chooses whether an index rejects duplicate values (Unique) or allows them (NonUnique).
 */
namespace TortaliaSoftware.NinjaDatabasePro
{
    public enum IndexStyle
    {
        Unique=0,
        NonUnique=1
    }
}
