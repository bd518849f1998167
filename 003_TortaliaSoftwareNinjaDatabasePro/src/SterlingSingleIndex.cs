/*
 * Keeps an in-memory index from primary keys to a single typed value per record, all held in one
 * list. Insert converts the value to TIndex and, for the Unique style, rejects a value that
 * Common.Compare matches against any stored record, by a linear scan. Update adds a record when
 * the key is missing and otherwise changes it only if the value differs. Changes set IsDirty and
 * NeedsSorted, and GetAllPrimaryKeys sorts by value only when a sort is pending.
 * SerializedDictionary turns the records into a primary key to value map and rebuilds the list
 * from one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaliaSoftware.NinjaDatabasePro
{
    public class SterlingSingleIndex<T, TIndex> : BaseSingleIndex<T, TIndex> where T : class,new()
    {
        protected List<SingleIndexRecord<T, TIndex>> Records = new List<SingleIndexRecord<T, TIndex>>();

        public override Dictionary<long, TIndex> SerializedDictionary
        {
            get
            {
                // ToDictionary throws ArgumentException if two records share a primary key.
                return Records.ToDictionary(item => item.PrimaryKey, item => item.Index);
            }
            set
            {
                // The list is rebuilt from scratch in the order the dictionary enumerates.
                Records = new List<SingleIndexRecord<T, TIndex>>(value.Count);

                foreach (var item in value.Select(item => new SingleIndexRecord<T, TIndex>(this, item.Key, item.Value)))
                {
                    Records.Add(item);
                }
            }
        }

        public override void ClearLazyLoadedValues()
        {
            foreach (SingleIndexRecord<T, TIndex> item in Records)
            {
                item.LazyValue = null;
            }
        }

        public override void Clear()
        {
            IsDirty = true;
            // An empty list is already in order, so no sort is pending.
            NeedsSorted = false;
            Records.Clear();
        }

        public override void Delete(long primaryKey)
        {
            SingleIndexRecord<T, TIndex> indexRecord = Records.FirstOrDefault(o => o.PrimaryKey == primaryKey);

            if (indexRecord != null)
            {
                Records.Remove(indexRecord);
                IsDirty = true;
                NeedsSorted = true;
            }
        }

        public override List<long> GetPrimaryKeys(object indexValue)
        {
            // The argument is converted to TIndex first so Common.Compare works on values of the
            // same type.
            TIndex indexToFind = (TIndex)Common.ChangeType(indexValue, typeof(object), typeof(TIndex));

            return Records.Where(nonUniqueItem => Common.Compare(nonUniqueItem.Index, indexToFind)).Select(
                    nonUniqueItem => nonUniqueItem.PrimaryKey).ToList();
        }


        public override List<long> GetAllPrimaryKeysDescending()
        {
            // Builds a new ordered sequence with the default comparer for TIndex; the stored order
            // and NeedsSorted are left as they are.
            return Records
                .OrderByDescending(o => o.Index)
                .Select(indexRecord => indexRecord.PrimaryKey)
                .ToList();
        }


        public override List<long> GetAllPrimaryKeys()
        {
            if (NeedsSorted)
            {
                // Sorts only after a change, so repeated calls without changes skip the sort.
                SortIndex();
                NeedsSorted = false;
            }

            return Records
                .Select(indexRecord => indexRecord.PrimaryKey)
                .ToList();
        }



        public override void SortIndex()
        {
            // Stable sort by the default comparer for TIndex; records with equal values keep their
            // relative order.
            Records = Records.OrderBy(o => o.Index).ToList();
        }

        public override List<SingleIndexRecord<T, TIndex>> Query()
        {
            // Returns the live list, not a copy, in its current order; a pending sort is not
            // applied here.
            return (Records);
        }

        public override List<SingleIndexRecord<T, TIndex>> GetIndexRecordExactMatch(TIndex indexValue)
        {
            return Records
                .Where(o => Common.Compare(o.Index, indexValue))
                .ToList();
        }

        public override void Insert(long primaryKey, object indexValue)
        {
            TIndex index = (TIndex)Common.ChangeType(indexValue, typeof(object), typeof(TIndex));
            var indexRecord = new SingleIndexRecord<T, TIndex>(this, primaryKey, index);
            // The flags are set before the uniqueness check, so a rejected insert still leaves
            // IsDirty and NeedsSorted set.
            IsDirty = true;
            NeedsSorted = true;

            // Linear scan of every record.
            if (Style == IndexStyle.Unique && Records.Any(o => Common.Compare(o.Index, index)))
            {
                throw new NinjaDbProException(Common.BuildUniqueIndexViolationMessage(indexValue, primaryKey, ClassName, IndexName));
            }

            Records.Add(indexRecord);
        }

        public override void Update(long primaryKey, object indexValue)
        {
            TIndex index = (TIndex)Common.ChangeType(indexValue, typeof(object), typeof(TIndex));
            SingleIndexRecord<T, TIndex> indexRecord = Records.FirstOrDefault(o => o.PrimaryKey == primaryKey);

            // With no record for this key, Update behaves as an insert.
            if (indexRecord == null)
            {
                indexRecord = new SingleIndexRecord<T, TIndex>(this, primaryKey, index);
                Records.Add(indexRecord);
                IsDirty = true;
                NeedsSorted = true;
            }
            else
            {
                // An equal value leaves the record, its cached object and the flags untouched.
                if (!Common.Compare(indexRecord.Index, index))
                {
                    IsDirty = true;
                    NeedsSorted = true;
                    indexRecord.Index = index;
                    indexRecord.LazyValue = null;
                }
            }
        }


    }
}
