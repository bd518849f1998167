/*
 * Describes a table by its entity type, its list of fields and its index names.
 */
using System;
using System.Collections.Generic;

namespace TortaliaSoftware.NinjaDatabasePro
{
    public class Table
    {
        public Type TableType { get; set; }
        public List<Field> Fields { get; set; }
        public List<string> Indexes { get; set; }
    }
}
