namespace TortaliaSoftware.NetEmailValidation
{
    /// <summary>
    /// The checks beyond syntax and MX records that a validation may make. Both need outgoing TCP port 25.
    /// </summary>
    public enum ValidationOptions
    {
        /// <summary>
        /// Connect to the domain's mail server and put its replies in the log.
        /// </summary>
        IncludeMailServerResponses,

        /// <summary>
        /// Hold the SMTP dialogue with the domain's mail server up to RCPT TO; a 5xx reply makes the address bad.
        /// The replies go in the log.
        /// </summary>
        IncludeSmtpServerResponses
    }
}
