/*
 * Which side of a relation a record is: parent or child.
 */
namespace TortaliaSoftware.NinjaDatabasePro
{
    public enum Relationship
    {
        Parent = 0,
        Child = 1
    }
}
