/*
 * Checks that Program.SetLanguage switches both the catalogue messages returned by T._ and the
 * texts of a wizard form, and that switching back to English restores the neutral texts. The
 * thread's UI culture is saved and put back in a finally block, so the test leaves the culture as
 * it found it.
 */
using System.Globalization;
using System.Threading;
using PcscBridgeConfig;
using PcscBridgeConfig.Wizards;
using VeldaNix.LibCs;
using Xunit;

namespace PcscBridge.Tests
{
    public class LanguageTests
    {
        private static string WelcomeLabel()
        {
            // The page is built and disposed on each call, so its label shows the texts of the
            // language set at that moment. Find searches child controls too and takes the first
            // match.
            using (var page = new WizardWelcome())
                return page.Controls.Find("lbBLE", true)[0].Text;
        }

        /// <summary>
        /// --lang: the messages come from the catalogues in out/locale/fr/, the forms' texts from
        /// the French satellite; back in English both are the neutral texts again.
        /// </summary>
        [Fact]
        public void SetLanguageSwitchesMessagesAndForms()
        {
            // Kept so that the finally block can restore it even when an assertion fails.
            CultureInfo ui = Thread.CurrentThread.CurrentUICulture;
            try
            {
                // SetLanguage returns the language it set, which the test compares with the one
                // requested.
                Assert.Equal("fr", Program.SetLanguage("fr"));
                Assert.Equal("Dossier non valide", T._("Invalid directory"));
                Assert.Equal("L'assistant recherche les lecteurs Bluetooth VeldaNix à portée de cet ordinateur et en dresse la liste.", WelcomeLabel());

                Assert.Equal("en", Program.SetLanguage("en"));
                Assert.Equal("Invalid directory", T._("Invalid directory"));
                Assert.Equal("The wizard looks for VeldaNix Bluetooth readers in range of this computer and lists them.", WelcomeLabel());
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = ui;
            }
        }
    }
}
