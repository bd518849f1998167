/*
 * Declares an attribute for properties that carries one integer maximum length, fixed by the
 * constructor and exposed read-only.
 */
using System;

namespace TortaliaSoftware.NinjaDatabasePro.Constraint
{

        [AttributeUsage(AttributeTargets.Property)]
        public sealed class MaxLengthAttribute:Attribute
        {
            private readonly int _maxLength;

            public MaxLengthAttribute(int maxLength)
            {
                _maxLength = maxLength;
            }

            public int MaxLength
            {
                get { return _maxLength; }
            }
        }

}
