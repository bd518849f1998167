/*
 * Declares the abstract base for an index over one property of entity type T, whose index values
 * have type TIndex and are keyed by long primary keys. It adds PropertyName, a database reference,
 * a serializable dictionary form and typed record queries to IIndex, leaving every behavior to
 * subclasses such as SingleIndex.
 */
using System;
using System.Collections.Generic;

namespace TortaliaSoftware.NinjaDatabasePro
{
    public abstract class BaseSingleIndex<T, TIndex> : IIndex where T : class,new()
    {
        public long Version { get; set; }
        public bool IsDirty { get; set; }
        public bool NeedsSorted { get; set; }
        public string IndexName { get; set; }
        public IndexStyle Style { get; set; }
        public string ClassName { get; set; }
        public string PropertyName { get; set; }
        /// <summary>
        /// Can be set only from within the assembly.
        /// </summary>
        public NinjaDbPro DatabaseReference { get; internal set; }

        public abstract void ClearLazyLoadedValues();


        /// <summary>
        /// Maps each primary key to its index value; SingleIndex rebuilds its record collections
        /// whenever this is assigned.
        /// </summary>
        public abstract Dictionary<long, TIndex> SerializedDictionary { get; set; }


        public abstract void Clear();

        public abstract void Insert(long primaryKey, Object indexValue);

        public abstract void Update(long primaryKey, Object indexValue);

        public abstract void Delete(long primaryKey);

        public abstract List<long> GetPrimaryKeys(Object indexValue);

        public abstract List<long> GetAllPrimaryKeysDescending();

        public abstract List<long> GetAllPrimaryKeys();

        public abstract void SortIndex();

        public abstract List<SingleIndexRecord<T, TIndex>> Query();

        public abstract List<SingleIndexRecord<T, TIndex>> GetIndexRecordExactMatch(TIndex indexValue);
    }
}
