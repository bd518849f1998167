using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Xml.Linq;
using TortaliaSoftware.Common;
using Xunit;

namespace CyreVan.Tests
{
    public class CyreVanTests
    {
        /// <summary>
        /// One report with every field set; its steps hold an ampersand, so the XML and mail link
        /// tests see it escaped.
        /// </summary>
        static ErrorInformation Report()
        {
            return new ErrorInformation
            {
                ProgramName = "Demo",
                SupportEmail = "support@example.com",
                Message = "Disk full",
                ExceptionType = "System.IO.IOException",
                StackTrace = "at Demo.Save()",
                Steps = "Open a file & click Save"
            };
        }

        [Fact]
        public void ReproduceStepsAreCheckedOnlyOnceEnabledAndRejectFiller()
        {
            // Before IsValidationEnabled is set, even empty steps give no error.
            var info = new ErrorReproduceInfo { ReproduceSteps = "" };
            Assert.Null(info["ReproduceSteps"]);

            info.IsValidationEnabled = true;
            // The expected messages and some inputs come from GuiUtility.Ⴄ, so the test compares
            // whatever that lookup returns.
            string missing = GuiUtility.Ⴄ(20, 2, 862270973), filler = GuiUtility.Ⴄ(9, 1, 862270752), pattern = GuiUtility.Ⴄ(6, 0, 862271176);
            string fragment = GuiUtility.Ⴄ(14, 5, 862270813), word = GuiUtility.Ⴄ(13, 5, 862270813);
            // Each pair is steps and expected error: null and blank text give the missing error,
            // three repeats of word give the pattern error while two do not, and one more leading
            // character before fragment turns accepted text into filler.
            var cases = new (string steps, string error)[]
            {
                (null, missing), ("   ", missing),
                (" " + GuiUtility.Ⴄ(30, 7, 862270846) + " ", filler),
                ("abc" + fragment, null), ("abcd" + fragment, filler),
                (word + word + word, pattern), (word + word, null),
                ("Open a file and click Save", null)
            };
            foreach (var c in cases)
            {
                info.ReproduceSteps = c.steps;
                Assert.Equal(c.error, info["ReproduceSteps"]);
            }
        }

        [Fact]
        public void RegistrationNeedsUserNameAndLicenseKey()
        {
            var registration = new RegistrationInfo();
            Assert.Null(registration["UserName"]);

            // Registration reports nothing until EnableValidation, then both empty fields give
            // errors; IsValid turns true only once both are filled.
            registration.EnableValidation();
            Assert.Equal("User name required.", registration["UserName"]);
            Assert.Equal("License key required.", registration["LicenseKey"]);

            registration.UserName = "Ann";
            Assert.Null(registration["UserName"]);
            Assert.False(registration.IsValid);

            registration.LicenseKey = "entered text";
            Assert.Null(registration["LicenseKey"]);
            Assert.True(registration.IsValid);
        }

        [Fact]
        public void NotepadMessageHoldsTheReport()
        {
            string text = Report().GetNotepadMessage();
            foreach (string part in new[] { "Demo Error Report", "Disk full", "System.IO.IOException", "Open a file & click Save", "at Demo.Save()" })
                Assert.Contains(part, text);
        }

        [Fact]
        public void ManualEmailMessageIsAnEscapedMailLink()
        {
            ErrorInformation report = Report();
            string link = report.GetManualEmailMessage();

            // The subject is percent-encoded, so its spaces become %20 and the link holds no space
            // at all.
            Assert.StartsWith("mailto:support@example.com?subject=Demo%20Error%20Report&body=", link);
            Assert.DoesNotContain(" ", link);
            // Unescaping everything after &body= must give back the notepad text exactly.
            Assert.Equal(report.GetNotepadMessage(), Uri.UnescapeDataString(link.Substring(link.IndexOf("&body=") + 6)));
        }

        [Fact]
        public void XmlMessageHoldsTheReport()
        {
            XElement xml = XDocument.Parse(Report().GetXMLMessage()).Root;

            Assert.Equal("ErrorInformation", xml.Name.LocalName);
            // The parsed element gives back the ampersand unchanged, so the XML writer escaped it.
            Assert.Equal("Open a file & click Save", (string)xml.Element("Steps"));
            Assert.Equal("Disk full", (string)xml.Element("Message"));
        }

        [Fact]
        public void EmailEngineSendsTheReportWithAttachments()
        {
            // A random subject lets the test pick its own message among any .eml files already in
            // the folder.
            string subject = "Report " + Guid.NewGuid().ToString("N");
            string attachment = Path.Combine(Path.GetTempPath(), "screenshot-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(attachment, "screen");
            string outDir = Environment.GetEnvironmentVariable("MAILSTUB_OUT") ?? "/tmp/mailstub-out";
            try
            {
                // The trailing ;; gives empty entries that SendEmail skips, so only the one file
                // is attached.
                new EmailEngine { SmtpServer = "127.0.0.1" }.SendEmail("user@example.com", "support@example.com", subject, Report().GetXMLMessage(), attachment + ";;");

                // Single throws unless exactly one stored message holds the subject.
                string mail = Directory.GetFiles(outDir, "*.eml").Select(File.ReadAllText).Single(m => m.Contains(subject));
                Assert.Contains(Path.GetFileName(attachment), mail);
            }
            finally
            {
                File.Delete(attachment);
            }
        }

        [Fact]
        public void EmailEngineThrowsWhenTheServerRefusesTheRecipient()
        {
            var engine = new EmailEngine { SmtpServer = "127.0.0.1" };
            // The server must refuse this recipient; a lone ; means no attachments.
            Assert.ThrowsAny<SmtpFailedRecipientException>(() => engine.SendEmail("user@example.com", "nobody@nowhere.example", "Report", "body", ";"));
        }

        [Theory]
        [InlineData("abcdefghijklmnop", 6, "abcdef")]
        [InlineData("abc", 10, "abc")]
        public void LeftKeepsTheFirstCharacters(string text, int length, string expected)
        {
            Assert.Equal(expected, StringUtil.Left(text, length));
        }

        /// <summary>
        /// Splitting on the pattern yields one part more than its occurrences: 4 parts for three
        /// blahs, which is more than 3, and 3 parts for two.
        /// </summary>
        [Theory]
        [InlineData("blah blah blah", "blah", 3, true)]
        [InlineData("blah and blah", "blah", 3, false)]
        public void WordPatternFindsRepeatedFiller(string text, string pattern, int count, bool expected)
        {
            Assert.Equal(expected, Validation.WordPattern(text, pattern, count));
        }
    }
}
