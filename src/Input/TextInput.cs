/*
 * Keeps chat typing in a 1x1 borderless form at (-2000,-2000), left out of the taskbar and shown
 * without taking focus. Only the TextBox's KeyDown handler acts, routing Enter, the arrows and the
 * paging keys to ChatEngine.
 */
using System.Drawing;
using System.Windows.Forms;
using osu.Online;

namespace osu.Input
{
    /// <summary>
    /// Off-screen window whose TextBox holds the chat line being typed; ChatEngine draws the text
    /// itself. Enter sends, Up/Down walk the history, PageUp/PageDown scroll.
    /// </summary>
    internal class TextInput : Form
    {
        internal TextBox TextBox;

        internal TextInput()
        {
            TextBox = new TextBox();
            TextBox.KeyDown += TextBox_KeyDown;
            Controls.Add(TextBox);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Location = new Point(-2000, -2000);
            Size = new Size(1, 1);
        }

        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Enter:
                    // Empty lines are not sent, but the box is cleared either way.
                    if (TextBox.Text.Length > 0)
                        ChatEngine.SendMessage(TextBox.Text, true);
                    TextBox.Text = "";
                    break;
                case Keys.Up:
                    ChatEngine.SendHistoryPrev();
                    break;
                case Keys.Down:
                    ChatEngine.SendHistoryNext();
                    break;
                case Keys.PageUp:
                    ChatEngine.PageUp();
                    break;
                case Keys.PageDown:
                    ChatEngine.PageDown();
                    break;
                default:
                    // Other keys return before SuppressKeyPress, so they reach the TextBox and
                    // type normally.
                    return;
            }
            // Handled keys are kept from the TextBox, so Enter adds nothing to it.
            e.SuppressKeyPress = true;
        }
    }
}
