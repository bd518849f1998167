/*
 * Runs a batch email check from a Windows form and shows each address in a good or bad list as
 * results arrive. btnProcess_Click resets the state, asks the validator for connection options,
 * attaches three handlers and starts ValidateListAsync on the newline-split input.
 * ResponseReceivedEvent collects results into shared StringBuilders, ProgressEvent copies them
 * into the text boxes at throttled intervals, and CompletionEvent reports the outcome and detaches
 * the handlers. All three handlers move themselves onto the UI thread with Invoke before touching
 * controls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using TortaliaSoftware.NetEmailValidation;
using TortaliaSoftware.Common;

namespace NetEmailValidationDemo
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Created in frmMain_Load from the registry values and reused for every run.
        /// </summary>
        EmailValidation _valid;
        /// <summary>
        /// Filled by ResponseReceivedEvent and shown by ProgressEvent; ClearLogs replaces it at the
        /// start of each run.
        /// </summary>
        StringBuilder _sbGood;
        StringBuilder _sbBad;
        StringBuilder _sbLog;
        /// <summary>
        /// Set per run by btnProcess_Click and read by ProgressEvent to choose how often to refresh
        /// the display.
        /// </summary>
        List<ValidationOptions> _options;

        public frmMain()
        {
            InitializeComponent();
        }

        //call back at completion
        public void CompletionEvent(object sender, AsyncCompletedEventArgs e)
        {
            //so we can update control from worker thread
            if (InvokeRequired)
            {
                // Invoke runs this same method on the UI thread and blocks the calling worker
                // until it returns, so the else branch only ever runs on the UI thread.
                Invoke(new AsyncCompletedEventHandler(CompletionEvent), new object[] { sender, e });
            }
            else
            {
                // Cancel is reset to false at each start, so a true value here means
                // btnCancel_Click ran during this run.
                if(_valid.Cancel)
                {
                    lblStatus.Text = "Cancelled";
                    bar.Value = 0;
                }
                else
                {
                    TimeSpan ts = DateTime.Now - _start;
                    // bar.Maximum holds TotalEmailsToProcess from the last refresh that passed
                    // ProgressEvent's throttle, or 100 from ClearLogs if none did.
                    lblStatus.Text = String.Format("Finished. Validated {0} emails in {1} seconds", bar.Maximum, ts.TotalSeconds);
                    bar.Value = bar.Maximum;
                }

                // Detaching here lets the next btnProcess_Click attach again without each event
                // reaching a handler twice.
                _valid.ProgressEvent -= ProgressEvent;
                _valid.ValidationCompleteEvent -= CompletionEvent;
                _valid.ResponseReceivedEvent -= ResponseReceivedEvent;

                btnProcess.Enabled = true;
                btnCancel.Enabled = false;            
            }
        }

        //call back with progress
        public void ProgressEvent(object sender, ProgressEventArgs args)
        {
            //so we can update control from worker thread
            if (InvokeRequired)
            {
                Invoke(new EmailValidation.ProgressChangedEventHandler(ProgressEvent), new object[] { sender, args });
            }
            else
            {
                //do not update the txtbox every time, it is too much work
                if (args.TotalEmailsToProcess <= 50 || (args.EmailsProcessed % 50) == 0 ||
                    (_options.Contains(ValidationOptions.IncludeMailServerResponses) && (args.EmailsProcessed % 25) == 0) ||
                    (_options.Contains(ValidationOptions.IncludeSmtpServerResponses)))
                {
                    txtGoodEmails.Text = _sbGood.ToString();
                    txtBadEmails.Text = _sbBad.ToString();
                    txtLog.Text = _sbLog.ToString();

                    ScrollToEnd();

                    bar.Maximum = args.TotalEmailsToProcess;
                    bar.Value = args.EmailsProcessed;

                    lblStatus.Text = args.ProgressPercentage + "%";

                    // Lets the form repaint and handle clicks such as Cancel while this handler is
                    // still running.
                    Application.DoEvents();
                }
            }
        }

        //call back with results
        public void ResponseReceivedEvent(object sender, TortaliaSoftware.NetEmailValidation.Result result)
        {
            //so we can update control from worker thread
            if (InvokeRequired)
            {
                Invoke(new EmailValidation.ResponseReceivedEventHandler(ResponseReceivedEvent), new object[] { sender, result });
            }
            else
            {
                // Only the address goes into the good or bad list; the full log text is kept apart
                // in _sbLog.
                string details = String.Format("{0}{1}", result.EmailAddress, Environment.NewLine);

                if (result.IsValid)
                {
                    _sbGood.Append(details);
                }
                else
                {
                    _sbBad.Append(details);
                }

                // The text boxes are not touched here; the appended text appears at the next
                // ProgressEvent refresh that passes its throttle.
                _sbLog.Append(result.Log);

            }
        }

        private void btnProcess_Click(object sender, EventArgs e)
        {
            try
            {
                if (txtEmailList.Text.Trim().Length == 0)
                {
                    MessageBox.Show("Please enter some email addresses", "No email addresses", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                //REQUIRED.  Set the BEST FromEmail property and FromMailServer property at runtime with your company info.
                //If feasible, change these properties a few times a day to spread out your requests.
                //Keeping these two properties the same all day may cause you to get blocked by some mail servers if you exceed some RFC limits
                _valid.FromEmail = "someone@hotmail.com";
                _valid.FromMailServer = "hotmail.com";

                // CompletionEvent subtracts this from the finish time to report the elapsed
                // seconds.
                _start = DateTime.Now;
                // Cleared before starting because CompletionEvent reads this flag to choose
                // between the cancelled and finished messages.
                _valid.Cancel = false;
                // Must run before any handler is attached, since it replaces the StringBuilders
                // that ResponseReceivedEvent appends to.
                ClearLogs();
                btnProcess.Enabled = false;
                btnCancel.Enabled = true;
                txtLog.Text = "Checking connections..." + Environment.NewLine;
                Application.DoEvents();

                //Choose the best options at runtime based on TCP port 25 support
                _options = _valid.BestConnectionOptions();

                // A non-empty message means BestConnectionOptions left out some options; the run
                // still goes on with the options it returned.
                if (_valid.BestConnectionMessage.Length > 0)
                {
                    MessageBox.Show(_valid.BestConnectionMessage, "Some options disabled", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                Application.DoEvents();

                txtLog.Text +=  "Extracting List..." + Environment.NewLine;  
         

                // These are attached before ValidateListAsync so no early event is missed.
                // CompletionEvent detaches them; any left by a start that threw are detached first.
                _valid.ProgressEvent -= ProgressEvent;
                _valid.ValidationCompleteEvent -= CompletionEvent;
                _valid.ResponseReceivedEvent -= ResponseReceivedEvent;
                _valid.ProgressEvent += ProgressEvent;
                _valid.ValidationCompleteEvent += CompletionEvent;
                _valid.ResponseReceivedEvent += ResponseReceivedEvent;

                List<string> emails = new List<string>();

                // Splitting on '\r' alone means each entry after the first in CRLF text still
                // begins with '\n'.
                emails.AddRange(txtEmailList.Text.Split('\r'));

                txtLog.Text += "Spinning up Threads..." + Environment.NewLine; 
                
                Application.DoEvents();

                // Returns once the work is started; results, progress and completion arrive later
                // through the three attached handlers.
                _valid.ValidateListAsync(emails, _options);
            }
            catch (Exception ep)
            {
                MessageBox.Show("Self Test Failed: " + ep.Message, "Self Test Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Allows another attempt once the start has failed.
                btnProcess.Enabled = true;
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            _valid.Cancel = true;
        }

        private void btnPasteEmail_Click(object sender, EventArgs e)
        {
            txtEmailList.Text = Clipboard.GetText();
        }

        private void btnCopyEmail_Click(object sender, EventArgs e)
        {
            Clipboard.SetText(txtEmailList.Text);
        }

        private void btnPasteGood_Click(object sender, EventArgs e)
        {
            txtGoodEmails.Text = Clipboard.GetText();
        }

        private void btnCopyGood_Click(object sender, EventArgs e)
        {
            Clipboard.SetText(txtGoodEmails.Text);
        }

        private void btnPasteBad_Click(object sender, EventArgs e)
        {
            txtBadEmails.Text = Clipboard.GetText();
        }

        private void btnCopyBad_Click(object sender, EventArgs e)
        {
            Clipboard.SetText(txtBadEmails.Text);
        }

        private void frmMain_Load(object sender, EventArgs e)
        {
            try
            {
                // CreateSubKey opens the key or creates it if absent, so a first run gets empty
                // UserName and License values from the defaults below rather than an error.
                Microsoft.Win32.RegistryKey root = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\TortaliaSoftware\\EmailValidation");
                string username = root.GetValue("UserName", String.Empty).ToString();
                string key = root.GetValue("License", String.Empty).ToString();

                // Any failure here is only shown in a message box, and _valid then keeps its
                // default value.
                _valid = new EmailValidation(username, key);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void registerToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                frmRegister frm = new frmRegister();
                frm.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void importToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                ImportEmailsFromCSV();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Import the Email field from a CSV
        /// </summary>
        private void ImportEmailsFromCSV()
        {
            // Grows by string concatenation, one address and newline per CSV row that has a
            // non-empty "Email" value.
            string emails = string.Empty;

            //REQUIRED there must be a field titled "Email"
            openFileDialog1.Filter = "CSV Files (.csv)|*.csv";

            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                // Clearing before the file is read means a read that throws leaves the list empty
                // rather than showing the previous text.
                txtEmailList.Text = string.Empty;

                CsvHelper helper = new CsvHelper();

                //Read the CSV file for the field "Email"
                List<Dictionary<string, string>> csv = helper.ReadCsvFile(openFileDialog1.FileName);

                string email;

                foreach (Dictionary<string, string> row in csv)
                {
                    email = string.Empty;

                    // For a row with no "Email" key TryGetValue sets email to null, which the
                    // check below skips.
                    row.TryGetValue("Email",out email);

                    if (!string.IsNullOrEmpty(email))
                        emails += email + Environment.NewLine; 
                }

                txtEmailList.Text = emails;
            }
        }

        private void ScrollToEnd()
        {
            // Each guard keeps Select from getting a start of -1 when a box is empty; selecting
            // zero characters at the last position moves the caret there so ScrollToCaret shows
            // the end.
            if (txtGoodEmails.Text.Length > 0)
            {
                txtGoodEmails.Select((txtGoodEmails.Text.Length - 1), 0);
                txtGoodEmails.ScrollToCaret();
            }

            if (txtBadEmails.Text.Length > 0)
            {
                txtBadEmails.Select((txtBadEmails.Text.Length - 1), 0);
                txtBadEmails.ScrollToCaret();
            }

            if (txtLog.Text.Length > 0)
            {
                txtLog.Select((txtLog.Text.Length - 1), 0);
                txtLog.ScrollToCaret();
            }
        }

        private void ClearLogs()
        {
            txtLog.Text = String.Empty;
            txtGoodEmails.Text = String.Empty;
            txtBadEmails.Text = String.Empty;
            bar.Maximum = 100;
            bar.Value = 0;
            lblStatus.Text = "0%";
            // Capacities are taken from the input length, e.g. a 1,000-character list gives 1,000
            // for each address list and 10,000 for the log.
            _sbGood = new StringBuilder(txtEmailList.Text.Length);
            _sbBad = new StringBuilder(txtEmailList.Text.Length);
            _sbLog = new StringBuilder(txtEmailList.Text.Length * 10);
            Application.DoEvents();
        }

        /// <summary>
        /// Set by btnProcess_Click for each run and read only by CompletionEvent.
        /// </summary>
        DateTime _start = System.DateTime.MinValue;
    }
}
