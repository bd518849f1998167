using System;
using System.Windows;
using System.Windows.Controls;

namespace CyreVan
{
    /// <summary>
    /// Asks for the user name and license key and shows the company's sales details and the
    /// license status
    /// </summary>
    public partial class RegistrationWindow : Window
    {
        /// <summary>
        /// Company name, sales email, sales phone and license status, kept by AboutSettings
        /// </summary>
        internal sealed class RegistrationDetails
        {
            public String CompanyName;
            public String SalesEmail;
            public String SalesPhone;
            public String LicenseStatus;
        }

        RegistrationInfo registration;

        /// <summary>
        /// The window edits registrationInfo and shows the sales details and license status of settings
        /// </summary>
        public RegistrationWindow(RegistrationInfo registrationInfo, AboutSettings settings)
        {
            InitializeComponent();
            registration = registrationInfo;
            DataContext = registrationInfo;
            Details.DataContext = settings;
        }

        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            registration.EnableValidation();

            // Pushes both texts through their bindings so the error marks show even for boxes
            // that were never edited.
            txtUserName.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            txtLicenseKey.GetBindingExpression(TextBox.TextProperty).UpdateSource();

            if (registration.IsValid)
                DialogResult = true;
        }
    }
}
