/*
 * Keeps every custom index in memory as an entry that pairs the index with its record type, its
 * member names and the TableIndex record that stores it, and restores the entries from those
 * records on first use. Record inserts, updates and deletes are pushed into the matching indexes.
 * When one index refuses a change, the indexes already changed are rolled back and the exception
 * is rethrown. Dirty indexes are written back through the database's own Save, either all at once
 * or per table, and each reindex also writes its index. A truncation writes the emptied index
 * unless a transaction is open. Lookups go by table id or by record type, then by index name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaliaSoftware.NinjaDatabasePro
{
    /// <summary>
    /// Keeps the custom indexes of every table and stores each one as a TableIndex record through
    /// the database itself.
    /// </summary>
    internal class IndexLogic
    {
        /// <summary>
        /// A custom index with what is needed to fill and store it
        /// </summary>
        private sealed class IndexEntry
        {
            /// <summary>
            /// The record type the index covers: its Name becomes the index's ClassName, and
            /// EntriesOf(int) matches it to a table id through GetTableId.
            /// </summary>
            public Type Type;
            public IIndex Index;
            /// <summary>
            /// Member names read from each record: one name for a single index, or every listed
            /// name in order for a composite index.
            /// </summary>
            public List<string> Properties;
            /// <summary>
            /// Decides whether GetIndexValue passes one member value or a list of them.
            /// </summary>
            public bool IsComposite;
            /// <summary>
            /// Add creates this record with Id 0, and RemoveIndex deletes the stored record only
            /// when Id is positive.
            /// </summary>
            public TableIndex Record;
        }

        private readonly NinjaDbPro _db;

        /// <summary>
        /// The indexes, read from the TableIndex records on first use after ClearIndexCache
        /// </summary>
        private List<IndexEntry> _entries;

        public IndexLogic(NinjaDbPro db)
        {
            _db = db;
        }

        /// <summary>
        /// The first read calls LoadAll and Restore for every TableIndex record, and later reads
        /// reuse the list. Members that should not cause a load, such as SaveAllDirtyIndexes and
        /// the parameterless ClearLazyLoadedValues, read _entries directly.
        /// </summary>
        private List<IndexEntry> Entries
        {
            get
            {
                if (_entries == null)
                {
                    _entries = _db.LoadAll<TableIndex>().Select(Restore).ToList();
                }

                return _entries;
            }
        }

        /// <summary>
        /// Drops the indexes in memory; they are read again from the stored records when next used.
        /// </summary>
        public void ClearIndexCache()
        {
            _entries = null;
        }

        public void SaveAllDirtyIndexes()
        {
            // No indexes are in memory, so none can be dirty, and reading Entries here would load
            // every TableIndex record just to find nothing to save.
            if (_entries == null)
            {
                return;
            }

            foreach (var entry in _entries.Where(o => o.Index.IsDirty).ToList())
            {
                Save(entry);
            }
        }

        public void SaveTableIndexIfDirty(int tableId)
        {
            foreach (var entry in EntriesOf(tableId).Where(o => o.Index.IsDirty).ToList())
            {
                Save(entry);
            }
        }

        /// <summary>
        /// Returns null when the table has no such index, whereas the type-based lookups go through
        /// GetEntry and throw.
        /// </summary>
        public IIndex GetIndex(int tableId, string indexName)
        {
            var entry = EntriesOf(tableId).FirstOrDefault(o => o.Index.IndexName == indexName);
            return entry == null ? null : entry.Index;
        }

        /// <summary>
        /// Names come in the order the entries were loaded or added, and the list is empty for
        /// table id -1.
        /// </summary>
        public List<string> GetIndexesForType(int tableId)
        {
            return EntriesOf(tableId).Select(o => o.Index.IndexName).ToList();
        }

        /// <summary>
        /// Does nothing when the type has no index of that name.
        /// </summary>
        public void ClearLazyLoadedValues<T>(string indexName)
        {
            var entry = FindEntry(typeof(T), indexName);

            if (entry != null)
            {
                entry.Index.ClearLazyLoadedValues();
            }
        }

        public void ClearLazyLoadedValues()
        {
            if (_entries != null)
            {
                _entries.ForEach(o => o.Index.ClearLazyLoadedValues());
            }
        }

        /// <summary>
        /// The index gets the database so its records can load their values lazily, and Add throws
        /// if the type already has an index with this name.
        /// </summary>
        public void AddSingleIndex<T, TIndex>(BaseSingleIndex<T, TIndex> singleIndex) where T : class, new()
        {
            singleIndex.DatabaseReference = _db;
            Add(new IndexEntry { Type = typeof(T), Index = singleIndex, Properties = new List<string> { singleIndex.PropertyName } });
        }

        public void AddSingleIndex<T, TIndex>(string indexName, string propertyName, IndexStyle indexStyle) where T : class, new()
        {
            AddSingleIndex(new SingleIndex<T, TIndex> { IndexName = indexName, PropertyName = propertyName, Style = indexStyle });
        }

        public void AddCompositeIndex<T>(BaseCompositeIndex<T> compositeIndex) where T : class, new()
        {
            compositeIndex.DatabaseReference = _db;
            // The entry holds the same PropertyNames list object as the index, not a copy.
            Add(new IndexEntry { Type = typeof(T), Index = compositeIndex, Properties = compositeIndex.PropertyNames, IsComposite = true });
        }

        public void AddCompositeIndex<T>(string indexName, List<string> properties, IndexStyle indexStyle) where T : class, new()
        {
            AddCompositeIndex(new CompositeIndex<T> { IndexName = indexName, PropertyNames = properties, Style = indexStyle });
        }

        /// <summary>
        /// Refills the index from every stored record of the type and saves it.
        /// </summary>
        public void ReIndex<T>(string indexName) where T : class, new()
        {
            // GetEntry throws when T has no index of that name.
            ReIndex<T>(GetEntry(typeof(T), indexName));
        }

        /// <summary>
        /// Each index reloads every record of T, so a type with three indexes reads its table three
        /// times.
        /// </summary>
        public void ReIndexAll<T>() where T : class, new()
        {
            foreach (var entry in EntriesOf(typeof(T)).ToList())
            {
                ReIndex<T>(entry);
            }
        }

        /// <summary>
        /// Does nothing when no such index exists.
        /// </summary>
        public void RemoveIndex(Type type, string indexName)
        {
            var entry = FindEntry(type, indexName);

            if (entry == null)
            {
                return;
            }

            Entries.Remove(entry);

            // Only a record with a positive Id is deleted, and Add creates records with Id 0.
            if (entry.Record.Id > 0)
            {
                _db.Delete<TableIndex>(entry.Record.Id);
            }
        }

        /// <summary>
        /// Truncating a type empties its indexes; truncating the TableIndex records drops them all.
        /// </summary>
        public void RemoveTypeFromIndexes(Type type)
        {
            // The TableIndex records hold the indexes themselves, so only the memory copy is
            // dropped, and the next use restores whatever records remain.
            if (type == typeof(TableIndex))
            {
                ClearIndexCache();
                return;
            }

            foreach (var entry in EntriesOf(type).ToList())
            {
                entry.Index.Clear();

                // Inside an open transaction the emptied index is not written here.
                if (!_db.IsTransactionOpen)
                {
                    Save(entry);
                }
            }
        }

        /// <summary>
        /// The four query methods find the index by record type and name. They throw the database's
        /// exception when the index is missing or is not the requested kind, such as a composite
        /// index asked for as a single one.
        /// </summary>
        public List<SingleIndexRecord<T, TIndex>> CreateIndexQuery<T, TIndex>(string indexName) where T : class, new()
        {
            return GetIndex<BaseSingleIndex<T, TIndex>>(typeof(T), indexName).Query();
        }

        public List<SingleIndexRecord<T, TIndex>> CreateMatchingIndexQuery<T, TIndex>(string indexName, TIndex valueToFind) where T : class, new()
        {
            return GetIndex<BaseSingleIndex<T, TIndex>>(typeof(T), indexName).GetIndexRecordExactMatch(valueToFind);
        }

        public List<CompositeIndexRecord<T>> CreateCompositeIndexQuery<T>(string indexName) where T : class, new()
        {
            return GetIndex<BaseCompositeIndex<T>>(typeof(T), indexName).Query();
        }

        public List<CompositeIndexRecord<T>> CreateMatchingCompositeIndexQuery<T>(string indexName, List<object> valuesToFind) where T : class, new()
        {
            return GetIndex<BaseCompositeIndex<T>>(typeof(T), indexName).GetIndexRecordExactMatch(valuesToFind);
        }

        /// <summary>
        /// Throws when the index is missing, and the order of the keys comes from the index itself.
        /// </summary>
        public List<long> GetKeysSortedByIndex<T>(string indexName)
        {
            return GetEntry(typeof(T), indexName).Index.GetAllPrimaryKeys();
        }

        public List<long> GetKeysSortedByIndexDescending<T>(string indexName)
        {
            return GetEntry(typeof(T), indexName).Index.GetAllPrimaryKeysDescending();
        }

        /// <summary>
        /// A refused value, such as a unique index violation, leaves the record in no index.
        /// </summary>
        public void InsertObjectToIndexes(Type type, object value, long primaryKey)
        {
            // Holds each index that accepted the key, so a failure undoes exactly those.
            var done = new List<IndexEntry>();

            try
            {
                foreach (var entry in EntriesOf(type))
                {
                    entry.Index.Insert(primaryKey, GetIndexValue(entry, value));
                    done.Add(entry);
                }
            }
            catch (Exception)
            {
                // Only the indexes that accepted the key are undone, and `throw;` keeps the
                // original stack. For example, with three indexes where the second rejects a
                // duplicate, the first gets Delete(primaryKey) and the third is never reached.
                done.ForEach(o => o.Index.Delete(primaryKey));
                throw;
            }
        }

        /// <summary>
        /// A refused value changes no index: the indexes already updated get back the values of the
        /// stored record.
        /// </summary>
        public void UpdateObjectToIndexes(int tableId, Type type, object value, long primaryKey)
        {
            // Holds each index already given the new value, so a failure can restore those.
            var done = new List<IndexEntry>();

            try
            {
                // Indexes are found by table id here but by type on insert, and table id -1 yields
                // none.
                foreach (var entry in EntriesOf(tableId))
                {
                    entry.Index.Update(primaryKey, GetIndexValue(entry, value));
                    done.Add(entry);
                }
            }
            catch (Exception)
            {
                // The stored record supplies the previous member values. If it cannot be loaded,
                // the indexes already updated keep the new values.
                var storedValue = _db.Load(type, primaryKey);

                if (storedValue != null)
                {
                    done.ForEach(o => o.Index.Update(primaryKey, GetIndexValue(o, storedValue)));
                }

                throw;
            }
        }

        /// <summary>
        /// Delete is called on every index of the table, and what an index does with an absent key
        /// is up to that index.
        /// </summary>
        public void RemoveObjectFromIndexes(int tableId, long primaryKey)
        {
            foreach (var entry in EntriesOf(tableId))
            {
                entry.Index.Delete(primaryKey);
            }
        }

        /// <summary>
        /// Every call asks the database for the table id of each entry's type.
        /// </summary>
        private IEnumerable<IndexEntry> EntriesOf(int tableId)
        {
            // -1 is the id of every unregistered type, such as a truncated one.
            return tableId == -1 ? Enumerable.Empty<IndexEntry>() : Entries.Where(o => _db.GetTableId(o.Type) == tableId);
        }

        private IEnumerable<IndexEntry> EntriesOf(Type type)
        {
            return Entries.Where(o => o.Type == type);
        }

        private IndexEntry FindEntry(Type type, string indexName)
        {
            return EntriesOf(type).FirstOrDefault(o => o.Index.IndexName == indexName);
        }

        private IndexEntry GetEntry(Type type, string indexName)
        {
            var entry = FindEntry(type, indexName);

            if (entry == null)
            {
                throw new NinjaDbProException("Cannot find index {0} for type {1}.", indexName, type.Name);
            }

            return entry;
        }

        /// <summary>
        /// The `as` cast gives null for an index of another class, and that null becomes an error
        /// naming the expected class.
        /// </summary>
        private TIndexClass GetIndex<TIndexClass>(Type type, string indexName) where TIndexClass : class
        {
            var index = GetEntry(type, indexName).Index as TIndexClass;

            if (index == null)
            {
                throw new NinjaDbProException("Index {0} for type {1} is not a {2}.", indexName, type.Name, typeof(TIndexClass).Name);
            }

            return index;
        }

        private void Add(IndexEntry entry)
        {
            // Index names are unique per record type only, so two types may each have an index
            // with the same name.
            if (FindEntry(entry.Type, entry.Index.IndexName) != null)
            {
                throw new NinjaDbProException("Index {0} already exists for type {1}.", entry.Index.IndexName, entry.Type.Name);
            }

            // The new record starts empty, and Save fills every field from the entry.
            entry.Index.ClassName = entry.Type.Name;
            entry.Record = new TableIndex();
            Entries.Add(entry);
        }

        /// <summary>
        /// Clearing first drops the keys of records that no longer exist. Every stored record is
        /// then inserted, and the index is saved even when nothing changed.
        /// </summary>
        private void ReIndex<T>(IndexEntry entry) where T : class, new()
        {
            var primaryKeyProperty = NinjaDbPro.GetPrimaryKeyProperty(typeof(T));
            entry.Index.Clear();

            foreach (var value in _db.LoadAll<T>())
            {
                // Convert.ToInt64 accepts int and long keys alike, so an int key 7 becomes 7L.
                entry.Index.Insert(Convert.ToInt64(primaryKeyProperty.GetValue(value, null)), GetIndexValue(entry, value));
            }

            Save(entry);
        }

        /// <summary>
        /// Writes the definition and the SerializedDictionary of the index to its TableIndex record.
        /// </summary>
        private void Save(IndexEntry entry)
        {
            // The entry keeps one record object, so each Save writes the same TableIndex.
            var record = entry.Record;
            record.TableType = entry.Type.AssemblyQualifiedName;
            record.IndexType = entry.Index.GetType().AssemblyQualifiedName;
            record.IndexName = entry.Index.IndexName;
            record.Style = entry.Index.Style;
            record.PropertyNames = entry.Properties;
            // This property is read by reflection by name. An index class without a public
            // SerializedDictionary makes GetProperty return null and this line throw.
            record.SerializedDictionary = entry.Index.GetType().GetProperty("SerializedDictionary").GetValue(entry.Index, null);

            _db.Save(record);
            // IsDirty is cleared only after the database save returns, so a failed save leaves the
            // index dirty.
            entry.Index.IsDirty = false;
        }

        /// <summary>
        /// Builds the index stored in the record.
        /// </summary>
        private IndexEntry Restore(TableIndex record)
        {
            // The index class needs a public parameterless constructor, and an unresolvable name
            // makes GetCustomType throw with a message naming the missing class.
            var index = (IIndex)Activator.CreateInstance(GetCustomType(record.IndexType));
            var indexType = index.GetType();
            // Whether the index is composite comes from whether its class has a PropertyNames
            // property, because the record does not store that flag.
            var entry = new IndexEntry
                            {
                                Type = GetCustomType(record.TableType),
                                Index = index,
                                Properties = record.PropertyNames,
                                IsComposite = indexType.GetProperty("PropertyNames") != null,
                                Record = record
                            };

            index.IndexName = record.IndexName;
            index.ClassName = entry.Type.Name;
            // The style comes before the dictionary, whose setter rebuilds a unique index's map.
            index.Style = record.Style;
            // These setters are found by name, so each index class needs public settable
            // DatabaseReference, SerializedDictionary and either PropertyName or PropertyNames.
            indexType.GetProperty("DatabaseReference").SetValue(index, _db, null);
            // A single index takes the first stored name, so PropertyNames ["Age"] sets
            // PropertyName to "Age".
            indexType.GetProperty(entry.IsComposite ? "PropertyNames" : "PropertyName")
                .SetValue(index, entry.IsComposite ? (object)record.PropertyNames : record.PropertyNames[0], null);
            indexType.GetProperty("SerializedDictionary").SetValue(index, record.SerializedDictionary, null);
            // The records come back in stored order, not sorted.
            index.NeedsSorted = true;
            return entry;
        }

        private static Type GetCustomType(string assemblyQualifiedName)
        {
            return TortaliaSoftware.Serialization.Serializer.GetCustomType(assemblyQualifiedName,
                "Cannot open index, missing type. Include the following class in your project: {0}");
        }

        /// <summary>
        /// A composite value is a List&lt;object&gt; in the listed order, so names ["Last",
        /// "First"] give [last value, first value].
        /// </summary>
        private static object GetIndexValue(IndexEntry entry, object value)
        {
            if (entry.IsComposite)
            {
                return entry.Properties.Select(name => GetMemberValue(entry.Type, name, value)).ToList();
            }

            return GetMemberValue(entry.Type, entry.Properties[0], value);
        }

        /// <summary>
        /// The lookup uses the entry's type, not the runtime type of the value, and tries a public
        /// property first, then a public field.
        /// </summary>
        private static object GetMemberValue(Type type, string name, object value)
        {
            var property = type.GetProperty(name);

            if (property != null)
            {
                return property.GetValue(value, null);
            }

            var field = type.GetField(name);

            if (field != null)
            {
                return field.GetValue(value);
            }

            throw new NinjaDbProException("Cannot find property {0} of type {1} for an index.", name, type.Name);
        }
    }
}
