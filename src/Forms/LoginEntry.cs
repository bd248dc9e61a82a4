/*
 * Collects credentials in a fixed dialog prefilled with the stored username. Log in writes the
 * trimmed username to ConfigManager.sUsername and the GetMd5String result of the password, exactly
 * as typed, to sPassword. Cancel closes without changing either setting.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using osu.Configuration;
using osu.Helpers;

namespace osu.Forms
{
    /// <summary>
    /// Asks for the account name and password; OK stores the name and the password's MD5 hex.
    /// </summary>
    public class LoginEntry : Form
    {
        private Label labelUsername;
        private Label labelPassword;
        private TextBox textUsername;
        private TextBox textPassword;
        private Button buttonOk;
        private Button buttonCancel;

        public LoginEntry()
        {
            InitializeComponent();
            textUsername.Text = ConfigManager.sUsername;
        }

        private void buttonOk_Click(object sender, EventArgs e)
        {
            ConfigManager.sUsername = textUsername.Text.Trim();
            ConfigManager.sPassword = MathHelper.GetMd5String(textPassword.Text);
            Close();
        }

        private void InitializeComponent()
        {
            labelUsername = new Label();
            labelPassword = new Label();
            textUsername = new TextBox();
            textPassword = new TextBox();
            buttonOk = new Button();
            buttonCancel = new Button();
            SuspendLayout();
            labelUsername.Location = new Point(12, 15);
            labelUsername.Size = new Size(70, 20);
            labelUsername.Text = "Username:";
            labelPassword.Location = new Point(12, 45);
            labelPassword.Size = new Size(70, 20);
            labelPassword.Text = "Password:";
            textUsername.Location = new Point(85, 12);
            textUsername.Size = new Size(180, 20);
            textUsername.TabIndex = 0;
            textPassword.Location = new Point(85, 42);
            textPassword.Size = new Size(180, 20);
            textPassword.TabIndex = 1;
            textPassword.UseSystemPasswordChar = true;
            buttonOk.DialogResult = DialogResult.OK;
            buttonOk.Location = new Point(109, 75);
            buttonOk.Size = new Size(75, 25);
            buttonOk.TabIndex = 2;
            buttonOk.Text = "Log in";
            buttonOk.Click += buttonOk_Click;
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Location = new Point(190, 75);
            buttonCancel.Size = new Size(75, 25);
            buttonCancel.TabIndex = 3;
            buttonCancel.Text = "Cancel";
            AcceptButton = buttonOk;
            CancelButton = buttonCancel;
            ClientSize = new Size(277, 112);
            Controls.Add(labelUsername);
            Controls.Add(labelPassword);
            Controls.Add(textUsername);
            Controls.Add(textPassword);
            Controls.Add(buttonOk);
            Controls.Add(buttonCancel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Log in";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
