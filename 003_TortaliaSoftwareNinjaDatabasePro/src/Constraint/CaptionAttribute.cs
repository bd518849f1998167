/*
 * Attribute for properties that carries one caption string, read back through Caption.
 */
using System;

namespace TortaliaSoftware.NinjaDatabasePro.Constraint
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class CaptionAttribute : Attribute
    {
        private readonly string _caption = null;
            
        public CaptionAttribute(string value)
        {
            _caption = value;
        }

        public string Caption
        {
            get { return _caption; }
        }
    }
}
