/*
 * Keeps an in-memory index from primary keys to a key built from several member values, stored as
 * one serialized string per record. Every record sits in NonUniqueItems; for the Unique style the
 * same record objects are also keyed by their string in UniqueItems, which is what rejects
 * duplicate keys. Insert, Update and Delete set IsDirty and NeedsSorted. GetAllPrimaryKeys sorts
 * only when NeedsSorted is set, ordering by the deserialized member values. SerializedDictionary
 * turns the state into a primary key to string map and rebuilds both collections from one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaliaSoftware.NinjaDatabasePro
{
    public class CompositeIndex<T> : BaseCompositeIndex<T> where T : class,new()
    {
        /// <summary>
        /// Filled only for the Unique style, keyed by the serialized string; values are the same
        /// record objects held in NonUniqueItems.
        /// </summary>
        protected Dictionary<string, CompositeIndexRecord<T>> UniqueItems = new Dictionary<string, CompositeIndexRecord<T>>();
        protected List<CompositeIndexRecord<T>> NonUniqueItems = new List<CompositeIndexRecord<T>>();

        public override Dictionary<long, string> SerializedDictionary
        {
            get
            {
                // ToDictionary throws ArgumentException if two records share a primary key.
                return NonUniqueItems.ToDictionary(item => item.PrimaryKey, item => item.Index);
            }
            set
            {
                NonUniqueItems = new List<CompositeIndexRecord<T>>(value.Count);

                if (Style == IndexStyle.Unique)
                {
                    UniqueItems = new Dictionary<string, CompositeIndexRecord<T>>(value.Count);
                }
                    
                // Each record is built once and added to both collections, so they share the same
                // object.
                foreach (var item in value.Select(item => new CompositeIndexRecord<T>(this,item.Key, item.Value)))
                {
                    NonUniqueItems.Add(item);

                    if (Style == IndexStyle.Unique)
                    {
                        // Dictionary.Add throws if two loaded keys serialize to the same string,
                        // so loaded data must already satisfy the unique rule.
                        UniqueItems.Add(item.Index, item);
                    }                    
                }
            }
        }

        public override void ClearLazyLoadedValues()
        {
            foreach (CompositeIndexRecord<T> item in NonUniqueItems)
            {
                // A null cache makes the next LazyValue read load the object again through the
                // database.
                item.LazyValue = null;
            }
        }


        public override void Clear()
        {
            IsDirty = true;
            // An empty list is already in order, so no sort is pending.
            NeedsSorted = false;
            UniqueItems.Clear();
            NonUniqueItems.Clear();
        }

        public override void Insert(long primaryKey, List<object> indexValues)
        {
            // Equality is decided on this string, so two value lists match only if they serialize
            // identically.
            string indexValue = ObjectArrayStringSerializer.Serialize(indexValues);

            // Checked before anything is added, so a violation leaves both collections unchanged.
            if (Style == IndexStyle.Unique && UniqueItems.ContainsKey(indexValue))
            {
                throw new NinjaDbProException(Common.BuildUniqueIndexViolationMessage(indexValues, primaryKey, ClassName, IndexName));
            }
            
            Insert(primaryKey, indexValue);
        }

        private void Insert(long primaryKey, string indexValue)
        {
            var indexRecord = new CompositeIndexRecord<T>(this, primaryKey, indexValue);
            IsDirty = true;
            NeedsSorted = true;

            if (Style == IndexStyle.Unique)
            {
                UniqueItems.Add(indexValue, indexRecord);                
            }
            
            NonUniqueItems.Add(indexRecord);
        }

        public override void Update(long primaryKey, List<object> indexValues)
        {
            string indexValue = ObjectArrayStringSerializer.Serialize(indexValues);

            Update(primaryKey, indexValue);
        }

        private void Update(long primaryKey, string indexValue)
        {
            // The unique map is updated first so that a violation throws before NonUniqueItems is
            // touched.
            if (Style == IndexStyle.Unique)
            {
                UpdateUniqueIndex(primaryKey, indexValue);               
            }

            UpdateIndexRecords(primaryKey, indexValue);
        }


        private void UpdateUniqueIndex(long primaryKey, string indexValue)
        {
            string msg;

            // Example: if key 7 already holds "a" and 7 is updated to "a", nothing changes; if key
            // 9 holds "a" and 7 is updated to "a", this throws.
            if (UniqueItems.ContainsKey(indexValue))
            {
                if (UniqueItems[indexValue].PrimaryKey == primaryKey)
                {
                    return; //No need to update
                }

                msg = Common.BuildUniqueIndexViolationMessage(indexValue, primaryKey, ClassName,
                                                              IndexName);
                throw new NinjaDbProException(msg);
            }

            bool foundIndex = false;
            string removeIndex = null;

            // Linear scan to find the string this primary key was stored under, so its old entry
            // can be dropped.
            foreach (var o in UniqueItems)
            {
                if (o.Value.PrimaryKey != primaryKey) continue;
                foundIndex = true;
                removeIndex = o.Key;
                break;
            }

            if (foundIndex)
            {
                UniqueItems.Remove(removeIndex);
            }

            // The record NonUniqueItems holds is shared, so a cleared or reloaded value is seen
            // through both maps; UpdateIndexRecords sets its new value.
            var indexRecord = NonUniqueItems.FirstOrDefault(o => o.PrimaryKey == primaryKey) ??
                              new CompositeIndexRecord<T>(this, primaryKey, indexValue);
            UniqueItems.Add(indexValue, indexRecord);
            IsDirty = true;
        }

        private void UpdateIndexRecords(long primaryKey, string indexValue)
        {
            CompositeIndexRecord<T> indexRecord = NonUniqueItems.FirstOrDefault(o => o.PrimaryKey == primaryKey);

            // With no record for this key, Update behaves as an insert.
            if (indexRecord == null)
            {
                // A Unique index adds the record UpdateUniqueIndex has just put in UniqueItems.
                indexRecord = Style == IndexStyle.Unique ? UniqueItems[indexValue] : new CompositeIndexRecord<T>(this, primaryKey, indexValue);
                NonUniqueItems.Add(indexRecord);
                IsDirty = true;
                NeedsSorted = true;
            }
            else
            {
                // Compared as serialized strings; the Index setter also clears the cached Indexes
                // array.
                if (indexRecord.Index != indexValue)
                {
                    IsDirty = true;
                    NeedsSorted = true;
                    indexRecord.Index = indexValue;
                    // Drops the cached object so the next read loads it again.
                    indexRecord.LazyValue = null;
                }
            }
        }


        public override void Delete(long primaryKey)
        {
            if (Style == IndexStyle.Unique)
            {
                // Both lookups scan every entry, since UniqueItems is keyed by value, not by
                // primary key.
                if (UniqueItems.Any(o => o.Value.PrimaryKey == primaryKey))
                {
                    string itemToRemove = UniqueItems.First(o => o.Value.PrimaryKey == primaryKey).Key;
                    UniqueItems.Remove(itemToRemove);
                    IsDirty = true;
                    NeedsSorted = true;
                }
            }

            CompositeIndexRecord<T> indexRecord = NonUniqueItems.FirstOrDefault(o => o.PrimaryKey == primaryKey);

            if (indexRecord != null)
            {
                NonUniqueItems.Remove(indexRecord);
                IsDirty = true;
                NeedsSorted = true;
            }
        }


        public override List<long> GetPrimaryKeys(object indexValue)
        {
            // The argument is converted to a string and matched against each record's serialized
            // Index, by a linear scan.
            string indexToFind = (string)Common.ChangeType(indexValue, typeof(object), typeof(string));

            return NonUniqueItems.Where(nonUniqueItem => Common.Compare(nonUniqueItem.Index, indexToFind)).Select(
                    nonUniqueItem => nonUniqueItem.PrimaryKey).
                    ToList();
        }


        /// <summary>
        /// Orders member by member by the values themselves, as SortIndex does.
        /// </summary>
        public override List<long> GetAllPrimaryKeysDescending()
        {
            // Builds a new ordered sequence each call; the stored order and NeedsSorted are left
            // as they are.
            return NonUniqueItems
                .OrderByDescending(o => o.Indexes, ValueOrder)
                .Select(indexRecord => indexRecord.PrimaryKey)
                .ToList();
        }


        public override List<long> GetAllPrimaryKeys()
        {
            // The sort runs only after a change, so repeated calls without changes skip it.
            if (NeedsSorted)
            {
                SortIndex();
                NeedsSorted = false;
            }

            return NonUniqueItems
                .Select(indexRecord => indexRecord.PrimaryKey)
                .ToList();
        }



        public override void SortIndex()
        {
            // OrderBy is stable, so records that compare equal keep their current relative order.
            NonUniqueItems = NonUniqueItems.OrderBy(o => o.Indexes, ValueOrder).ToList();
        }

        /// <summary>
        /// Compares the first members that differ; a null comes before any value.
        /// </summary>
        private static readonly IComparer<object[]> ValueOrder = Comparer<object[]>.Create((x, y) =>
        {
            // Example: [1, "b"] against [1, "c"]: the first members are equal, then "b" is before
            // "c", so the result is negative. Members at one position must be comparable;
            // Comparer<object>.Default throws ArgumentException otherwise.
            for (int i = 0; i < Math.Min(x.Length, y.Length); i++)
            {
                int result = Comparer<object>.Default.Compare(x[i], y[i]);

                if (result != 0)
                {
                    return result;
                }
            }

            // When one array is a prefix of the other, the shorter sorts first: [1] before [1, 2].
            return x.Length.CompareTo(y.Length);
        });

        public override List<CompositeIndexRecord<T>> Query()
        {
            // Returns the live list, not a copy, in whatever order it has; a pending sort is not
            // applied here.
            return (NonUniqueItems);
        }

        public override List<CompositeIndexRecord<T>> GetIndexRecordExactMatch(List<object> indexValues)
        {
            List<CompositeIndexRecord<T>> results = new List<CompositeIndexRecord<T>>();

            string valueToFind = ObjectArrayStringSerializer.Serialize(indexValues);

            // Unique style uses a dictionary lookup and gives at most one record; otherwise every
            // record is scanned with an ordinal string comparison.
            if (Style == IndexStyle.Unique)
            {
                if (UniqueItems.ContainsKey(valueToFind))
                {
                    results.Add(UniqueItems[valueToFind]);
                }
            }
            else
            {
                results.AddRange(NonUniqueItems.Where(o => o.Index == valueToFind));
            }

            return (results);
        }
    }
}
