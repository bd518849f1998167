using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TortaliaSoftware.Common
{
    /// <summary>
    /// Reads comma separated files.
    /// </summary>
    public class CsvHelper
    {
        /// <summary>
        /// Reads a CSV file whose first row names the columns. Fields may be quoted; a quoted field may hold
        /// commas, line breaks and doubled quotes. Blank lines are skipped.
        /// </summary>
        /// <param name="path">The path of the file.</param>
        /// <returns>One dictionary per data row, keyed by the header row; missing fields are empty.</returns>
        public List<Dictionary<string, string>> ReadCsvFile(string path)
        {
            List<List<string>> rows = ParseRows(File.ReadAllText(path));
            List<Dictionary<string, string>> result = new List<Dictionary<string, string>>();

            if (rows.Count == 0)
            {
                return result;
            }

            List<string> header = rows[0];

            foreach (List<string> row in rows.Skip(1))
            {
                Dictionary<string, string> record = new Dictionary<string, string>();

                for (int i = 0; i < header.Count; i++)
                {
                    record[header[i]] = i < row.Count ? row[i] : string.Empty;
                }

                result.Add(record);
            }

            return result;
        }

        /// <summary>
        /// Splits the text into rows of fields.
        /// </summary>
        private static List<List<string>> ParseRows(string text)
        {
            List<List<string>> rows = new List<List<string>>();
            List<string> row = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;

            for (int i = 0; i <= text.Length; i++)
            {
                char c = i < text.Length ? text[i] : '\n';

                if (quoted)
                {
                    if (c != '"')
                    {
                        field.Append(c);
                    }
                    else if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append(c);
                        i++;
                    }
                    else
                    {
                        quoted = false;
                    }
                }
                else if (c == '"')
                {
                    quoted = true;
                }
                else if (c == ',' || c == '\n')
                {
                    row.Add(field.ToString());
                    field.Clear();

                    if (c == '\n')
                    {
                        if (row.Count > 1 || row[0].Length > 0)
                        {
                            rows.Add(row);
                        }

                        row = new List<string>();
                    }
                }
                else if (c != '\r')
                {
                    field.Append(c);
                }
            }

            return rows;
        }
    }
}
