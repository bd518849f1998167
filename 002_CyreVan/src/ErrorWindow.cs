using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using TortaliaSoftware.Common;
using System.Xml.Serialization;
using Win32Mapi;

namespace CyreVan
{
    /// <summary>
    /// Interaction logic for ErrorWindow.xaml
    /// </summary>
    public partial class ErrorWindow : Window
    {
        ErrorInformation error;
        ErrorReproduceInfo errorReproduce = new ErrorReproduceInfo();

        public ErrorWindow(ErrorInformation errorInformation)
        {
            InitializeComponent();

            // Set while this window is open and cleared on every close path. Clearing it in
            // OnClosing as well covers closing from the title bar.
            GuiException.MessageBoxErrorHandler = true;
            error = errorInformation;
            GuiUtility.HideWaitCursor();

            //The window edits the reproduce steps
            DataContext = errorReproduce;

            // The expander binds to the error details, while the rest of the window binds to the
            // reproduce steps.
            AdditionalInfo.DataContext = errorInformation;            
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            GuiException.MessageBoxErrorHandler = false;
        }

        private void Button_Copy_Clipboard(object sender, RoutedEventArgs e)
        {
            try
            {
                // A clipboard failure is reported and the window stays open.
                error.Steps = errorReproduce.ReproduceSteps;
                GuiUtility.SetClipText(error.GetNotepadMessage());
            }
            catch (Exception ex)
            {
                GuiException.HandleException(ex);
            }
           
        }

        /// <summary>
        /// Open the email program with the error
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click_Email_Error(object sender, RoutedEventArgs e)
        {
            // Validation only starts on the first send attempt, so the steps box shows no error
            // while the user is still typing.
            errorReproduce.IsValidationEnabled = true;

             // Validate all dependency properties   
            BindingExpression be = txtSteps.GetBindingExpression(TextBox.TextProperty);
            // Pushes the current text through the binding so the validation result is current even
            // if the box never lost focus.
            if (be != null) be.UpdateSource();

            if (System.Windows.Controls.Validation.GetHasError(txtSteps))
            {
                return;
            }

            error.Steps = errorReproduce.ReproduceSteps;

            // The order runs direct SMTP first, then the system mail client, then a prefilled mail
            // link as the last resort.
            if (true == GuiUtility.ShowEmailWindow(false))
            {
                //Email error report to support
                if (true == SendEmailSmtp())
                {
                    GuiException.MessageBoxErrorHandler = false;
                    Close();
                }

                // Returns without the other methods even when SendEmailSmtp fails, because its catch
                // has already opened the prefilled mail link.
                return;
            }

            if (true == SendEmailMapi())
                return;

            //If this fails send an email manually
            SendEmailManually(error.GetManualEmailMessage());
            
            return;

        }

        /// <summary>
        /// Send a manual email with the error inforamtion
        /// </summary>
        /// <param name="email"></param>
        /// <returns></returns>
        private bool SendEmailManually(string email)
        {
            bool ret;

            try
            {
                GuiUtility.RunSpecifiedEmailApp(email);
                ret = true;
            }
            catch
            {
                // Each failed launch retries with the last 10 characters dropped, so an over-long
                // mail link keeps shrinking until a launch succeeds. A message of 10 characters or
                // fewer gives up and returns false.
                if (email.Length > 10)
                {
                    ret = SendEmailManually(StringUtil.Left(email, email.Length - 10));
                }
                else
                {
                    ret = false;
                }
            }

            return ret;

        }


        /// <summary>
        /// Send an email using the SMTP protocol to support
        /// </summary>
        /// <returns></returns>
        private bool SendEmailSmtp()
        {
            string subject = error.ProgramName + " Error Report";
            string attachments = string.Empty;
            EmailEngine engine = new EmailEngine();

            try
            {
                //Without a specific smtp server send easy to read text
                if (string.Empty == error.SmtpServer)
                {
                    SendEmailManually(error.GetManualEmailMessage());
                    return true;
                }

                engine.SmtpServer = error.SmtpServer;

                error.Steps = errorReproduce.ReproduceSteps;

                //Send the XML with the screen shot and the event log
                string body = error.GetXMLMessage();
                // Both paths are joined with ';' and the list keeps a trailing ';'.
                attachments = attachments + error.ScreenShot + ";";
                attachments = attachments + error.EventLogText + ";";
                engine.SendEmail(error.Email, error.SupportEmail, subject, body, attachments);
                return true;
            }
            catch (Exception ex1)
            {
                GuiException.HandleException(ex1);
                SendEmailManually(error.GetManualEmailMessage());
                return false;
            }
        }


        /// <summary>
        /// Send an email using the built in windows Mapi CDO
        /// </summary>
        /// <returns></returns>
        private bool SendEmailMapi()
        {

            try
            {
                string subject = error.ProgramName + " Error Report";

                error.Steps = errorReproduce.ReproduceSteps;

                // Create a new instance of the Mapi Object.
                Mapi mapi = new Mapi();

                // Add the Recipient.
                mapi.AddRecip(string.Empty, error.SupportEmail, false);

                // Attach a file.
                mapi.Attach(error.ScreenShot);
                mapi.Attach(error.EventLogText);

                //Sends the message
                mapi.Send(subject, error.GetXMLMessage());
                return true;

            }
            catch (Exception ex)
            {
                GuiException.HandleException(ex);
                return false;
            }
        }

        private void Button_OK_Close(object sender, RoutedEventArgs e)
        {
            try
            {
                //Remove the temporary screen shot and event log
                if (File.Exists(error.ScreenShot))
                    File.Delete(error.ScreenShot);

                if (File.Exists(error.EventLogText))
                    File.Delete(error.EventLogText);

                GuiException.MessageBoxErrorHandler = false;
                Close();
            }
            catch (Exception ex)
            {
                GuiException.HandleException(ex);
                // The window closes even if a file could not be deleted.
                Close();
            }
        }
    }

    
}
