namespace VeldaNix.LibCs.Windows.Forms
{
    /// <summary>
    /// Caption of the wizard's Next button.
    /// </summary>
    public enum WizardNextText
    {
        Next,
        Done
    }

    /// <summary>
    /// Caption of the wizard's Cancel button.
    /// </summary>
    public enum WizardCancelText
    {
        Cancel,
        Close,
        Quit
    }

    /// <summary>
    /// A page's answer when the user asks to leave the wizard.
    /// </summary>
    public enum WizardCancelAccept
    {
        Accept,
        Refuse
    }

    /// <summary>
    /// A page of a wizard: a Form that the WizardParent shows in its content area, one page at a
    /// time. The parent asks the page before it follows any of its buttons.
    /// </summary>
    public interface WizardChild
    {
        /// <summary>
        /// Stores the parent and hands the page form to it (WizardParent.WizardizeChildForm).
        /// </summary>
        void WizardizeChild(WizardParent wizard);

        void AddNext(WizardChild next);

        /// <summary>
        /// The page that follows this one, or null when there is none.
        /// </summary>
        WizardChild GetNext();

        string GetTitle();
        string GetSubtitle();

        /// <summary>
        /// The page is entered; data is the object shared by every page of the wizard.
        /// </summary>
        void Appear(object data);
        void Disappear();

        void PreviousClicked(ref bool accept);
        void NextClicked(ref bool accept);
        void CancelClicked(ref WizardCancelAccept accept);
    }
}
