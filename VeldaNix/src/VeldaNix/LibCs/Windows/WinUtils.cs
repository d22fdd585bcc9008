using System.Windows.Forms;

namespace VeldaNix.LibCs.Windows
{
    public static class WinUtils
    {
        /// <summary>
        /// A plain message box with the application's name as its title.
        /// </summary>
        public static void ShowMessage(string text)
        {
            MessageBox.Show(text, AppInfo.Name);
        }
    }
}
