/*
 * Shows blocking WPF message boxes with a fixed button set and icon for errors, warnings,
 * information and yes/no questions. Every method calls GuiUtility.HideWaitCursor before opening
 * its dialog, so the wait cursor is cleared while the box waits for input.
 */
using System;
using System.Windows;
using TortaliaSoftware.Common;

namespace CyreVan
{
    public static class MessageBoxManager
    {
        /// <summary>
        /// The title parameter defaults to "Error", so callers can pass only the message.
        /// </summary>
        public static void ShowError(String message, String title = "Error")
        {
            GuiUtility.HideWaitCursor();
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void ShowExclamation(String message, String title)
        {
            GuiUtility.HideWaitCursor();
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        public static void ShowInformation(String message, String title)
        {
            GuiUtility.HideWaitCursor();
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Returns MessageBoxResult.Yes or MessageBoxResult.No, which the caller must compare to
        /// decide what to do next.
        /// </summary>
        public static MessageBoxResult ShowQuestion(String question, String title)
        {
            GuiUtility.HideWaitCursor();
            return MessageBox.Show(question, title, MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
        }
    }

}
