namespace TortaliaSoftware.NinjaDatabasePro
{
    /// <summary>
    /// One entry of a single index: the primary key of a record and its indexed value
    /// </summary>
    public class SingleIndexRecord<T, TIndex> where T : class,new()
    {
        private T _lazyValue;
        private readonly BaseSingleIndex<T, TIndex> _singleIndex;

        public SingleIndexRecord(BaseSingleIndex<T, TIndex> singleIndex, long primaryKey, TIndex index)
        {
            _singleIndex = singleIndex;
            PrimaryKey = primaryKey;
            Index = index;
        }

        public long PrimaryKey { get; private set; }

        /// <summary>
        /// Gets the indexed value
        /// </summary>
        public TIndex Index { get; internal set; }

        /// <summary>
        /// The record, loaded on demand
        /// </summary>
        public T LazyValue
        {
            get
            {
                if (_lazyValue == null)
                {
                    _lazyValue = _singleIndex.DatabaseReference.Load<T>(PrimaryKey);
                }

                return _lazyValue;
            }
            internal set
            {
                _lazyValue = value;
            }
        }
    }
}
