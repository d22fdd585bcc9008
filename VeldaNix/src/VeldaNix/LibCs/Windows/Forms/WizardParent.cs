using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace VeldaNix.LibCs.Windows.Forms
{
    /// <summary>
    /// Host form of a wizard. It shows one WizardChild page at a time in its content panel, with
    /// the page's title and subtitle, and asks the page before following Previous, Next or Cancel.
    /// The pages set the state and caption of the three buttons, and must call the parent on the
    /// UI thread.
    /// </summary>
    public class WizardParent : Form
    {
        private Panel content;
        private Label title;
        private Label subtitle;
        private Button btnPrevious;
        private Button btnNext;
        private Button btnCancel;

        private List<Form> children = new List<Form>();
        /// <summary>
        /// The pages left by Next, most recent on top; Previous goes back to it.
        /// </summary>
        private Stack<WizardChild> history = new Stack<WizardChild>();
        private WizardChild current;
        private object data;
        private bool cancelAccepted = false;

        /// <summary>
        /// Tells which controls of the derived form hold the pages, the header texts and the
        /// buttons.
        /// </summary>
        protected void SetWizardControls(Panel content, Label title, Label subtitle, Button previous, Button next, Button cancel)
        {
            this.content = content;
            this.title = title;
            this.subtitle = subtitle;
            btnPrevious = previous;
            btnNext = next;
            btnCancel = cancel;

            btnPrevious.Click += (sender, e) => GotoPrevious();
            btnNext.Click += (sender, e) => GotoNext();
            btnCancel.Click += (sender, e) => Close();
        }

        /// <summary>
        /// Embeds a page form in the content panel, hidden until the page appears.
        /// </summary>
        public void WizardizeChildForm(Form child)
        {
            child.TopLevel = false;
            child.FormBorderStyle = FormBorderStyle.None;
            child.Dock = DockStyle.Fill;
            child.Visible = false;
            content.Controls.Add(child);
            children.Add(child);
        }

        /// <summary>
        /// Enters the first page; data is handed to every page the wizard enters.
        /// </summary>
        protected void Start(WizardChild first, object data)
        {
            this.data = data;
            history.Clear();
            Enter(first);
        }

        /// <summary>
        /// Every button starts disabled: the page enables what it offers in Appear.
        /// </summary>
        private void Enter(WizardChild page)
        {
            current = page;
            title.Text = page.GetTitle();
            subtitle.Text = page.GetSubtitle();
            DisablePrevious();
            DisableNext();
            DisableCancel();
            page.Appear(data);
        }

        /// <summary>
        /// What the Next button does: when the page accepts, the page it names follows.
        /// </summary>
        public void GotoNext()
        {
            if (current == null)
                return;

            bool accept = true;
            current.NextClicked(ref accept);
            if (!accept)
                return;

            WizardChild next = current.GetNext();
            if (next == null)
                return;

            current.Disappear();
            history.Push(current);
            Enter(next);
        }

        public void GotoPrevious()
        {
            if ((current == null) || (history.Count == 0))
                return;

            bool accept = true;
            current.PreviousClicked(ref accept);
            if (!accept)
                return;

            current.Disappear();
            Enter(history.Pop());
        }

        /// <summary>
        /// A modal dialog disables every other open form, and under Mono that includes the page
        /// forms embedded in this one; they are enabled again once the dialog is up.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            foreach (Form child in children)
                child.Enabled = true;
            base.OnShown(e);
        }

        /// <summary>
        /// The Cancel button and the window's close box both ask the current page.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if ((current != null) && !cancelAccepted)
            {
                WizardCancelAccept accept = WizardCancelAccept.Accept;
                current.CancelClicked(ref accept);
                if (accept != WizardCancelAccept.Accept)
                {
                    e.Cancel = true;
                    return;
                }
                cancelAccepted = true;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// The pages close with the wizard, so their own FormClosing handlers run.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            foreach (Form child in children)
                child.Close();
            base.OnFormClosed(e);
        }

        public void EnableNext()
        {
            EnableNext(WizardNextText.Next);
        }

        public void EnableNext(WizardNextText text)
        {
            btnNext.Text = (text == WizardNextText.Done) ? T._("Done") : T._("Next >");
            btnNext.Enabled = true;
        }

        public void DisableNext()
        {
            btnNext.Enabled = false;
        }

        public void EnablePrevious()
        {
            btnPrevious.Enabled = true;
        }

        public void DisablePrevious()
        {
            btnPrevious.Enabled = false;
        }

        public void EnableCancel()
        {
            EnableCancel(WizardCancelText.Cancel);
        }

        public void EnableCancel(WizardCancelText text)
        {
            switch (text)
            {
                case WizardCancelText.Close:
                    btnCancel.Text = T._("Close");
                    break;
                case WizardCancelText.Quit:
                    btnCancel.Text = T._("Quit");
                    break;
                default:
                    btnCancel.Text = T._("Cancel");
                    break;
            }
            btnCancel.Enabled = true;
        }

        public void DisableCancel()
        {
            btnCancel.Enabled = false;
        }
    }
}
