using System.Collections.Generic;
using System.Linq;

namespace TortaliaSoftware.NinjaDatabasePro
{
    /// <summary>
    /// The key records of the index file held in memory
    /// </summary>
    internal sealed class IndexCache
    {
        /// <summary>
        /// A cached primary key record
        /// </summary>
        private sealed class PrimaryKeyItem
        {
            public long IndexOffset;
            public long DataOffset;
        }

        /// <summary>
        /// A cached foreign key record
        /// </summary>
        public sealed class ForeignKeyItem
        {
            public ForeignKey Key { get; set; }

            /// <summary>
            /// Position of the parent offset of the record in the index file
            /// </summary>
            public long IndexOffset { get; set; }
        }

        /// <summary>
        /// Primary keys by table id, then by key value
        /// </summary>
        private readonly Dictionary<int, SortedDictionary<long, PrimaryKeyItem>> _primaryKeys = new Dictionary<int, SortedDictionary<long, PrimaryKeyItem>>();

        /// <summary>
        /// Foreign keys in the order they were stored
        /// </summary>
        private readonly List<ForeignKeyItem> _foreignKeys = new List<ForeignKeyItem>();

        public void StorePrimaryKey(int tableId, long primaryKey, long indexOffset, long dataOffset)
        {
            SortedDictionary<long, PrimaryKeyItem> keys;
            if (!_primaryKeys.TryGetValue(tableId, out keys))
            {
                keys = new SortedDictionary<long, PrimaryKeyItem>();
                _primaryKeys.Add(tableId, keys);
            }
            keys[primaryKey] = new PrimaryKeyItem { IndexOffset = indexOffset, DataOffset = dataOffset };
        }

        public void StoreForeignKey(ForeignKey foreignKey, long indexOffset)
        {
            _foreignKeys.Add(new ForeignKeyItem { Key = foreignKey, IndexOffset = indexOffset });
        }

        /// <summary>
        /// All primary keys, sorted by data offset
        /// </summary>
        public List<PrimaryKey> GetPrimaryKeys()
        {
            return _primaryKeys.SelectMany(table => table.Value.Select(key => new PrimaryKey(table.Key, key.Key, key.Value.DataOffset)))
                .OrderBy(key => key.Offset).ToList();
        }

        /// <summary>
        /// The primary keys of a table, in ascending key order
        /// </summary>
        public List<PrimaryKey> GetPrimaryKeys(int tableId)
        {
            SortedDictionary<long, PrimaryKeyItem> keys;
            if (!_primaryKeys.TryGetValue(tableId, out keys))
            {
                return new List<PrimaryKey>();
            }
            return keys.Select(key => new PrimaryKey(tableId, key.Key, key.Value.DataOffset)).ToList();
        }

        /// <summary>
        /// The primary key values of a table, in ascending order
        /// </summary>
        public List<long> GetPrimaryKeysValues(int tableId)
        {
            SortedDictionary<long, PrimaryKeyItem> keys;
            return _primaryKeys.TryGetValue(tableId, out keys) ? keys.Keys.ToList() : new List<long>();
        }

        public void DeletePrimaryKey(int tableId, long primaryKey)
        {
            SortedDictionary<long, PrimaryKeyItem> keys;
            if (_primaryKeys.TryGetValue(tableId, out keys))
            {
                keys.Remove(primaryKey);
            }
        }

        /// <summary>
        /// A copy of the foreign key list, in the order stored; the items themselves are shared
        /// </summary>
        public List<ForeignKeyItem> GetForeignKeys()
        {
            return new List<ForeignKeyItem>(_foreignKeys);
        }

        public void DeleteForeignKeys()
        {
            _foreignKeys.Clear();
        }

        /// <summary>
        /// Moves every cached index position by delta bytes
        /// </summary>
        public void SeekIndexOffsets(long delta)
        {
            foreach (var item in _primaryKeys.Values.SelectMany(keys => keys.Values))
            {
                item.IndexOffset += delta;
            }

            foreach (var item in _foreignKeys)
            {
                item.IndexOffset += delta;
            }
        }

        public long? GetPrimaryKeyIndexOffset(int tableId, long primaryKey)
        {
            var item = Find(tableId, primaryKey);
            return item == null ? (long?)null : item.IndexOffset;
        }

        public long? GetPrimaryKeyDataOffset(int tableId, long primaryKey)
        {
            var item = Find(tableId, primaryKey);
            return item == null ? (long?)null : item.DataOffset;
        }

        public void UpdatePrimaryKeyDataOffset(int tableId, long primaryKey, long dataOffset)
        {
            var item = Find(tableId, primaryKey);
            if (item != null)
            {
                item.DataOffset = dataOffset;
            }
        }

        public long? GetForeignKeyIndexOffset(ForeignKey foreignKey)
        {
            var item = _foreignKeys.FirstOrDefault(x => x.Key == foreignKey);
            return item == null ? (long?)null : item.IndexOffset;
        }

        private PrimaryKeyItem Find(int tableId, long primaryKey)
        {
            SortedDictionary<long, PrimaryKeyItem> keys;
            PrimaryKeyItem item;
            return _primaryKeys.TryGetValue(tableId, out keys) && keys.TryGetValue(primaryKey, out item) ? item : null;
        }
    }
}
