using System;

namespace TortaliaSoftware.NinjaDatabasePro
{
    /// <summary>
    /// Code run by the database when a record of TriggerType is inserted, updated or deleted
    /// </summary>
    public interface ITrigger
    {
        /// <summary>
        /// When the trigger runs
        /// </summary>
        TriggerAction TriggerAction { get; set; }

        /// <summary>
        /// The record type the trigger runs for; null for every type
        /// </summary>
        Type TriggerType { get; set; }

        /// <summary>
        /// Runs the trigger; after a delete, instance is the primary key
        /// </summary>
        void ExecuteTrigger(Type type, object instance);
    }
}
