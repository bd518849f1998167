using System;
using System.Reflection;
using CyreVan;

namespace TortaliaSoftware.Common
{
    /// <summary>
    /// The library's error handler
    /// </summary>
    public static class GuiException
    {
        /// <summary>
        /// True while an ErrorWindow is open; further errors then show in a plain message box
        /// </summary>
        public static bool MessageBoxErrorHandler { get; set; }

        /// <summary>
        /// Shows the exception: in an ErrorWindow, or in a message box while one is open
        /// </summary>
        public static void HandleException(Exception ex)
        {
            if (MessageBoxErrorHandler)
            {
                MessageBoxManager.ShowError(ex.Message);
                return;
            }

            Assembly program = Assembly.GetEntryAssembly();
            ErrorInformation error = new ErrorInformation
            {
                ProgramName = program == null ? string.Empty : program.GetName().Name,
                Message = ex.Message,
                ExceptionType = ex.GetType().FullName,
                StackTrace = ex.StackTrace
            };
            new ErrorWindow(error).ShowDialog();
        }
    }
}
