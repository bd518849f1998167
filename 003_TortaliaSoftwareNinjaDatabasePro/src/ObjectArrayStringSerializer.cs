/*
 * Turns a list of values into one string and back, keeping each value's type so it can be rebuilt.
 * Serialize writes each item as escaped invariant text, then ':' and a type name. Deserialize
 * splits on unescaped '|' and removes the escapes. ParseItem then splits each item at its last ':'
 * and converts the text with the type's TypeConverter, or for DateTime with round-trip parsing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text;

namespace TortaliaSoftware.NinjaDatabasePro
{
    /// <summary>
    /// Turns a list of values into one string and back, keeping each value's type.
    /// Data Format: items separated by '|'; an item is the invariant text of the value ('\' and '|'
    /// escaped with '\') followed by ':' and its type name; a null item is "?".
    /// </summary>
    public static class ObjectArrayStringSerializer
    {
        private const string NullItem = "?";

        public static string Serialize(List<object> values)
        {
            var builder = new StringBuilder();

            for (int i = 0; i < values.Count; i++)
            {
                if (i > 0)
                {
                    builder.Append('|');
                }

                object value = values[i];

                if (value == null)
                {
                    builder.Append(NullItem);
                    continue;
                }

                Type type = value.GetType();
                // DateTime uses the "o" round-trip format so that ParseItem can restore its Kind
                // with RoundtripKind; every other type goes through its TypeConverter's invariant
                // string.
                string text = value is DateTime
                                  ? ((DateTime)value).ToString("o", CultureInfo.InvariantCulture)
                                  : TypeDescriptor.GetConverter(type).ConvertToInvariantString(value);

                // Backslashes are doubled before '|' is escaped, so the backslash added for each
                // '|' is not doubled again; "a|b" becomes "a\|b".
                builder.Append(text.Replace("\\", "\\\\").Replace("|", "\\|"));
                builder.Append(':');
                // Types from the core library are written by full name; all others are written
                // assembly-qualified.
                builder.Append(type.Assembly == typeof(object).Assembly ? type.FullName : type.AssemblyQualifiedName);
            }

            return builder.ToString();
        }

        public static IEnumerable<object> Deserialize(string text)
        {
            var item = new StringBuilder();

            for (int i = 0; i < text.Length; i++)
            {
                // A backslash makes the next character literal, while a trailing backslash with
                // nothing after it is kept as text.
                if (text[i] == '\\' && i + 1 < text.Length)
                {
                    item.Append(text[++i]);
                }
                else if (text[i] == '|')
                {
                    yield return ParseItem(item.ToString());
                    item.Clear();
                }
                else
                {
                    item.Append(text[i]);
                }
            }

            // An empty string yields no items; otherwise the text after the last separator is the
            // final item.
            if (text.Length > 0)
            {
                yield return ParseItem(item.ToString());
            }
        }

        /// <summary>
        /// Type names hold no ':', so the last one ends the value text.
        /// </summary>
        private static object ParseItem(string item)
        {
            int separator = item.LastIndexOf(':');

            // An item with no ':', such as the "?" null marker, comes back as null.
            if (separator < 0)
            {
                return null;
            }

            string text = item.Substring(0, separator);
            Type type = TortaliaSoftware.Serialization.Serializer.GetCustomType(item.Substring(separator + 1), "Cannot read index value, missing type: {0}");

            if (type == typeof(DateTime))
            {
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }

            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
        }
    }
}
