/*
 * Detects USB serial displays, reads their firmware version and flashes new images to them, all
 * through one SerialPort driven from the UI thread. Scan fills COMPortList from the registry when
 * the form loads and again on device-change messages. The DeviceList index (0–5) selects both the
 * port in COMPortList and the protocol branch that every other method takes. Selecting a model
 * opens the port, queries the device through GetInformation and closes it again. Open loads a file
 * of that model's exact size into the unmanaged TempBin buffer, and Update hands TempBin to the
 * model's flashing routine. Every wait pumps messages through ComPortWrite and
 * CheckComPortBuffSize, so ButtonEnable locks the controls during each exchange.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text;

namespace HPUpdate
{
    public partial class Form1 : Form
    {
        private Panel panel1;
        private Label label2;
        private Label label1;
        private ComboBox DeviceList;
        private Label Version_Label;
        private IContainer components;
        private System.IO.Ports.SerialPort serialPort;
        private ProgressBar FUprogressBar;
        private Button ExitForm;
        private Button UpdateVFDfirmware;
        private Button OpenFile;
        private Label FirmwareUF;
        private Label ModelUF;
        private Label FirmwareCF;
        private Label ModelCF;
        private Label label5;
        private Label label4;
        private Label label3;
        private Label label6;
        private Label label7;
        private OpenFileDialog openFileDialog1;
        /// <summary>
        /// Holds the port name for each DeviceList index and always has six entries; an empty
        /// string means no device of that model was found. Scan rewrites it, and Form1_Load and
        /// DeviceList_SelectedIndexChanged read it by SelectedIndex.
        /// </summary>
        private string[] COMPortList;
        private TextBox FirmwareFile;
        /// <summary>
        /// Unmanaged copy of the firmware file chosen with Open, allocated by LoadFirmwareFile at
        /// exactly the model's image size and null until a file is accepted. The update routines
        /// read it by raw offset up to that size, which is why LoadFirmwareFile insists on the
        /// exact length.
        /// </summary>
        private unsafe sbyte* TempBin;
        private bool isptest;
        /// <summary>
        /// When true, UpdateLD960 flashes the embedded readHP_v288data instead of TempBin and skips
        /// its own completion message; Form1_Load sets it to false.
        /// </summary>
        private bool JumpVersion;
        private bool Ld960version2serial;
        private bool Ld960version3serial;
        /// <summary>
        /// Set when index 3 or 4 answers the bootloader probe during selection. It is cleared by a
        /// selection that gets no probe answer, and by the direct path of UpdateLM900 after a
        /// successful flash.
        /// </summary>
        private bool LCM960ISPFlag;
        private Label COMPort_Label;
        private System.ComponentModel.ComponentResourceManager myresources;
        private Label label8;
        /// <summary>
        /// Copied by UpdateLD960 into a 65536-byte buffer in place of TempBin when JumpVersion is
        /// set, so this resource must not be longer than 65536 bytes.
        /// </summary>
        private byte[] readHP_v288data;
        private byte[] readBootloaderdata;
        /// <summary>
        /// Downloadunicodedata reads 2097152 bytes from this array in 256-byte blocks, so the
        /// resource must be at least that long.
        /// </summary>
        private byte[] readunicodedata;
        /// <summary>
        /// Downloadcodepagelistdata reads 15360 bytes from this array in 256-byte blocks, so the
        /// resource must be at least that long.
        /// </summary>
        private byte[] readcodepagelistdata;
        /// <summary>
        /// These four tables are sent by Downloadcompoundword, which reads 49152 bytes of each.
        /// Before sending, it overwrites bytes from 48896 onward of the array itself with a table
        /// byte and a name.
        /// </summary>
        private byte[] read950data;
        private byte[] read949data;
        private byte[] read936data;
        private byte[] read932data;
        private bool LD960isptest = false;

        /// <summary>
        /// If InitializeComponent throws, the partly built form is disposed before the exception is
        /// rethrown, which releases the components already placed in its container.
        /// </summary>
        public Form1()
        {
            try
            {
                InitializeComponent();
            }
            catch
            {
                base.Dispose(true);
                throw;
            }
        }

        /// <summary>
        /// Called from Dispose(true). The null check covers a form whose InitializeComponent failed
        /// before the container was created.
        /// </summary>
        private void DisposeComponents()
        {
            if (components != null)
            {
                components.Dispose();
            }
        }

        /// <summary>
        /// Handles the notifications requested by RegisterForDeviceChange and triggers a rescan for
        /// them. The base handler runs first, so normal message processing is unchanged. For
        /// message 537, only wParam values 32768 and 32772 are acted on.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == 537)
            {
                int eventType = m.WParam.ToInt32();
                if (eventType != 32768)
                {
                    // The int at byte 4 of the lParam block is read where dbcc_devicetype sits in
                    // DEV_BROADCAST_DEVICEINTERFACE, right after the 4-byte dbcc_size.
                    // Notifications of any other device type are ignored.
                    if (eventType == 32772 && Marshal.ReadInt32(m.LParam, 4) == 5)
                    {
                        // Scan only rebuilds COMPortList. The labels and the selected model's port
                        // change only when DeviceList_SelectedIndexChanged runs again.
                        Scan();
                    }
                }
                else if (Marshal.ReadInt32(m.LParam, 4) == 5)
                {
                    Scan();
                }
            }
        }

        /// <summary>
        /// Loads the embedded payloads from the form's resources, then builds the controls. The
        /// order of the DeviceList items defines the indices 0–5 that COMPortList, OpenFile_Click,
        /// UpdateVFDfirmware_Click and the update routines all branch on. Reordering the items
        /// therefore requires changing every one of those branches.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            var componentResourceManager = new ComponentResourceManager(typeof(Form1));
            this.readHP_v288data = (byte[])componentResourceManager.GetObject("HP_v288");
            this.readBootloaderdata = (byte[])componentResourceManager.GetObject("LD960_BootLoader_103");
            this.readunicodedata = (byte[])componentResourceManager.GetObject("Unicode_16x16_106");
            this.readcodepagelistdata = (byte[])componentResourceManager.GetObject("codepagelistdata");
            this.read932data = (byte[])componentResourceManager.GetObject("CP-932");
            this.read936data = (byte[])componentResourceManager.GetObject("CP-936");
            this.read949data = (byte[])componentResourceManager.GetObject("CP-949");
            this.read950data = (byte[])componentResourceManager.GetObject("CP-950");
            this.panel1 = new Panel();
            this.COMPort_Label = new Label();
            this.Version_Label = new Label();
            this.DeviceList = new ComboBox();
            this.label2 = new Label();
            this.label1 = new Label();
            this.serialPort = new System.IO.Ports.SerialPort(this.components);
            this.FUprogressBar = new ProgressBar();
            this.ExitForm = new Button();
            this.UpdateVFDfirmware = new Button();
            this.OpenFile = new Button();
            this.FirmwareUF = new Label();
            this.ModelUF = new Label();
            this.FirmwareCF = new Label();
            this.ModelCF = new Label();
            this.label5 = new Label();
            this.label4 = new Label();
            this.label3 = new Label();
            this.label6 = new Label();
            this.label7 = new Label();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.FirmwareFile = new System.Windows.Forms.TextBox();
            this.label8 = new Label();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            this.panel1.Controls.Add(this.COMPort_Label);
            this.panel1.Controls.Add(this.Version_Label);
            this.panel1.Controls.Add(this.DeviceList);
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Location = new Point(2, 0);
            this.panel1.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(448, 91);
            this.panel1.TabIndex = 0;
            this.COMPort_Label.AutoSize = true;
            this.COMPort_Label.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f);
            this.COMPort_Label.Location = new Point(90, 54);
            this.COMPort_Label.Name = "COMPort_Label";
            this.COMPort_Label.Size = new System.Drawing.Size(0, 13);
            this.COMPort_Label.TabIndex = 5;
            this.Version_Label.AutoSize = true;
            this.Version_Label.Location = new Point(345, 9);
            this.Version_Label.Name = "Version_Label";
            this.Version_Label.Size = new System.Drawing.Size(0, 13);
            this.Version_Label.TabIndex = 0;
            this.DeviceList.DropDownStyle = ComboBoxStyle.DropDownList;
            this.DeviceList.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f);
            this.DeviceList.FormattingEnabled = true;
            this.DeviceList.Items.AddRange(new object[6]
            {
                "IXVEVO POS Pole Display",
                "HPPOSCCPoleDisplay",
                "HPLCM220PoleDisplay",
                "HPLCM960PoleDisplay",
                "IXVEVO LM940 Display",
                "IXVEVO TD620 Display"
            });
            this.DeviceList.Location = new Point(75, 19);
            this.DeviceList.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.DeviceList.Name = "DeviceList";
            this.DeviceList.Size = new System.Drawing.Size(146, 21);
            this.DeviceList.TabIndex = 2;
            this.DeviceList.SelectedIndexChanged += DeviceList_SelectedIndexChanged;
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f);
            this.label2.Location = new Point(4, 54);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(59, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "COM Port :";
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f);
            this.label1.Location = new Point(4, 22);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(53, 13);
            this.label1.TabIndex = 4;
            this.label1.Text = "Device   :";
            this.serialPort.DtrEnable = true;
            this.FUprogressBar.ImeMode = ImeMode.NoControl;
            this.FUprogressBar.Location = new Point(9, 299);
            this.FUprogressBar.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.FUprogressBar.Maximum = 64512;
            this.FUprogressBar.Name = "FUprogressBar";
            this.FUprogressBar.Size = new System.Drawing.Size(418, 27);
            this.FUprogressBar.TabIndex = 101;
            this.ExitForm.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f);
            this.ExitForm.Location = new Point(362, 330);
            this.ExitForm.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.ExitForm.Name = "ExitForm";
            this.ExitForm.Size = new System.Drawing.Size(64, 27);
            this.ExitForm.TabIndex = 100;
            this.ExitForm.Text = "Exit";
            this.ExitForm.UseVisualStyleBackColor = true;
            this.ExitForm.Click += ExitForm_Click;
            this.UpdateVFDfirmware.Enabled = false;
            this.UpdateVFDfirmware.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f);
            this.UpdateVFDfirmware.Location = new Point(286, 265);
            this.UpdateVFDfirmware.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.UpdateVFDfirmware.Name = "UpdateVFDfirmware";
            this.UpdateVFDfirmware.Size = new System.Drawing.Size(141, 27);
            this.UpdateVFDfirmware.TabIndex = 99;
            this.UpdateVFDfirmware.Text = "Update VFD firmware";
            this.UpdateVFDfirmware.UseVisualStyleBackColor = true;
            this.UpdateVFDfirmware.Click += UpdateVFDfirmware_Click;
            this.OpenFile.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f);
            this.OpenFile.Location = new Point(362, 125);
            this.OpenFile.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.OpenFile.Name = "OpenFile";
            this.OpenFile.Size = new System.Drawing.Size(64, 27);
            this.OpenFile.TabIndex = 98;
            this.OpenFile.Text = "Open";
            this.OpenFile.UseVisualStyleBackColor = true;
            this.OpenFile.Click += OpenFile_Click;
            this.FirmwareUF.BorderStyle = BorderStyle.Fixed3D;
            this.FirmwareUF.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f);
            this.FirmwareUF.Location = new Point(281, 239);
            this.FirmwareUF.Name = "FirmwareUF";
            this.FirmwareUF.Size = new System.Drawing.Size(146, 24);
            this.FirmwareUF.TabIndex = 97;
            this.FirmwareUF.TextAlign = ContentAlignment.MiddleCenter;
            this.ModelUF.BorderStyle = BorderStyle.Fixed3D;
            this.ModelUF.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f);
            this.ModelUF.Location = new Point(281, 206);
            this.ModelUF.Name = "ModelUF";
            this.ModelUF.Size = new System.Drawing.Size(146, 24);
            this.ModelUF.TabIndex = 96;
            this.ModelUF.TextAlign = ContentAlignment.MiddleCenter;
            this.FirmwareCF.BorderStyle = BorderStyle.Fixed3D;
            this.FirmwareCF.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f);
            this.FirmwareCF.Location = new Point(110, 239);
            this.FirmwareCF.Name = "FirmwareCF";
            this.FirmwareCF.Size = new System.Drawing.Size(164, 24);
            this.FirmwareCF.TabIndex = 95;
            this.FirmwareCF.Text = "No Device";
            this.FirmwareCF.TextAlign = ContentAlignment.MiddleCenter;
            this.ModelCF.BorderStyle = BorderStyle.Fixed3D;
            this.ModelCF.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f);
            this.ModelCF.Location = new Point(110, 206);
            this.ModelCF.Name = "ModelCF";
            this.ModelCF.Size = new System.Drawing.Size(164, 24);
            this.ModelCF.TabIndex = 94;
            this.ModelCF.Text = "No Device";
            this.ModelCF.TextAlign = ContentAlignment.MiddleCenter;
            this.label5.AutoSize = true;
            this.label5.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f);
            this.label5.Location = new Point(301, 174);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(84, 13);
            this.label5.TabIndex = 93;
            this.label5.Text = "Update firmware";
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f);
            this.label4.Location = new Point(140, 174);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(83, 13);
            this.label4.TabIndex = 92;
            this.label4.Text = "Current firmware";
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f);
            this.label3.Location = new Point(7, 240);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(89, 13);
            this.label3.TabIndex = 91;
            this.label3.Text = "Firmware version:";
            this.label6.AutoSize = true;
            this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f);
            this.label6.Location = new Point(9, 207);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(68, 13);
            this.label6.TabIndex = 90;
            this.label6.Text = "Model name:";
            this.label7.AutoSize = true;
            this.label7.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f);
            this.label7.Location = new Point(8, 105);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(104, 13);
            this.label7.TabIndex = 89;
            this.label7.Text = "Firmware update file:";
            this.openFileDialog1.FileName = "openFileDialog1";
            this.FirmwareFile.BackColor = SystemColors.Control;
            this.FirmwareFile.Enabled = false;
            this.FirmwareFile.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f);
            this.FirmwareFile.Location = new Point(9, 128);
            this.FirmwareFile.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.FirmwareFile.Name = "FirmwareFile";
            this.FirmwareFile.Size = new System.Drawing.Size(338, 20);
            this.FirmwareFile.TabIndex = 103;
            this.label8.AutoSize = true;
            this.label8.Font = new System.Drawing.Font("Microsoft Sans Serif", 12f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            this.label8.Location = new Point(62, 332);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(0, 20);
            this.label8.TabIndex = 104;
            this.AutoScaleMode = AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(434, 370);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.FUprogressBar);
            this.Controls.Add(this.ExitForm);
            this.Controls.Add(this.UpdateVFDfirmware);
            this.Controls.Add(this.OpenFile);
            this.Controls.Add(this.FirmwareUF);
            this.Controls.Add(this.ModelUF);
            this.Controls.Add(this.FirmwareCF);
            this.Controls.Add(this.ModelCF);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.FirmwareFile);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.Icon = (Icon)componentResourceManager.GetObject("$this.Icon");
            this.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.Name = "Form1";
            this.Text = "IXVEVO USB Display Firmware Utility " + "v2.0.3.0";
            this.Load += Form1_Load;
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Resets the flags, sizes COMPortList, registers for device notifications, scans, and then
        /// selects the first model that has a port. Setting SelectedIndex raises
        /// DeviceList_SelectedIndexChanged, which probes that device. When all six entries are
        /// empty, the method returns with no selection and nothing is probed.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            isptest = false;
            LD960isptest = false;
            JumpVersion = false;
            Ld960version2serial = false;
            Ld960version3serial = false;
            LCM960ISPFlag = false;
            // Scan writes by index, so the six slots must exist before the first scan.
            COMPortList = new string[6] { "", "", "", "", "", "" };
            // Reading Handle creates the window handle if it does not exist yet, so registration
            // can happen during Load.
            RegisterForDeviceChange(true, Handle);
            Scan();
            var num = 0;
            // Example: with only entry 3 filled, the loop passes over entries 0–2 and sets
            // SelectedIndex to 3, the fourth list item.
            while (true)
            {
                if (COMPortList[num] != "")
                {
                    break;
                }
                num++;
                if (num >= 6)
                {
                    return;
                }
            }
            DeviceList.SelectedIndex = num;
        }

        /// <summary>
        /// Runs on each selection. It checks that the port can be opened, reopens it at 9600,
        /// queries the chosen model, and fills ModelCF and FirmwareCF. Finally it clears the
        /// update-file fields and disables Update, so a file loaded for another model cannot be
        /// flashed to this one.
        /// </summary>
        private void DeviceList_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // The label shows the port name. An empty entry replaces it with a notice and
                // blanks the device fields without touching the port.
                COMPort_Label.Text = COMPortList[DeviceList.SelectedIndex];
                if (string.IsNullOrEmpty(COMPortList[DeviceList.SelectedIndex]))
                {
                    COMPort_Label.Text = "No Device Detected";
                    ModelCF.Text = "";
                    FirmwareCF.Text = "";
                    return;
                }
                // BaudRate 9600 is the rate the version queries below expect; indices 3 and 4
                // raise it only for their bootloader probe.
                serialPort.PortName = COMPortList[DeviceList.SelectedIndex];
                serialPort.BaudRate = 9600;
                // The immediate open and close only tests the port. Any exception caught below
                // blanks the device fields, shows the exception text and stops before any query is
                // sent.
                serialPort.Open();
                serialPort.Close();
            }
            catch (System.UnauthorizedAccessException exception)
            {
                ModelCF.Text = "";
                FirmwareCF.Text = "";
                MessageBox.Show(exception.Message);
                return;
            }
            catch (System.ArgumentOutOfRangeException exception2)
            {
                ModelCF.Text = "";
                FirmwareCF.Text = "";
                MessageBox.Show(exception2.Message);
                return;
            }
            catch (System.ArgumentException exception3)
            {
                ModelCF.Text = "";
                FirmwareCF.Text = "";
                MessageBox.Show(exception3.Message);
                return;
            }
            catch (System.IO.IOException exception4)
            {
                ModelCF.Text = "";
                FirmwareCF.Text = "";
                MessageBox.Show(exception4.Message);
                return;
            }
            catch (System.InvalidOperationException exception5)
            {
                ModelCF.Text = "";
                FirmwareCF.Text = "";
                MessageBox.Show(exception5.Message);
                return;
            }
            ModelCF.Text = "Unknown";
            FirmwareCF.Text = "Unknown";
            // The controls stay locked during the query because the waits inside pump messages,
            // which would otherwise let the user change the selection mid-exchange.
            ButtonEnable(bEnable: false);
            serialPort.BaudRate = 9600;
            serialPort.Open();
            // Indices 0, 1 and 5 go through the CheckIs helpers, which warn when no version is
            // read. Indices 2–4 call GetInformation directly and ignore its result.
            if (DeviceList.SelectedIndex == 0)
            {
                ModelCF.Text = "IXVEVO POS Pole Display";
                CheckIsLD220();
            }
            else if (DeviceList.SelectedIndex == 1)
            {
                ModelCF.Text = "HPPOSCCPoleDisplay";
                CheckIsLD960();
            }
            else if (DeviceList.SelectedIndex == 2)
            {
                ModelCF.Text = "IXVEVO LCM 220 Pole Display";
                // Only bytes 4–7 matter, because GetInformation compares just those four to choose
                // its query branch; bytes 0–3 are never read there.
                var array = new byte[8];
                array[0] = 80;
                array[1] = 73;
                array[2] = 68;
                array[3] = 58;
                array[4] = 51;
                array[5] = 49;
                array[6] = 51;
                array[7] = 57;
                GetInformation(array);
            }
            else if (DeviceList.SelectedIndex == 3)
            {
                ModelCF.Text = "IXVEVO LCM 960 Pole Display";
                var array2 = new byte[8];
                array2[0] = 80;
                array2[1] = 73;
                array2[2] = 68;
                array2[3] = 58;
                array2[4] = 51;
                array2[5] = 50;
                array2[6] = 51;
                array2[7] = 57;
                // Indices 3 and 4 are first probed at 115200 for an answering bootloader.
                // Ispbootloaderconfirm closes the port whenever it returns without an exception,
                // so the else branch reopens it at 9600 before the version query.
                serialPort.BaudRate = 115200;
                if (Ispbootloaderconfirm(serialPort, flag: false))
                {
                    // When the probe answers, the version query is skipped, leaving both device
                    // fields at "Unknown".
                    LCM960ISPFlag = true;
                }
                else
                {
                    serialPort.BaudRate = 9600;
                    LCM960ISPFlag = false;
                    if (!serialPort.IsOpen)
                    {
                        serialPort.Open();
                    }
                    var array4 = new byte[4];
                    array4[0] = 0;
                    array4[1] = 0;
                    array4[2] = 0;
                    array4[3] = 0;
                    // Four zero bytes go out before the version query. Any reply to them is
                    // discarded by the ClearComPortBuff calls at the start of GetInformation.
                    ComPortWrite(array4, 0, 4);
                    GetInformation(array2);
                }
            }
            else if (DeviceList.SelectedIndex == 4)
            {
                ModelCF.Text = "IXVEVO LM940 Display";
                var array6 = new byte[8];
                array6[0] = 80;
                array6[1] = 73;
                array6[2] = 68;
                array6[3] = 58;
                array6[4] = 53;
                array6[5] = 48;
                array6[6] = 51;
                array6[7] = 57;
                serialPort.BaudRate = 115200;
                if (Ispbootloaderconfirm(serialPort, flag: false))
                {
                    LCM960ISPFlag = true;
                }
                else
                {
                    serialPort.BaudRate = 9600;
                    LCM960ISPFlag = false;
                    if (!serialPort.IsOpen)
                    {
                        serialPort.Open();
                    }
                    var array8 = new byte[4];
                    array8[0] = 0;
                    array8[1] = 0;
                    array8[2] = 0;
                    array8[3] = 0;
                    ComPortWrite(array8, 0, 4);
                    GetInformation(array6);
                }
            }
            else if (DeviceList.SelectedIndex == 5)
            {
                ModelCF.Text = "IXVEVO TD620 Display";
                CheckIsTD620();
            }
            // Close has no effect when the bootloader probe already closed the port.
            serialPort.Close();
            FirmwareFile.Text = "";
            ModelUF.Text = "";
            FirmwareUF.Text = "";
            // ButtonEnable(true) re-enables Update as well, so the next line disables it again
            // until LoadFirmwareFile accepts a file for this selection.
            ButtonEnable(bEnable: true);
            UpdateVFDfirmware.Enabled = false;
        }

        /// <summary>
        /// Each model expects one image size: indices 0–2 take 65536 bytes, indices 3 and 4 take
        /// 524288, and index 5 takes 262144. With no selection, nothing happens.
        /// </summary>
        private void OpenFile_Click(object sender, EventArgs e)
        {
            if (DeviceList.SelectedIndex == 0)
            {
                FileIsLD220();
            }
            else if (DeviceList.SelectedIndex == 1)
            {
                FileIsLD960();
            }
            else if (DeviceList.SelectedIndex == 2)
            {
                FileIsLD220();
            }
            else if (DeviceList.SelectedIndex == 3 || DeviceList.SelectedIndex == 4)
            {
                FileIsLM900();
            }
            else if (DeviceList.SelectedIndex == 5)
            {
                FileIsTD620();
            }
        }

        private void FileIsLD220()
        {
            OpenFirmwareFile(65536);
        }

        private void FileIsLD960()
        {
            OpenFirmwareFile(65536);
        }

        /// <summary>
        /// Shared by indices 3 and 4. Ispprogcmd reads TempBin for them up to offset 524287, the
        /// end of its top page at 524032.
        /// </summary>
        private void FileIsLM900()
        {
            OpenFirmwareFile(524288);
        }

        /// <summary>
        /// Index 5 is read up to offset 262143, the end of its top page at 261888.
        /// </summary>
        private void FileIsTD620()
        {
            OpenFirmwareFile(262144);
        }

        /// <summary>
        /// Lets the user choose a firmware file; imageSize is the length that the model's update
        /// routine reads. Cancel changes nothing.
        /// </summary>
        private void OpenFirmwareFile(int imageSize)
        {
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                LoadFirmwareFile(openFileDialog1.FileName, imageSize);
            }
        }

        /// <summary>
        /// Takes the file when its length is imageSize: its bytes go to unmanaged memory that
        /// TempBin points at, the labels show it and the update button is enabled. A file of
        /// another length is refused and nothing changes.
        /// </summary>
        private unsafe void LoadFirmwareFile(string fileName, int imageSize)
        {
            var data = File.ReadAllBytes(fileName);
            // The exact length is the only test applied to the file. For example, a 65535-byte
            // file for index 0 is refused, while any 65536-byte file is accepted.
            if (data.Length != imageSize)
            {
                MessageBox.Show("This file is not a firmware file for " + DeviceList.Text + ".");
                return;
            }

            // The previous image is freed before the new allocation, so only one unmanaged block
            // is held at a time; the pointer is replaced on the next line.
            if (TempBin != null)
            {
                Marshal.FreeHGlobal((IntPtr)TempBin);
            }

            TempBin = (sbyte*)Marshal.AllocHGlobal(imageSize);
            Marshal.Copy(data, 0, (IntPtr)TempBin, imageSize);
            FirmwareFile.Text = fileName;
            ModelUF.Text = DeviceList.Text;
            // The file name without its extension stands in for the new version text.
            FirmwareUF.Text = Path.GetFileNameWithoutExtension(fileName);
            UpdateVFDfirmware.Enabled = true;
        }

        /// <summary>
        /// Flashes the image in TempBin into the selected model with that model's routine. The
        /// routines pump messages, so the buttons are disabled while it runs.
        /// </summary>
        private unsafe void UpdateVFDfirmware_Click(object sender, EventArgs e)
        {
            // completed gates the shared completion message. Routines that show their own message
            // (UpdateLD220, and UpdateLD960 unless JumpVersion is set) leave it false, so the
            // message is not shown twice.
            var completed = false;
            ButtonEnable(bEnable: false);
            // Every path starts at 9600; the routines raise the rate themselves where their
            // protocol needs it.
            serialPort.BaudRate = 9600;
            if (DeviceList.SelectedIndex == 0 || DeviceList.SelectedIndex == 2)
            {
                // UpdateLD220 queries the device first, so the port is opened for it.
                if (!serialPort.IsOpen)
                {
                    serialPort.Open();
                }

                UpdateLD220(Encoding.ASCII.GetBytes(DeviceList.SelectedIndex == 0 ? "PID:3524" : "PID:3139"));
            }
            else if (DeviceList.SelectedIndex == 1)
            {
                int major;
                // Example: FirmwareCF "3.05" gives major 3 and takes UpdateLD960New. "2.88",
                // "Unknown" or an empty text (whose Split yields one empty element) fails the test
                // and takes UpdateLD960.
                Ld960version3serial = int.TryParse(FirmwareCF.Text.Split('.')[0], out major) && major >= 3;
                if (Ld960version3serial)
                {
                    // UpdateLD960New opens and closes the port itself, so it is not opened for it
                    // here.
                    if (UpdateLD960New(TempBin))
                    {
                        // The ID records are written only after the flash succeeds.
                        LD960WritePIDVID();
                        completed = true;
                    }
                }
                else
                {
                    if (!serialPort.IsOpen)
                    {
                        serialPort.Open();
                    }

                    if (UpdateLD960())
                    {
                        LD960WritePIDVID();
                    }
                }
            }
            else if (DeviceList.SelectedIndex == 3)
            {
                // For index 3, the ID records are followed by three resource downloads. The &&
                // chain stops at the first download that returns false, and each download closes
                // the port before returning.
                if (UpdateLM900(TempBin))
                {
                    LCM960WritePIDVID();
                    completed = Downloadunicodedata() && Downloadcodepagelistdata() && Downloadcompoundword();
                }
            }
            else if (DeviceList.SelectedIndex == 4)
            {
                if (UpdateLM900(TempBin))
                {
                    LCM940WritePIDVID();
                    completed = true;
                }
            }
            else if (DeviceList.SelectedIndex == 5)
            {
                // Index 5 gets no ID records after flashing.
                completed = UpdateLM900(TempBin);
            }

            // Closing and resetting the rate here covers the paths that returned early with the
            // port still open or at another rate.
            serialPort.Close();
            serialPort.BaudRate = 9600;
            if (completed)
            {
                MessageBox.Show("The firmware updated has completed, the device needs to be restarted.");
            }

            ButtonEnable(bEnable: true);
        }

        /// <summary>
        /// Puts into COMPortList the port of each connected display, by model. The ports present
        /// are the values of SERIALCOMM; each USB device whose Device Parameters name one of them
        /// is identified by Module1.CheckVFDType from its instance id.
        /// </summary>
        private unsafe void Scan()
        {
            // Clearing first drops devices unplugged since the last scan. Any early return below
            // then leaves every entry empty.
            for (var i = 0; i < COMPortList.Length; i++)
            {
                COMPortList[i] = "";
            }

            string[] ports;
            using (var serialComm = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM"))
            {
                if (serialComm == null)
                {
                    return;
                }

                // Only the value data (the port names) is kept, for testing membership against the
                // USB entries.
                var names = serialComm.GetValueNames();
                ports = new string[names.Length];
                for (var i = 0; i < names.Length; i++)
                {
                    ports[i] = serialComm.GetValue(names[i]) as string;
                }
            }

            using (var usb = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB"))
            {
                if (usb == null)
                {
                    return;
                }

                foreach (var hardwareId in usb.GetSubKeyNames())
                {
                    using (var device = usb.OpenSubKey(hardwareId))
                    {
                        foreach (var instance in device.GetSubKeyNames())
                        {
                            using (var parameters = device.OpenSubKey(instance + @"\Device Parameters"))
                            {
                                // Instances without a Device Parameters key or a PortName value
                                // are skipped. So are ports not listed in SERIALCOMM right now.
                                var portName = parameters == null ? null : parameters.GetValue("PortName") as string;
                                if (portName == null || Array.IndexOf(ports, portName) < 0)
                                {
                                    continue;
                                }

                                var instanceId = @"USB\" + hardwareId + @"\" + instance;
                                int model;
                                // The id string is pinned so its characters can be passed by
                                // pointer together with the string's length.
                                fixed (char* id = instanceId)
                                {
                                    model = Module1.CheckVFDType(id, instanceId.Length);
                                }

                                // A negative result means the device matched no model. A
                                // non-negative result is used directly as the DeviceList index, so
                                // with two devices of one model, the one found last keeps the
                                // slot.
                                if (model >= 0)
                                {
                                    COMPortList[model] = portName;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Filter block passed to RegisterDeviceNotification. Sequential layout puts dbcc_size at
        /// byte 0 and dbcc_devicetype at byte 4, the offset WndProc reads. dbcc_name only marks
        /// where a name would start.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            public short dbcc_name;
        }

        /// <summary>
        /// Imported from user32; the notification handle it returns is not kept.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr NotificationFilter, int Flags);

        /// <summary>
        /// Registers hWnd for device-interface notifications of every class (device type 5, the
        /// type WndProc checks), so that WndProc receives WM_DEVICECHANGE.
        /// </summary>
        private void RegisterForDeviceChange(bool register, IntPtr hWnd)
        {
            if (register)
            {
                var filter = new DEV_BROADCAST_DEVICEINTERFACE();
                // dbcc_size must hold the marshalled size, which Marshal.SizeOf gives including
                // any padding.
                filter.dbcc_size = Marshal.SizeOf(filter);
                filter.dbcc_devicetype = 5;
                var buffer = Marshal.AllocHGlobal(filter.dbcc_size);
                Marshal.StructureToPtr(filter, buffer, false);
                // 4 is DEVICE_NOTIFY_ALL_INTERFACE_CLASSES with a window handle as recipient.
                RegisterDeviceNotification(hWnd, buffer, 4);
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Disabling panel1 also disables every control it contains, including DeviceList, which is
        /// also set directly.
        /// </summary>
        private void ButtonEnable(bool bEnable)
        {
            OpenFile.Enabled = bEnable;
            UpdateVFDfirmware.Enabled = bEnable;
            ExitForm.Enabled = bEnable;
            DeviceList.Enabled = bEnable;
            panel1.Enabled = bEnable;
        }

        /// <summary>
        /// Warns and returns false when GetInformation leaves FirmwareCF empty. Only bytes 4–7 of
        /// the array are set, because only they select the query branch.
        /// </summary>
        private bool CheckIsLD220()
        {
            var array2 = new byte[8];
            array2[4] = 51;
            array2[5] = 53;
            array2[6] = 50;
            array2[7] = 52;
            if (!GetInformation(array2))
            {
                MessageBox.Show("The device is in MFG mode.", "Warning",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same check as CheckIsLD220, using the bytes of the branch that index 2 also uses.
        /// </summary>
        private bool CheckIsLM200()
        {
            var array2 = new byte[8];
            array2[4] = 51;
            array2[5] = 49;
            array2[6] = 51;
            array2[7] = 57;
            if (!GetInformation(array2))
            {
                MessageBox.Show("The device is in MFG mode.", "Warning",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Selects the last branch of GetInformation, whose query differs from the others in its
        /// third byte. It shows its own warning text.
        /// </summary>
        private bool CheckIsTD620()
        {
            var array = new byte[8];
            array[4] = 48;
            array[5] = 57;
            array[6] = 53;
            array[7] = 54;
            if (!GetInformation(array))
            {
                MessageBox.Show("Cannot confirm device firmware.", "Warning",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            return true;
        }

        private bool CheckIsLD960()
        {
            var array2 = new byte[8];
            array2[4] = 48;
            array2[5] = 66;
            array2[6] = 51;
            array2[7] = 57;
            if (!GetInformation(array2))
            {
                MessageBox.Show("The device is in MFG mode.", "Warning", MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends a three-byte query chosen by PID bytes 4–7 and writes the version it parses into
        /// FirmwareCF. The result is true when FirmwareCF is non-empty afterwards. Each branch
        /// compares all four bytes, so at most one runs. The caller must have the port open at the
        /// rate the device answers on.
        /// </summary>
        private bool GetInformation(byte[] PID)
        {
            var buffer = new byte[5];
            ClearComPortBuff();
            if (PID[4] == 51 && PID[5] == 53 && PID[6] == 50 && PID[7] == 52)
            {
                buffer[0] = 29;
                buffer[1] = 73;
                buffer[2] = 4;
                ClearComPortBuff();
                ComPortWrite(buffer, 0, 3);
                var readCount = 0;
                byte[] array2 = null;
                // CheckComportTransfer always returns true. Its wait decides how much of the reply
                // is buffered when BytesToRead is sampled, so a reply that arrives late can fail
                // the length tests below.
                if (CheckComportTransfer())
                {
                    array2 = new byte[serialPort.BytesToRead];
                    readCount = serialPort.Read(array2, 0, array2.Length);
                }

                var digitFound = false;
                // Five-byte reply: a dot goes before the third character and the text is
                // normalised through a double. Example: "01234" becomes "01.234", which parses to
                // 1.234 and shows as "1.234" under a culture using '.' as decimal separator. Text
                // that does not parse shows a message and leaves FirmwareCF empty.
                if (readCount == 5)
                {
                    FirmwareCF.Text = "";
                    var text = "";
                    var num = 0;
                    do
                    {
                        if (num == 2)
                        {
                            text += ".";
                        }

                        text = text + Convert.ToString(Convert.ToChar(array2[num]));
                        num++;
                    } while (num < 5);

                    try
                    {
                        var num2 = Convert.ToDouble(text);
                        FirmwareCF.Text = Convert.ToString(num2);
                    }
                    catch (System.FormatException)
                    {
                        MessageBox.Show("Cannot confirm device firmware.");
                    }
                }

                // Six-byte reply: dots go before the third and fifth characters, and leading '0'
                // characters (byte 48) are dropped. Example: "010203" becomes "1.02.03"; zeros
                // after the first other digit are kept.
                if (readCount == 6)
                {
                    FirmwareCF.Text = "";
                    var num3 = 0;
                    do
                    {
                        if (num3 == 2 || num3 == 4)
                        {
                            FirmwareCF.Text += ".";
                        }

                        if (digitFound || array2[num3] != 48)
                        {
                            FirmwareCF.Text = FirmwareCF.Text + Convert.ToString(Convert.ToChar(array2[num3]));
                            digitFound = true;
                        }

                        num3++;
                    } while (num3 < 6);
                }

                ClearComPortBuff();
            }

            if (PID[4] == 48 && PID[5] == 66 && PID[6] == 51 && PID[7] == 57)
            {
                buffer[0] = 29;
                buffer[1] = 73;
                buffer[2] = 4;
                ClearComPortBuff();
                ComPortWrite(buffer, 0, 3);
                var digitFound = false;
                if (CheckComportTransfer())
                {
                    var array5 = new byte[serialPort.BytesToRead];
                    var readCount = serialPort.Read(array5, 0, array5.Length);
                    // Ten-byte reply: only the first eight bytes are used, with a dot before the
                    // sixth. Example: "00123456" followed by two more bytes gives "123.456".
                    if (readCount == 10)
                    {
                        FirmwareCF.Text = "";
                        var num4 = 0;
                        do
                        {
                            if (num4 == 5)
                            {
                                FirmwareCF.Text += ".";
                            }

                            if (digitFound || array5[num4] != 48)
                            {
                                FirmwareCF.Text = FirmwareCF.Text + Convert.ToString(Convert.ToChar(array5[num4]));
                                digitFound = true;
                            }

                            num4++;
                        } while (num4 < 8);
                    }
                    else if (readCount == 6)
                    {
                        FirmwareCF.Text = "";
                        var num5 = 0;
                        do
                        {
                            if (num5 == 2 || num5 == 4)
                            {
                                FirmwareCF.Text += ".";
                            }

                            if (digitFound || array5[num5] != 48)
                            {
                                FirmwareCF.Text = FirmwareCF.Text + Convert.ToString(Convert.ToChar(array5[num5]));
                                digitFound = true;
                            }

                            num5++;
                        } while (num5 < 6);
                    }
                }

                ClearComPortBuff();
            }

            if (PID[4] == 51 && PID[5] == 49 && PID[6] == 51 && PID[7] == 57)
            {
                buffer[0] = 29;
                buffer[1] = 73;
                buffer[2] = 4;
                ClearComPortBuff();
                ComPortWrite(buffer, 0, 3);
                var readCount = 0;
                byte[] array7 = null;
                if (CheckComportTransfer())
                {
                    array7 = new byte[serialPort.BytesToRead];
                    readCount = serialPort.Read(array7, 0, array7.Length);
                }

                var digitFound = false;
                // Parsed like the first branch, but the dot goes before the second character.
                // Example: "10234" becomes "1.0234".
                if (readCount == 5)
                {
                    FirmwareCF.Text = "";
                    var text2 = "";
                    var num6 = 0;
                    do
                    {
                        if (num6 == 1)
                        {
                            text2 += ".";
                        }

                        text2 = text2 + Convert.ToString(Convert.ToChar(array7[num6]));
                        num6++;
                    } while (num6 < 5);

                    try
                    {
                        var num7 = Convert.ToDouble(text2);
                        FirmwareCF.Text = Convert.ToString(num7);
                    }
                    catch (System.FormatException)
                    {
                        MessageBox.Show("Cannot confirm device firmware.");
                    }
                }

                if (readCount == 6)
                {
                    FirmwareCF.Text = "";
                    var num8 = 0;
                    do
                    {
                        if (num8 == 2 || num8 == 4)
                        {
                            FirmwareCF.Text += ".";
                        }

                        if (digitFound || array7[num8] != 48)
                        {
                            FirmwareCF.Text = FirmwareCF.Text + Convert.ToString(Convert.ToChar(array7[num8]));
                            digitFound = true;
                        }

                        num8++;
                    } while (num8 < 6);
                }

                ClearComPortBuff();
            }

            // Parsed like the ten-byte and six-byte cases of the second branch.
            if (PID[4] == 51 && PID[5] == 50 && PID[6] == 51 && PID[7] == 57)
            {
                buffer[0] = 29;
                buffer[1] = 73;
                buffer[2] = 4;
                ClearComPortBuff();
                ComPortWrite(buffer, 0, 3);
                var digitFound = false;
                if (CheckComportTransfer())
                {
                    var array9 = new byte[serialPort.BytesToRead];
                    var readCount = serialPort.Read(array9, 0, array9.Length);
                    if (readCount == 10)
                    {
                        FirmwareCF.Text = "";
                        var num9 = 0;
                        do
                        {
                            if (num9 == 5)
                            {
                                FirmwareCF.Text += ".";
                            }

                            if (digitFound || array9[num9] != 48)
                            {
                                FirmwareCF.Text = FirmwareCF.Text + Convert.ToString(Convert.ToChar(array9[num9]));
                                digitFound = true;
                            }

                            num9++;
                        } while (num9 < 8);
                    }
                    else if (readCount == 6)
                    {
                        FirmwareCF.Text = "";
                        var num10 = 0;
                        do
                        {
                            if (num10 == 2 || num10 == 4)
                            {
                                FirmwareCF.Text += ".";
                            }

                            if (digitFound || array9[num10] != 48)
                            {
                                FirmwareCF.Text = FirmwareCF.Text + Convert.ToString(Convert.ToChar(array9[num10]));
                                digitFound = true;
                            }

                            num10++;
                        } while (num10 < 6);
                    }
                }

                ClearComPortBuff();
            }

            if (PID[4] == 53 && PID[5] == 48 && PID[6] == 51 && PID[7] == 57)
            {
                var array11 = new byte[10];
                buffer[0] = 29;
                buffer[1] = 73;
                buffer[2] = 4;
                ClearComPortBuff();
                ComPortWrite(buffer, 0, 3);
                // This branch waits for exactly six bytes within the 300 passed to
                // CheckComPortBuffSize. If they do not arrive, it returns false before FirmwareCF
                // is changed.
                if (!CheckComPortBuffSize(6, 300, Show: false))
                {
                    return false;
                }

                // Only six bytes are read into the ten-byte buffer; anything after them is dropped
                // by the ClearComPortBuff below.
                serialPort.Read(array11, 0, 6);
                var digitFound = false;
                FirmwareCF.Text = "";
                var num11 = 0;
                do
                {
                    if (num11 == 2 || num11 == 4)
                    {
                        FirmwareCF.Text += ".";
                    }

                    if (digitFound || array11[num11] != 48)
                    {
                        FirmwareCF.Text = FirmwareCF.Text + Convert.ToString(Convert.ToChar(array11[num11]));
                        digitFound = true;
                    }

                    num11++;
                } while (num11 < 6);

                ClearComPortBuff();
            }

            // Takes the whole reply as text and removes its first character. Example: a reply
            // "X1.2" shows "1.2". An empty reply leaves FirmwareCF empty, so the result is false.
            if (PID[4] == 48 && PID[5] == 57 && PID[6] == 53 && PID[7] == 54)
            {
                buffer[0] = 29;
                buffer[1] = 73;
                buffer[2] = 65;
                ClearComPortBuff();
                ComPortWrite(buffer, 0, 3);
                byte[] array12 = null;
                if (CheckComportTransfer())
                {
                    array12 = new byte[serialPort.BytesToRead];
                    serialPort.Read(array12, 0, array12.Length);
                }

                FirmwareCF.Text = "";
                var num12 = 0;
                if (num12 < array12.Length)
                {
                    do
                    {
                        FirmwareCF.Text = FirmwareCF.Text + Convert.ToString(Convert.ToChar(array12[num12]));
                        num12++;
                    } while (num12 < array12.Length);
                }

                if (FirmwareCF.Text.Length > 0)
                {
                    FirmwareCF.Text = FirmwareCF.Text.Substring(1);
                }
                else
                {
                    FirmwareCF.Text = "";
                }

                ClearComPortBuff();
            }

            return !string.IsNullOrEmpty(FirmwareCF.Text);
        }

        /// <summary>
        /// Flashes the first 64512 bytes of TempBin and expects the port open at 9600 on entry. It
        /// queries the version, sends a command sequence, switches to 19200, and sends 0,85,170
        /// until 170 comes back. It then writes 126 blocks of 512 bytes from the top down, each
        /// framed and acknowledged with 170, and shows its own completion message.
        /// </summary>
        private unsafe bool UpdateLD220(byte[] PID)
        {
            try
            {
                isptest = false;
                // A device that reports no version still goes through the update; isptest only
                // records that case.
                if (!GetInformation(PID))
                {
                    isptest = true;
                }

                var command = new byte[13];
                var reply = new byte[1];
                ClearComPortBuff();
                command[0] = 27;
                command[1] = 204;
                command[2] = 221;
                command[3] = 76;
                command[4] = 65;
                command[5] = 66;
                command[6] = 65;
                command[7] = 85;
                command[8] = 76;
                command[9] = 65;
                command[10] = 66;
                command[11] = 65;
                command[12] = 85;
                ComPortWrite(command, 0, 13);
                // Only the first four bytes of command are overwritten and sent. The remaining bytes
                // of the earlier command stay in the buffer unused.
                command[0] = 5;
                command[1] = 6;
                command[2] = 7;
                command[3] = 8;
                ComPortWrite(command, 0, 4);
                // If a reply arrives within 3000, it must be 9, and 170 is sent back. With no
                // reply, the sequence continues straight to the rate change.
                if (CheckComPortBuffSize(1, 3000, Show: false))
                {
                    serialPort.Read(reply, 0, 1);
                    if (reply[0] != 9)
                    {
                        MessageBox.Show(
                            "There was a connection error with the VFD.  Once the device has been restarted, please retry the upgrade process.");
                        return false;
                    }

                    command[0] = 170;
                    ComPortWrite(command, 0, 1);
                    // The result of this wait is ignored; it only gives the device time to answer
                    // before the rate changes.
                    CheckComPortBuffSize(1, 1000, Show: false);
                }

                // The rate changes on the open port; the following wait, whose result is also
                // ignored, acts as a pause before the next command at 19200.
                serialPort.BaudRate = 19200;
                CheckComPortBuffSize(1, 1000, Show: false);
                command[0] = 0;
                command[1] = 85;
                command[2] = 170;
                ComPortWrite(command, 0, 3);
                if (!CheckComPortBuffSize(1, 15000, Show: true))
                {
                    return false;
                }

                serialPort.Read(reply, 0, 1);
                // A first reply of 85 makes the three bytes go out again, and a second reply is
                // awaited for up to 20000. Either way, the final reply must be 170.
                if (reply[0] == 85)
                {
                    ComPortWrite(command, 0, 3);
                    if (!CheckComPortBuffSize(1, 20000, Show: true))
                    {
                        return false;
                    }

                    serialPort.Read(reply, 0, 1);
                }

                if (reply[0] != 170)
                {
                    MessageBox.Show(
                        "There was a connection error with the VFD.  Once the device has been restarted, please retry the upgrade process.");
                    return false;
                }

                // The image is copied from unmanaged TempBin into a managed array because
                // ComPortWrite takes a byte array and offset.
                var firmware = new byte[65536];
                var index = 0;
                while (index < 65536)
                {
                    firmware[index] = (byte)TempBin[index];
                    index++;
                }

                var blockHeader = new byte[5];
                var blockTrailer = new byte[2];
                blockHeader[0] = 1;
                blockHeader[1] = 250;
                blockHeader[2] = 0;
                blockHeader[3] = 251;
                blockHeader[4] = 255;
                blockTrailer[0] = 85;
                blockTrailer[1] = 170;
                // Blocks go from offset 64000 down to 0. Header byte 1 tracks offset/256
                // (64000/256 = 250), and byte 3 is one more; both drop by 2 per 512-byte block,
                // reaching 0 and 1 on the last block. 126 blocks × 512 bytes = 64512, matching the
                // progress maximum; TempBin bytes 64512–65535 are not sent.
                var offset = 64000;
                FUprogressBar.Maximum = 64512;
                FUprogressBar.Minimum = 0;
                FUprogressBar.Value = 0;
                for (var i = 0; i <= 125; i++)
                {
                    ComPortWrite(blockHeader, 0, 5);
                    var position = 0;
                    do
                    {
                        FUprogressBar.Value = FUprogressBar.Value + 1;
                        Application.DoEvents();
                        // Bytes go out one at a time, and ComPortWrite drains each before the next
                        // while pumping messages, so the progress bar repaints.
                        ComPortWrite(firmware, position + offset, 1);
                        position++;
                    } while (position < 512);

                    ComPortWrite(blockTrailer, 0, 2);
                    // Each block must be answered with 170 within 3000. A timeout shows a message
                    // through Show and ends the update.
                    if (!CheckComPortBuffSize(1, 3000, Show: true))
                    {
                        return false;
                    }

                    serialPort.Read(reply, 0, 1);
                    if (reply[0] != 170)
                    {
                        MessageBox.Show(
                            "There was a connection error with the VFD.  Once the device has been restarted, please retry the upgrade process.");
                        return false;
                    }

                    // Offset and header stop changing after the last block, so they stay at 0 and
                    // at 0 and 1.
                    if (i < 125)
                    {
                        offset -= 512;
                        blockHeader[1] = (byte)(blockHeader[1] - 2u);
                        blockHeader[3] = (byte)(blockHeader[3] - 2u);
                    }
                }

                isptest = false;
                MessageBox.Show("The firmware updated has completed, the device needs to be restarted.");
                return true;
            }
            catch (System.IO.IOException)
            {
                MessageBox.Show(
                    "There was a connection error with the VFD.  Once the device has been restarted, please retry the upgrade process.");
                return false;
            }
        }

        /// <summary>
        /// Flashes bytes 7164–65535 of the image, four bytes per step from the top address down,
        /// each group sent highest byte first. When the version query fails, the entry command is
        /// skipped and the handshakes run at 115200. Otherwise the 12-byte entry command goes first
        /// at the caller's rate. Both paths need two handshakes answered with 170 before the data.
        /// </summary>
        private unsafe bool UpdateLD960()
        {
            try
            {
                var array = new byte[8];
                array[4] = 48;
                array[5] = 66;
                array[6] = 51;
                array[7] = 57;
                LD960isptest = false;
                if (!GetInformation(array))
                {
                    LD960isptest = true;
                }

                var array2 = new byte[12];
                var array3 = new byte[3];
                var array4 = new byte[3];
                var array5 = new byte[65536];
                if (LD960isptest)
                {
                    // Only this branch raises the rate. The other branch stays at the rate
                    // UpdateVFDfirmware_Click set, 9600.
                    serialPort.BaudRate = 115200;
                    array3[0] = 0;
                    array3[1] = 9;
                    array3[2] = 6;
                    array4[0] = 1;
                    array4[1] = 10;
                    array4[2] = 7;
                    ClearComPortBuff();
                    ComPortWrite(array3, 0, 3);
                    // The first handshake waits for at least two bytes but compares only the first
                    // with 170, reading into a 1000-byte buffer.
                    if (!CheckComPortBuffSize(2, 10000, Show: true))
                    {
                        return false;
                    }

                    var bytesToRead = serialPort.BytesToRead;
                    var array7 = new byte[1000];
                    serialPort.Read(array7, 0, bytesToRead);
                    if (array7[0] != 170)
                    {
                        MessageBox.Show(
                            "Error has occurred during the upgrade process on this device.  Once the device has been restarted, please retry the upgrade process.");
                        return false;
                    }

                    ComPortWrite(array4, 0, 3);
                    if (!CheckComPortBuffSize(1, 1500, Show: true))
                    {
                        return false;
                    }

                    bytesToRead = serialPort.BytesToRead;
                    serialPort.Read(array7, 0, bytesToRead);
                    if (array7[0] != 170)
                    {
                        MessageBox.Show(
                            "Error has occurred during the upgrade process on this device.  Once the device has been restarted, please retry the upgrade process.");
                        return false;
                    }

                    // The loop makes 14592 steps (addresses 65532 down to 7168 in fours), so
                    // starting from 1 the bar ends exactly at 14593.
                    FUprogressBar.Maximum = 14593;
                    FUprogressBar.Value = 1;
                    if (JumpVersion)
                    {
                        for (var i = 0; i < readHP_v288data.Length; i++)
                        {
                            array5[i] = readHP_v288data[i];
                        }
                    }
                    else
                    {
                        var j = 0;
                        while (j < 65536)
                        {
                            array5[j] = (byte)TempBin[j];
                            j++;
                        }
                    }

                    // Before every group but the first, one byte is awaited for up to 10000; in
                    // this branch it is read but not compared. The address stays a multiple of
                    // four, so each step writes bytes address+3 down to address.
                    var num2 = 65532;
                    while (num2 >= 7168)
                    {
                        if (num2 != 65532)
                        {
                            if (!CheckComPortBuffSize(1, 10000, Show: true))
                            {
                                return false;
                            }

                            var array8 = new byte[1];
                            serialPort.Read(array8, 0, 1);
                        }

                        ComPortWrite(array5, num2 + 3, 1);
                        ComPortWrite(array5, num2 + 2, 1);
                        ComPortWrite(array5, num2 + 1, 1);
                        ComPortWrite(array5, num2, 1);
                        FUprogressBar.Value = FUprogressBar.Value + 1;
                        Application.DoEvents();
                        num2 -= 4;
                    }

                    // After the loop the address is 7164. So one more group, bytes 7167 down to
                    // 7164, goes out without waiting for the previous group's reply, and no reply
                    // is awaited after it.
                    ComPortWrite(array5, num2 + 3, 1);
                    ComPortWrite(array5, num2 + 2, 1);
                    ComPortWrite(array5, num2 + 1, 1);
                    ComPortWrite(array5, num2, 1);
                    LD960isptest = false;
                    if (!JumpVersion)
                    {
                        MessageBox.Show("The firmware updated has completed, the device needs to be restarted.");
                    }
                }
                else
                {
                    array2[0] = 27;
                    array2[1] = 234;
                    array2[2] = 76;
                    array2[3] = 65;
                    array2[4] = 66;
                    array2[5] = 65;
                    array2[6] = 85;
                    array2[7] = 76;
                    array2[8] = 65;
                    array2[9] = 66;
                    array2[10] = 65;
                    array2[11] = 85;
                    array3[0] = 0;
                    array3[1] = 9;
                    array3[2] = 6;
                    array4[0] = 1;
                    array4[1] = 10;
                    array4[2] = 7;
                    ClearComPortBuff();
                    // The entry command is written one byte per call, so each byte leaves the send
                    // buffer before the next.
                    for (var k = 0; k < 12; k++)
                    {
                        ComPortWrite(array2, k, 1);
                    }

                    ComPortWrite(array3, 0, 3);
                    if (!CheckComPortBuffSize(2, 10000, Show: true))
                    {
                        return false;
                    }

                    var bytesToRead2 = serialPort.BytesToRead;
                    var array9 = new byte[bytesToRead2];
                    serialPort.Read(array9, 0, bytesToRead2);
                    if (array9[0] != 170)
                    {
                        MessageBox.Show(
                            "Error has occurred during the upgrade process on this device.  Once the device has been restarted, please retry the upgrade process.");
                        return false;
                    }

                    ComPortWrite(array4, 0, 3);
                    if (!CheckComPortBuffSize(1, 1500, Show: true))
                    {
                        return false;
                    }

                    bytesToRead2 = serialPort.BytesToRead;
                    serialPort.Read(array9, 0, bytesToRead2);
                    if (array9[0] != 170)
                    {
                        MessageBox.Show(
                            "Error has occurred during the upgrade process on this device.  Once the device has been restarted, please retry the upgrade process.");
                        return false;
                    }

                    FUprogressBar.Maximum = 14593;
                    FUprogressBar.Value = 1;
                    ClearComPortBuff();
                    if (JumpVersion)
                    {
                        for (var l = 0; l < readHP_v288data.Length; l++)
                        {
                            array5[l] = readHP_v288data[l];
                        }
                    }
                    else
                    {
                        for (var m = 0; m < 65536; m++)
                        {
                            array5[m] = (byte)TempBin[m];
                        }
                    }

                    var address = 65532;
                    while (address >= 7168)
                    {
                        if (address != 65532)
                        {
                            if (!CheckComPortBuffSize(1, 10000, Show: true))
                            {
                                return false;
                            }

                            var bytesToRead3 = serialPort.BytesToRead;
                            var array10 = new byte[bytesToRead3];
                            serialPort.Read(array10, 0, bytesToRead3);
                            // In this branch each acknowledgement must begin with 170, or the
                            // update stops with a message.
                            if (array10[0] != 170)
                            {
                                MessageBox.Show(
                                    "Error has occurred during the upgrade process on this device.  Once the device has been restarted, please retry the upgrade process.");
                                return false;
                            }
                        }

                        ComPortWrite(array5, address + 3, 1);
                        ComPortWrite(array5, address + 2, 1);
                        ComPortWrite(array5, address + 1, 1);
                        ComPortWrite(array5, address, 1);
                        FUprogressBar.Value = FUprogressBar.Value + 1;
                        Application.DoEvents();
                        address -= 4;
                    }

                    ComPortWrite(array5, address + 3, 1);
                    ComPortWrite(array5, address + 2, 1);
                    ComPortWrite(array5, address + 1, 1);
                    ComPortWrite(array5, address, 1);
                    if (!JumpVersion)
                    {
                        MessageBox.Show("The firmware updated has completed, the device needs to be restarted.");
                    }
                }

                return true;
            }
            catch (System.IO.IOException)
            {
                MessageBox.Show(
                    "There was a connection error with the VFD.  Once the device has been restarted, please retry the upgrade process.");
                return false;
            }
        }

        /// <summary>
        /// Discards whatever is buffered at the moment of the call; bytes arriving later stay.
        /// Always returns true.
        /// </summary>
        private bool ClearComPortBuff()
        {
            var bytesToRead = serialPort.BytesToRead;
            if (bytesToRead > 0)
            {
                var buffer = new byte[bytesToRead];
                serialPort.Read(buffer, 0, bytesToRead);
            }

            return true;
        }

        /// <summary>
        /// Polls until at least BuffSize bytes are buffered or TimeOut has passed, as measured by
        /// Module1.clock, pumping messages on every turn. Nothing is read, so the caller reads the
        /// bytes itself. On timeout the result is false, and Show adds a message box.
        /// </summary>
        private bool CheckComPortBuffSize(int BuffSize, int TimeOut, bool Show)
        {
            double start = Module1.clock();
            while (Module1.clock() - start <= TimeOut)
            {
                Application.DoEvents();
                if (serialPort.BytesToRead >= BuffSize)
                {
                    return true;
                }
            }

            if (Show)
            {
                MessageBox.Show("Connecting Error !");
            }

            return false;
        }

        /// <summary>
        /// Sleeps 100 through Module1.Sleep, then, if anything arrived, sleeps one interval per
        /// loop until the loop count reaches BytesToRead, so a reply that keeps growing extends the
        /// wait. The interval is 1000/(BaudRate/10) in integer division: 1 at 9600 (1000/960), 0 at
        /// 115200 (1000/11520). Always returns true; callers test the reply length themselves.
        /// </summary>
        private bool CheckComportTransfer()
        {
            var num = 0;
            var num2 = 1000 / (serialPort.BaudRate / 10);
            Module1.Sleep(100u);
            if (serialPort.BytesToRead > 0)
            {
                var num3 = (uint)num2;
                do
                {
                    Module1.Sleep(num3);
                    num++;
                    Application.DoEvents();
                } while (serialPort.BytesToRead > num);
            }

            return true;
        }

        /// <summary>
        /// Writes, then pumps messages until the send buffer is empty, so the UI keeps responding.
        /// When it returns, the bytes have left the send buffer. Exceptions from Write are not
        /// caught here. Always returns true.
        /// </summary>
        private bool ComPortWrite(byte[] Buff, int Offset, int BuffSize)
        {
            serialPort.Write(Buff, Offset, BuffSize);
            do
            {
                Application.DoEvents();
            } while (serialPort.BytesToWrite != 0);

            return true;
        }

        private void ExitForm_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Sends the 15-byte command UpdateLM900 uses at 9600 when the bootloader does not answer
        /// directly, and expects 170 within 2000. The port is closed on each return that follows
        /// the write, so the caller reopens it at the new rate.
        /// </summary>
        private bool Isp1stcmd(System.IO.Ports.SerialPort port)
        {
            var buff = new byte[15]
            {
                0,
                0,
                29,
                73,
                128,
                76,
                65,
                66,
                65,
                85,
                76,
                65,
                66,
                65,
                85
            };
            var array = new byte[1];
            if (!port.IsOpen)
            {
                port.Open();
            }

            ClearComPortBuff();
            ComPortWrite(buff, 0, buff.Length);
            if (CheckComPortBuffSize(1, 2000, Show: true))
            {
                port.Read(array, 0, 1);
                if (array[0] == 170)
                {
                    port.Close();
                    return true;
                }

                port.Close();
                MessageBox.Show("Device ISP command response error.");
                return false;
            }

            port.Close();
            return false;
        }

        /// <summary>
        /// Sends the 12-byte entry command without waiting for a reply, so true only means no port
        /// exception occurred. UpdateLD960New then pauses 1000 ms before probing.
        /// </summary>
        private bool IspLD9601stcmd(System.IO.Ports.SerialPort port)
        {
            var buff = new byte[12]
            {
                27,
                234,
                76,
                65,
                66,
                65,
                85,
                76,
                65,
                66,
                65,
                85
            };
            bool result;
            try
            {
                if (!port.IsOpen)
                {
                    port.Open();
                }

                ClearComPortBuff();
                ComPortWrite(buff, 0, buff.Length);
                port.Close();
                result = true;
            }
            catch (System.UnauthorizedAccessException)
            {
                MessageBox.Show("Access is denied to the port.");
                result = false;
            }
            catch (System.ArgumentOutOfRangeException)
            {
                MessageBox.Show("One or more of the properties for this instance are invalid.");
                result = false;
            }
            catch (System.ArgumentException)
            {
                MessageBox.Show("The port name does not begin with COM.");
                result = false;
            }
            catch (System.IO.IOException)
            {
                MessageBox.Show("The port is in an invalid state.");
                result = false;
            }
            catch (System.InvalidOperationException)
            {
                MessageBox.Show("The specified port on the current instance of the SerialPort is already open.");
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Probes for the bootloader with five bytes and waits 300 for 170. No answer returns false
        /// without a message, which UpdateLM900 and UpdateLD960New treat as the cue to send the
        /// entry command. A wrong answer also shows a message. The port is closed on each return
        /// without an exception.
        /// </summary>
        private bool Ispbootloaderconfirm(System.IO.Ports.SerialPort port, bool flag)
        {
            var buff = new byte[5];
            buff[0] = 0;
            buff[1] = 0;
            buff[2] = 2;
            buff[3] = 85;
            buff[4] = 170;
            var array = new byte[1];
            try
            {
                if (!port.IsOpen)
                {
                    port.Open();
                }

                ClearComPortBuff();
                ComPortWrite(buff, 0, buff.Length);
                if (CheckComPortBuffSize(1, 300, Show: false))
                {
                    port.Read(array, 0, 1);
                    if (array[0] == 170)
                    {
                        port.Close();
                        return true;
                    }

                    port.Close();
                    MessageBox.Show("Device confirm ISP mode fail.");
                    return false;
                }

                port.Close();
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                MessageBox.Show("Access is denied to the port.");
                return false;
            }
            catch (ArgumentOutOfRangeException)
            {
                MessageBox.Show("One or more of the properties for this instance are invalid.");
                return false;
            }
            catch (ArgumentException)
            {
                MessageBox.Show("The port name does not begin with COM.");
                return false;
            }
            catch (IOException)
            {
                MessageBox.Show("The port is in an invalid state.");
                return false;
            }
            catch (InvalidOperationException)
            {
                MessageBox.Show("The specified port on the current instance of the SerialPort is already open.");
                return false;
            }
        }

        /// <summary>
        /// Sends 0,85,170 and needs five 170 replies for indices 3 and 4, or one for index 5, each
        /// within 5000. A timeout or any other byte closes the port and returns false.
        /// </summary>
        private bool Isperasecmd(System.IO.Ports.SerialPort port)
        {
            var buffer = new byte[3];
            var num = 0;
            var array = new byte[1];
            buffer[0] = 0;
            buffer[1] = 85;
            buffer[2] = 170;
            if (!port.IsOpen)
            {
                port.Open();
            }

            ClearComPortBuff();
            ComPortWrite(buffer, 0, 3);
            var num2 = 5;
            if (DeviceList.SelectedIndex == 5)
            {
                num2 = 1;
            }

            do
            {
                if (!CheckComPortBuffSize(1, 5000, Show: true))
                {
                    port.Close();
                    return false;
                }

                port.Read(array, 0, 1);
                if (array[0] != 170)
                {
                    port.Close();
                    MessageBox.Show("Device erase command response error.");
                    return false;
                }

                num++;
            } while (num < num2);

            port.Close();
            return true;
        }

        /// <summary>
        /// Same request as Isperasecmd with a single reply, and with port exceptions turned into
        /// messages.
        /// </summary>
        private bool IspLD960erasecmd(System.IO.Ports.SerialPort port)
        {
            var buffer = new byte[3];
            var array = new byte[1];
            buffer[0] = 0;
            buffer[1] = 85;
            buffer[2] = 170;
            try
            {
                if (!port.IsOpen)
                {
                    port.Open();
                }

                ClearComPortBuff();
                ComPortWrite(buffer, 0, 3);
                if (CheckComPortBuffSize(1, 5000, Show: true))
                {
                    port.Read(array, 0, 1);
                    if (array[0] == 170)
                    {
                        port.Close();
                        return true;
                    }

                    port.Close();
                    MessageBox.Show("Device erase command response error.");
                    return false;
                }

                port.Close();
                return false;
            }
            catch (System.UnauthorizedAccessException)
            {
                MessageBox.Show("Access is denied to the port.");
                return false;
            }
            catch (System.ArgumentOutOfRangeException)
            {
                MessageBox.Show("One or more of the properties for this instance are invalid.");
                return false;
            }
            catch (System.ArgumentException)
            {
                MessageBox.Show("The port name does not begin with COM.");
                return false;
            }
            catch (System.IO.IOException)
            {
                MessageBox.Show("The port is in an invalid state.");
                return false;
            }
            catch (System.InvalidOperationException)
            {
                MessageBox.Show("The specified port on the current instance of the SerialPort is already open.");
                return false;
            }
        }

        /// <summary>
        /// Writes the image in 256-byte pages from the highest page down. Each page goes as a
        /// three-byte command, a three-byte big-endian offset and the page itself, and is retried
        /// until it is acknowledged with 170. Each page advances the progress bar by one, which
        /// matches the maxima set in UpdateLM900.
        /// </summary>
        private unsafe bool Ispprogcmd(System.IO.Ports.SerialPort port, sbyte* buff)
        {
            var pageCommand = new byte[3];
            var address = new byte[3];
            var reply = new byte[1];
            var page = new byte[256];
            pageCommand[0] = 1;
            pageCommand[1] = 85;
            pageCommand[2] = 170;
            if (!port.IsOpen)
            {
                port.Open();
            }

            ClearComPortBuff();

            if (DeviceList.SelectedIndex == 5)
            {
                // Index 5 sends pages 261888 (262144 − 256) down to 8192, 992 pages in all; bytes
                // below 8192 are not sent. Example: offset 261888 is sent as 3, 255, 0.
                var td620Offset = 261888;
                do
                {
                    var attempts = 0;
                    var addrHigh = (byte)(td620Offset >> 16);
                    var addrMid = (byte)(td620Offset >> 8);
                    var addrLow = (byte)td620Offset;
                    var source = buff + td620Offset;
                    while (true)
                    {
                        ComPortWrite(pageCommand, 0, 3);
                        address[0] = addrHigh;
                        address[1] = addrMid;
                        address[2] = addrLow;
                        ComPortWrite(address, 0, 3);
                        var index = 0;
                        do
                        {
                            page[index] = (byte)(source[index]);
                            index++;
                        } while (index < 256);

                        port.Write(page, 0, 256);
                        if (CheckComPortBuffSize(1, 3000, Show: false))
                        {
                            port.Read(reply, 0, 1);
                            if (reply[0] == 170)
                            {
                                break;
                            }
                        }

                        // A timeout or a reply other than 170 counts as one attempt. The third
                        // failure ends the update with the port closed.
                        attempts++;
                        if (attempts == 3)
                        {
                            MessageBox.Show(
                                "Error has occurred during the upgrade process on this device.  Once the device has been restarted, please retry the upgrade process with check Ignore upgrade Firmware Error.");
                            port.Close();
                            return false;
                        }
                    }

                    FUprogressBar.Value = FUprogressBar.Value + 1;
                    td620Offset -= 256;
                } while (td620Offset > 7936);

                port.Close();
                return true;
            }

            // Other indices send pages 524032 down to 16384, 1984 pages in all; bytes below 16384
            // are not sent. Example: offset 524032 is sent as 7, 255, 0.
            var offset = 524032;
            do
            {
                var attempts = 0;
                var pageHigh = (byte)(offset >> 16);
                var pageMid = (byte)(offset >> 8);
                var pageLow = (byte)offset;
                var source = buff + offset;
                while (true)
                {
                    ComPortWrite(pageCommand, 0, 3);
                    address[0] = pageHigh;
                    address[1] = pageMid;
                    address[2] = pageLow;
                    ComPortWrite(address, 0, 3);
                    var index = 0;
                    do
                    {
                        page[index] = (byte)(source[index]);
                        index++;
                    } while (index < 256);

                    port.Write(page, 0, 256);
                    if (CheckComPortBuffSize(1, 3000, Show: false))
                    {
                        port.Read(reply, 0, 1);
                        if (reply[0] == 170)
                        {
                            break;
                        }
                    }

                    attempts++;
                    if (attempts == 3)
                    {
                        MessageBox.Show(
                            "Error has occurred during the upgrade process on this device.  Once the device has been restarted, please retry the upgrade process with check Ignore upgrade Firmware Error.");
                        port.Close();
                        return false;
                    }
                }

                FUprogressBar.Value = FUprogressBar.Value + 1;
                offset -= 256;
            } while (offset > 16128);

            port.Close();
            return true;
        }

        /// <summary>
        /// Same page loop as Ispprogcmd over a 16-bit range: pages 65280 down to 4096, 240 pages in
        /// all, with the first address byte always 0. Example: 65280 is sent as 0, 255, 0. Bytes
        /// below 4096 are not sent.
        /// </summary>
        private unsafe bool IspLD960progcmd(System.IO.Ports.SerialPort port, sbyte* buff)
        {
            byte[] pageCommand = new byte[3];
            byte[] address = new byte[3];
            byte[] reply = new byte[1];
            byte[] page = new byte[256];
            pageCommand[0] = 1;
            pageCommand[1] = 85;
            pageCommand[2] = 170;
            if (!port.IsOpen)
            {
                port.Open();
            }

            ClearComPortBuff();

            int offset = 65280;
            do
            {
                int attempts = 0;
                byte addrHigh = (byte)(offset >> 8);
                byte addrLow = (byte)offset;
                sbyte* source = buff + offset;

                while (true)
                {
                    ComPortWrite(pageCommand, 0, 3);
                    address[0] = 0;
                    address[1] = addrHigh;
                    address[2] = addrLow;
                    ComPortWrite(address, 0, 3);
                    int index = 0;
                    do
                    {
                        page[index] = (byte)(source[index]);
                        index++;
                    } while (index < 256);

                    port.Write(page, 0, 256);
                    if (CheckComPortBuffSize(1, 3000, Show: false))
                    {
                        port.Read(reply, 0, 1);
                        if (reply[0] == 170)
                        {
                            break;
                        }
                    }

                    attempts++;
                    if (attempts == 3)
                    {
                        MessageBox.Show(
                            "Error has occurred during the upgrade process on this device.  Once the device has been restarted, please retry the upgrade process with check Ignore upgrade Firmware Error."
                        );
                        port.Close();
                        return false;
                    }
                }

                FUprogressBar.Value = FUprogressBar.Value + 1;
                offset -= 256;
            } while (offset > 3840);

            port.Close();
            return true;
        }

        /// <summary>
        /// Flashes TempBin for indices 3–5 at 115200. If the bootloader answers at once, it goes
        /// straight to the erase-style request, the pages and the closing command 5,85,170.
        /// Otherwise it sends Isp1stcmd at 9600, pauses 2000 ms and probes again at 115200 before
        /// the same steps. Success needs 170 in reply to the closing command, and the paths past
        /// that command leave the rate at 9600.
        /// </summary>
        private unsafe bool UpdateLM900(sbyte* firmbuff)
        {
            // The bar counts one step per page from 1: 993 for index 5 (992 pages) and 1985 for
            // the others (1984 pages).
            FUprogressBar.Value = 1;
            FUprogressBar.Step = 1;
            FUprogressBar.Minimum = 1;
            if (DeviceList.SelectedIndex == 5)
            {
                FUprogressBar.Maximum = 993;
            }
            else
            {
                FUprogressBar.Maximum = 1985;
            }

            serialPort.BaudRate = 115200;
            if (Ispbootloaderconfirm(serialPort, flag: false))
            {
                if (Isperasecmd(serialPort))
                {
                    if (Ispprogcmd(serialPort, firmbuff))
                    {
                        var finishCommand = new byte[3];
                        var reply = new byte[1];
                        finishCommand[0] = 5;
                        finishCommand[1] = 85;
                        finishCommand[2] = 170;
                        // Ispprogcmd closes the port on success, so it is reopened for the closing
                        // command.
                        if (!serialPort.IsOpen)
                        {
                            serialPort.Open();
                        }

                        ComPortWrite(finishCommand, 0, 3);
                        if (CheckComPortBuffSize(1, 2000, Show: true))
                        {
                            serialPort.Read(reply, 0, 1);
                            if (reply[0] == 170)
                            {
                                serialPort.Close();
                                serialPort.BaudRate = 9600;
                                // The flag set when the selection probe answered is cleared here.
                                LCM960ISPFlag = false;
                                return true;
                            }

                            serialPort.Close();
                            serialPort.BaudRate = 9600;
                            return false;
                        }

                        serialPort.Close();
                        serialPort.BaudRate = 9600;
                        return false;
                    }

                    MessageBox.Show(
                        @"Error has occurred during the upgrade process on this device.  please restarted device power and retry the upgrade process.");
                    return false;
                }

                return false;
            }

            // Reached when the first probe got no answer or a wrong one; the entry command goes
            // out at 9600.
            serialPort.BaudRate = 9600;
            if (Isp1stcmd(serialPort))
            {
                Thread.Sleep(2000);
                serialPort.BaudRate = 115200;
                if (Ispbootloaderconfirm(serialPort, flag: true))
                {
                    if (Isperasecmd(serialPort))
                    {
                        if (Ispprogcmd(serialPort, firmbuff))
                        {
                            var finishCommand = new byte[3];
                            var reply = new byte[1];
                            finishCommand[0] = 5;
                            finishCommand[1] = 85;
                            finishCommand[2] = 170;
                            if (!serialPort.IsOpen)
                            {
                                serialPort.Open();
                            }

                            ComPortWrite(finishCommand, 0, 3);
                            if (CheckComPortBuffSize(1, 2000, Show: true))
                            {
                                serialPort.Read(reply, 0, 1);
                                if (reply[0] == 170)
                                {
                                    serialPort.Close();
                                    serialPort.BaudRate = 9600;
                                    return true;
                                }

                                serialPort.Close();
                                serialPort.BaudRate = 9600;
                                return false;
                            }

                            serialPort.Close();
                            serialPort.BaudRate = 9600;
                            return false;
                        }

                        return false;
                    }

                    return false;
                }

                return false;
            }

            MessageBox.Show(@"Error has occurred during the upgrade process on this device.  please restarted device power and retry the upgrade process.");
            return false;
        }

        /// <summary>
        /// Same sequence as UpdateLM900 for the index-1 image, all at 9600 and with a 1000 ms pause
        /// after the entry command. Progress runs from 1 to 241 for the 240 pages. The port is
        /// opened here before the closing command because IspLD960progcmd closes it on return.
        /// </summary>
        private unsafe bool UpdateLD960New(sbyte* firmbuff)
        {
            FUprogressBar.Value = 1;
            FUprogressBar.Step = 1;
            FUprogressBar.Minimum = 1;
            FUprogressBar.Maximum = 241;
            serialPort.BaudRate = 9600;
            if (Ispbootloaderconfirm(serialPort, flag: false))
            {
                if (IspLD960erasecmd(serialPort))
                {
                    if (IspLD960progcmd(serialPort, firmbuff))
                    {
                        var finishCommand = new byte[3];
                        var reply = new byte[1];
                        finishCommand[0] = 5;
                        finishCommand[1] = 85;
                        finishCommand[2] = 170;
                        serialPort.Open();
                        ComPortWrite(finishCommand, 0, 3);
                        if (CheckComPortBuffSize(1, 2000, Show: true))
                        {
                            serialPort.Read(reply, 0, 1);
                            if (reply[0] == 170)
                            {
                                serialPort.Close();
                                serialPort.BaudRate = 9600;
                                return true;
                            }

                            serialPort.Close();
                            serialPort.BaudRate = 9600;
                            return false;
                        }

                        serialPort.Close();
                        serialPort.BaudRate = 9600;
                        return false;
                    }

                    MessageBox.Show(
                        @"Error has occurred during the upgrade process on this device.  please restarted device power and retry the upgrade process.");
                    return false;
                }

                return false;
            }

            serialPort.BaudRate = 9600;
            if (IspLD9601stcmd(serialPort))
            {
                Thread.Sleep(1000);
                serialPort.BaudRate = 9600;
                if (Ispbootloaderconfirm(serialPort, flag: true))
                {
                    if (IspLD960erasecmd(serialPort))
                    {
                        if (IspLD960progcmd(serialPort, firmbuff))
                        {
                            var finishCommand = new byte[3];
                            var reply = new byte[1];
                            finishCommand[0] = 5;
                            finishCommand[1] = 85;
                            finishCommand[2] = 170;
                            serialPort.Open();
                            ComPortWrite(finishCommand, 0, 3);
                            if (CheckComPortBuffSize(1, 2000, Show: true))
                            {
                                serialPort.Read(reply, 0, 1);
                                if (reply[0] == 170)
                                {
                                    serialPort.Close();
                                    serialPort.BaudRate = 9600;
                                    return true;
                                }

                                serialPort.Close();
                                serialPort.BaudRate = 9600;
                                return false;
                            }

                            serialPort.Close();
                            serialPort.BaudRate = 9600;
                            return false;
                        }

                        return false;
                    }

                    return false;
                }

                return false;
            }

            MessageBox.Show(
                @"Error has occurred during the upgrade process on this device.  please restarted device power and retry the upgrade process.");
            return false;
        }

        /// <summary>
        /// Reads the product ID text with 29,73,2 at 9600 and compares it with expectedPid. On any
        /// difference, including no reply, four records are written and a 4-byte acknowledgement is
        /// awaited; its content is not checked. The four records share a 13-byte prefix, followed
        /// by an index byte 0–3 and the payload.
        /// </summary>
        private void LCM960WritePIDVID()
        {
            Module1.Sleep(1000u);
            serialPort.BaudRate = 9600;
            var query = new byte[3];
            var vidRecord = new byte[18]
            {
                29,
                72,
                76,
                65,
                66,
                65,
                85,
                32,
                108,
                97,
                98,
                97,
                117,
                0,
                48,
                51,
                70,
                48
            };
            var pidRecord = new byte[18]
            {
                29,
                72,
                76,
                65,
                66,
                65,
                85,
                32,
                108,
                97,
                98,
                97,
                117,
                1,
                51,
                50,
                51,
                57
            };
            var patternRecord = new byte[21]
            {
                29,
                72,
                76,
                65,
                66,
                65,
                85,
                32,
                108,
                97,
                98,
                97,
                117,
                2,
                76,
                67,
                77,
                57,
                54,
                48,
                0
            };
            var interfaceRecord = new byte[28]
            {
                29,
                72,
                76,
                65,
                66,
                65,
                85,
                32,
                108,
                97,
                98,
                97,
                117,
                3,
                76,
                65,
                66,
                65,
                85,
                32,
                80,
                79,
                83,
                32,
                76,
                67,
                68,
                0
            };
            var acknowledgement = new byte[4];
            var expectedPid = "PID:3239";
            query[0] = 29;
            query[1] = 73;
            query[2] = 2;
            if (!serialPort.IsOpen)
            {
                serialPort.Open();
            }

            ClearComPortBuff();
            ComPortWrite(query, 0, 3);
            var text = "";
            // At least eight bytes must arrive within 1000 for the reply to count. Everything
            // buffered is then read, so any extra byte makes the text differ from expectedPid.
            if (CheckComPortBuffSize(8, 1000, Show: false))
            {
                var answer = new byte[serialPort.BytesToRead];
                serialPort.Read(answer, 0, answer.Length);
                text = Encoding.ASCII.GetString(answer);
            }

            // The comparison is exact and ordinal. No reply, a different case or trailing bytes
            // all lead to the records being written.
            if (text != expectedPid)
            {
                ComPortWrite(vidRecord, 0, vidRecord.Length);
                ComPortWrite(pidRecord, 0, pidRecord.Length);
                ComPortWrite(patternRecord, 0, patternRecord.Length);
                ComPortWrite(interfaceRecord, 0, interfaceRecord.Length);
                if (CheckComPortBuffSize(4, 2000, Show: false))
                {
                    serialPort.Read(acknowledgement, 0, 4);
                }
                else
                {
                    MessageBox.Show("Write Product ID Error!!");
                }
            }

            ClearComPortBuff();
            serialPort.Close();
        }

        /// <summary>
        /// Same exchange as LCM960WritePIDVID, with the index-4 expected ID and records; its
        /// pattern record is one byte shorter (20 bytes).
        /// </summary>
        private void LCM940WritePIDVID()
        {
            Module1.Sleep(1000u);
            serialPort.BaudRate = 9600;
            var query = new byte[3];
            var vidRecord = new byte[18]
            {
                29,
                72,
                76,
                65,
                66,
                65,
                85,
                32,
                108,
                97,
                98,
                97,
                117,
                0,
                48,
                51,
                70,
                48
            };
            var pidRecord = new byte[18]
            {
                29,
                72,
                76,
                65,
                66,
                65,
                85,
                32,
                108,
                97,
                98,
                97,
                117,
                1,
                53,
                48,
                51,
                57
            };
            var patternRecord = new byte[20]
            {
                29,
                72,
                76,
                65,
                66,
                65,
                85,
                32,
                108,
                97,
                98,
                97,
                117,
                2,
                76,
                77,
                57,
                52,
                48,
                0
            };
            var interfaceRecord = new byte[28]
            {
                29,
                72,
                76,
                65,
                66,
                65,
                85,
                32,
                108,
                97,
                98,
                97,
                117,
                3,
                76,
                65,
                66,
                65,
                85,
                32,
                80,
                79,
                83,
                32,
                76,
                67,
                68,
                0
            };
            var acknowledgement = new byte[4];
            var expectedPid = "PID:5039";
            query[0] = 29;
            query[1] = 73;
            query[2] = 2;
            if (!serialPort.IsOpen)
            {
                serialPort.Open();
            }

            ClearComPortBuff();
            ComPortWrite(query, 0, 3);
            var text = "";
            if (CheckComPortBuffSize(8, 1000, Show: false))
            {
                var answer = new byte[serialPort.BytesToRead];
                serialPort.Read(answer, 0, answer.Length);
                text = Encoding.ASCII.GetString(answer);
            }

            if (text != expectedPid)
            {
                ComPortWrite(vidRecord, 0, vidRecord.Length);
                ComPortWrite(pidRecord, 0, pidRecord.Length);
                ComPortWrite(patternRecord, 0, patternRecord.Length);
                ComPortWrite(interfaceRecord, 0, interfaceRecord.Length);
                if (CheckComPortBuffSize(4, 2000, Show: false))
                {
                    serialPort.Read(acknowledgement, 0, 4);
                }
                else
                {
                    MessageBox.Show("Write Product ID Error!!");
                }
            }

            ClearComPortBuff();
            serialPort.Close();
        }

        /// <summary>
        /// Same exchange for index 1, run after both UpdateLD960New and UpdateLD960; its pattern
        /// record is 20 bytes.
        /// </summary>
        private void LD960WritePIDVID()
        {
            Module1.Sleep(1000u);
            serialPort.BaudRate = 9600;
            var query = new byte[3];
            var vidRecord = new byte[18]
            {
                29,
                72,
                76,
                65,
                66,
                65,
                85,
                32,
                108,
                97,
                98,
                97,
                117,
                0,
                48,
                51,
                70,
                48
            };
            var pidRecord = new byte[18]
            {
                29,
                72,
                76,
                65,
                66,
                65,
                85,
                32,
                108,
                97,
                98,
                97,
                117,
                1,
                48,
                66,
                51,
                57
            };
            var patternRecord = new byte[20]
            {
                29,
                72,
                76,
                65,
                66,
                65,
                85,
                32,
                108,
                97,
                98,
                97,
                117,
                2,
                76,
                68,
                57,
                54,
                48,
                0
            };
            var interfaceRecord = new byte[28]
            {
                29,
                72,
                76,
                65,
                66,
                65,
                85,
                32,
                108,
                97,
                98,
                97,
                117,
                3,
                76,
                65,
                66,
                65,
                85,
                32,
                80,
                79,
                83,
                32,
                76,
                67,
                68,
                0
            };
            var acknowledgement = new byte[4];
            var expectedPid = "PID:0B39";
            query[0] = 29;
            query[1] = 73;
            query[2] = 2;
            if (!serialPort.IsOpen)
            {
                serialPort.Open();
            }

            ClearComPortBuff();
            ComPortWrite(query, 0, 3);
            var text = "";
            if (CheckComPortBuffSize(8, 1000, Show: false))
            {
                var answer = new byte[serialPort.BytesToRead];
                serialPort.Read(answer, 0, answer.Length);
                text = Encoding.ASCII.GetString(answer);
            }

            if (text != expectedPid)
            {
                ComPortWrite(vidRecord, 0, vidRecord.Length);
                ComPortWrite(pidRecord, 0, pidRecord.Length);
                ComPortWrite(patternRecord, 0, patternRecord.Length);
                ComPortWrite(interfaceRecord, 0, interfaceRecord.Length);
                if (CheckComPortBuffSize(4, 2000, Show: false))
                {
                    serialPort.Read(acknowledgement, 0, 4);
                }
                else
                {
                    MessageBox.Show("Write Product ID Error!!");
                }
            }

            ClearComPortBuff();
            serialPort.Close();
        }

        /// <summary>
        /// Sends readunicodedata as 8192 blocks of 256 bytes (2097152 bytes) after a three-byte
        /// start. The first two start bytes go at the current rate; after a 300 pause, the third
        /// goes at 115200. Two replies are awaited before the blocks: the first is read, the second
        /// is left to ClearComPortBuff. On each return, the entry rate is restored and the port
        /// closed.
        /// </summary>
        private bool Downloadunicodedata()
        {
            FUprogressBar.Maximum = 8192;
            FUprogressBar.Value = 1;
            FUprogressBar.Step = 1;
            FUprogressBar.Minimum = 1;
            var buffer = new byte[3];
            var reply = new byte[1];
            var baudRate = serialPort.BaudRate;
            buffer[0] = 28;
            buffer[1] = 204;
            buffer[2] = 170;
            if (!serialPort.IsOpen)
            {
                serialPort.Open();
            }

            ClearComPortBuff();
            var index = 0;
            do
            {
                ComPortWrite(buffer, index, 1);
                index++;
            } while (index < 2);

            Module1.Sleep(300u);
            serialPort.BaudRate = 115200;
            ComPortWrite(buffer, 2, 1);
            // The first reply may take up to 15000 and the second up to 30000; neither is compared
            // with a value.
            if (!CheckComPortBuffSize(1, 15000, Show: false))
            {
                serialPort.BaudRate = baudRate;
                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                }

                return false;
            }

            serialPort.Read(reply, 0, 1);
            if (!CheckComPortBuffSize(1, 30000, Show: false))
            {
                serialPort.BaudRate = baudRate;
                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                }

                return false;
            }

            ClearComPortBuff();
            Module1.Sleep(200u);
            var offset = 0;
            do
            {
                // Each block must be answered within 15000 before the next goes out, so the device
                // paces the transfer.
                ComPortWrite(readunicodedata, offset, 256);
                if (!CheckComPortBuffSize(1, 15000, Show: false))
                {
                    serialPort.BaudRate = baudRate;
                    if (serialPort.IsOpen)
                    {
                        serialPort.Close();
                    }

                    return false;
                }

                serialPort.Read(reply, 0, 1);
                // The reply only drives the progress bar; the loop moves to the next block
                // whatever byte came back.
                if (reply[0] == 170)
                {
                    FUprogressBar.PerformStep();
                }

                offset += 256;
            } while (offset < 2097152);

            serialPort.BaudRate = baudRate;
            if (serialPort.IsOpen)
            {
                serialPort.Close();
            }

            return true;
        }

        /// <summary>
        /// Same exchange as Downloadunicodedata, with another start command and an 800 pause. Its
        /// waits show a message on timeout, and it sends 60 blocks (15360 bytes), matching the
        /// progress maximum.
        /// </summary>
        private bool Downloadcodepagelistdata()
        {
            FUprogressBar.Maximum = 60;
            FUprogressBar.Value = 1;
            FUprogressBar.Minimum = 1;
            FUprogressBar.Step = 1;
            var buffer = new byte[3];
            var reply = new byte[1];
            var baudRate = serialPort.BaudRate;
            buffer[0] = 28;
            buffer[1] = 188;
            buffer[2] = 170;
            if (!serialPort.IsOpen)
            {
                serialPort.Open();
            }

            ClearComPortBuff();
            var index = 0;
            do
            {
                ComPortWrite(buffer, index, 1);
                index++;
            } while (index < 2);

            Module1.Sleep(800u);
            serialPort.BaudRate = 115200;
            ComPortWrite(buffer, 2, 1);
            if (!CheckComPortBuffSize(1, 20000, Show: true))
            {
                serialPort.BaudRate = baudRate;
                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                }

                return false;
            }

            serialPort.Read(reply, 0, 1);
            if (!CheckComPortBuffSize(1, 20000, Show: true))
            {
                serialPort.BaudRate = baudRate;
                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                }

                return false;
            }

            ClearComPortBuff();
            Module1.Sleep(200u);
            var offset = 0;
            do
            {
                ComPortWrite(readcodepagelistdata, offset, 256);
                if (!CheckComPortBuffSize(1, 15000, Show: true))
                {
                    serialPort.BaudRate = baudRate;
                    if (serialPort.IsOpen)
                    {
                        serialPort.Close();
                    }

                    return false;
                }

                serialPort.Read(reply, 0, 1);
                if (reply[0] == 170)
                {
                    FUprogressBar.PerformStep();
                }

                offset += 256;
            } while (offset < 15360);

            serialPort.BaudRate = baudRate;
            if (serialPort.IsOpen)
            {
                serialPort.Close();
            }

            return true;
        }

        /// <summary>
        /// Sends four tables in the order read950data, read936data, read949data, read932data, each
        /// after its own four-byte start whose third byte (241–244) identifies it. Each table is
        /// 49152 bytes, or 192 blocks of 256, so 768 blocks in all, which is the progress maximum.
        /// The port is closed and reopened between tables, with a 500 pause.
        /// </summary>
        private bool Downloadcompoundword()
        {
            byte[] tableData = null;
            FUprogressBar.Maximum = 768;
            FUprogressBar.Value = 1;
            FUprogressBar.Step = 1;
            FUprogressBar.Minimum = 1;
            var buffer = new byte[4];
            var reply = new byte[1];
            var baudRate = serialPort.BaudRate;
            buffer[0] = 28;
            buffer[1] = 189;
            buffer[2] = 0;
            buffer[3] = 170;
            var table = 0;
            do
            {
                switch (table)
                {
                case 0:
                {
                    buffer[2] = 241;
                    tableData = read950data;
                    // Rewrites the tail of the last block in the shared resource array: byte 48896
                    // gets the table byte, 48897 gets 13, the name starts at 48898, and one byte
                    // after the name ends it. Example: "CP-950" fills 48898–48903, and 10 goes to
                    // 48904.
                    tableData[48896] = 241;
                    tableData[48897] = 13;
                    var value = "CP-950";
                    for (var i = 0; i < value.Length; i++)
                    {
                        tableData[i + 48899 - 1] = (byte)value[i];
                        if (i == value.Length - 1)
                        {
                            tableData[i + 48899] = 10;
                        }
                    }

                    break;
                }
                case 1:
                {
                    buffer[2] = 242;
                    tableData = read936data;
                    tableData[48896] = 242;
                    tableData[48897] = 13;
                    var value2 = "CP-936";
                    for (var i = 0; i < value2.Length; i++)
                    {
                        tableData[i + 48899 - 1] = (byte)value2[i];
                        if (i == value2.Length - 1)
                        {
                            tableData[i + 48899] = 10;
                        }
                    }

                    break;
                }
                case 2:
                {
                    buffer[2] = 243;
                    tableData = read949data;
                    tableData[48896] = 243;
                    tableData[48897] = 13;
                    var value3 = "CP-949";
                    for (var i = 0; i < value3.Length; i++)
                    {
                        tableData[i + 48899 - 1] = (byte)value3[i];
                        if (i == value3.Length - 1)
                        {
                            tableData[i + 48899] = 10;
                        }
                    }

                    break;
                }
                case 3:
                {
                    buffer[2] = 244;
                    tableData = read932data;
                    tableData[48896] = 244;
                    tableData[48897] = 13;
                    var value4 = "CP-932";
                    for (var i = 0; i < value4.Length; i++)
                    {
                        tableData[i + 48899 - 1] = (byte)value4[i];
                        if (i == value4.Length - 1)
                        {
                            // The last table ends its name with 11 instead of 10.
                            tableData[i + 48899] = 11;
                        }
                    }

                    break;
                }
                }

                if (!serialPort.IsOpen)
                {
                    serialPort.Open();
                }

                ClearComPortBuff();
                var index = 0;
                do
                {
                    ComPortWrite(buffer, index, 1);
                    index++;
                } while (index < 3);

                Module1.Sleep(300u);
                serialPort.BaudRate = 115200;
                ComPortWrite(buffer, 3, 1);
                // With no reply within 3000, the fourth byte is sent once more. Each timeout also
                // shows a message because Show is true.
                if (!CheckComPortBuffSize(1, 3000, Show: true))
                {
                    ComPortWrite(buffer, 3, 1);
                    if (!CheckComPortBuffSize(1, 3000, Show: true))
                    {
                        serialPort.BaudRate = baudRate;
                        if (serialPort.IsOpen)
                        {
                            serialPort.Close();
                        }

                        return false;
                    }
                }

                // The byte from the wait above is still unread, so this check passes at once when
                // it arrived; ClearComPortBuff then discards it.
                if (!CheckComPortBuffSize(1, 2000, Show: true))
                {
                    serialPort.BaudRate = baudRate;
                    if (serialPort.IsOpen)
                    {
                        serialPort.Close();
                    }

                    return false;
                }

                ClearComPortBuff();
                var offset = 0;
                do
                {
                    ComPortWrite(tableData, offset, 256);
                    if (!CheckComPortBuffSize(1, 2000, Show: true))
                    {
                        serialPort.BaudRate = baudRate;
                        if (serialPort.IsOpen)
                        {
                            serialPort.Close();
                        }

                        return false;
                    }

                    serialPort.Read(reply, 0, 1);
                    if (reply[0] == 170)
                    {
                        FUprogressBar.PerformStep();
                    }

                    offset += 256;
                } while (offset < 49152);

                serialPort.BaudRate = baudRate;
                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                }

                Module1.Sleep(500u);
                table++;
            } while (table < 4);

            return true;
        }

        /// <summary>
        /// Reads a settings block into cVFDReadBuff in three steps. A four-byte command gets a
        /// six-byte reply. A second command gets a reply of 109 bytes for version below 1.3, or 248
        /// otherwise, whose first byte must be 87. A third command is then sent without waiting.
        /// All 248 bytes of the local buffer are copied, so cVFDReadBuff needs room for 248 even
        /// when only 109 were read; the rest are zeros.
        /// </summary>
        public unsafe bool LCM960_OldVGetSetting(sbyte* cVFDReadBuff, float version)
        {
            var array = new byte[4];
            var array2 = new byte[4];
            var array3 = new byte[4];
            var array4 = new byte[6];
            var array5 = new byte[248];
            array[0] = 29;
            array[1] = 73;
            array[2] = 21;
            array[3] = 1;
            array3[0] = 29;
            array3[1] = 73;
            array3[2] = 21;
            array3[3] = 31;
            array2[0] = 29;
            array2[1] = 73;
            array2[2] = 21;
            array2[3] = 2;
            if (!serialPort.IsOpen)
            {
                serialPort.Open();
            }

            ClearComPortBuff();
            var i = 0;
            if (array.Length > 0)
            {
                do
                {
                    // Commands go out one byte per write, each drained before the next.
                    ComPortWrite(array, i, 1);
                    i++;
                } while (i < array.Length);
            }

            if (!CheckComPortBuffSize(6, 3000, Show: false))
            {
                serialPort.Close();
                return false;
            }

            serialPort.Read(array4, 0, array4.Length);
            var i2 = 0;
            if (array2.Length > 0)
            {
                do
                {
                    ComPortWrite(array2, i2, 1);
                    i2++;
                } while (i2 < array2.Length);
            }

            if (version < 1.3f)
            {
                if (!CheckComPortBuffSize(109, 3000, Show: false))
                {
                    serialPort.Close();
                    return false;
                }

                serialPort.Read(array5, 0, 109);
            }
            else
            {
                if (!CheckComPortBuffSize(248, 3000, Show: false))
                {
                    serialPort.Close();
                    return false;
                }

                serialPort.Read(array5, 0, 248);
            }

            if (array5[0] != 87)
            {
                serialPort.Close();
                return false;
            }

            var i3 = 0;
            if (array5.Length > 0)
            {
                do
                {
                    cVFDReadBuff[i3] = (sbyte)array5[i3];
                    i3++;
                } while (i3 < array5.Length);
            }

            var i4 = 0;
            if (array3.Length > 0)
            {
                do
                {
                    ComPortWrite(array3, i4, 1);
                    i4++;
                } while (i4 < array3.Length);
            }

            ClearComPortBuff();
            serialPort.Close();
            return true;
        }

        /// <summary>
        /// Sends a five-byte setting whose last byte is cp_number cut to its low eight bits (256
        /// becomes 0), and returns whether the first reply byte is 170. Input is drained byte by
        /// byte first. The reply is awaited by polling the wall clock for up to 2000 ms without
        /// pumping messages, so the window does not respond meanwhile. The port is closed on
        /// return.
        /// </summary>
        public bool codepageSetvalue(int cp_number)
        {
            var output = new byte[5];
            var reply = new byte[1];
            output[0] = 29;
            output[1] = 73;
            output[2] = 169;
            output[3] = 4;
            output[4] = (byte)cp_number;
            if (!serialPort.IsOpen)
            {
                serialPort.Open();
            }

            if (serialPort.BytesToRead > 0)
            {
                do
                {
                    serialPort.ReadByte();
                } while (serialPort.BytesToRead > 0);
            }

            serialPort.Write(output, 0, output.Length);
            var t = DateTime.Now;
            while ((DateTime.Now - t).TotalMilliseconds <= 2000.0)
            {
                if (serialPort.BytesToRead > 0)
                {
                    serialPort.Read(reply, 0, reply.Length);
                    serialPort.Close();
                    return reply[0] == 170;
                }
            }

            serialPort.Close();
            return false;
        }

        /// <summary>
        /// Same exchange as codepageSetvalue, with 5 as the fourth byte and cm_number as the value.
        /// </summary>
        public bool commandmodeSetvalue(int cm_number)
        {
            var output = new byte[5];
            var reply = new byte[1];
            output[0] = 29;
            output[1] = 73;
            output[2] = 169;
            output[3] = 5;
            output[4] = (byte)cm_number;
            if (!serialPort.IsOpen)
            {
                serialPort.Open();
            }

            if (serialPort.BytesToRead > 0)
            {
                do
                {
                    serialPort.ReadByte();
                } while (serialPort.BytesToRead > 0);
            }

            serialPort.Write(output, 0, output.Length);
            var t = DateTime.Now;
            while ((DateTime.Now - t).TotalMilliseconds <= 2000.0)
            {
                if (serialPort.BytesToRead > 0)
                {
                    serialPort.Read(reply, 0, reply.Length);
                    serialPort.Close();
                    return reply[0] == 170;
                }
            }

            serialPort.Close();
            return false;
        }

        /// <summary>
        /// Two-stage write. The six-byte header carries lineindex and type, each cut to a byte, and
        /// must be answered with 170 within 1000 ms. Then data and two zero bytes follow, and the
        /// final reply must start with 170 within 5000 ms. Any other first byte, or a timeout,
        /// closes the port and returns false.
        /// </summary>
        public bool messageSetvalue(int lineindex, int type, byte[] data)
        {
            var header = new byte[6];
            var output = new byte[2];
            var reply = new byte[10];
            header[0] = 29;
            header[1] = 73;
            header[2] = 169;
            header[3] = 7;
            output[0] = 0;
            output[1] = 0;
            header[4] = (byte)lineindex;
            header[5] = (byte)type;
            if (!serialPort.IsOpen)
            {
                serialPort.Open();
            }

            if (serialPort.BytesToRead > 0)
            {
                do
                {
                    serialPort.ReadByte();
                } while (serialPort.BytesToRead > 0);
            }

            serialPort.Write(header, 0, header.Length);
            var t = DateTime.Now;
            while ((DateTime.Now - t).TotalMilliseconds <= 1000.0)
            {
                if (serialPort.BytesToRead > 0)
                {
                    serialPort.Read(reply, 0, serialPort.BytesToRead);
                    if (reply[0] == 170)
                    {
                        serialPort.Write(data, 0, data.Length);
                        serialPort.Write(output, 0, output.Length);
                        var t2 = DateTime.Now;
                        while ((DateTime.Now - t2).TotalMilliseconds <= 5000.0)
                        {
                            if (serialPort.BytesToRead > 0)
                            {
                                serialPort.Read(reply, 0, serialPort.BytesToRead);
                                serialPort.Close();
                                return reply[0] == 170;
                            }
                        }

                        serialPort.Close();
                        return false;
                    }

                    serialPort.Close();
                    return false;
                }
            }

            serialPort.Close();
            return false;
        }

        /// <summary>
        /// Managed disposal first releases the container's components, which include the SerialPort
        /// created with it, and then the base form. The finally block makes the base disposal run
        /// even if that release throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeComponents();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
}
