/*
 * Lists the points in a save or delete at which a trigger runs.
 */
namespace TortaliaSoftware.NinjaDatabasePro
{
    public enum TriggerAction
    {
        BeforeInsert = 0,
        AfterInsert = 1,
        BeforeUpdate = 2,
        AfterUpdate = 3,
        AfterDelete = 4
    }
}
