/*
 * Attribute with no data, allowed on properties and fields.
 */
using System;

namespace TortaliaSoftware.NinjaDatabasePro
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class IgnoreColumnAttribute : Attribute
    {
        public IgnoreColumnAttribute() { }
    }
}
