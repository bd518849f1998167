using System.ComponentModel;

namespace TortaliaSoftware.NetEmailValidation
{
    /// <summary>
    /// The progress of a list validation, sent after each address.
    /// </summary>
    public class ProgressEventArgs : ProgressChangedEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProgressEventArgs"/> class.
        /// </summary>
        /// <param name="totalEmailsToProcess">The number of addresses in the list, blank entries left out.</param>
        /// <param name="emailsProcessed">The number of addresses validated so far.</param>
        public ProgressEventArgs(int totalEmailsToProcess, int emailsProcessed)
            : base(emailsProcessed * 100 / totalEmailsToProcess, null)
        {
            TotalEmailsToProcess = totalEmailsToProcess;
            EmailsProcessed = emailsProcessed;
        }

        /// <summary>
        /// Gets the number of addresses in the list, blank entries left out.
        /// </summary>
        public int TotalEmailsToProcess { get; private set; }

        /// <summary>
        /// Gets the number of addresses validated so far.
        /// </summary>
        public int EmailsProcessed { get; private set; }
    }
}
