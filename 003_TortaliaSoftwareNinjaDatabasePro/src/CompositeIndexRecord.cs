/*
 * Pairs one primary key with its serialized composite key string, caching both the deserialized
 * member array and the object loaded for that key through the owning index's database.
 */
using System;
using System.Linq;

namespace TortaliaSoftware.NinjaDatabasePro
{
    /// <summary>
    /// Creates a composite index from several objects
    /// </summary>    
    public class CompositeIndexRecord<T> where T : class,new()
    {
        private T _lazyValue;
        private readonly BaseCompositeIndex<T> _compositeIndex;
        /// <summary>
        /// Cache of the deserialized Index; the Index setter clears it.
        /// </summary>
        private object[] _indexes;
        private string _index;

        public long PrimaryKey;

        /// <summary>
        /// Uses ObjectArrayStringSerializer to serialize a list of indexes 
        /// </summary>
        internal string Index
        {
            get
            {
                return _index;
            }
            set
            {
                _index = value;
                // Resetting the cache makes Indexes deserialize the new string on its next read.
                _indexes = null;
            }
        }

        /// <summary>
        /// Gets the deserialized array of objects for the index
        /// </summary>
        public object[] Indexes
        {
            get
            {
                // Deserialized on first read and kept until Index changes.
                return _indexes ?? (_indexes = ObjectArrayStringSerializer.Deserialize(Index).ToArray());
            }
        }

        public CompositeIndexRecord(BaseCompositeIndex<T> compositeIndex, long primaryKey, string index)
        {
            _compositeIndex = compositeIndex;
            PrimaryKey = primaryKey;
            Index = index;
        }

        /// <summary>
        /// An object loaded on demand
        /// </summary>
        public T LazyValue
        {
            get
            {
                // A null cache, whether never loaded or cleared by the index, triggers a load by
                // primary key.
                if (_lazyValue == null)
                {
                    _lazyValue = _compositeIndex.DatabaseReference.Load<T>(PrimaryKey);
                }

                return _lazyValue;
            }
            internal set
            {
                _lazyValue = value;
            }
        }

        public override bool Equals(object obj)
        {
            // Equality and hash code depend only on PrimaryKey, so two records with different
            // index strings but the same key are equal.
            return obj is CompositeIndexRecord<T> && obj.GetHashCode() == PrimaryKey.GetHashCode() && ((CompositeIndexRecord<T>)obj).PrimaryKey.Equals(PrimaryKey);
        }

        public override int GetHashCode()
        {
            return PrimaryKey.GetHashCode();
        }        
    }
}
