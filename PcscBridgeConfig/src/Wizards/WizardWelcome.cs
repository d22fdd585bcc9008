/*
 * The wizard page where the user picks how a new device is reached: network with automatic or
 * manual setup, BLE, or expert mode. WizardizeChild must run first, because Appear and UpdateState
 * call the parent to toggle the Cancel, Previous and Next buttons. Appear stores the shared Data
 * object and restores an earlier choice from its WizardMode. GetNext then turns the checked
 * buttons into a Mode, writes the matching LinkType into that Data and returns the registered page
 * for that mode.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows.Forms;


namespace PcscBridgeConfig.Wizards
{
    public partial class WizardWelcome : Form, WizardChild
    {
        /// <summary>
        /// Shared wizard state. It stays null until Appear casts and stores it, so GetNext must not
        /// run before Appear.
        /// </summary>
        WizardAddDevice.Data Data;
        WizardParent Wizard;

        /// <summary>
        /// Candidate next pages added through AddNext. GetNext returns the first one whose type
        /// matches the chosen mode.
        /// </summary>
        List<WizardChild> Nexts = new List<WizardChild>();

        public WizardWelcome()
        {
            InitializeComponent();
        }

        public void WizardizeChild(WizardParent Wizard)
        {
            this.Wizard = Wizard;
            this.Wizard.WizardizeChildForm(this);
        }

        public void AddNext(WizardChild next)
        {
            Nexts.Add(next);
        }

        private WizardChild GetNext(WizardAddDevice.Mode mode)
        {
            // LinkType is written before the search, so it changes even when no matching page was
            // registered. Mode.None matches no case, returns null and leaves LinkType unchanged.
            switch(mode)
            {
                case WizardAddDevice.Mode.NetworkAuto:
                    Data.LinkType = "TcpClient";
                    foreach (WizardChild next in Nexts)
                    {
                        if (next is WizardNetworkAuto)
                            return next;
                    }
                    break;
                case WizardAddDevice.Mode.NetworkManual:
                    Data.LinkType = "TcpClient";
                    foreach (WizardChild next in Nexts)
                    {
                        if (next is WizardNetworkManual)
                            return next;
                    }
                    break;
                case WizardAddDevice.Mode.BLE:
                    Data.LinkType = "BleClient";
                    foreach (WizardChild next in Nexts)
                    {
                        if (next is WizardBleAuto)
                            return next;
                    }
                    break;
                case WizardAddDevice.Mode.Expert:
                    Data.LinkType = "Custom";
                    foreach (WizardChild next in Nexts)
                    {
                        if (next is WizardExpert)
                            return next;
                    }
                    break;
            }
            return null;
        }

        public WizardChild GetNext()
        {
            WizardAddDevice.Mode mode = WizardAddDevice.Mode.None;

            // rbNetworkAuto and rbNetworkManual sit inside panel1, so they form their own radio
            // group and can stay checked while another top-level option is chosen. Testing
            // rbNetworkGroup first makes such a stale sub-choice count for nothing. With the group
            // checked but no sub-choice, mode stays None and null is returned.
            if(rbNetworkGroup.Checked )
            {
                if (rbNetworkAuto.Checked)
                {
                    mode = WizardAddDevice.Mode.NetworkAuto;
                }
                else if (rbNetworkManual.Checked)
                {
                    mode = WizardAddDevice.Mode.NetworkManual;
                }
            }
            else if (rbBLE.Checked)
            {
                mode = WizardAddDevice.Mode.BLE;
            }
            else if (rbExpert.Checked)
            {
                mode = WizardAddDevice.Mode.Expert;
            }

            return GetNext(mode);
        }

        public string GetTitle()
        {
            return T._("Welcome to the device installation wizard");
        }

        public string GetSubtitle()
        {
            return T._("This wizard will help you install a new remote device as a local PC/SC reader onto to this computer. Before proceeding, make your the device is powered and connected to the network.");
        }

        public void Disappear()
        {
            Visible = false;
        }

        public void Appear(object data)
        {
            Data = (WizardAddDevice.Data)data;
            // The expert option is shown and usable only when Data.LicenseOpen is true.
            rbExpert.Enabled = rbExpert.Visible = lbExpert.Visible = Data.LicenseOpen;

            Visible = true;

            Wizard.EnableCancel();
            Wizard.DisablePrevious();

            // Setting Checked raises CheckedChanged, and so runs UpdateState, only when the value
            // actually changes. The explicit EnableNext in each named case covers a button that
            // was already checked. BLE and Expert clear the network sub-choices, which belong to
            // the separate panel group and would otherwise keep their old state.
            switch(Data.WizardMode)
            {
                default:
                    UpdateState();
                    break;
                case WizardAddDevice.Mode.NetworkAuto:
                    rbNetworkGroup.Checked = true;
                    rbNetworkAuto.Checked = true;
                    Wizard.EnableNext();
                    break;
                case WizardAddDevice.Mode.NetworkManual:
                    rbNetworkGroup.Checked = true;
                    rbNetworkManual.Checked = true;
                    Wizard.EnableNext();
                    break;
                case WizardAddDevice.Mode.BLE:
                    rbBLE.Checked = true;
                    rbNetworkAuto.Checked = false;
                    rbNetworkManual.Checked = false;
                    Wizard.EnableNext();
                    break;
                case WizardAddDevice.Mode.Expert:
                    rbExpert.Checked = true;
                    rbNetworkAuto.Checked = false;
                    rbNetworkManual.Checked = false;
                    Wizard.EnableNext();
                    break;
            }
        }

        public void PreviousClicked(ref bool Accept)
        {
            Accept = true;
        }

        public void NextClicked(ref bool Accept)
        {
            Accept = true;
        }

        public void CancelClicked(ref WizardCancelAccept Accept)
        {
            Accept = WizardCancelAccept.Accept;
        }

        private void UpdateState()
        {
            if( rbNetworkGroup.Checked )
            {
                rbNetworkAuto.Enabled = true;
                lbNetworkAuto.Enabled = true;
                rbNetworkManual.Enabled = true;
                lbNetworkManual.Enabled = true;

                // Example: the network group is checked but neither Auto nor Manual is, so Next
                // stays disabled until a sub-choice is made.
                if (rbNetworkAuto.Checked || rbNetworkManual.Checked)
                    Wizard.EnableNext();
                else
                    Wizard.DisableNext();
                return;
            }

            // Outside the network group the sub-choices are greyed out but keep their Checked
            // state.
            rbNetworkAuto.Enabled = false;
            lbNetworkAuto.Enabled = false;
            rbNetworkManual.Enabled = false;
            lbNetworkManual.Enabled = false;

            if(rbBLE.Checked)
            {
                Wizard.EnableNext();
                return;
            }
            if (rbExpert.Checked)
            {
                Wizard.EnableNext();
                return;
            }

            // Reached when no top-level option is checked, for example on first display with
            // nothing preselected.
            Wizard.DisableNext();
        }

        /// <summary>
        /// Wired to the three top-level buttons, while rbNetwork_CheckedChanged serves the two
        /// panel buttons. Both recompute the whole state.
        /// </summary>
        private void rbGroup_CheckedChanged(object sender, EventArgs e)
        {
            UpdateState();
        }

        private void rbNetwork_CheckedChanged(object sender, EventArgs e)
        {
            UpdateState();
        }
    }
}
