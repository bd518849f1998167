namespace TortaliaSoftware.NetEmailValidation
{
    /// <summary>
    /// The outcome of validating one e-mail address.
    /// </summary>
    public class Result
    {
        /// <summary>
        /// Gets the e-mail address that was validated.
        /// </summary>
        public string EmailAddress { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether the address passed every check that was made.
        /// </summary>
        public bool IsValid { get; internal set; }

        /// <summary>
        /// Gets what was checked and the servers' replies, one line each, every line ending with a new line.
        /// </summary>
        public string Log { get; internal set; }
    }
}
