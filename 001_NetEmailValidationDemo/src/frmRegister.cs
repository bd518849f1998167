/*
 * Asks for a user name and licence key. OK stores both, trimmed, under a key of the current user's
 * registry. Cancel closes the dialog without writing anything.
 */
using System;
using System.Windows.Forms;

namespace NetEmailValidationDemo
{
    public partial class frmRegister : Form
    {
        public frmRegister()
        {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // Stored where frmMain_Load reads them, so the licence check applies from the next start.
            Microsoft.Win32.RegistryKey root = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\TortaliaSoftware\\EmailValidation");
            root.SetValue("UserName", txtUserName.Text.Trim());
            root.SetValue("License", txtLicense.Text.Trim());
            root.Close();

            MessageBox.Show("Restart the program to use this licence.", "Registered", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Setting DialogResult closes the modal dialog, so it comes last, after the user has
            // dismissed the message box.
            DialogResult = DialogResult.OK;
        }
    }
}
