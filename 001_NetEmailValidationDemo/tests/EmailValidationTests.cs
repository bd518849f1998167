/*
 * Runs EmailValidation over the network through the DNS server set in App.config. A helper starts
 * a list with both port-25 options, collects every event and blocks until completion. The tests
 * then check verdicts and log lines, line splitting and progress, cancellation, option probing and
 * licence refusal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using TortaliaSoftware.NetEmailValidation;
using Xunit;

namespace NetEmailValidationDemo.Tests
{
    /// <summary>
    /// Runs against the DNS/SMTP stand-in (stubs/MailServerStub, started by test.sh): App.config points
    /// DnsServer at it.
    /// </summary>
    public class EmailValidationTests
    {
        /// <summary>
        /// Both options, so every address with good syntax and an MX record gets the SMTP dialogue
        /// up to RCPT TO.
        /// </summary>
        static readonly List<ValidationOptions> All = new List<ValidationOptions> { ValidationOptions.IncludeMailServerResponses, ValidationOptions.IncludeSmtpServerResponses };

        static EmailValidation Create(string fromMailServer = "hotmail.com") =>
            new EmailValidation("", "") { FromEmail = "someone@hotmail.com", FromMailServer = fromMailServer };

        /// <summary>Validates the list as frmMain does (split on '\r') and waits for the completion event.</summary>
        static (List<Result> results, List<ProgressEventArgs> progress, AsyncCompletedEventArgs done) Run(EmailValidation valid, string text, Action<Result> onResult = null)
        {
            var results = new List<Result>();
            var progress = new List<ProgressEventArgs>();
            AsyncCompletedEventArgs done = null;
            int completions = 0;
            using (var finished = new ManualResetEventSlim())
            {
                // These events are raised under the validator's lock, one address at a time, so
                // the plain lists are never written concurrently.
                valid.ResponseReceivedEvent += (s, r) => { results.Add(r); onResult?.Invoke(r); };
                valid.ProgressEvent += (s, p) => progress.Add(p);
                valid.ValidationCompleteEvent += (s, e) => { done = e; completions++; finished.Set(); };
                // Pieces split on '\r' alone keep their '\n'; ValidateListAsync splits again on
                // both characters and trims each entry.
                valid.ValidateListAsync(text.Split('\r').ToList(), All);
                // Sixty seconds leaves room for the 10-second connect and reply timeouts.
                Assert.True(finished.Wait(TimeSpan.FromSeconds(60)));
                Thread.Sleep(100);
            }
            Assert.Equal(1, completions);
            return (results, progress, done);
        }

        [Theory]
        [InlineData("good@example.com", true, "< 250")]
        [InlineData("nobody@example.com", false, "< 550")]
        [InlineData("someone@nomx.test", false, "No MX record for nomx.test")]
        [InlineData("not an@address", false, "Syntax is not valid")]
        [InlineData("someone@nowhere.test", false, "No MX record for nowhere.test")]
        public void ValidatesSyntaxMxAndMailbox(string email, bool valid, string logged)
        {
            var result = Run(Create(), email).results.Single();

            Assert.Equal(valid, result.IsValid);
            Assert.Contains(email + ": " + logged, result.Log);
        }

        [Fact]
        public void SplitsLinesSkipsBlanksAndRaisesEachEventWithCounts()
        {
            // After both splits only two entries are non-blank once trimmed, so the total is 2 and
            // the last progress is 2 * 100 / 2 = 100.
            var (results, progress, done) = Run(Create(), "good@example.com\nnobody@example.com\r\n\r\n \r\n");

            // Two workers finish in any order, so the addresses are sorted before comparing.
            Assert.Equal(new[] { "good@example.com", "nobody@example.com" }, results.Select(r => r.EmailAddress).OrderBy(e => e));
            Assert.Equal(new[] { 1, 2 }, progress.Select(p => p.EmailsProcessed));
            Assert.All(progress, p => Assert.Equal(2, p.TotalEmailsToProcess));
            Assert.Equal(100, progress.Last().ProgressPercentage);
            Assert.False(done.Cancelled);
        }

        [Fact]
        public void CancelStopsTheRunAndStillCompletes()
        {
            var valid = Create();
            string list = string.Join("\r\n", Enumerable.Range(0, 200).Select(i => "good@example.com"));

            // The first result sets Cancel. Workers already validating still report theirs, so one
            // to ten results arrive before all of them stop.
            var (results, _, done) = Run(valid, list, r => valid.Cancel = true);

            Assert.True(done.Cancelled);
            Assert.InRange(results.Count, 1, 10);
        }

        [Theory]
        [InlineData("hotmail.com", 2)]
        [InlineData("closed.test", 0)]
        public void BestConnectionOptionsDropsPort25OptionsWhenClosed(string fromMailServer, int count)
        {
            var valid = Create(fromMailServer);

            Assert.Equal(count, valid.BestConnectionOptions().Count);
            Assert.Equal(count == 0, valid.BestConnectionMessage.Contains("TCP port 25 is blocked"));
        }

        [Fact]
        public void AWrongLicenceKeyIsRefused()
        {
            // A non-empty user name with a bad key fails the licence check, so the constructor
            // throws with the licensing message.
            var ex = Assert.Throws<Exception>(() => new EmailValidation("someone", "not-a-key"));

            Assert.StartsWith("Invalid license key", ex.Message);
        }
    }
}
