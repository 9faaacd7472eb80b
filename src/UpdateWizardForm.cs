/*
 * Collects what to upload, the local file paths and the firmware version expected afterwards. On
 * Next it opens Installer modally with these and the connection it received from Form1, then
 * closes itself. Only two things are checked: that at least one option is ticked and that the
 * version parses. The paths pass on as typed, including those of an unticked option.
 */
using System;
using System.Windows.Forms;

namespace SedonaUpdater
{
    /// <summary>
    /// First form of the upload wizard: what to upload and the firmware version the device must
    /// report afterwards. Next hands them on to Installer.
    /// </summary>
    public class UpdateWizardForm : Form
    {
        /// <summary>What Installer uploads, and from which local files.</summary>
        public class UploadParameters
        {
            public bool sendFirmware;
            public bool sendAppAndKits;
            public string firmwarePath;
            public string appSabPath;
            public string kitsScodePath;
        }

        /// <summary>
        /// Passed on unchanged to Installer.
        /// </summary>
        private string ip;
        private ushort port;
        private byte address;
        private CheckBox chk_Firmware;
        private Label lbl_FirmwarePath;
        private TextBox txt_FirmwarePath;
        private CheckBox chk_AppAndKits;
        private Label lbl_AppSabPath;
        private TextBox txt_AppSabPath;
        private Label lbl_KitsScodePath;
        private TextBox txt_KitsScodePath;
        private Label lbl_Version;
        private TextBox txt_Version;
        private Button btn_Next;
        private Button btn_Close;
        private System.ComponentModel.IContainer components = null;

        public UpdateWizardForm(string ip, ushort port, byte address)
        {
            InitializeComponent();
            this.ip = ip;
            this.port = port;
            this.address = address;
        }

        private void btn_Next_Click(object sender, EventArgs e)
        {
            Version version;
            // With both boxes unticked, the wizard stays open and nothing is sent.
            if (!chk_Firmware.Checked && !chk_AppAndKits.Checked)
            {
                MessageBox.Show("Choose the firmware, the default app and kits, or both.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            // Version.TryParse needs at least a major and a minor part: "2.3" passes, while "2"
            // and "two" fail.
            if (!Version.TryParse(txt_Version.Text, out version))
            {
                MessageBox.Show("Enter the firmware version the device must report, for example 2.3.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            UploadParameters up = new UploadParameters();
            up.sendFirmware = chk_Firmware.Checked;
            up.sendAppAndKits = chk_AppAndKits.Checked;
            up.firmwarePath = txt_FirmwarePath.Text;
            up.appSabPath = txt_AppSabPath.Text;
            up.kitsScodePath = txt_KitsScodePath.Text;
            // ShowDialog blocks until Installer closes, and the using block then disposes it,
            // because a modal form is not disposed when it closes.
            using (Installer installer = new Installer(ip, port, address, version, up))
            {
                installer.ShowDialog(this);
            }
            // The wizard closes whatever the upload's outcome, which returns the user to the main
            // window.
            Close();
        }

        private void btn_Close_Click(object sender, EventArgs e)
        {
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.chk_Firmware = new System.Windows.Forms.CheckBox();
            this.lbl_FirmwarePath = new System.Windows.Forms.Label();
            this.txt_FirmwarePath = new System.Windows.Forms.TextBox();
            this.chk_AppAndKits = new System.Windows.Forms.CheckBox();
            this.lbl_AppSabPath = new System.Windows.Forms.Label();
            this.txt_AppSabPath = new System.Windows.Forms.TextBox();
            this.lbl_KitsScodePath = new System.Windows.Forms.Label();
            this.txt_KitsScodePath = new System.Windows.Forms.TextBox();
            this.lbl_Version = new System.Windows.Forms.Label();
            this.txt_Version = new System.Windows.Forms.TextBox();
            this.btn_Next = new System.Windows.Forms.Button();
            this.btn_Close = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // chk_Firmware
            // 
            this.chk_Firmware.AutoSize = true;
            this.chk_Firmware.Checked = true;
            this.chk_Firmware.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chk_Firmware.Location = new System.Drawing.Point(12, 12);
            this.chk_Firmware.Name = "chk_Firmware";
            this.chk_Firmware.Size = new System.Drawing.Size(101, 17);
            this.chk_Firmware.TabIndex = 0;
            this.chk_Firmware.Text = "Upload firmware";
            this.chk_Firmware.UseVisualStyleBackColor = true;
            // 
            // lbl_FirmwarePath
            // 
            this.lbl_FirmwarePath.AutoSize = true;
            this.lbl_FirmwarePath.Location = new System.Drawing.Point(30, 38);
            this.lbl_FirmwarePath.Name = "lbl_FirmwarePath";
            this.lbl_FirmwarePath.Size = new System.Drawing.Size(63, 13);
            this.lbl_FirmwarePath.TabIndex = 1;
            this.lbl_FirmwarePath.Text = "firmware.bin:";
            // 
            // txt_FirmwarePath
            // 
            this.txt_FirmwarePath.Location = new System.Drawing.Point(130, 35);
            this.txt_FirmwarePath.Name = "txt_FirmwarePath";
            this.txt_FirmwarePath.Size = new System.Drawing.Size(300, 20);
            this.txt_FirmwarePath.TabIndex = 2;
            // 
            // chk_AppAndKits
            // 
            this.chk_AppAndKits.AutoSize = true;
            this.chk_AppAndKits.Location = new System.Drawing.Point(12, 68);
            this.chk_AppAndKits.Name = "chk_AppAndKits";
            this.chk_AppAndKits.Size = new System.Drawing.Size(170, 17);
            this.chk_AppAndKits.TabIndex = 3;
            this.chk_AppAndKits.Text = "Upload default app and kits";
            this.chk_AppAndKits.UseVisualStyleBackColor = true;
            // 
            // lbl_AppSabPath
            // 
            this.lbl_AppSabPath.AutoSize = true;
            this.lbl_AppSabPath.Location = new System.Drawing.Point(30, 94);
            this.lbl_AppSabPath.Name = "lbl_AppSabPath";
            this.lbl_AppSabPath.Size = new System.Drawing.Size(46, 13);
            this.lbl_AppSabPath.TabIndex = 4;
            this.lbl_AppSabPath.Text = "app.sab:";
            // 
            // txt_AppSabPath
            // 
            this.txt_AppSabPath.Location = new System.Drawing.Point(130, 91);
            this.txt_AppSabPath.Name = "txt_AppSabPath";
            this.txt_AppSabPath.Size = new System.Drawing.Size(300, 20);
            this.txt_AppSabPath.TabIndex = 5;
            // 
            // lbl_KitsScodePath
            // 
            this.lbl_KitsScodePath.AutoSize = true;
            this.lbl_KitsScodePath.Location = new System.Drawing.Point(30, 120);
            this.lbl_KitsScodePath.Name = "lbl_KitsScodePath";
            this.lbl_KitsScodePath.Size = new System.Drawing.Size(59, 13);
            this.lbl_KitsScodePath.TabIndex = 6;
            this.lbl_KitsScodePath.Text = "kits.scode:";
            // 
            // txt_KitsScodePath
            // 
            this.txt_KitsScodePath.Location = new System.Drawing.Point(130, 117);
            this.txt_KitsScodePath.Name = "txt_KitsScodePath";
            this.txt_KitsScodePath.Size = new System.Drawing.Size(300, 20);
            this.txt_KitsScodePath.TabIndex = 7;
            // 
            // lbl_Version
            // 
            this.lbl_Version.AutoSize = true;
            this.lbl_Version.Location = new System.Drawing.Point(12, 156);
            this.lbl_Version.Name = "lbl_Version";
            this.lbl_Version.Size = new System.Drawing.Size(112, 13);
            this.lbl_Version.TabIndex = 8;
            this.lbl_Version.Text = "Firmware version after:";
            // 
            // txt_Version
            // 
            this.txt_Version.Location = new System.Drawing.Point(130, 153);
            this.txt_Version.Name = "txt_Version";
            this.txt_Version.Size = new System.Drawing.Size(60, 20);
            this.txt_Version.TabIndex = 9;
            // 
            // btn_Next
            // 
            this.btn_Next.Location = new System.Drawing.Point(274, 190);
            this.btn_Next.Name = "btn_Next";
            this.btn_Next.Size = new System.Drawing.Size(75, 23);
            this.btn_Next.TabIndex = 10;
            this.btn_Next.Text = "Next";
            this.btn_Next.UseVisualStyleBackColor = true;
            this.btn_Next.Click += new System.EventHandler(this.btn_Next_Click);
            // 
            // btn_Close
            // 
            this.btn_Close.Location = new System.Drawing.Point(355, 190);
            this.btn_Close.Name = "btn_Close";
            this.btn_Close.Size = new System.Drawing.Size(75, 23);
            this.btn_Close.TabIndex = 11;
            this.btn_Close.Text = "Close";
            this.btn_Close.UseVisualStyleBackColor = true;
            this.btn_Close.Click += new System.EventHandler(this.btn_Close_Click);
            // 
            // UpdateWizardForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(442, 225);
            this.Controls.Add(this.chk_Firmware);
            this.Controls.Add(this.lbl_FirmwarePath);
            this.Controls.Add(this.txt_FirmwarePath);
            this.Controls.Add(this.chk_AppAndKits);
            this.Controls.Add(this.lbl_AppSabPath);
            this.Controls.Add(this.txt_AppSabPath);
            this.Controls.Add(this.lbl_KitsScodePath);
            this.Controls.Add(this.txt_KitsScodePath);
            this.Controls.Add(this.lbl_Version);
            this.Controls.Add(this.txt_Version);
            this.Controls.Add(this.btn_Next);
            this.Controls.Add(this.btn_Close);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "UpdateWizardForm";
            this.Text = "Update firmware";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
