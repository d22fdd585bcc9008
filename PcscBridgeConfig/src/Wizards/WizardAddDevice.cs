/*
 * Builds and runs the add-device wizard as a modal dialog. Run creates one Data object, every page
 * and a single installing page, links the pages into a graph, and starts the wizard on the welcome
 * page with that Data. The Data object is declared outside the dialog's lifetime, so once the form
 * is closed and disposed Run can still read InstallationOk from it and return it.
 */
using System.Collections.Generic;
using System.Windows.Forms;

using VeldaNix.LibCs.Windows.Forms;
using VeldaNix.PCSC.Bridge;
using VeldaNix.PCSC.Bridge.Config;

namespace PcscBridgeConfig.Wizards
{
    /// <summary>
    /// The add-device wizard: Welcome, then the page of the chosen mode, its query page, and the
    /// installing page.
    /// </summary>
    public partial class WizardAddDevice : WizardParent
    {
        public enum Mode
        {
            None,
            NetworkAuto,
            NetworkManual,
            BLE,
            Expert,
            ExpertTcpServer,
            ExpertTcpClient,
            ExpertPipeServer,
            ExpertPipeClient
        }

        /// <summary>
        /// What the pages share: every page gets this object in Appear.
        /// </summary>
        public class Data
        {
            /// <summary>
            /// Starts as None; Run does not set it.
            /// </summary>
            public Mode WizardMode = Mode.None;
            public bool LicenseOpen;
            /// <summary>
            /// Run fills it with a copy of the caller's list, so changes made to it here do not
            /// reach the caller's list.
            /// </summary>
            public List<string> KnownInstanceIds = new List<string>();

            public string LinkType;
            public string Server;
            public int TcpPort;
            public bool ServerOpen;
            public string PipeName;
            public string NdduDeviceType;

            public bool DeviceOk;
            public BridgeEngine.DeviceMetaData DeviceMetaData;
            public string ReaderName;
            public string[] SlotNames;

            /// <summary>
            /// Starts false; Run returns this value once the dialog closes, so false means no page
            /// set it.
            /// </summary>
            public bool InstallationOk;
        }

        public WizardAddDevice()
        {
            InitializeComponent();
            // Hands the designer's content panel, title labels and navigation buttons to the base
            // class; it must follow InitializeComponent, which is what creates them.
            SetWizardControls(pContent, lbTitle, lbSubTitle, btnPrevious, btnNext, btnCancel);
        }

        /// <summary>
        /// Shows the wizard as a modal dialog and tells whether a device was installed. The
        /// dynamic installing page is used only when dynamic instances are enabled and the service
        /// that runs them is up.
        /// </summary>
        public static bool Run(Form owner, BridgeConfig config, bool serviceRunning, List<string> knownInstanceIds, bool licenseOpen)
        {
            Data data = new Data();
            data.LicenseOpen = licenseOpen;
            // AddRange copies the ids one by one, and throws ArgumentNullException when
            // knownInstanceIds is null.
            data.KnownInstanceIds.AddRange(knownInstanceIds);

            // The using disposes the form after ShowDialog returns; data lives outside the block,
            // so its fields stay readable for the return.
            using (WizardAddDevice wizard = new WizardAddDevice())
            {
                WizardWelcome welcome = new WizardWelcome();
                WizardNetworkAuto networkAuto = new WizardNetworkAuto();
                WizardNetworkManual networkManual = new WizardNetworkManual();
                WizardNetworkQuery networkQuery = new WizardNetworkQuery();
                WizardExpert expert = new WizardExpert();
                WizardExpertQuery expertQuery = new WizardExpertQuery();
                WizardBleAuto bleAuto = new WizardBleAuto();
                WizardBluetoothQuery bluetoothQuery = new WizardBluetoothQuery();
                // One installing page object is the shared last step of the network, expert and
                // BLE branches.
                WizardChild installing;
                if (config.DynamicEnabled && serviceRunning)
                    installing = new WizardInstallingDynamic();
                else
                    installing = new WizardInstallingStatic();

                // Every page, the chosen installing page included, is attached to this wizard
                // before any link between pages is made.
                foreach (WizardChild page in new WizardChild[] { welcome, networkAuto, networkManual, networkQuery, expert, expertQuery, bleAuto, bluetoothQuery, installing })
                    page.WizardizeChild(wizard);

                // Welcome links to four mode pages; networkAuto and networkManual both link to the
                // same networkQuery page, and each of the three query pages links to the one
                // installing page.
                welcome.AddNext(networkAuto);
                welcome.AddNext(networkManual);
                welcome.AddNext(expert);
                welcome.AddNext(bleAuto);
                networkAuto.AddNext(networkQuery);
                networkManual.AddNext(networkQuery);
                networkQuery.AddNext(installing);
                expert.AddNext(expertQuery);
                expertQuery.AddNext(installing);
                bleAuto.AddNext(bluetoothQuery);
                bluetoothQuery.AddNext(installing);

                // Start gets the welcome page and the shared data before the dialog is shown.
                wizard.Start(welcome, data);
                wizard.ShowDialog(owner);
            }

            return data.InstallationOk;
        }
    }
}
