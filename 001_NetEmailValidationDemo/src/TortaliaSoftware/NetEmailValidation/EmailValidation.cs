using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using DnsClient;
using DnsClient.Protocol;
using TortaliaSoftware.Licensing;

namespace TortaliaSoftware.NetEmailValidation
{
    /// <summary>
    /// Validates lists of e-mail addresses on worker threads: the syntax, the domain's MX records and,
    /// as the <see cref="ValidationOptions"/> allow, the domain's mail server.
    /// </summary>
    public class EmailValidation
    {
        #region "Constants and fields"

        /// <summary>
        /// The SMTP port of mail servers
        /// </summary>
        private const int SMTP_PORT = 25;

        /// <summary>
        /// The most worker threads one list gets
        /// </summary>
        private const int MAX_THREADS = 10;

        /// <summary>
        /// Milliseconds to wait for a mail server to connect or reply
        /// </summary>
        private const int TIMEOUT = 10000;

        /// <summary>
        /// Local part, @, and a domain of dot-separated labels ending in a top-level domain of letters
        /// </summary>
        private static readonly Regex _emailPattern = new Regex(@"^[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+(\.[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+)*@([A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?\.)+[A-Za-z]{2,}$");

        /// <summary>
        /// The DNS client, asking the server of the DnsServer setting or the machine's resolvers
        /// </summary>
        private readonly LookupClient _dns;

        /// <summary>
        /// Serializes the events of one address, so results and progress arrive in order
        /// </summary>
        private readonly object _sync = new object();

        private volatile bool _cancel;
        private Queue<string> _queue;
        private int _total;
        private int _processed;
        private int _running;

        #endregion

        #region "Events"

        /// <summary>
        /// Handles the progress of a list validation.
        /// </summary>
        public delegate void ProgressChangedEventHandler(object sender, ProgressEventArgs args);

        /// <summary>
        /// Handles the result of one address.
        /// </summary>
        public delegate void ResponseReceivedEventHandler(object sender, Result result);

        /// <summary>
        /// Raised after each address, after its <see cref="ResponseReceivedEvent"/>.
        /// </summary>
        public event ProgressChangedEventHandler ProgressEvent;

        /// <summary>
        /// Raised with the result of each address.
        /// </summary>
        public event ResponseReceivedEventHandler ResponseReceivedEvent;

        /// <summary>
        /// Raised once when every worker has stopped, also after a cancel (Cancelled is then true).
        /// </summary>
        public event AsyncCompletedEventHandler ValidationCompleteEvent;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="EmailValidation"/> class.
        /// </summary>
        /// <param name="userName">The licensed user name; empty with an empty key for the trial.</param>
        /// <param name="licenseKey">The licence key; empty with an empty user name for the trial.</param>
        /// <exception cref="System.Exception">Exception that contains the licensing additional information</exception>
        public EmailValidation(string userName, string licenseKey)
        {
            SilverlightLicensing licensing = new SilverlightLicensing();

            if (!licensing.CheckLicense("NETEMAILVALIDATION", ".NET Email Validation", 1, userName, licenseKey))
            {
                throw new Exception(licensing.AdditionalInfo);
            }

            // appSettings DnsServer is address:port; empty means the machine's resolvers.
            string server = ConfigurationManager.AppSettings["DnsServer"];

            if (string.IsNullOrEmpty(server))
            {
                _dns = new LookupClient();
            }
            else
            {
                int colon = server.LastIndexOf(':');
                _dns = new LookupClient(IPAddress.Parse(server.Substring(0, colon)), int.Parse(server.Substring(colon + 1)));
            }
        }

        #region "Properties"

        /// <summary>
        /// Gets or sets the address given in MAIL FROM.
        /// </summary>
        public string FromEmail { get; set; }

        /// <summary>
        /// Gets or sets the domain given in HELO; its mail server is the one <see cref="BestConnectionOptions"/> probes.
        /// </summary>
        public string FromMailServer { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the workers stop taking addresses.
        /// </summary>
        public bool Cancel
        {
            get { return _cancel; }
            set { _cancel = value; }
        }

        /// <summary>
        /// Gets which options the last <see cref="BestConnectionOptions"/> left out and why; empty when none.
        /// </summary>
        public string BestConnectionMessage { get; private set; } = string.Empty;

        #endregion

        #region "Public Methods"

        /// <summary>
        /// Chooses the options this machine can use: probes TCP port 25 on the mail server of
        /// <see cref="FromMailServer"/> and leaves out the options that need it when it is blocked.
        /// </summary>
        /// <returns>The options to pass to <see cref="ValidateListAsync"/>.</returns>
        public List<ValidationOptions> BestConnectionOptions()
        {
            try
            {
                using (Connect(FindMailServer(FromMailServer) ?? throw new Exception("no MX record for " + FromMailServer)))
                {
                }
            }
            catch (Exception ex)
            {
                BestConnectionMessage = "TCP port 25 is blocked (" + ex.Message + "), so IncludeMailServerResponses and IncludeSmtpServerResponses are turned off. Only syntax and MX records are checked.";
                return new List<ValidationOptions>();
            }

            BestConnectionMessage = string.Empty;
            return new List<ValidationOptions> { ValidationOptions.IncludeMailServerResponses, ValidationOptions.IncludeSmtpServerResponses };
        }

        /// <summary>
        /// Starts validating the list on worker threads and returns at once. Entries are split at line breaks
        /// (a text box's lines end in "\n" alone under Mono), trimmed, and blank ones skipped. Results come
        /// through the events.
        /// </summary>
        /// <param name="emails">The addresses.</param>
        /// <param name="options">The checks to make beyond syntax and MX records.</param>
        public void ValidateListAsync(List<string> emails, List<ValidationOptions> options)
        {
            _queue = new Queue<string>(emails.SelectMany(e => e.Split('\r', '\n')).Select(e => e.Trim()).Where(e => e.Length > 0));
            _total = _queue.Count;
            _processed = 0;
            int threads = Math.Max(1, Math.Min(MAX_THREADS, _total));
            _running = threads;

            for (int i = 0; i < threads; i++)
            {
                new Thread(() => Work(options)) { IsBackground = true }.Start();
            }
        }

        #endregion

        #region "Private Methods"

        /// <summary>
        /// One worker: validates addresses until the list is empty or <see cref="Cancel"/> is set; the last one
        /// to stop raises <see cref="ValidationCompleteEvent"/>.
        /// </summary>
        private void Work(List<ValidationOptions> options)
        {
            string email;

            while (!_cancel && (email = Next()) != null)
            {
                Result result = Validate(email, options);

                lock (_sync)
                {
                    _processed++;
                    ResponseReceivedEvent?.Invoke(this, result);
                    ProgressEvent?.Invoke(this, new ProgressEventArgs(_total, _processed));
                }
            }

            if (Interlocked.Decrement(ref _running) == 0)
            {
                ValidationCompleteEvent?.Invoke(this, new AsyncCompletedEventArgs(null, _cancel, null));
            }
        }

        private string Next()
        {
            lock (_queue)
            {
                return _queue.Count > 0 ? _queue.Dequeue() : null;
            }
        }

        /// <summary>
        /// Validates one address: syntax, MX records, then the mail server as the options allow.
        /// </summary>
        private Result Validate(string email, List<ValidationOptions> options)
        {
            StringBuilder log = new StringBuilder();
            bool valid = false;

            try
            {
                valid = Check(email, options, log);
            }
            catch (Exception ex)
            {
                Log(log, email, "Error: " + ex.Message);
            }

            Log(log, email, valid ? "Valid" : "Invalid");
            return new Result { EmailAddress = email, IsValid = valid, Log = log.ToString() };
        }

        private bool Check(string email, List<ValidationOptions> options, StringBuilder log)
        {
            if (!_emailPattern.IsMatch(email))
            {
                Log(log, email, "Syntax is not valid");
                return false;
            }

            Log(log, email, "Syntax OK");
            string domain = email.Substring(email.IndexOf('@') + 1);
            string host = FindMailServer(domain);

            if (host == null)
            {
                Log(log, email, "No MX record for " + domain);
                return false;
            }

            Log(log, email, "MX " + host);

            bool smtp = options.Contains(ValidationOptions.IncludeSmtpServerResponses);

            if (!smtp && !options.Contains(ValidationOptions.IncludeMailServerResponses))
            {
                return true;
            }

            using (TcpClient client = Connect(host))
            {
                NetworkStream stream = client.GetStream();
                stream.ReadTimeout = TIMEOUT;
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                StreamWriter writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };

                // A 5xx reply ends the dialogue and makes the address bad.
                bool ok = Reply(reader, log, email) &&
                    (!smtp || (Command(reader, writer, log, email, "HELO " + FromMailServer) &&
                               Command(reader, writer, log, email, "MAIL FROM:<" + FromEmail + ">") &&
                               Command(reader, writer, log, email, "RCPT TO:<" + email + ">")));
                Command(reader, writer, log, email, "QUIT");
                return ok;
            }
        }

        /// <summary>
        /// Finds the domain's preferred mail server.
        /// </summary>
        /// <returns>The mail server's host name, or null when the domain has no MX record.</returns>
        private string FindMailServer(string domain)
        {
            MxRecord mx = _dns.Query(domain, QueryType.MX).Answers.MxRecords().OrderBy(r => r.Preference).FirstOrDefault();
            return mx == null ? null : mx.Exchange.Value.TrimEnd('.');
        }

        /// <summary>
        /// Connects to port 25 of the host, whose address the same DNS server gives.
        /// </summary>
        private TcpClient Connect(string host)
        {
            IPAddress address = _dns.Query(host, QueryType.A).Answers.ARecords().Select(r => r.Address).FirstOrDefault();

            if (address == null)
            {
                throw new Exception("no A record for " + host);
            }

            TcpClient client = new TcpClient();
            IAsyncResult connecting = client.BeginConnect(address, SMTP_PORT, null, null);

            if (!connecting.AsyncWaitHandle.WaitOne(TIMEOUT))
            {
                client.Close();
                throw new TimeoutException("no answer from " + host + " port " + SMTP_PORT);
            }

            client.EndConnect(connecting);
            return client;
        }

        private bool Command(StreamReader reader, StreamWriter writer, StringBuilder log, string email, string command)
        {
            Log(log, email, "> " + command);
            writer.WriteLine(command);
            return Reply(reader, log, email);
        }

        /// <summary>
        /// Reads one reply, all its lines, into the log.
        /// </summary>
        /// <returns>false for a 5xx reply.</returns>
        private bool Reply(StreamReader reader, StringBuilder log, string email)
        {
            string line;

            do
            {
                line = reader.ReadLine() ?? throw new IOException("the mail server closed the connection");
                Log(log, email, "< " + line);
            }
            while (line.Length > 3 && line[3] == '-');

            return !line.StartsWith("5");
        }

        private static void Log(StringBuilder log, string email, string text)
        {
            log.Append(email).Append(": ").Append(text).Append(Environment.NewLine);
        }

        #endregion
    }
}
