namespace TortaliaSoftware.Common
{
    /// <summary>
    /// String helpers
    /// </summary>
    public static class StringUtil
    {
        /// <summary>
        /// Returns the first length characters of text, or all of it when it is shorter
        /// </summary>
        public static string Left(string text, int length)
        {
            return text.Length <= length ? text : text.Substring(0, length);
        }
    }
}
