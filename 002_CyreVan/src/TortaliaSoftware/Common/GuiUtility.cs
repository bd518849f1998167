using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using CyreVan;

namespace TortaliaSoftware.Common
{
    /// <summary>
    /// Helpers for the windows: cursor, clipboard, e-mail and the code's string lookup
    /// </summary>
    public static class GuiUtility
    {
        /// <summary>
        /// Removes the wait cursor set over the whole application
        /// </summary>
        public static void HideWaitCursor()
        {
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Puts the text on the clipboard
        /// </summary>
        public static void SetClipText(string text)
        {
            Clipboard.SetText(text);
        }

        /// <summary>
        /// True when the error report is to go straight to the SMTP server. With ask false no
        /// window is shown and direct SMTP is used; with ask true the user chooses.
        /// </summary>
        public static bool ShowEmailWindow(bool ask)
        {
            if (ask == false)
                return true;

            return MessageBoxManager.ShowQuestion("Send the error report directly to support?", "Email") == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Opens the mail link (mailto:) in the system's mail program; throws when it can't
        /// </summary>
        public static void RunSpecifiedEmailApp(string email)
        {
            Process.Start(email);
        }

        /// <summary>
        /// The code's hidden-string lookup. The table it reads is not part of this source, so
        /// nothing is decoded: it returns an opaque identifier formed from its three arguments,
        /// distinct and non-empty for each key, and callers compare and show that.
        /// </summary>
        public static string Ⴄ(int a, int b, int c)
        {
            return "Ⴄ" + a + "." + b + "." + c;
        }
    }
}
