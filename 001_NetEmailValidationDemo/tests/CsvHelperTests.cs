/*
 * Tests CsvHelper.ReadCsvFile on temporary files: quoted fields holding commas and doubled quotes,
 * CRLF and LF line ends, skipped blank lines, and records keyed only by the header row.
 */
using System.IO;
using TortaliaSoftware.Common;
using Xunit;

namespace NetEmailValidationDemo.Tests
{
    public class CsvHelperTests
    {
        [Fact]
        public void ReadsRowsKeyedByHeaderWithQuotedCommasAndQuotes()
        {
            string path = Path.GetTempFileName();
            // The empty line between records is dropped, so only two rows come back. A doubled
            // quote inside a quoted field yields one quote.
            File.WriteAllText(path, "Name,Email\r\n\"Smith, \"\"Jo\"\"\",jo@example.com\r\n\r\nBo,\"bo@example.com\"\r\n");

            var rows = new CsvHelper().ReadCsvFile(path);

            Assert.Equal(2, rows.Count);
            Assert.Equal("Smith, \"Jo\"", rows[0]["Name"]);
            Assert.Equal("jo@example.com", rows[0]["Email"]);
            Assert.Equal("bo@example.com", rows[1]["Email"]);
            File.Delete(path);
        }

        [Fact]
        public void AFileWithoutAnEmailColumnGivesRowsWithoutEmail()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "Name,Address\nBo,\"1 Road, Town\"\n");

            var rows = new CsvHelper().ReadCsvFile(path);

            // Keys come only from the header, so a column the file lacks is absent, not empty.
            Assert.False(rows[0].ContainsKey("Email"));
            Assert.Equal("1 Road, Town", rows[0]["Address"]);
            File.Delete(path);
        }
    }
}
