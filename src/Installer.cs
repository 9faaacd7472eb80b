/*
 * Uploads firmware and/or the default app.sab and kits.scode files to a device over Modbus TCP,
 * then has the device restart and checks the firmware version it reports. Three stacked panels act
 * as pages: a warning, a progress bar and a result. Next starts the background worker. The worker
 * sends each file through uploadFile, asks the main form to reload or reboot, and calls
 * IsFirmwareProperlyUpdated. The worker writes tr_id, values, deviceFirmwareVersion and the two
 * flags, and ShowLastPage reads them once RunWorkerCompleted fires on the UI thread.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.IO;

namespace SedonaUpdater
{
    public class Installer : Form
    {
        private string ip;
        private ushort port;
        /// <summary>
        /// Unit id placed in every request sent to the device.
        /// </summary>
        private byte address;
        /// <summary>
        /// Expected version; the update counts as successful only if the version read back from the
        /// device equals this.
        /// </summary>
        private Version firmwareForHardware;
        private UpdateWizardForm.UploadParameters up;
        /// <summary>
        /// Shared by every connection this form opens and incremented per request, so each request
        /// carries a new id that WriteData matches against the reply's first two bytes; as a ushort
        /// it wraps to 0 after 65535.
        /// </summary>
        private ushort tr_id = 0;
        /// <summary>
        /// SendFc3 fills this with the registers read. IsFirmwareProperlyUpdated reads only the
        /// first.
        /// </summary>
        private short[] values = new short[4];
        /// <summary>
        /// Set only when IsFirmwareProperlyUpdated gets as far as reading registers; ShowLastPage
        /// prints it only on the success pages.
        /// </summary>
        private Version deviceFirmwareVersion;
        /// <summary>
        /// Reset at the start of each run and true only when the read-back version matches, which
        /// selects the success or fail page.
        /// </summary>
        private bool isProperlyRestarted = false;
        /// <summary>
        /// Set by uploadFile when it sees a pending cancel, so RunWorkerCompleted leaves the
        /// progress bar where it stopped.
        /// </summary>
        private bool wasCancelled = false;
        private Button btn_Next;
        private Button btn_Close;
        private Panel panel1;
        private Panel panel2;
        private Label lbl_Uploading;
        private Button btn_Cancel;
        private Panel panel3;
        private Label lbl_ThirdPage;
        private Button btn_ClosePg3;
        private ProgressBar progressBar1;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;
        private Label lbl_FirstPage;
        private PictureBox pictureBox1;
        private PictureBox pictureBox2;
        private System.ComponentModel.IContainer components = null;

        public Installer()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The designer stacks the panels at y 12, 166 and 320; shrinking the form and moving
        /// panel2 and panel3 onto panel1 makes them overlap as pages toggled by Visible.
        /// </summary>
        public Installer(string ip, ushort port, byte address, Version firmwareForHardware, UpdateWizardForm.UploadParameters up) : this()
        {
            this.Size = new System.Drawing.Size(546, 209);

            this.panel2.Location = new System.Drawing.Point(12, 12);
            this.panel3.Location = new System.Drawing.Point(12, 12);

            this.ip = ip;
            this.port = port;
            this.address = address;
            this.firmwareForHardware = firmwareForHardware;
            this.up = up;

            // When app and kits are not being sent, the warning advises sending them; when they
            // are sent, it advises backing up the current application first.
            if (!up.sendAppAndKits)
            {
                lbl_FirstPage.Text = "It is strongly recommended to upload default app and kits \nalong with the new firmware.";
            }
            else
            {
                lbl_FirstPage.Text = "It is strongly recommended to make a backup \nof your application by clicking \nSedona Tools -> Application Manager -> Get.";
            }
        }

        private void btn_Next_Click(object sender, EventArgs e)
        {
            panel1.Visible = false;
            panel2.Visible = true;
            panel3.Visible = false;

            backgroundWorker1.RunWorkerAsync(this.up);
        }

        private void btn_ClosePg3_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Sends one local file to the device under fileName: open, write in 128-byte chunks,
        /// then close. Each call opens its own connection.
        /// </summary>
        private bool uploadFile(string fileToUpload, string fileName)
        {
            ModbusTCPMaster mBusTcpMaster;
            try
            {
                // A failed connect (3 s timeout or refusal) becomes a plain false with no message.
                mBusTcpMaster = new ModbusTCPMaster(ip, port);
            }
            catch
            {
                return false;
            }

            if (File.Exists(fileToUpload))
            {
                byte[] flash = File.ReadAllBytes(fileToUpload);

                byte[] data = new byte[128];
                byte[] response;

                // The file must be opened on the device before any chunk is written; null means no
                // valid reply.
                response = mBusTcpMaster.FC_SFAR_CMD_OpenFile(tr_id++, this.address, fileName, 10);
                if (response == null)
                {
                    mBusTcpMaster.disconnect();
                    return false;
                }

                // Counts consecutive failures only: a failed chunk is retried at the same offset
                // i, and a success resets the count, so five failures in a row abort the upload.
                byte tryCount = 5;
                for (uint i = 0; i < flash.Length;)
                {
                    if (!backgroundWorker1.CancellationPending)
                    {
                        // For a 300-byte file the chunks are 128 bytes at 0, 128 bytes at 128 and
                        // 44 bytes at 256. The last chunk sends only 44 bytes, so older bytes left
                        // in data past that point are not transmitted.
                        System.Array.Copy(flash, i, data, 0, Math.Min(128, flash.Length - i));
                        if (mBusTcpMaster.FC_SFAR_CMD_WriteFile(tr_id++, this.address, i, (byte)Math.Min(128, flash.Length - i), data))
                        {
                            i += (byte)Math.Min(128, flash.Length - i);
                            // Invoke blocks until the UI thread runs, so the bar reads the current
                            // i; after the first chunk of a 300-byte file it shows 12800 / 300 =
                            // 42.
                            this.Invoke(new Action(() =>
                            {
                                progressBar1.Value = ((int)((i * 100) / flash.Length));
                            }));
                            tryCount = 5;
                        }
                        else
                        {
                            tryCount--;
                            if (tryCount == 0)
                            {
                                mBusTcpMaster.disconnect();
                                return false;
                            }
                        }
                    }
                    else
                    {
                        // Cancellation is checked before each chunk, so a cancel takes effect at
                        // the next chunk boundary.
                        wasCancelled = true;
                        mBusTcpMaster.disconnect();
                        return false;
                    }
                }

                // The connection is released before the close reply is checked, so it is freed
                // whether or not the close succeeded.
                response = mBusTcpMaster.FC_SFAR_CMD_CloseFile(tr_id++, this.address);
                mBusTcpMaster.disconnect();
                if (response == null)
                {
                    return false;
                }
            }
            else
            {
                MessageBox.Show("Could not open file", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                mBusTcpMaster.disconnect();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs on the worker thread. The order is firmware, then app.sab, then kits.scode, then
        /// one reload or reboot and the read-back check. An early return skips both, so the
        /// update counts as failed.
        /// </summary>
        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            UpdateWizardForm.UploadParameters up = (UpdateWizardForm.UploadParameters)e.Argument;
            bool firmwareOperationStatus = false;
            bool appSabOperationStatus = false;
            bool kitsScodeOperationStatus = false;
            isProperlyRestarted = false;
            wasCancelled = false;

            if (up.sendFirmware)
            {
                this.Invoke(new Action(() =>
                {
                    lbl_Uploading.Text = "Uploading firmware.";
                }));
                firmwareOperationStatus = uploadFile(up.firmwarePath, "firmware.bin");
                if (!firmwareOperationStatus)
                    return;
            }

            if (up.sendAppAndKits)
            {
                this.Invoke(new Action(() =>
                {
                    lbl_Uploading.Text = "Uploading app.sab.";
                }));
                appSabOperationStatus = uploadFile(up.appSabPath, "app.sab");
                if (appSabOperationStatus)
                {
                    this.Invoke(new Action(() =>
                    {
                        lbl_Uploading.Text = "Uploading kits.scode.";
                    }));
                }
                else
                    return;
                kitsScodeOperationStatus = uploadFile(up.kitsScodePath, "kits.scode");
                if (!kitsScodeOperationStatus)
                    return;
            }

            // Any failed upload has already returned, so reaching here with sendFirmware set means
            // every requested file was sent.
            if (up.sendFirmware && firmwareOperationStatus)
            {
                this.Invoke(new Action(() =>
                {
                    lbl_Uploading.Text = "Reloading firmware in the device.";
                }));
                // Program.Main runs a Form1 as the application's form, and this cast depends on
                // that form being OpenForms[0].
                Form1 f = (Form1)Application.OpenForms[0];
                f.DoReloadFirmware(true);
                isProperlyRestarted = IsFirmwareProperlyUpdated();
            }
            else if (!up.sendFirmware && up.sendAppAndKits && appSabOperationStatus && kitsScodeOperationStatus)
            {
                this.Invoke(new Action(() =>
                {
                    lbl_Uploading.Text = "Rebooting device.";
                }));
                Form1 f = (Form1)Application.OpenForms[0];
                f.DoRebootDevice(true);
                isProperlyRestarted = IsFirmwareProperlyUpdated();
            }
            else if (!(firmwareOperationStatus && appSabOperationStatus) || !kitsScodeOperationStatus)
            {
                MessageBox.Show("Upload error.", "Error", MessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Runs on the UI thread after DoWork ends, including after its early returns, so the
        /// result page always appears.
        /// </summary>
        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!wasCancelled)
            {
                progressBar1.Value = progressBar1.Maximum;
            }

            ShowLastPage();
        }

        private void ShowLastPage()
        {
            panel1.Visible = false;
            panel2.Visible = false;
            panel3.Visible = true;
            // isProperlyRestarted is set only inside the reload or reboot branches, so when it is
            // true at least one send flag is true and one of the first two cases applies.
            if (isProperlyRestarted && up.sendFirmware)
            {
                pictureBox2.Image = new Bitmap(SedonaUpdater.Properties.Resources.success);
                lbl_ThirdPage.Text = String.Format("Firmware successfully uploaded to {0} version.\nYou may restore your previously saved application \nby clicking Sedona Tools -> Application Manager -> Put.", deviceFirmwareVersion);
            }
            else if(isProperlyRestarted && !up.sendFirmware && up.sendAppAndKits)
            {
                pictureBox2.Image = new Bitmap(SedonaUpdater.Properties.Resources.success);
                lbl_ThirdPage.Text = String.Format("Firmware version is {0}.\nDefault app.sab and kits.scode were successfully \nuploaded to the device.", deviceFirmwareVersion);

            }
            else if (!isProperlyRestarted)
            {
                pictureBox2.Image = new Bitmap(SedonaUpdater.Properties.Resources.fail);
                lbl_ThirdPage.Text = "Uploading failed.";
                lbl_ThirdPage.ForeColor = Color.Red;
            }
        }

        /// <summary>
        /// Only requests a stop; the worker notices it in uploadFile before the next chunk and then
        /// finishes through RunWorkerCompleted as usual.
        /// </summary>
        private void btn_Cancel_Click(object sender, EventArgs e)
        {
            backgroundWorker1.CancelAsync();
            backgroundWorker1.Dispose();
        }

        private void btn_Close_Click(object sender, EventArgs e)
        {
            Close();        
        }

        /// <summary>
        /// Runs on the worker thread after the restart: reconnects and compares the version the
        /// device reports with firmwareForHardware.
        /// </summary>
        private bool IsFirmwareProperlyUpdated()
        {
            ModbusTCPMaster mBusTcpMaster = null;
            bool operationStatus = false;

            short i = 0;
            Thread.Sleep(4000); //wait until firmware is restarted
            // Up to 12 connect attempts, each up to 3 s plus a 1 s pause after failure. Success on
            // attempt k breaks with i = k, and twelve failures leave i at 13, so i > 12 means none
            // connected.
            while (i++ < 12)
            {
                try
                {
                    mBusTcpMaster = new ModbusTCPMaster(ip, port);
                }
                catch (Exception)
                {
                    Thread.Sleep(1000);
                    continue;
                }
                break;
            }

            if (i > 12)
            {
                return false;
            }

            // Up to 5 reads of two registers from address 0, 100 ms apart; values keeps whatever
            // the last successful read wrote.
            for (i = 0; i < 5 && !operationStatus; i++)
            {
                operationStatus = mBusTcpMaster.SendFc3(tr_id++, address, 0, 2, ref values);
                Thread.Sleep(100);
            }
            mBusTcpMaster.disconnect();

            // The high byte of register 0 holds the version times ten, so 23 becomes "2.3". In
            // locales with a decimal comma, ToString gives "2,3", which Version cannot parse, hence
            // the Replace.
            deviceFirmwareVersion = new Version((((byte)(values[0] >> 8) / 10.0f).ToString("0.0")).Replace(",", "."));
            // Version equality compares every component: "2.3" parses with build and revision
            // undefined, so it equals a two-part firmwareForHardware such as 2.3 but not 2.3.0.
            if (deviceFirmwareVersion == firmwareForHardware)
            {
                return true;
            }
            
            return false;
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
        /// Enabling WorkerSupportsCancellation is what lets btn_Cancel_Click call CancelAsync;
        /// BackgroundWorker throws InvalidOperationException there without it.
        /// </summary>
        private void InitializeComponent()
        {
            this.btn_Next = new System.Windows.Forms.Button();
            this.btn_Close = new System.Windows.Forms.Button();
            this.panel1 = new System.Windows.Forms.Panel();
            this.lbl_FirstPage = new System.Windows.Forms.Label();
            this.panel2 = new System.Windows.Forms.Panel();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.lbl_Uploading = new System.Windows.Forms.Label();
            this.btn_Cancel = new System.Windows.Forms.Button();
            this.panel3 = new System.Windows.Forms.Panel();
            this.lbl_ThirdPage = new System.Windows.Forms.Label();
            this.btn_ClosePg3 = new System.Windows.Forms.Button();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.panel3.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // btn_Next
            // 
            this.btn_Next.Location = new System.Drawing.Point(308, 102);
            this.btn_Next.Name = "btn_Next";
            this.btn_Next.Size = new System.Drawing.Size(75, 23);
            this.btn_Next.TabIndex = 0;
            this.btn_Next.Text = "Next";
            this.btn_Next.UseVisualStyleBackColor = true;
            this.btn_Next.Click += new System.EventHandler(this.btn_Next_Click);
            // 
            // btn_Close
            // 
            this.btn_Close.Location = new System.Drawing.Point(403, 102);
            this.btn_Close.Name = "btn_Close";
            this.btn_Close.Size = new System.Drawing.Size(75, 23);
            this.btn_Close.TabIndex = 1;
            this.btn_Close.Text = "Close";
            this.btn_Close.UseVisualStyleBackColor = true;
            this.btn_Close.Click += new System.EventHandler(this.btn_Close_Click);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.pictureBox1);
            this.panel1.Controls.Add(this.lbl_FirstPage);
            this.panel1.Controls.Add(this.btn_Next);
            this.panel1.Controls.Add(this.btn_Close);
            this.panel1.Location = new System.Drawing.Point(12, 12);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(504, 148);
            this.panel1.TabIndex = 3;
            // 
            // lbl_FirstPage
            // 
            this.lbl_FirstPage.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lbl_FirstPage.AutoSize = true;
            this.lbl_FirstPage.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lbl_FirstPage.Location = new System.Drawing.Point(151, 31);
            this.lbl_FirstPage.Name = "lbl_FirstPage";
            this.lbl_FirstPage.Size = new System.Drawing.Size(87, 16);
            this.lbl_FirstPage.TabIndex = 4;
            this.lbl_FirstPage.Text = "Warning Text";
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.progressBar1);
            this.panel2.Controls.Add(this.lbl_Uploading);
            this.panel2.Controls.Add(this.btn_Cancel);
            this.panel2.Location = new System.Drawing.Point(12, 166);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(504, 148);
            this.panel2.TabIndex = 4;
            this.panel2.Visible = false;
            // 
            // progressBar1
            // 
            this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBar1.Location = new System.Drawing.Point(14, 48);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(464, 23);
            this.progressBar1.TabIndex = 11;
            // 
            // lbl_Uploading
            // 
            this.lbl_Uploading.AutoSize = true;
            this.lbl_Uploading.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lbl_Uploading.Location = new System.Drawing.Point(11, 22);
            this.lbl_Uploading.Name = "lbl_Uploading";
            this.lbl_Uploading.Size = new System.Drawing.Size(71, 16);
            this.lbl_Uploading.TabIndex = 2;
            this.lbl_Uploading.Text = "Uploading";
            // 
            // btn_Cancel
            // 
            this.btn_Cancel.Location = new System.Drawing.Point(403, 110);
            this.btn_Cancel.Name = "btn_Cancel";
            this.btn_Cancel.Size = new System.Drawing.Size(75, 23);
            this.btn_Cancel.TabIndex = 1;
            this.btn_Cancel.Text = "Cancel";
            this.btn_Cancel.UseVisualStyleBackColor = true;
            this.btn_Cancel.Click += new System.EventHandler(this.btn_Cancel_Click);
            // 
            // panel3
            // 
            this.panel3.Controls.Add(this.pictureBox2);
            this.panel3.Controls.Add(this.lbl_ThirdPage);
            this.panel3.Controls.Add(this.btn_ClosePg3);
            this.panel3.Location = new System.Drawing.Point(12, 320);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(504, 148);
            this.panel3.TabIndex = 4;
            this.panel3.Visible = false;
            // 
            // lbl_ThirdPage
            // 
            this.lbl_ThirdPage.AutoSize = true;
            this.lbl_ThirdPage.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.lbl_ThirdPage.Location = new System.Drawing.Point(152, 33);
            this.lbl_ThirdPage.Name = "lbl_ThirdPage";
            this.lbl_ThirdPage.Size = new System.Drawing.Size(87, 16);
            this.lbl_ThirdPage.TabIndex = 2;
            this.lbl_ThirdPage.Text = "Warning Text";
            // 
            // btn_ClosePg3
            // 
            this.btn_ClosePg3.Location = new System.Drawing.Point(403, 108);
            this.btn_ClosePg3.Name = "btn_ClosePg3";
            this.btn_ClosePg3.Size = new System.Drawing.Size(75, 23);
            this.btn_ClosePg3.TabIndex = 1;
            this.btn_ClosePg3.Text = "Close";
            this.btn_ClosePg3.UseVisualStyleBackColor = true;
            this.btn_ClosePg3.Click += new System.EventHandler(this.btn_ClosePg3_Click);
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.WorkerSupportsCancellation = true;
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
            // 
            // pictureBox2
            // 
            this.pictureBox2.Location = new System.Drawing.Point(45, 24);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(102, 81);
            this.pictureBox2.TabIndex = 3;
            this.pictureBox2.TabStop = false;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::SedonaUpdater.Properties.Resources.sign_warning_icon;
            this.pictureBox1.Location = new System.Drawing.Point(45, 31);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(73, 71);
            this.pictureBox1.TabIndex = 5;
            this.pictureBox1.TabStop = false;
            // 
            // Installer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(530, 492);
            this.Controls.Add(this.panel3);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "Installer";
            this.Text = "Installer";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.panel3.ResumeLayout(false);
            this.panel3.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
