/*
 * Defines the contract the database uses for any index: a version, dirty and sort flags, identity
 * by index name and class name, changes by primary key, and lookups that return primary keys.
 */
using System;
using System.Collections.Generic;

namespace TortaliaSoftware.NinjaDatabasePro
{
    public interface IIndex
    {
        long Version { get; set; }

        bool IsDirty { get; set; }

        bool NeedsSorted { get; set; }

        string IndexName { get; set; }

        IndexStyle Style { get; set; }

        string ClassName { get; set; }

        void ClearLazyLoadedValues();

        void Clear();

        void Insert(long primaryKey, Object indexValue);

        void Update(long primaryKey, Object indexValue);

        void Delete(long primaryKey);

        List<long> GetPrimaryKeys(Object indexValue);

        List<long> GetAllPrimaryKeysDescending();

        List<long> GetAllPrimaryKeys();

        void SortIndex();

    }
}
