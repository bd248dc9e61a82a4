/*
 * Shows a fixed-size dialog with an error text and sends each line of that text to the "#error"
 * channel when constructed. Its buttons restart the executable, open a help thread, or close the
 * dialog.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Drawing;
using osu.Online;

namespace osu.Game_Modes.Editor_Forms
{
    internal class ErrorDialog : Form
    {
        private System.ComponentModel.IContainer components;
        private Button buttonOk;
        private TextBox textBox1;
        private PictureBox pictureBox1;
        private Button button1;
        private Button button2;

        internal ErrorDialog(string err)
        {
            InitializeComponent();
            // Splitting on '\n' alone leaves any '\r' from "\r\n" line endings at the end of each
            // sent line.
            textBox1.Text += "\n\r\n\r" + err;
            foreach (String s in err.Split('\n'))
                ChatEngine.SendMessageRaw("#error", s);
        }

        private void buttonOk_Click(object sender, EventArgs e)
        {
            // Starts the game again from its own path, then closes this window.
            Process.Start(Application.ExecutablePath);
            Close();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            Process.Start("http://forum.example/viewtopic.php?f=5&t=576");
        }

        private void button2_Click(object sender, EventArgs e)
        {
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            buttonOk = new Button();
            textBox1 = new TextBox();
            pictureBox1 = new PictureBox();
            button1 = new Button();
            button2 = new Button();
            ((System.ComponentModel.ISupportInitialize)pictureBox1).BeginInit();
            SuspendLayout();
            buttonOk.DialogResult = DialogResult.OK;
            buttonOk.Location = new Point(242, 199);
            buttonOk.Name = "buttonOk";
            buttonOk.Size = new Size(115, 42);
            buttonOk.TabIndex = 2;
            buttonOk.Text = "Restart osu!";
            buttonOk.UseVisualStyleBackColor = true;
            buttonOk.Click += buttonOk_Click;
            textBox1.AcceptsReturn = true;
            textBox1.BackColor = SystemColors.Control;
            textBox1.BorderStyle = BorderStyle.FixedSingle;
            textBox1.Location = new Point(7, 3);
            textBox1.Multiline = true;
            textBox1.Name = "textBox1";
            textBox1.ReadOnly = true;
            textBox1.ScrollBars = ScrollBars.Vertical;
            textBox1.Size = new Size(350, 98);
            textBox1.TabIndex = 3;
            textBox1.Text = "An error has occurred.";
            pictureBox1.Image = osu.Properties.Resources.osucrash;
            pictureBox1.Location = new Point(7, 107);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new Size(229, 190);
            pictureBox1.TabIndex = 4;
            pictureBox1.TabStop = false;
            button1.DialogResult = DialogResult.OK;
            button1.Location = new Point(242, 107);
            button1.Name = "button1";
            button1.Size = new Size(115, 84);
            button1.TabIndex = 5;
            button1.Text = "View \"Bug Reporting and Troubleshooting\" thread";
            button1.UseVisualStyleBackColor = true;
            button1.Click += button1_Click;
            button2.DialogResult = DialogResult.OK;
            button2.Location = new Point(242, 251);
            button2.Name = "button2";
            button2.Size = new Size(115, 42);
            button2.TabIndex = 6;
            button2.Text = "Exit";
            button2.UseVisualStyleBackColor = true;
            button2.Click += button2_Click;
            AcceptButton = buttonOk;
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(363, 304);
            Controls.Add(button2);
            Controls.Add(button1);
            Controls.Add(pictureBox1);
            Controls.Add(textBox1);
            Controls.Add(buttonOk);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ErrorDialog";
            ShowIcon = false;
            ShowInTaskbar = false;
            SizeGripStyle = SizeGripStyle.Hide;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Booooooooooooom!";
            ((System.ComponentModel.ISupportInitialize)pictureBox1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
