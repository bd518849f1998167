using System;
using System.Net.Mail;

namespace TortaliaSoftware.Common
{
    /// <summary>
    /// Sends e-mail through an SMTP server
    /// </summary>
    public class EmailEngine
    {
        /// <summary>
        /// Host name of the SMTP server (port 25)
        /// </summary>
        public string SmtpServer { get; set; }

        /// <summary>
        /// Sends a message; attachments are file paths each followed by ';' (empty entries are skipped)
        /// </summary>
        public void SendEmail(string from, string to, string subject, string body, string attachments)
        {
            using (MailMessage message = new MailMessage(from, to, subject, body))
            using (SmtpClient client = new SmtpClient(SmtpServer, 25))
            {
                foreach (string path in attachments.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    message.Attachments.Add(new Attachment(path));

                client.Send(message);
            }
        }
    }
}
