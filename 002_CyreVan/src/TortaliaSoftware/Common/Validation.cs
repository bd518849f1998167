using System;

namespace TortaliaSoftware.Common
{
    /// <summary>
    /// Text checks used to reject filler input
    /// </summary>
    public static class Validation
    {
        /// <summary>
        /// True when pattern occurs in text at least count times, as in filler such as "blah blah blah"
        /// </summary>
        public static bool WordPattern(string text, string pattern, int count)
        {
            return text.Split(new[] { pattern }, StringSplitOptions.None).Length > count;
        }
    }
}
