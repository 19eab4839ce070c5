using System;
using System.Drawing;
using System.Windows.Forms;

namespace DownloaderLibrary.Dialogs
{
    /// <summary>
    /// Asks for the address of a site, a user name and a password
    /// </summary>
    public class CredentialsDialog : Form
    {
        private TextBox addressBox = new TextBox();
        private TextBox userNameBox = new TextBox();
        private TextBox passwordBox = new TextBox();

        public CredentialsDialog()
        {
            this.Text = "Credentials";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(360, 140);
            this.passwordBox.PasswordChar = '*';

            this.AddRow("Address:", this.addressBox, 12);
            this.AddRow("User name:", this.userNameBox, 42);
            this.AddRow("Password:", this.passwordBox, 72);

            Button okButton = new Button();
            okButton.Text = "OK";
            okButton.Location = new Point(190, 105);
            okButton.Click += new EventHandler(this.OkClick);

            Button cancelButton = new Button();
            cancelButton.Text = "Cancel";
            cancelButton.Location = new Point(275, 105);
            cancelButton.DialogResult = DialogResult.Cancel;

            this.Controls.Add(okButton);
            this.Controls.Add(cancelButton);
            this.AcceptButton = okButton;
            this.CancelButton = cancelButton;
        }

        public string Address
        {
            get
            {
                return this.addressBox.Text.Trim();
            }
        }

        public string UserName
        {
            get
            {
                return this.userNameBox.Text;
            }
        }

        public string Password
        {
            get
            {
                return this.passwordBox.Text;
            }
        }

        private void AddRow(string caption, TextBox box, int top)
        {
            Label label = new Label();
            label.Text = caption;
            label.Location = new Point(10, top + 3);
            label.AutoSize = true;
            box.Location = new Point(90, top);
            box.Width = 260;
            this.Controls.Add(label);
            this.Controls.Add(box);
        }

        private void OkClick(object sender, EventArgs e)
        {
            Uri address;

            if (!Downloader.TryGetWebAddress(this.Address, out address))
            {
                MessageBox.Show(this, "Enter an absolute http or https address.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            this.DialogResult = DialogResult.OK;
        }
    }
}
