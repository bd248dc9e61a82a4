// Part of the XNA stand-in (a plain stand-in for the engine and renderer).
using System;
using System.Windows.Forms;

namespace Microsoft.Xna.Framework
{
    public class GameWindow
    {
        private readonly Form form;

        internal GameWindow(Form form)
        {
            this.form = form;
        }

        public IntPtr Handle
        {
            get { return form.Handle; }
        }

        public string Title
        {
            get { return form.Text; }
            set { form.Text = value; }
        }
    }
}
