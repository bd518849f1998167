/*
 * Adds text searches to a string-valued SingleIndex by scanning every record that Query returns
 * and keeping those whose Index matches a regex. Records with a null Index are skipped before any
 * matching. Phrase and keyword searches pass the caller's text through BuildRegex, which escapes
 * it so that it matches literally as a substring, with or without case.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TortaliaSoftware.NinjaDatabasePro
{
    public class FullTextIndex<T>:SingleIndex<T,string> where T:class,new()
    {
        public List<SingleIndexRecord<T, string>> SearchByRegex(Regex searchRegex)
        {
            return Query().Where(o => o.Index != null).Where(o => searchRegex.IsMatch(o.Index)).ToList();

        }

        public List<SingleIndexRecord<T, string>> SearchPhrase(string phrase, bool ignoreCase)
        {
            Regex searchRegex = BuildRegex(phrase, ignoreCase);
            return Query().Where(o => o.Index != null).Where(o => searchRegex.IsMatch(o.Index)).ToList();


        }

        public List<SingleIndexRecord<T, string>> SearchAllKeywords(string keywords, bool ignoreCase)
        {
            // Splits on spaces and commas and drops empty pieces, so "red, blue" gives two
            // keywords; with no keywords at all, All is true for every record and each non-null
            // record is returned.
            string[] splitKeywords = keywords.Split(new char[] { ' ', ',' }, System.StringSplitOptions.RemoveEmptyEntries);

            List<Regex> searchRegexList = splitKeywords.Select(keyword => BuildRegex(keyword, ignoreCase)).ToList();

            // ReSharper disable ConvertToLambdaExpression
            return Query().Where(o => o.Index != null).Select(item => new {item, matchAll = searchRegexList.All(searchRegex => searchRegex.IsMatch(item.Index))}).Where
                (f => f.matchAll).Select(f => f.item).ToList();
            // ReSharper restore ConvertToLambdaExpression
        }

        public List<SingleIndexRecord<T, string>> SearchAnyKeywords(string keywords, bool ignoreCase)
        {
            // With no keywords, Any is false for every record, so the result is empty.
            string[] splitKeywords = keywords.Split(new char[] { ' ', ',' }, System.StringSplitOptions.RemoveEmptyEntries);

            List<Regex> searchRegexList = splitKeywords.Select(keyword => BuildRegex(keyword, ignoreCase)).ToList();

            // ReSharper disable ConvertToLambdaExpression
            return Query().Where(o => o.Index != null).Select(item => new { item, matchAny = searchRegexList.Any(searchRegex => searchRegex.IsMatch(item.Index)) }).Where
                (f => f.matchAny).Select(f => f.item).ToList();
            // ReSharper restore ConvertToLambdaExpression

        }

        /// <summary>
        /// Escape makes characters such as '.' or '*' literal, and a new compiled regex is built on
        /// every call.
        /// </summary>
        private Regex BuildRegex(string keyword, bool ignoreCase)
        {
            Regex searchRegex;
            if (ignoreCase)
            {
                searchRegex = new Regex(Regex.Escape(keyword), RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.IgnoreCase);
            }
            else
            {
                searchRegex = new Regex(Regex.Escape(keyword), RegexOptions.Multiline | RegexOptions.Compiled);
            }
            return searchRegex;
        }
    }
}
