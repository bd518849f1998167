/*
 * Keeps an in-memory index for one property: every record is in the NonUniqueItems list and, for
 * the Unique style, also in the UniqueItems dictionary keyed by index value. Both collections hold
 * the same record objects, so a change to a record's Index or LazyValue is seen through either.
 * Changes set IsDirty and, when the order may change, NeedsSorted; GetAllPrimaryKeys then sorts
 * the list only when it is asked for keys. Incoming values are converted to TIndex by
 * Common.ChangeType before any lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaliaSoftware.NinjaDatabasePro
{
    public class SingleIndex<T, TIndex> : BaseSingleIndex<T, TIndex>
        where T : class,new()
    {

        /// <summary>
        /// Filled only when Style is Unique, and maps each value to the one record that holds it.
        /// </summary>
        protected Dictionary<TIndex, SingleIndexRecord<T, TIndex>> UniqueItems = new Dictionary<TIndex, SingleIndexRecord<T, TIndex>>();
        /// <summary>
        /// Holds every record whatever the style; it is ascending by Index only after SortIndex.
        /// </summary>
        protected List<SingleIndexRecord<T, TIndex>> NonUniqueItems = new List<SingleIndexRecord<T, TIndex>>();

        public override Dictionary<long, TIndex> SerializedDictionary
        {
            get
            {
                // Built from the list alone; ToDictionary throws if two records share a primary
                // key.
                return NonUniqueItems.ToDictionary(item=> item.PrimaryKey,item=>item.Index);
            }
            set
            {
                // Style must already be set, because it decides whether UniqueItems is rebuilt;
                // under Unique style a duplicate value makes Add throw while the collections are
                // only partly filled.
                NonUniqueItems=new List<SingleIndexRecord<T, TIndex>>(value.Count);

                if (Style == IndexStyle.Unique)
                {
                    UniqueItems = new Dictionary<TIndex, SingleIndexRecord<T, TIndex>>(value.Count);
                }

                foreach (var newItem in value.Select(item => new SingleIndexRecord<T, TIndex>(this, item.Key, item.Value)))
                {
                    NonUniqueItems.Add(newItem);
                    if (Style == IndexStyle.Unique)
                    {
                        UniqueItems.Add(newItem.Index, newItem);
                    }
                }

            }
        }

        public override void ClearLazyLoadedValues()
        {
            foreach (var item in NonUniqueItems)
            {
                // UniqueItems shares these record objects, so it needs no pass of its own.
                item.LazyValue = null;
            }
        }

        public override void Clear()
        {
            IsDirty = true;
            // An empty index has nothing to sort.
            NeedsSorted = false;
            UniqueItems.Clear();
            NonUniqueItems.Clear();
        }

        public override void Insert(long primaryKey, Object indexValue)
        {
            // Under Unique style a duplicate throws after IsDirty and NeedsSorted are set but
            // before either collection changes.
            var index = (TIndex)Common.ChangeType(indexValue, typeof(Object), typeof(TIndex));
            var entry = new SingleIndexRecord<T, TIndex>(this, primaryKey, index);
            IsDirty = true;
            NeedsSorted = true;

            if (Style == IndexStyle.Unique)
            {
                if (UniqueItems.ContainsKey(index))
                {
                    string message = Common.BuildUniqueIndexViolationMessage(indexValue, primaryKey, ClassName, IndexName);
                    throw new NinjaDbProException(message);
                }

                UniqueItems.Add(index, entry);
            }

            NonUniqueItems.Add(entry);

        }

        public override void Update(long primaryKey, Object indexValue)
        {
            // The dictionary is updated first, so a uniqueness violation throws before the list
            // record is touched.
            if (Style == IndexStyle.Unique)
            {
                UpdateUniqueIndex(primaryKey, indexValue);
            }

            UpdateIndexRecords(primaryKey, indexValue);

        }

        private void UpdateUniqueIndex(long primaryKey, Object indexValue)
        {
            var newIndex = (TIndex)Common.ChangeType(indexValue, typeof(Object), typeof(TIndex));

            // A value already held by the same key changes nothing here, and one held by another
            // key throws; with keys 1 to "a" and 2 to "b", updating key 2 to "a" throws, while
            // updating key 1 to "a" returns.
            if (UniqueItems.ContainsKey(newIndex))
            {
                if (UniqueItems[newIndex].PrimaryKey == primaryKey)
                {
                    return;
                }

                string message = Common.BuildUniqueIndexViolationMessage(indexValue.ToString(), primaryKey, ClassName, IndexName);
                throw new NinjaDbProException(message);

            }

            bool found = false;
            TIndex oldIndex = default(TIndex);
            // Finds the old value by a linear scan, because the dictionary is keyed by value and
            // not by primary key.
            foreach (var keyPair in UniqueItems)
            {
                if (keyPair.Value.PrimaryKey == primaryKey)
                {
                    found = true;
                    oldIndex = keyPair.Key;
                    break;
                }
            }

            if (found)
            {
                UniqueItems.Remove(oldIndex);
            }

            // The record NonUniqueItems holds is shared, so a cleared or reloaded value is seen
            // through both maps; UpdateIndexRecords sets its new value.
            var entry = NonUniqueItems.FirstOrDefault(o => o.PrimaryKey == primaryKey) ??
                        new SingleIndexRecord<T, TIndex>(this, primaryKey, newIndex);
            UniqueItems.Add(newIndex, entry);
            IsDirty = true;
        }

        private void UpdateIndexRecords(long primaryKey, Object indexValue)
        {
            var newIndex = (TIndex)Common.ChangeType(indexValue, typeof(Object), typeof(TIndex));

            var itemFound = NonUniqueItems.FirstOrDefault(o => o.PrimaryKey == primaryKey);

            if (itemFound == null)
            {
                // A Unique index adds the record UpdateUniqueIndex has just put in UniqueItems.
                itemFound = Style == IndexStyle.Unique ? UniqueItems[newIndex] : new SingleIndexRecord<T, TIndex>(this, primaryKey, newIndex);
                NonUniqueItems.Add(itemFound);
                IsDirty = true;
                NeedsSorted = true;
                return;
            }

            // An unchanged value leaves the flags alone; a changed one also clears the record's
            // LazyValue.
            if (!Common.Compare(itemFound.Index, newIndex))
            {
                IsDirty = true;
                NeedsSorted = true;
                itemFound.Index = newIndex;
                itemFound.LazyValue = null;
            }

        }

        public override void Delete(long primaryKey)
        {
            if (Style == IndexStyle.Unique)
            {
                // Also a linear scan; a key that is not in the index changes nothing and does not
                // throw.
                if (UniqueItems.Any(o => o.Value.PrimaryKey == primaryKey))
                {
                    var index = UniqueItems.First(o => o.Value.PrimaryKey == primaryKey).Key;
                    UniqueItems.Remove(index);
                    IsDirty = true;
                }
            }

            var itemFound = NonUniqueItems.FirstOrDefault(o => o.PrimaryKey == primaryKey);
            if (itemFound != null)
            {
                NonUniqueItems.Remove(itemFound);
                IsDirty = true;
            }
        }

        public override List<long> GetPrimaryKeys(Object indexValue)
        {
            var indexToFind = (TIndex)Common.ChangeType(indexValue, typeof(Object), typeof(TIndex));

            // Scans the whole list with Common.Compare, even under Unique style, and returns keys
            // in list order, or an empty list when nothing matches.
            return (from nonUniqueItem in NonUniqueItems
                    where Common.Compare(nonUniqueItem.Index, indexToFind)
                    select nonUniqueItem.PrimaryKey).ToList();
        }

        public override List<long> GetAllPrimaryKeysDescending()
        {
            // Sorts a copy on each call, leaving the stored order and NeedsSorted unchanged.
            return NonUniqueItems.OrderByDescending(o=>o.Index).Select(indexRecord => indexRecord.PrimaryKey).ToList();
        }

        public override List<long> GetAllPrimaryKeys()
        {
            // Sorting waits until keys are asked for, so a run of inserts costs only one sort;
            // inserting values 5, 2 and 9 under keys 1, 2 and 3 returns [2, 1, 3].
            if (NeedsSorted)
            {
                SortIndex();
                NeedsSorted = false;
            }

            return NonUniqueItems.Select(indexRecord => indexRecord.PrimaryKey).ToList();
        }

        public override void SortIndex()
        {
            // OrderBy is stable, so equal values keep their insertion order, and the result is a
            // new list that replaces the field.
            NonUniqueItems = NonUniqueItems.OrderBy(o => o.Index).ToList();
        }

        public override List<SingleIndexRecord<T, TIndex>> Query()
        {
            // Returns the live list, not a copy, so changes that callers make through it alter the
            // index.
            return NonUniqueItems;
        }

        public override List<SingleIndexRecord<T, TIndex>> GetIndexRecordExactMatch(TIndex indexValue)
        {
            var resultList = new List<SingleIndexRecord<T, TIndex>>();
            // Unique style answers from the dictionary's key equality; NonUnique scans the list
            // with Common.Compare.
            if (Style == IndexStyle.Unique)
            {
                if (UniqueItems.ContainsKey(indexValue))
                {
                    resultList.Add(UniqueItems[indexValue]);
                }
                return resultList;
            }

            resultList.AddRange(NonUniqueItems.Where(o => Common.Compare(o.Index, indexValue)));
            return resultList;

        }
    }
}
