using System;

namespace CyreVan
{
    /// <summary>
    /// Information to display in the about window
    /// </summary>
    public sealed class AboutSettings
    {
        String _programName;
        String _version;
        String _supportEmail;
        String _webSite;
        /// <summary>
        /// Company name, sales email, sales phone and licence status are stored here rather than in
        /// their own fields. Each instance creates its own object, so two settings objects never
        /// share these values.
        /// </summary>
        RegistrationWindow.RegistrationDetails _registrationDetails = new RegistrationWindow.RegistrationDetails();

        /// <summary>
        /// Window Title
        /// </summary>
        public String ProgramName
        {
            get { return _programName; }
            set { _programName = value; }
        }

        /// <summary>
        /// Example 1.0.0.1
        /// </summary>
        public String Version
        {
            get { return _version; }
            set { _version = value; }
        }

        /// <summary>
        /// Company name
        /// </summary>
        public String CompanyName
        {
            // Reads and writes go straight through to the registration details, so a change there
            // shows up here.
            get { return _registrationDetails.CompanyName; }
            set { _registrationDetails.CompanyName = value; }
        }

        /// <summary>
        /// Sales email address
        /// </summary>
        public String SalesEmail
        {
            get { return _registrationDetails.SalesEmail; }
            set { _registrationDetails.SalesEmail = value; }
        }

        /// <summary>
        /// Sales phone number
        /// </summary>
        public String SalesPhone
        {
            get { return _registrationDetails.SalesPhone; }
            set { _registrationDetails.SalesPhone = value; }
        }

        /// <summary>
        /// Support email address
        /// </summary>
        public String SupportEmail
        {
            get { return _supportEmail; }
            set { _supportEmail = value; }
        }

        /// <summary>
        /// Company web site
        /// </summary>
        public String WebSite
        {
            get { return _webSite; }
            set { _webSite = value; }
        }

        /// <summary>
        /// Example looks like one of the following:
        ///  "Unregistered Version (10 days remaining to purchase)"
        ///  "Registered Version"
        ///  "Trial Version Expired"
        ///  "License Corrupted"
        /// </summary>
        public String LicenseStatus
        {
            get { return _registrationDetails.LicenseStatus; }
            set { _registrationDetails.LicenseStatus = value; }
        }

        /// <summary>
        /// Returns a URI to the sales email
        /// </summary>
        public Uri SalesEmailUri
        {
            get
            {
                return new Uri(String.Format("mailto:{0}", SalesEmail));
            }
        }

        /// <summary>
        /// Returns a URI to the support email
        /// </summary>
        public Uri SupportEmailUri
        {
            get
            {
                return new Uri(String.Format("mailto:{0}", SupportEmail));
            }
        }

        /// <summary>
        /// Copyright {0} {1} All Rights Reserved.
        /// </summary>
        public string Copyright
        {
            get { return String.Format("Copyright {0} {1} All Rights Reserved.", DateTime.Now.Year.ToString(), CompanyName); }
        }
    }
}
