using System.Collections.Generic;

namespace TortaliaSoftware.NinjaDatabasePro
{
    /// <summary>
    /// Stored record holding one custom index: its definition and its SerializedDictionary.
    /// </summary>
    internal class TableIndex
    {
        public long Id { get; set; }

        /// <summary>
        /// Assembly-qualified name of the indexed record type
        /// </summary>
        public string TableType { get; set; }

        /// <summary>
        /// Assembly-qualified name of the index class
        /// </summary>
        public string IndexType { get; set; }

        public string IndexName { get; set; }
        public IndexStyle Style { get; set; }
        public List<string> PropertyNames { get; set; }

        /// <summary>
        /// The index's SerializedDictionary: primary key to indexed value
        /// </summary>
        public object SerializedDictionary { get; set; }
    }
}
