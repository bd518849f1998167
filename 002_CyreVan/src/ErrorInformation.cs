using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace CyreVan
{
    /// <summary>
    /// The error report the error window shows and sends
    /// </summary>
    public sealed class ErrorInformation
    {
        /// <summary>
        /// Program the error happened in
        /// </summary>
        public string ProgramName { get; set; }

        /// <summary>
        /// Address the report is sent to
        /// </summary>
        public string SupportEmail { get; set; }

        /// <summary>
        /// SMTP server for sending the report directly; empty means use a mail link instead
        /// </summary>
        public string SmtpServer { get; set; } = string.Empty;

        /// <summary>
        /// The user's e-mail address, the sender of the report
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// The user's steps to reproduce the error
        /// </summary>
        public string Steps { get; set; }

        /// <summary>
        /// Path of a temporary screen shot file
        /// </summary>
        public string ScreenShot { get; set; }

        /// <summary>
        /// Path of a temporary file with the event log text
        /// </summary>
        public string EventLogText { get; set; }

        /// <summary>
        /// Exception message
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Full name of the exception type
        /// </summary>
        public string ExceptionType { get; set; }

        /// <summary>
        /// Stack trace of the exception
        /// </summary>
        public string StackTrace { get; set; }

        /// <summary>
        /// The report as plain text
        /// </summary>
        public string GetNotepadMessage()
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine(ProgramName + " Error Report");
            text.AppendLine("Error: " + Message);
            text.AppendLine("Type: " + ExceptionType);
            text.AppendLine("Steps to reproduce:");
            text.AppendLine(Steps);
            text.AppendLine("Stack trace:");
            text.AppendLine(StackTrace);
            return text.ToString();
        }

        /// <summary>
        /// A mailto: link to support with the report as subject and body
        /// </summary>
        public string GetManualEmailMessage()
        {
            return String.Format("mailto:{0}?subject={1}&body={2}", SupportEmail,
                Uri.EscapeDataString(ProgramName + " Error Report"), Uri.EscapeDataString(GetNotepadMessage()));
        }

        /// <summary>
        /// The report as XML, without a declaration since the text is sent in whatever encoding
        /// the mail uses
        /// </summary>
        public string GetXMLMessage()
        {
            StringWriter writer = new StringWriter();
            using (XmlWriter xml = XmlWriter.Create(writer, new XmlWriterSettings { OmitXmlDeclaration = true, Indent = true }))
                new XmlSerializer(typeof(ErrorInformation)).Serialize(xml, this);
            return writer.ToString();
        }
    }
}
