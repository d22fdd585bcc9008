/*
 * Builds a fixed-size about box from AppInfo with translated captions, shown in one of two ways.
 * DoShowDetached keeps a single modeless window in a static field that is cleared when the window
 * closes, so the next call creates a new one. DoShowDialog creates a modal box on each call and
 * disposes of it when the dialog returns.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VeldaNix.LibCs.Windows.Forms
{
    /// <summary>
    /// How the about box is shown: Application puts it in the taskbar, as a window of its own.
    /// </summary>
    public enum FormStyle
    {
        Application
    }

    /// <summary>
    /// The about box: the application's name, version and copyright (AppInfo).
    /// </summary>
    public class AboutForm : Form
    {
        /// <summary>
        /// Single window shared by DoShowDetached; cleared on close.
        /// </summary>
        private static AboutForm instance;

        public static void DoShowDetached()
        {
            if (instance == null)
            {
                instance = new AboutForm();
                // Clearing the field on close keeps a later call from bringing a closed form to
                // the front.
                instance.FormClosed += (sender, e) => { instance = null; };
                instance.Show();
                return;
            }
            instance.BringToFront();
        }

        public static void DoShowDialog(IWin32Window owner, FormStyle style)
        {
            using (AboutForm form = new AboutForm())
            {
                // Overrides the ShowInTaskbar = false that the constructor sets.
                form.ShowInTaskbar = (style == FormStyle.Application);
                form.StartPosition = FormStartPosition.CenterParent;
                form.ShowDialog(owner);
            }
        }

        public AboutForm()
        {
            Text = T._("About {0}", AppInfo.Name);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(360, 150);

            Label lbName = new Label { Text = AppInfo.Name, Location = new Point(16, 16), Size = new Size(328, 24) };
            lbName.Font = new Font(Font.FontFamily, 12f, FontStyle.Bold);
            Label lbVersion = new Label { Text = T._("Version {0}", AppInfo.Version), Location = new Point(16, 48), Size = new Size(328, 20) };
            Label lbCopyright = new Label { Text = AppInfo.Copyright, Location = new Point(16, 72), Size = new Size(328, 20) };
            Button btnOk = new Button { Text = T._("OK"), DialogResult = DialogResult.OK, Location = new Point(269, 110), Size = new Size(75, 25) };
            // The button's DialogResult closes only a modal dialog, so Close is also needed for
            // the detached window.
            btnOk.Click += (sender, e) => Close();

            Controls.AddRange(new Control[] { lbName, lbVersion, lbCopyright, btnOk });
            AcceptButton = btnOk;
            // With OK as both the accept and the cancel button, Enter and Escape both close the
            // box.
            CancelButton = btnOk;
        }
    }
}
