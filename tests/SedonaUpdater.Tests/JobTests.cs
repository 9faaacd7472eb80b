/*
 * Drives the real forms as a user would, against a Device server started for each test on a free
 * port with its own temporary folder. Each test then checks what arrived there, the regfiles the
 * Device holds and the lines it logged. Every form lives on the one UI thread that StartUi
 * creates, and the test thread reaches it only through Invoke, BeginInvoke and polling. Dispose
 * closes any forms still open, stops the server and deletes the folder. The last three tests call
 * ModbusTCPMaster directly to check how it reads replies.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DeviceStub;
using Xunit;

namespace SedonaUpdater.Tests
{
    /// <summary>
    /// Runs the program's jobs against the device stand-in on a port of its own. The forms run on
    /// a UI thread of their own, with Form1 as the main form, and are driven through their
    /// controls as a user would. All in one class, so that no two run at once.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// A control on the one UI thread that all tests share: under Mono a second
        /// Application.Run, on another thread, shows no form.
        /// </summary>
        private static readonly Control ui = StartUi();
        /// <summary>
        /// Local files go here, and the Device keeps its files in the device subfolder, which
        /// AssertArrived compares against.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly Device device;
        private Form1 main;

        public JobTests()
        {
            // Port 0 lets the listener take a free port, which device.Port reads back. Version 2.3
            // makes the Device report 23 in register 0.
            device = new Device(0, Path.Combine(folder, "device"), 2.3);
            device.Start();
        }

        public void Dispose()
        {
            ui.Invoke(new Action(() =>
            {
                // ToList copies the list before any form closes, because a closed form leaves
                // Application.OpenForms during the loop.
                foreach (Form form in Application.OpenForms.Cast<Form>().Reverse().ToList())
                    form.Close();
            }));
            device.Stop();
            Directory.Delete(folder, true);
        }

        private static void WaitUntil(Func<bool> condition)
        {
            // Polls every 50 ms for at most 60 s; past that, the Assert fails the test with "timed
            // out".
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(50);
            }
        }

        private static T Find<T>(Control form, string name) where T : Control
        {
            // Searches child controls at every depth and takes the first match. A missing name
            // throws instead of giving null.
            return (T)form.Controls.Find(name, true)[0];
        }

        private static void Set(Control form, string name, string text)
        {
            form.Invoke(new Action(() => Find<Control>(form, name).Text = text));
        }

        private static void Click(Control form, params string[] buttons)
        {
            // BeginInvoke does not wait. A click that opens a modal dialog returns only after the
            // dialog closes, so Invoke would block the test thread. The buttons are clicked one
            // after another within this single call.
            form.BeginInvoke(new Action(() =>
            {
                foreach (string button in buttons)
                    Find<Button>(form, button).PerformClick();
            }));
        }

        private T OpenForm<T>(Func<T, bool> match = null) where T : Form
        {
            T form = null;
            // Asks the UI thread for the first open form of type T that matches, or any such form
            // when match is null, until there is one.
            WaitUntil(() => (form = (T)ui.Invoke(new Func<T>(() => Application.OpenForms.OfType<T>().FirstOrDefault(match ?? (f => true))))) != null);
            return form;
        }

        private static Control StartUi()
        {
            Control control = null;
            Thread thread = new Thread(() =>
            {
                Control created = new Control();
                // Reading Handle creates the handle on this thread, so Invoke through this control
                // runs here. control is set only afterwards, so StartUi returns a control that is
                // ready to use.
                IntPtr handle = created.Handle;
                control = created;
                // Runs the message loop with no main form. Because this is a background thread, it
                // does not keep the test process alive.
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            WaitUntil(() => control != null);
            return control;
        }

        /// <summary>Shows the main window with the stand-in's connection typed in.</summary>
        private void StartMain(string ip)
        {
            ui.Invoke(new Action(() =>
            {
                main = new Form1();
                main.Show();
            }));
            Set(main, "txt_Ip", ip);
            Set(main, "txt_Port", device.Port.ToString());
        }

        private string WriteFile(string name, int length)
        {
            string path = Path.Combine(folder, name);
            // Contents are byte(i * 7), so no two neighbouring bytes are equal: i = 37 gives 259,
            // which is stored as 3.
            File.WriteAllBytes(path, Enumerable.Range(0, length).Select(i => (byte)(i * 7)).ToArray());
            return path;
        }

        private void AssertArrived(string local, string name)
        {
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(Path.Combine(folder, "device", name)));
        }

        /// <summary>
        /// Update firmware in the main window, the wizard filled in, then the Installer from Next
        /// to its last page, whose text is returned.
        /// </summary>
        private string Update(string version, string firmwarePath, string appSabPath = null, string kitsScodePath = null, bool cancel = false)
        {
            StartMain("127.0.0.1");
            Click(main, "btn_UpdateFirmware");
            UpdateWizardForm wizard = OpenForm<UpdateWizardForm>();
            wizard.Invoke(new Action(() =>
            {
                // A null path unticks its option. The app-and-kits box depends on the app path
                // alone.
                Find<CheckBox>(wizard, "chk_Firmware").Checked = firmwarePath != null;
                Find<CheckBox>(wizard, "chk_AppAndKits").Checked = appSabPath != null;
            }));
            Set(wizard, "txt_FirmwarePath", firmwarePath);
            Set(wizard, "txt_AppSabPath", appSabPath);
            Set(wizard, "txt_KitsScodePath", kitsScodePath);
            Set(wizard, "txt_Version", version);
            Click(wizard, "btn_Next");
            Installer installer = OpenForm<Installer>();
            // With cancel, Cancel is pressed straight after the Next handler returns, within the
            // same queued call.
            if (cancel)
                Click(installer, "btn_Next", "btn_Cancel");
            else
                Click(installer, "btn_Next");
            // The window must answer throughout, the read-back check included.
            WaitUntil(() =>
            {
                // Each poll must come back within 2 s, so a blocked UI thread fails the test
                // instead of only slowing it. A visible panel3 marks the last page.
                DateTime asked = DateTime.Now;
                bool shown = (bool)installer.Invoke(new Func<bool>(() => Find<Panel>(installer, "panel3").Visible));
                Assert.True(DateTime.Now - asked < TimeSpan.FromSeconds(2), "the window froze");
                return shown;
            });
            string text = (string)installer.Invoke(new Func<string>(() => Find<Label>(installer, "lbl_ThirdPage").Text));
            Click(installer, "btn_ClosePg3");
            WaitUntil(() => (bool)main.Invoke(new Func<bool>(() => Application.OpenForms.Count == 1)));
            return text;
        }

        /// <summary>
        /// Clicks a command button in the main window and closes the message that it shows.
        /// </summary>
        private void Command(string button)
        {
            Click(main, button);
            Form message = OpenForm<Form>(f => f != main);
            message.Invoke(new Action(message.Close));
        }

        [Fact]
        public void FirmwareUpdateUploadsReloadsAndReadsTheVersionBack()
        {
            string firmware = WriteFile("new.bin", 300);
            string text = Update("2.3", firmware);
            AssertArrived(firmware, "firmware.bin");
            // Regfile 0 set to 1 is the same write that the Reload firmware button sends.
            Assert.Equal(1u, device.Regfiles[0]);
            Assert.StartsWith("Firmware successfully uploaded to 2.3 version.", text);
        }

        [Fact]
        public void DefaultAppAndKitsAreUploadedAndTheDeviceRebooted()
        {
            string appSab = WriteFile("my.sab", 200);
            string kitsScode = WriteFile("my.scode", 129);
            string text = Update("2.3", null, appSab, kitsScode);
            AssertArrived(appSab, "app.sab");
            AssertArrived(kitsScode, "kits.scode");
            // The test expects an update with app and kits but no firmware to end in a reset,
            // which the Device logs with this line.
            Assert.Contains("reset, restarting", device.Log);
            Assert.Equal("Firmware version is 2.3.\nDefault app.sab and kits.scode were successfully \nuploaded to the device.", text);
        }

        [Fact]
        public void FirmwareWithAppAndKitsReloadsTheFirmware()
        {
            string firmware = WriteFile("new.bin", 256);
            string appSab = WriteFile("my.sab", 10);
            string kitsScode = WriteFile("my.scode", 20);
            string text = Update("2.3", firmware, appSab, kitsScode);
            AssertArrived(firmware, "firmware.bin");
            AssertArrived(appSab, "app.sab");
            AssertArrived(kitsScode, "kits.scode");
            Assert.Equal(1u, device.Regfiles[0]);
            // With firmware present, the test expects the reload to take the reset's place.
            Assert.DoesNotContain("reset, restarting", device.Log);
            Assert.StartsWith("Firmware successfully uploaded to 2.3 version.", text);
        }

        [Fact]
        public async Task AMissingAppSabFailsAndStopsTheUpdate()
        {
            string firmware = WriteFile("new.bin", 300);
            string kitsScode = WriteFile("my.scode", 20);
            // Runs on another task because Update waits for the last page, while the error message
            // has to be closed from this thread.
            Task<string> update = Task.Run(() => Update("2.3", firmware, Path.Combine(folder, "missing.sab"), kitsScode));
            Form message = OpenForm<Form>(f => f.Text == "Error");
            message.Invoke(new Action(message.Close));
            Assert.Equal("Uploading failed.", await update);
            Assert.False(File.Exists(Path.Combine(folder, "device", "kits.scode")));
            Assert.False(device.Regfiles.ContainsKey(0));
        }

        [Fact]
        public void CancelledUploadFails()
        {
            string text = Update("2.3", WriteFile("new.bin", 300), cancel: true);
            Assert.Equal("Uploading failed.", text);
            Assert.False(File.Exists(Path.Combine(folder, "device", "firmware.bin")));
            Assert.False(device.Regfiles.ContainsKey(0));
        }

        [Fact]
        public void AnotherVersionReportedFails()
        {
            Assert.Equal("Uploading failed.", Update("2.4", WriteFile("new.bin", 300)));
        }

        [Fact]
        public void NoDeviceFails()
        {
            // With the listener stopped, connecting throws a SocketException, and the update must
            // still end on its failure page.
            device.Stop();
            Assert.ThrowsAny<System.Net.Sockets.SocketException>(() => new ModbusTCPMaster("127.0.0.1", (ushort)device.Port));
            Assert.Equal("Uploading failed.", Update("2.3", WriteFile("new.bin", 300)));
        }

        [Fact]
        public void ReloadFirmwareFromTheMainWindow()
        {
            StartMain("127.0.0.1");
            Command("btn_ReloadFirmware");
            // No wait is needed here: the Device stores the regfile before it replies, and
            // SendCommand shows its message only after the write call returns.
            Assert.Equal(1u, device.Regfiles[0]);
        }

        [Fact]
        public void RebootFromTheMainWindow()
        {
            StartMain("127.0.0.1");
            Command("btn_Reboot");
            // The reset gets no reply, so the Device may log it only after the message has closed,
            // which is why the test waits.
            WaitUntil(() => device.Log.Contains("reset, restarting"));
        }

        [Fact]
        public void DefaultSettingsFromTheMainWindowClearTheRegfiles()
        {
            StartMain("127.0.0.1");
            // Reloading first creates regfile 0, so the empty check below proves that the regfiles
            // were cleared.
            Command("btn_ReloadFirmware");
            Command("btn_DefaultSettings");
            Assert.Empty(device.Regfiles);
        }

        [Fact]
        public void FormatFromTheMainWindowDeletesTheFiles()
        {
            WriteFile("device/app.sab", 10);
            StartMain("127.0.0.1");
            Command("btn_Format");
            Assert.Empty(Directory.GetFiles(Path.Combine(folder, "device")));
        }

        [Fact]
        public void InvalidInputGetsAMessageAndSendsNothing()
        {
            // Three bad inputs in turn: an empty host, a port of "port" and a version of "two".
            // Each must stop at its message.
            StartMain("");
            Command("btn_Reboot");
            Set(main, "txt_Ip", "127.0.0.1");
            Set(main, "txt_Port", "port");
            Command("btn_Reboot");
            Set(main, "txt_Port", device.Port.ToString());
            Click(main, "btn_UpdateFirmware");
            UpdateWizardForm wizard = OpenForm<UpdateWizardForm>();
            Set(wizard, "txt_Version", "two");
            Click(wizard, "btn_Next");
            Form message = OpenForm<Form>(f => f != main && f != wizard);
            message.Invoke(new Action(message.Close));
            Assert.Empty(Application.OpenForms.OfType<Installer>());
            // An empty log shows that no request reached the Device.
            Assert.Empty(device.Log);
        }

        [Fact]
        public void ExceptionReplyGivesFalseOrNull()
        {
            ModbusTCPMaster master = new ModbusTCPMaster("127.0.0.1", (ushort)device.Port);
            // No file is open on this connection, so the Device answers both requests with
            // exception 4.
            Assert.False(master.FC_SFAR_CMD_WriteFile(1, 1, 0, 1, new byte[1]));
            Assert.Null(master.FC_SFAR_CMD_CloseFile(2, 1));
            master.disconnect();
        }

        [Fact]
        public void ReadingOneRegisterGivesItWhole()
        {
            ModbusTCPMaster master = new ModbusTCPMaster("127.0.0.1", (ushort)device.Port);
            short[] values = new short[1];
            Assert.True(master.SendFc3(1, 1, 0, 1, ref values));
            // The Device puts 23 in the high byte of register 0, so the whole register reads 23 <<
            // 8, which is 5888.
            Assert.Equal(23 << 8, values[0]);
            master.disconnect();
        }

        [Fact]
        public void AReplyAfterTheTimeoutIsNotTakenForTheNextRequest()
        {
            // A device that answers its first read after 1.5 s, past the client's 1 s timeout.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    for (byte value = 1; value <= 2; value++)
                    {
                        // 12 bytes is the 7-byte Modbus TCP header plus the function, start and
                        // count of a read request.
                        byte[] request = new BinaryReader(stream).ReadBytes(12);
                        Thread.Sleep(value == 1 ? 1500 : 100);
                        // Echoes the request's transaction number and answers with two registers,
                        // the first holding value, so the late first reply carries 1 and the
                        // second carries 2.
                        stream.Write(new byte[] { request[0], request[1], 0, 0, 0, 7, 1, 3, 4, 0, value, 0, 0 }, 0, 13);
                    }
                }
            }) { IsBackground = true }.Start();
            ModbusTCPMaster master = new ModbusTCPMaster("127.0.0.1", (ushort)((IPEndPoint)listener.LocalEndpoint).Port);
            short[] values = new short[2];
            Assert.False(master.SendFc3(1, 1, 0, 2, ref values));
            // By now the late first reply has arrived and lies unread when the second request goes
            // out, so values[0] is 2 only if that stale frame is passed over.
            Thread.Sleep(1000);
            Assert.True(master.SendFc3(2, 1, 0, 2, ref values));
            Assert.Equal(2, values[0]);
            master.disconnect();
            listener.Stop();
        }
    }
}
