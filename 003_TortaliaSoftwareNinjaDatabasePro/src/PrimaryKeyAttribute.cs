/*
 * Attribute with no data, allowed only on properties.
 */
using System;

namespace TortaliaSoftware.NinjaDatabasePro
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PrimaryKeyAttribute : Attribute
    {
        public PrimaryKeyAttribute() { }
    }
}
