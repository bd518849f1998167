/*
 * Holds the user's free-text reproduction steps and validates them through IDataErrorInfo, raising
 * PropertyChanged whenever the text changes so bound listeners can re-query the indexer.
 * Validation runs only while IsValidationEnabled is true and checks only the "ReproduceSteps"
 * column. It rejects empty or whitespace text, a few exact values and some substrings, returning a
 * message string, and returns null when the text passes.
 */
using System;
using System.Linq;
using System.Windows;
using TortaliaSoftware.Common;

namespace CyreVan
{
    #region ErrorReproduceInfo class definition
    /// <summary>
    /// Holds the steps the user gives for how the error was generated and validates them
    /// </summary>
    public sealed class ErrorReproduceInfo : System.ComponentModel.IDataErrorInfo, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Null until set; the validator treats null like empty text.
        /// </summary>
        string _reproduceSteps = null;

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public ErrorReproduceInfo()
        {
        }
        #endregion

        #region Properties
        /// <summary>
        /// Reproduce steps for the last error
        /// </summary>
        public string ReproduceSteps
        {
            get { return _reproduceSteps; }
            set
            {
                // Skips notification when the same value is reassigned, so listeners are not asked
                // to re-validate unchanged text.
                if (_reproduceSteps != value)
                {
                    _reproduceSteps = value;
                    OnPropertyChanged("ReproduceSteps");
                }
            }
        }

        /// <summary>
        /// Enables validation of the error reproduce steps
        /// </summary>
        public bool IsValidationEnabled { get; set; }
        #endregion

        #region IDataErrorInfo Members
        /// <summary>
        /// Gets an error message from this object if there are errors.
        /// </summary>
        public string Error
        {
            // Always null, so errors surface only per property through the indexer.
            get { return null; }
        }

        /// <summary>
        /// Gets the error message for the property with the given name.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                // The auto-property defaults to false, so every column reports no error until a
                // caller enables validation.
                if (IsValidationEnabled == false)
                    return null;

                #region Reproduce Steps
                if (columnName == "ReproduceSteps")
                {
                    // Catches null before Trim is called below, which would otherwise throw.
                    if (String.IsNullOrEmpty(ReproduceSteps))
                        return  GuiUtility.Ⴄ(20, 2, 862270973);

                    // Whitespace-only text such as "   " trims to length 0 and gets the same
                    // message as empty text.
                    if (ReproduceSteps.Trim().Length == 0)
                        return  GuiUtility.Ⴄ(20, 2, 862270973);

                    // Trimmed once so the exact comparisons below ignore surrounding whitespace.
                    string steps = ReproduceSteps.Trim();

                    if (steps == GuiUtility.Ⴄ(20, 5, 862270893))
                        return  GuiUtility.Ⴄ(9, 1, 862270752);

                    if (steps == GuiUtility.Ⴄ(12, 0, 862270901))
                        return  GuiUtility.Ⴄ(9, 1, 862270752);

                    if (steps == GuiUtility.Ⴄ(17, 5, 862270865))
                        return  GuiUtility.Ⴄ(9, 1, 862270752);

                    if (steps == GuiUtility.Ⴄ(26, 4, 862270822))
                        return  GuiUtility.Ⴄ(9, 1, 862270752);

                    if (steps == GuiUtility.Ⴄ(30, 7, 862270846))
                        return  GuiUtility.Ⴄ(9, 1, 862270752);

                    // Fails only when the substring starts after index 3; absent (-1) or found at
                    // index 0 to 3 passes this check, e.g. found at index 5 returns the message.
                    if (steps.IndexOf( GuiUtility.Ⴄ(14, 5, 862270813)) > 3)
                        return  GuiUtility.Ⴄ(9, 1, 862270752);

                    // A true result from the library check returns a different message than the
                    // exact-match checks above.
                    if (TortaliaSoftware.Common.Validation.WordPattern(steps, GuiUtility.Ⴄ(13, 5, 862270813), 3))
                        return  GuiUtility.Ⴄ(6, 0, 862271176);

                    // Any occurrence at all, including at index 0, rejects the text.
                    if (steps.IndexOf( GuiUtility.Ⴄ(26, 5, 862271211)) >= 0)
                        return  GuiUtility.Ⴄ(6, 0, 862271176);

                    if (steps.IndexOf( GuiUtility.Ⴄ(15, 1, 862271171)) >= 0)
                        return  GuiUtility.Ⴄ(6, 0, 862271176);
                }
                #endregion Reproduce Steps

                // Other column names, and text that passes every check, report no error.
                return null;
            }
        }
        #endregion

        #region INotifyPropertyChanged Members

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string name)
        {
            // Without subscribers the event is null, so invoking it unchecked would throw
            // NullReferenceException.
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
        #endregion
    }
    #endregion ErrorReproduceInfo class definition
}
