/*
 * Base for indexes keyed on several property values at once: the IIndex members that take a single
 * object are implemented explicitly and cast it to a list of values before calling the abstract
 * Insert and Update. Subclasses supply those along with lookup, sorting and the serialized values
 * per record.
 */
using System;
using System.Collections.Generic;

namespace TortaliaSoftware.NinjaDatabasePro
{
    /// <summary>
    /// An index over several properties; the values of a record are kept as one serialized string
    /// </summary>
    public abstract class BaseCompositeIndex<T> : IIndex where T : class,new()
    {
        public long Version { get; set; }
        public bool IsDirty { get; set; }
        public bool NeedsSorted { get; set; }
        public string IndexName { get; set; }
        public IndexStyle Style { get; set; }
        public string ClassName { get; set; }
        public List<string> PropertyNames { get; set; }
        /// <summary>
        /// The internal setter means only code in this assembly attaches the index to a database.
        /// </summary>
        public NinjaDbPro DatabaseReference { get; internal set; }

        public abstract void ClearLazyLoadedValues();

        public abstract Dictionary<long, string> SerializedDictionary { get; set; }

        public abstract void Clear();

        public abstract void Insert(long primaryKey, List<object> indexValues);

        public abstract void Update(long primaryKey, List<object> indexValues);

        /// <summary>
        /// The value is the list of property values.
        /// </summary>
        void IIndex.Insert(long primaryKey, Object indexValue)
        {
            // The value must be a List<object> of the property values; any other type throws
            // InvalidCastException here.
            Insert(primaryKey, (List<object>)indexValue);
        }

        void IIndex.Update(long primaryKey, Object indexValue)
        {
            Update(primaryKey, (List<object>)indexValue);
        }

        public abstract void Delete(long primaryKey);

        public abstract List<long> GetPrimaryKeys(Object indexValue);

        public abstract List<long> GetAllPrimaryKeysDescending();

        public abstract List<long> GetAllPrimaryKeys();

        public abstract void SortIndex();

        public abstract List<CompositeIndexRecord<T>> Query();

        public abstract List<CompositeIndexRecord<T>> GetIndexRecordExactMatch(List<object> indexValues);
    }
}
