/*
 * Shows a dialog where the user reads this machine's ID and a license request, pastes a license
 * string and has it checked. The constructor keeps the caller's BridgeConfig and builds the
 * controls. When the form is shown, the machine ID is read and a request is created only if the
 * config has none. Verification calls License.Verify and reports the result; on a free or full
 * license it writes the string into the same config object and closes the form.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using VeldaNix.PCSC.Bridge.Config;
using VeldaNix.PCSC.Bridge;
using License = VeldaNix.PCSC.Bridge.License;

namespace PcscBridgeTray
{
    /// <summary>
    /// PcscBridgeLicenseForm draws a dialog-box which allows the user to enter the license string once purchased.
    /// </summary>
    public class PcscBridgeLicenseForm : Form
    {
        /// <summary>
        /// Shared with the caller: the handlers write LicenceRequest and, after a successful check,
        /// LicenceString into this object.
        /// </summary>
        private BridgeConfig config;

        private IContainer components;
        private Panel pLeft;
        private Panel pImage;
        private PictureBox imgWizard;
        private Label lbSubTitle;
        private Label lbTitle;
        private Panel pBottom;
        private Panel pButtons;
        private Button btnClose;
        private Label label1;
        private Label label2;
        private Label label3;
        private Label label4;
        private Label label5;
        private TextBox eMachineId;
        private TextBox eLicenseRequest;
        private TextBox eLicenseString;
        private Button btnCreateLicenseRequest;
        private Button btnVerifyLicenseString;

        /// <summary>
        /// Creates an instance of the PcscBridgeLicenseForm object
        /// </summary>
        public PcscBridgeLicenseForm(BridgeConfig config)
        {
            // Keeps the dialog above other windows, including the tray application's own.
            this.TopMost = true;
            this.config = config;

            InitializeComponent();
        }

        private void PcscBridgeLicenseForm_Shown(object sender, EventArgs e)
        {
            eMachineId.Text = License.ReadMachineId();
            // An existing request is reused, so reopening the dialog shows the same request again;
            // a new one is generated only when the stored value is null or empty.
            if (string.IsNullOrEmpty(config.LicenceRequest))
            {
                config.LicenceRequest = License.CreateMachineLicenseRequestAsString();
            }
            eLicenseRequest.Text = config.LicenceRequest;
        }

        private void btnCreateLicenseRequest_Click(object sender, EventArgs e)
        {
            // Replaces the stored request every time the button is pressed, so the previous
            // request is no longer kept in config.
            config.LicenceRequest = License.CreateMachineLicenseRequestAsString();
            eLicenseRequest.Text = config.LicenceRequest;
        }

        private void btnVerifyLicenseString_Click(object sender, EventArgs e)
        {
            License.VerifyE lok;
            string reason;

            // Verify fills reason, which the error messages below insert at {0}.
            lok = License.Verify(eLicenseString.Text, out reason);
            var licenseOk = false;

            // Only the two accepted results (FreeLicense, FullLicense) set licenseOk. Any other result, including one
            // not listed here, shows its message or nothing and leaves the dialog open.
            switch (lok)
            {
                case License.VerifyE.InvalidString:
                    MessageBox.Show(
                        this,
                        VeldaNix.LibCs.T._("The license string you have entered can't be processed ({0}).", reason) + "\n" +
						VeldaNix.LibCs.T._("Please verify that the license string match the machine ID and license request that you have transmitted to VeldaNix."),
						VeldaNix.LibCs.T._("Invalid license string"), 
                        MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    break;
                case License.VerifyE.Corrupt:
                    MessageBox.Show(
                        this,
                        VeldaNix.LibCs.T._("The license Library is not able to parse the license string ({0}).", reason) + "\n" +
                        VeldaNix.LibCs.T._("Please get an updated version of the software."),
						VeldaNix.LibCs.T._("Invalid license string"), 
                        MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    break;
                case License.VerifyE.Invalid:
                    MessageBox.Show(
                        this,
						VeldaNix.LibCs.T._("The license string you have entered is invalid ({0}).", reason) + "\n" +
						VeldaNix.LibCs.T._("Please verify that the license string match the machine ID and license request that you have transmitted to VeldaNix for this very software."),
						VeldaNix.LibCs.T._("Invalid license string"), 
                        MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    break;
				case License.VerifyE.FreeLicense:
					MessageBox.Show(
						this,
						VeldaNix.LibCs.T._("Thanks for registering this software.") + "\n" +
						VeldaNix.LibCs.T._("License type is: {0}", VeldaNix.LibCs.T._("Free")),
						VeldaNix.LibCs.T._("License accepted"), 
						MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);

					licenseOk = true;

					break;
				case License.VerifyE.FullLicense:
                    MessageBox.Show(
                        this,
						VeldaNix.LibCs.T._("Thanks for registering this software.") + "\n" +
						VeldaNix.LibCs.T._("License type is: {0}", VeldaNix.LibCs.T._("Open")),
						VeldaNix.LibCs.T._("License accepted"), 
                        MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);

					licenseOk = true;

					break;
            }

			if (licenseOk)
            {
                // Only text that passed verification reaches config; on every other result
                // LicenceString keeps its old value and the dialog stays open.
                config.LicenceString = eLicenseString.Text;
                Close();
            }
        }

        private void eLicenseString_TextChanged(object sender, EventArgs e)
        {
            // Only an empty string disables the button, so whitespace-only input can still be
            // verified. This runs only on edits, so before the first edit the button keeps
            // whatever state InitializeComponent leaves it in.
            btnVerifyLicenseString.Enabled = (eLicenseString.Text != "") ? true : false;
        }

        protected override void Dispose(bool disposing)
        {
            // Frees the designer container only on an explicit Dispose, not when called from the
            // finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sizes, positions and texts come from the form's resources through ApplyResources, keyed
        /// by each control's name. The event handlers are wired here. With ControlBox off, the
        /// dialog closes through btnClose, whose DialogResult is Cancel, or through a successful
        /// verification.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(PcscBridgeLicenseForm));
            this.pLeft = new Panel();
            this.pImage = new Panel();
            this.lbSubTitle = new Label();
            this.lbTitle = new Label();
            this.pBottom = new Panel();
            this.pButtons = new Panel();
            this.btnClose = new Button();
            this.label1 = new Label();
            this.label2 = new Label();
            this.label3 = new Label();
            this.label4 = new Label();
            this.label5 = new Label();
            this.eMachineId = new TextBox();
            this.eLicenseRequest = new TextBox();
            this.eLicenseString = new TextBox();
            this.btnCreateLicenseRequest = new Button();
            this.btnVerifyLicenseString = new Button();
            this.imgWizard = new PictureBox();
            this.pLeft.SuspendLayout();
            this.pImage.SuspendLayout();
            this.pBottom.SuspendLayout();
            this.pButtons.SuspendLayout();
            ((ISupportInitialize)(this.imgWizard)).BeginInit();
            this.SuspendLayout();
            // 
            // pLeft
            // 
            resources.ApplyResources(this.pLeft, "pLeft");
            this.pLeft.BackColor = SystemColors.Window;
            this.pLeft.Controls.Add(this.pImage);
            this.pLeft.Controls.Add(this.lbSubTitle);
            this.pLeft.Controls.Add(this.lbTitle);
            this.pLeft.Name = "pLeft";
            // 
            // pImage
            // 
            resources.ApplyResources(this.pImage, "pImage");
            this.pImage.Controls.Add(this.imgWizard);
            this.pImage.Name = "pImage";
            // 
            // lbSubTitle
            // 
            resources.ApplyResources(this.lbSubTitle, "lbSubTitle");
            this.lbSubTitle.Name = "lbSubTitle";
            // 
            // lbTitle
            // 
            resources.ApplyResources(this.lbTitle, "lbTitle");
            this.lbTitle.Name = "lbTitle";
            // 
            // pBottom
            // 
            resources.ApplyResources(this.pBottom, "pBottom");
            this.pBottom.Controls.Add(this.pButtons);
            this.pBottom.Name = "pBottom";
            // 
            // pButtons
            // 
            resources.ApplyResources(this.pButtons, "pButtons");
            this.pButtons.Controls.Add(this.btnClose);
            this.pButtons.Name = "pButtons";
            // 
            // btnClose
            // 
            resources.ApplyResources(this.btnClose, "btnClose");
            this.btnClose.DialogResult = DialogResult.Cancel;
            this.btnClose.Name = "btnClose";
            this.btnClose.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // label5
            // 
            resources.ApplyResources(this.label5, "label5");
            this.label5.Name = "label5";
            // 
            // eMachineId
            // 
            resources.ApplyResources(this.eMachineId, "eMachineId");
            this.eMachineId.Name = "eMachineId";
            this.eMachineId.ReadOnly = true;
            // 
            // eLicenseRequest
            // 
            resources.ApplyResources(this.eLicenseRequest, "eLicenseRequest");
            this.eLicenseRequest.Name = "eLicenseRequest";
            this.eLicenseRequest.ReadOnly = true;
            // 
            // eLicenseString
            // 
            resources.ApplyResources(this.eLicenseString, "eLicenseString");
            this.eLicenseString.Name = "eLicenseString";
            this.eLicenseString.TextChanged += new EventHandler(this.eLicenseString_TextChanged);
            // 
            // btnCreateLicenseRequest
            // 
            resources.ApplyResources(this.btnCreateLicenseRequest, "btnCreateLicenseRequest");
            this.btnCreateLicenseRequest.Name = "btnCreateLicenseRequest";
            this.btnCreateLicenseRequest.UseVisualStyleBackColor = true;
            this.btnCreateLicenseRequest.Click += new EventHandler(this.btnCreateLicenseRequest_Click);
            // 
            // btnVerifyLicenseString
            // 
            resources.ApplyResources(this.btnVerifyLicenseString, "btnVerifyLicenseString");
            this.btnVerifyLicenseString.Name = "btnVerifyLicenseString";
            this.btnVerifyLicenseString.UseVisualStyleBackColor = true;
            this.btnVerifyLicenseString.Click += new EventHandler(this.btnVerifyLicenseString_Click);
            // 
            // imgWizard
            // 
            resources.ApplyResources(this.imgWizard, "imgWizard");
            this.imgWizard.Name = "imgWizard";
            this.imgWizard.TabStop = false;
            // 
            // PcscBridgeLicenseForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ControlBox = false;
            this.Controls.Add(this.btnVerifyLicenseString);
            this.Controls.Add(this.btnCreateLicenseRequest);
            this.Controls.Add(this.eLicenseString);
            this.Controls.Add(this.eLicenseRequest);
            this.Controls.Add(this.eMachineId);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.pBottom);
            this.Controls.Add(this.pLeft);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PcscBridgeLicenseForm";
            this.Shown += new EventHandler(this.PcscBridgeLicenseForm_Shown);
            this.pLeft.ResumeLayout(false);
            this.pImage.ResumeLayout(false);
            this.pBottom.ResumeLayout(false);
            this.pButtons.ResumeLayout(false);
            ((ISupportInitialize)(this.imgWizard)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
