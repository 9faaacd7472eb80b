/*
 * Reads the device's host, port and Modbus address from text boxes and, for each button, either
 * opens the update wizard with them or sends one command over a new ModbusTCPMaster connection.
 * ReadConnection must succeed first, because it fills the ip, port and address fields that
 * SendCommand and the Do methods read. SendCommand opens the connection, runs the lambda it is
 * given, disconnects, and reports the outcome in a message box unless silent.
 */
using System;
using System.Windows.Forms;

namespace SedonaUpdater
{
    /// <summary>
    /// Main window: the connection to the device and the commands sent to it. Installer calls
    /// DoReloadFirmware and DoRebootDevice from its worker thread, so those use only the fields
    /// read from the controls by the last button click.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// Written only by ReadConnection. A failed read can still change these fields, because ip
        /// is set before any check and TryParse leaves port or address at 0 when it fails.
        /// </summary>
        private string ip;
        private ushort port;
        private byte address;
        /// <summary>
        /// Transaction number of the next request. Each command uses it and then post-increments
        /// it, so this ushort goes from 65535 back to 0 in the default unchecked context.
        /// </summary>
        private ushort tr_id = 0;
        private Label lbl_Ip;
        private TextBox txt_Ip;
        private Label lbl_Port;
        private TextBox txt_Port;
        private Label lbl_Address;
        private TextBox txt_Address;
        private Button btn_UpdateFirmware;
        private Button btn_ReloadFirmware;
        private Button btn_Reboot;
        private Button btn_DefaultSettings;
        private Button btn_Format;
        private System.ComponentModel.IContainer components = null;

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reads the connection fields. An empty or unreadable value is named in a message and
        /// false is returned.
        /// </summary>
        private bool ReadConnection()
        {
            ip = txt_Ip.Text.Trim();
            string error = null;
            // The checks stop at the first failure, in the order host, port, address, so an empty
            // host with a port of "x" names only the host.
            if (ip.Length == 0)
                error = "Enter the IP address or host name of the device.";
            else if (!ushort.TryParse(txt_Port.Text, out port))
                error = "The port must be a number from 0 to 65535.";
            else if (!byte.TryParse(txt_Address.Text, out address))
                error = "The Modbus address must be a number from 0 to 255.";
            if (error != null)
            {
                MessageBox.Show(error, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Connects, sends one command and disconnects. command returns whether the device
        /// answered. Unless silent, a message tells the result.
        /// </summary>
        private void SendCommand(Func<ModbusTCPMaster, bool> command, bool silent, string done)
        {
            string result;
            ModbusTCPMaster mBusTcpMaster;
            try
            {
                // Any exception from the constructor, such as the SocketException when nothing
                // listens on the port, becomes null here, so it is reported as a failed connect.
                mBusTcpMaster = new ModbusTCPMaster(ip, port);
            }
            catch
            {
                mBusTcpMaster = null;
            }

            if (mBusTcpMaster == null)
            {
                result = String.Format("Could not connect to {0}:{1}.", ip, port);
            }
            else
            {
                result = command(mBusTcpMaster) ? done : "The device did not reply.";
                mBusTcpMaster.disconnect();
            }

            if (!silent)
            {
                // The icon depends on whether result equals done, so the success text passed in
                // must differ from both failure texts.
                MessageBox.Show(result, "Sedona Updater", MessageBoxButtons.OK, result == done ? MessageBoxIcon.Information : MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Sets regfile 0 to 1: the device reloads its firmware from the uploaded firmware.bin
        /// and restarts.
        /// </summary>
        public void DoReloadFirmware(bool silent)
        {
            SendCommand(m => m.FC_SFAR_CMD_WriteToREGFILE(tr_id++, address, 0, 1) != null, silent, "Firmware reloaded.");
        }

        /// <summary>The reset gets no reply, so only a failed connect is reported.</summary>
        public void DoRebootDevice(bool silent)
        {
            SendCommand(m => { m.FC_SFAR_CMD_Reset(tr_id++, address); return true; }, silent, "Device rebooted.");
        }

        private void btn_UpdateFirmware_Click(object sender, EventArgs e)
        {
            if (ReadConnection())
            {
                // ShowDialog blocks this handler until the wizard closes, and the using block then
                // disposes the wizard, because a form shown modally is not disposed when it
                // closes.
                using (UpdateWizardForm wizard = new UpdateWizardForm(ip, port, address))
                {
                    wizard.ShowDialog(this);
                }
            }
        }

        private void btn_ReloadFirmware_Click(object sender, EventArgs e)
        {
            if (ReadConnection()) DoReloadFirmware(false);
        }

        private void btn_Reboot_Click(object sender, EventArgs e)
        {
            if (ReadConnection()) DoRebootDevice(false);
        }

        private void btn_DefaultSettings_Click(object sender, EventArgs e)
        {
            if (ReadConnection()) SendCommand(m => m.FC_SFAR_CMD_DefSet(tr_id++, address) != null, false, "Default settings restored.");
        }

        private void btn_Format_Click(object sender, EventArgs e)
        {
            if (ReadConnection()) SendCommand(m => m.FC_SFAR_CMD_FORMAT(tr_id++, address) != null, false, "File system formatted.");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Designer layout. txt_Port starts at 502 and txt_Address at 1, and ReadConnection accepts
        /// both, so only the host must be typed before a command can go out.
        /// </summary>
        private void InitializeComponent()
        {
            this.lbl_Ip = new System.Windows.Forms.Label();
            this.txt_Ip = new System.Windows.Forms.TextBox();
            this.lbl_Port = new System.Windows.Forms.Label();
            this.txt_Port = new System.Windows.Forms.TextBox();
            this.lbl_Address = new System.Windows.Forms.Label();
            this.txt_Address = new System.Windows.Forms.TextBox();
            this.btn_UpdateFirmware = new System.Windows.Forms.Button();
            this.btn_ReloadFirmware = new System.Windows.Forms.Button();
            this.btn_Reboot = new System.Windows.Forms.Button();
            this.btn_DefaultSettings = new System.Windows.Forms.Button();
            this.btn_Format = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lbl_Ip
            // 
            this.lbl_Ip.AutoSize = true;
            this.lbl_Ip.Location = new System.Drawing.Point(12, 15);
            this.lbl_Ip.Name = "lbl_Ip";
            this.lbl_Ip.Size = new System.Drawing.Size(124, 13);
            this.lbl_Ip.TabIndex = 0;
            this.lbl_Ip.Text = "IP address or host name:";
            // 
            // txt_Ip
            // 
            this.txt_Ip.Location = new System.Drawing.Point(160, 12);
            this.txt_Ip.Name = "txt_Ip";
            this.txt_Ip.Size = new System.Drawing.Size(150, 20);
            this.txt_Ip.TabIndex = 1;
            // 
            // lbl_Port
            // 
            this.lbl_Port.AutoSize = true;
            this.lbl_Port.Location = new System.Drawing.Point(12, 41);
            this.lbl_Port.Name = "lbl_Port";
            this.lbl_Port.Size = new System.Drawing.Size(29, 13);
            this.lbl_Port.TabIndex = 2;
            this.lbl_Port.Text = "Port:";
            // 
            // txt_Port
            // 
            this.txt_Port.Location = new System.Drawing.Point(160, 38);
            this.txt_Port.Name = "txt_Port";
            this.txt_Port.Size = new System.Drawing.Size(150, 20);
            this.txt_Port.TabIndex = 3;
            this.txt_Port.Text = "502";
            // 
            // lbl_Address
            // 
            this.lbl_Address.AutoSize = true;
            this.lbl_Address.Location = new System.Drawing.Point(12, 67);
            this.lbl_Address.Name = "lbl_Address";
            this.lbl_Address.Size = new System.Drawing.Size(86, 13);
            this.lbl_Address.TabIndex = 4;
            this.lbl_Address.Text = "Modbus address:";
            // 
            // txt_Address
            // 
            this.txt_Address.Location = new System.Drawing.Point(160, 64);
            this.txt_Address.Name = "txt_Address";
            this.txt_Address.Size = new System.Drawing.Size(150, 20);
            this.txt_Address.TabIndex = 5;
            this.txt_Address.Text = "1";
            // 
            // btn_UpdateFirmware
            // 
            this.btn_UpdateFirmware.Location = new System.Drawing.Point(12, 100);
            this.btn_UpdateFirmware.Name = "btn_UpdateFirmware";
            this.btn_UpdateFirmware.Size = new System.Drawing.Size(145, 23);
            this.btn_UpdateFirmware.TabIndex = 6;
            this.btn_UpdateFirmware.Text = "Update firmware...";
            this.btn_UpdateFirmware.UseVisualStyleBackColor = true;
            this.btn_UpdateFirmware.Click += new System.EventHandler(this.btn_UpdateFirmware_Click);
            // 
            // btn_ReloadFirmware
            // 
            this.btn_ReloadFirmware.Location = new System.Drawing.Point(165, 100);
            this.btn_ReloadFirmware.Name = "btn_ReloadFirmware";
            this.btn_ReloadFirmware.Size = new System.Drawing.Size(145, 23);
            this.btn_ReloadFirmware.TabIndex = 7;
            this.btn_ReloadFirmware.Text = "Reload firmware";
            this.btn_ReloadFirmware.UseVisualStyleBackColor = true;
            this.btn_ReloadFirmware.Click += new System.EventHandler(this.btn_ReloadFirmware_Click);
            // 
            // btn_Reboot
            // 
            this.btn_Reboot.Location = new System.Drawing.Point(12, 129);
            this.btn_Reboot.Name = "btn_Reboot";
            this.btn_Reboot.Size = new System.Drawing.Size(145, 23);
            this.btn_Reboot.TabIndex = 8;
            this.btn_Reboot.Text = "Reboot device";
            this.btn_Reboot.UseVisualStyleBackColor = true;
            this.btn_Reboot.Click += new System.EventHandler(this.btn_Reboot_Click);
            // 
            // btn_DefaultSettings
            // 
            this.btn_DefaultSettings.Location = new System.Drawing.Point(165, 129);
            this.btn_DefaultSettings.Name = "btn_DefaultSettings";
            this.btn_DefaultSettings.Size = new System.Drawing.Size(145, 23);
            this.btn_DefaultSettings.TabIndex = 9;
            this.btn_DefaultSettings.Text = "Default settings";
            this.btn_DefaultSettings.UseVisualStyleBackColor = true;
            this.btn_DefaultSettings.Click += new System.EventHandler(this.btn_DefaultSettings_Click);
            // 
            // btn_Format
            // 
            this.btn_Format.Location = new System.Drawing.Point(12, 158);
            this.btn_Format.Name = "btn_Format";
            this.btn_Format.Size = new System.Drawing.Size(145, 23);
            this.btn_Format.TabIndex = 10;
            this.btn_Format.Text = "Format";
            this.btn_Format.UseVisualStyleBackColor = true;
            this.btn_Format.Click += new System.EventHandler(this.btn_Format_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(322, 193);
            this.Controls.Add(this.lbl_Ip);
            this.Controls.Add(this.txt_Ip);
            this.Controls.Add(this.lbl_Port);
            this.Controls.Add(this.txt_Port);
            this.Controls.Add(this.lbl_Address);
            this.Controls.Add(this.txt_Address);
            this.Controls.Add(this.btn_UpdateFirmware);
            this.Controls.Add(this.btn_ReloadFirmware);
            this.Controls.Add(this.btn_Reboot);
            this.Controls.Add(this.btn_DefaultSettings);
            this.Controls.Add(this.btn_Format);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.Text = "Sedona Updater";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
