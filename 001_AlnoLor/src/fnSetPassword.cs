using System;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace AlnoLor
{
    public partial class fnSetPassword : System.Windows.Forms.Form
    {
        /// <summary>
        /// Set only by tbPassword_Leave. It gates tbRetypePassword_KeyUp, so the retyped text is
        /// compared only after the first box has passed every rule.
        /// </summary>
        bool bValidPassword = false;

        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.Button btnCancel;

        public System.Windows.Forms.TextBox tbPassword;
        public System.Windows.Forms.TextBox tbUserName;
        private Label lblMainHeading;
        private Label lblCDB;
        public System.Windows.Forms.TextBox tbCDB;
        public System.Windows.Forms.Label lbluserName;
        public System.Windows.Forms.Label lblPassword;
        public System.Windows.Forms.Label lblInformation;
        private System.Windows.Forms.Label label1;
        public System.Windows.Forms.TextBox tbRetypePassword;
        private Label lblInvalidPassword;

        public fnSetPassword()
        {
            InitializeComponent();
        }
        
        /// <summary>
        /// Checks the rules in a fixed order and shows a message for only the first rule that
        /// fails. The flag and OK are cleared first, so any failure leaves them false; a valid
        /// password is compared with the retyped one again.
        /// </summary>
        private void tbPassword_Leave(object sender, EventArgs e)
        {
            bValidPassword = false;
            btnOk.Enabled = false;

            Regex hasUpperChar = new Regex(@"[A-Z]");
            Regex hasLowerChar = new Regex(@"[a-z]");
            Regex hasNumber = new Regex(@"[0-9]");

            if (!hasUpperChar.IsMatch(tbPassword.Text))
            {
                MessageBox.Show("Passowrd must contain at least uppercase character", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (!hasLowerChar.IsMatch(tbPassword.Text))
            {
                MessageBox.Show("Passowrd must contain at least one lowercase character", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (!hasNumber.IsMatch(tbPassword.Text))
            {
                MessageBox.Show("Passowrd must contain at least one number", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Length is counted after trimming, but the character checks above use the raw text.
            // For example, "Ab1" followed by five spaces passes those checks and fails here.
            if (tbPassword.Text.Trim().Length < 8)
            {
                MessageBox.Show("Passowrd must be at least 8 characters", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            bValidPassword = true;   
            tbRetypePassword_KeyUp(sender, null);
        }

        private void tbRetypePassword_Leave(object sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// Runs on every key release, and when the first password is left valid. Until the first
        /// password is valid, neither the label nor OK is touched. The comparison is exact and
        /// case-sensitive, with no trimming.
        /// </summary>
        private void tbRetypePassword_KeyUp(object sender, KeyEventArgs e)
        {
            if (bValidPassword)
            {
                if (tbRetypePassword.Text == tbPassword.Text)
                {
                    lblInvalidPassword.Visible = false;
                    btnOk.Enabled = true;
                }
                else
                {
                    lblInvalidPassword.Visible = true;
                    btnOk.Enabled = false;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
