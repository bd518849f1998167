using System.ComponentModel;

namespace CyreVan
    {
    /// <summary>
    /// Stores the data entered in the registration window
    /// </summary>
    public sealed class RegistrationInfo : INotifyPropertyChanged, IDataErrorInfo
        {

        #region Members

        private string m_username;
        private string m_licenseKey;

        /// <summary>
        /// Enables validation of the entered values
        /// </summary>
        public void EnableValidation()
            {
            this.ValidationEnabled = true;
            }

        /// <summary>
        /// Control if we do validation in the different properties - keeps memory of first validate
        /// </summary>
        private bool ValidationEnabled { get; set; }

        /// <summary>
        /// True if the user name and a license key are entered
        /// </summary>
        public bool IsValid
            {
            get
                {
                bool ret = false;

                // Both values must be non-null and non-empty; whitespace such as " " still counts
                // as entered. This ignores ValidationEnabled, so it can be false while the indexer
                // reports no errors.
                if (!string.IsNullOrEmpty(UserName))
                    {
                    if (!string.IsNullOrEmpty(LicenseKey))
                        ret = true;
                    }

                return ret;
                }
            }

        /// <summary>
        /// User name
        /// </summary>
        public string UserName
            {
            get
                {
                return m_username;
                }

            set
                {
                // Skipping equal values keeps two-way bindings from raising PropertyChanged in a
                // loop; setting the same string again fires nothing.
                if (value != m_username)
                    {
                    m_username = value;
                    // IsValid is derived from both values but no change is raised for it, so
                    // anything bound to IsValid does not refresh on its own.
                    OnPropertyChanged("UserName");
                    }
                }
            }

        /// <summary>
        /// License key
        /// </summary>
        public string LicenseKey
            {
            get
                {
                return m_licenseKey;
                }

            set
                {
                if (value != m_licenseKey)
                    {
                    m_licenseKey = value;
                    OnPropertyChanged("LicenseKey");
                    }
                }
            }

        /// <summary>
        /// Required by IDataErrorInfo
        /// </summary>
        /// <remarks>Not used in this implementation</remarks>
        public string Error
            {
            // Returning null means the object as a whole never reports an error; only per-property
            // messages from the indexer are shown.
            get { return null; }
            }

        /// <summary>
        /// Gets the error message for the specified property
        /// </summary>
        /// <param name="propertyName">The name of the property to check for errors</param>
        /// <returns>Error string or null if no error</returns>
        public string this[string propertyName]
            {
            get
                {
                // Before EnableValidation is called every column reports no error, so an empty
                // form shows no red outlines until the first validation attempt; the flag is never
                // cleared again.
                if (ValidationEnabled)
                    {
                    // Names must match the property names passed to OnPropertyChanged exactly; any
                    // other name, or null, returns no error.
                    if (propertyName == "UserName")
                        {
                        if (!IsUserNameValid())
                            {
                            return "User name required.";
                            }
                        }
                    else if (propertyName == "LicenseKey")
                        {
                        if (!IsLicenseKeyValid())
                            {
                            return "License key required.";
                            }
                        }
                    }

                return null;
                }
            }

        /// <summary>
        /// Event fired when a property is changed
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Fires the property changed event
        /// </summary>
        /// <param name="name">The property name</param>
        private void OnPropertyChanged(string name)
            {
            // Copying to a local before the null check is not done, so a handler removed on
            // another thread between check and call could raise NullReferenceException; bindings
            // here run on the UI thread.
            if (PropertyChanged != null)
                {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
                }
            }

        /// <summary>
        /// Checks the user name
        /// </summary>
        /// <returns>True if valid</returns>
        private bool IsUserNameValid()
            {
            return !string.IsNullOrEmpty(UserName);
            }

        /// <summary>
        /// Checks the license key
        /// </summary>
        /// <returns>True if valid</returns>
        private bool IsLicenseKeyValid()
            {
            return !string.IsNullOrEmpty(LicenseKey);
            }

        /// <summary>
        /// Default constructor
        /// </summary>
        public RegistrationInfo()
            {
            }

        #endregion

        }
    }
