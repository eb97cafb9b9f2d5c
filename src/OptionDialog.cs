/*
 * Holds the connection, display and AVI-saving settings in public fields, copies them into the
 * controls when the form loads, and copies the controls back only in the OK handler. Cancel has no
 * handler, so after Cancel the fields keep whatever the caller set. The controls' Minimum and
 * Maximum bound what OK can return: each address byte 0 to 255, the port 1 to 65535 and the
 * minutes 1 to 60000.
 */
using System;
using System.Windows.Forms;

namespace StreamingClient
{
    /// <summary>
    /// Settings > Option. The caller fills the public fields before ShowDialog; the controls show
    /// them when the dialog opens, and OK copies the controls back into the fields. Cancel leaves
    /// the fields as they were.
    /// </summary>
    public class OptionDialog : System.Windows.Forms.Form
    {
        /// <summary>
        /// OK assigns a new array rather than filling this one, so a caller holding the old array
        /// reference still sees the old bytes.
        /// </summary>
        public byte[] IpAddressNum = new byte[4];
        /// <summary>
        /// Must lie in 1 to 65535 before the dialog loads, because the NumericUpDown Value setter
        /// throws ArgumentOutOfRangeException outside Minimum and Maximum.
        /// </summary>
        public int nServicePort = 7700;
        public bool bFitToWindows = true;
        public bool bShowCurrentDateTime = true;
        public bool bAviDataSaving = false;
        public bool bAutoStartFlag = false;
        public bool bReconnectionFlag = false;
        public string sAviDataFolder = "";
        /// <summary>
        /// Minutes per AVI file, as the label shows; 0 would throw on load because the control's
        /// Minimum is 1.
        /// </summary>
        public uint nMaxSavingTime = 10;

        private System.Windows.Forms.Label label_IpAddress;
        private System.Windows.Forms.NumericUpDown numericUpDown_IpAddress1;
        private System.Windows.Forms.NumericUpDown numericUpDown_IpAddress2;
        private System.Windows.Forms.NumericUpDown numericUpDown_IpAddress3;
        private System.Windows.Forms.NumericUpDown numericUpDown_IpAddress4;
        private System.Windows.Forms.Label label_ServicePort;
        private System.Windows.Forms.NumericUpDown numericUpDown_ServicePort;
        private System.Windows.Forms.CheckBox checkBox_FitToWindows;
        private System.Windows.Forms.CheckBox checkBox_ShowCurrentDateTime;
        private System.Windows.Forms.CheckBox checkBox_AviDataSaving;
        private System.Windows.Forms.Label label_AviDataFolder;
        private System.Windows.Forms.TextBox textBox_AviDataFolder;
        private System.Windows.Forms.Label label_MaxSavingTime;
        private System.Windows.Forms.NumericUpDown numericUpDown_MaxSavingTime;
        private System.Windows.Forms.CheckBox checkBox_AutoStart;
        private System.Windows.Forms.CheckBox checkBox_Reconnection;
        private System.Windows.Forms.Button button_OK;
        private System.Windows.Forms.Button button_Cancel;

        public OptionDialog()
        {
            InitializeComponent();
        }
        private void OptionDialog_Load(object sender, EventArgs e)
        {
            // The byte fields always fit the 0 to 255 range. The port and minutes fields set below
            // are not clamped and must already be in range.
            numericUpDown_IpAddress1.Value = IpAddressNum[0];
            numericUpDown_IpAddress2.Value = IpAddressNum[1];
            numericUpDown_IpAddress3.Value = IpAddressNum[2];
            numericUpDown_IpAddress4.Value = IpAddressNum[3];
            numericUpDown_ServicePort.Value = nServicePort;
            checkBox_FitToWindows.Checked = bFitToWindows;
            checkBox_ShowCurrentDateTime.Checked = bShowCurrentDateTime;
            checkBox_AviDataSaving.Checked = bAviDataSaving;
            textBox_AviDataFolder.Text = sAviDataFolder;
            numericUpDown_MaxSavingTime.Value = nMaxSavingTime;
            checkBox_AutoStart.Checked = bAutoStartFlag;
            checkBox_Reconnection.Checked = bReconnectionFlag;
        }
        private void button_OK_Click(object sender, EventArgs e)
        {
            // The casts from decimal cannot overflow, since each address control stops at 255.
            IpAddressNum = new byte[] { (byte)numericUpDown_IpAddress1.Value, (byte)numericUpDown_IpAddress2.Value, (byte)numericUpDown_IpAddress3.Value, (byte)numericUpDown_IpAddress4.Value };
            nServicePort = (int)numericUpDown_ServicePort.Value;
            bFitToWindows = checkBox_FitToWindows.Checked;
            bShowCurrentDateTime = checkBox_ShowCurrentDateTime.Checked;
            bAviDataSaving = checkBox_AviDataSaving.Checked;
            sAviDataFolder = textBox_AviDataFolder.Text;
            nMaxSavingTime = (uint)numericUpDown_MaxSavingTime.Value;
            bAutoStartFlag = checkBox_AutoStart.Checked;
            bReconnectionFlag = checkBox_Reconnection.Checked;
        }
        /// <summary>
        /// button_OK carries DialogResult.OK, so its Click handler copies the fields before
        /// ShowDialog returns. AcceptButton and CancelButton make Enter and Esc act like the two
        /// buttons.
        /// </summary>
        private void InitializeComponent()
        {
            this.label_IpAddress = new System.Windows.Forms.Label();
            this.numericUpDown_IpAddress1 = new System.Windows.Forms.NumericUpDown();
            this.numericUpDown_IpAddress2 = new System.Windows.Forms.NumericUpDown();
            this.numericUpDown_IpAddress3 = new System.Windows.Forms.NumericUpDown();
            this.numericUpDown_IpAddress4 = new System.Windows.Forms.NumericUpDown();
            this.label_ServicePort = new System.Windows.Forms.Label();
            this.numericUpDown_ServicePort = new System.Windows.Forms.NumericUpDown();
            this.checkBox_FitToWindows = new System.Windows.Forms.CheckBox();
            this.checkBox_ShowCurrentDateTime = new System.Windows.Forms.CheckBox();
            this.checkBox_AviDataSaving = new System.Windows.Forms.CheckBox();
            this.label_AviDataFolder = new System.Windows.Forms.Label();
            this.textBox_AviDataFolder = new System.Windows.Forms.TextBox();
            this.label_MaxSavingTime = new System.Windows.Forms.Label();
            this.numericUpDown_MaxSavingTime = new System.Windows.Forms.NumericUpDown();
            this.checkBox_AutoStart = new System.Windows.Forms.CheckBox();
            this.checkBox_Reconnection = new System.Windows.Forms.CheckBox();
            this.button_OK = new System.Windows.Forms.Button();
            this.button_Cancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label_IpAddress
            // 
            this.label_IpAddress.Location = new System.Drawing.Point(12, 14);
            this.label_IpAddress.Size = new System.Drawing.Size(150, 20);
            this.label_IpAddress.Text = "IP Address";
            // 
            // numericUpDown_IpAddress1
            // 
            this.numericUpDown_IpAddress1.Location = new System.Drawing.Point(170, 12);
            this.numericUpDown_IpAddress1.Maximum = 255;
            this.numericUpDown_IpAddress1.Size = new System.Drawing.Size(50, 20);
            // 
            // numericUpDown_IpAddress2
            // 
            this.numericUpDown_IpAddress2.Location = new System.Drawing.Point(225, 12);
            this.numericUpDown_IpAddress2.Maximum = 255;
            this.numericUpDown_IpAddress2.Size = new System.Drawing.Size(50, 20);
            // 
            // numericUpDown_IpAddress3
            // 
            this.numericUpDown_IpAddress3.Location = new System.Drawing.Point(280, 12);
            this.numericUpDown_IpAddress3.Maximum = 255;
            this.numericUpDown_IpAddress3.Size = new System.Drawing.Size(50, 20);
            // 
            // numericUpDown_IpAddress4
            // 
            this.numericUpDown_IpAddress4.Location = new System.Drawing.Point(335, 12);
            this.numericUpDown_IpAddress4.Maximum = 255;
            this.numericUpDown_IpAddress4.Size = new System.Drawing.Size(50, 20);
            // 
            // label_ServicePort
            // 
            this.label_ServicePort.Location = new System.Drawing.Point(12, 42);
            this.label_ServicePort.Size = new System.Drawing.Size(150, 20);
            this.label_ServicePort.Text = "Service Port";
            // 
            // numericUpDown_ServicePort
            // 
            this.numericUpDown_ServicePort.Location = new System.Drawing.Point(170, 40);
            this.numericUpDown_ServicePort.Minimum = 1;
            this.numericUpDown_ServicePort.Maximum = 65535;
            this.numericUpDown_ServicePort.Size = new System.Drawing.Size(80, 20);
            // 
            // checkBox_FitToWindows
            // 
            this.checkBox_FitToWindows.Location = new System.Drawing.Point(12, 70);
            this.checkBox_FitToWindows.Size = new System.Drawing.Size(300, 20);
            this.checkBox_FitToWindows.Text = "Fit to window";
            // 
            // checkBox_ShowCurrentDateTime
            // 
            this.checkBox_ShowCurrentDateTime.Location = new System.Drawing.Point(12, 98);
            this.checkBox_ShowCurrentDateTime.Size = new System.Drawing.Size(300, 20);
            this.checkBox_ShowCurrentDateTime.Text = "Show current date and time";
            // 
            // checkBox_AviDataSaving
            // 
            this.checkBox_AviDataSaving.Location = new System.Drawing.Point(12, 126);
            this.checkBox_AviDataSaving.Size = new System.Drawing.Size(300, 20);
            this.checkBox_AviDataSaving.Text = "Save AVI data";
            // 
            // label_AviDataFolder
            // 
            this.label_AviDataFolder.Location = new System.Drawing.Point(12, 156);
            this.label_AviDataFolder.Size = new System.Drawing.Size(150, 20);
            this.label_AviDataFolder.Text = "AVI folder";
            // 
            // textBox_AviDataFolder
            // 
            this.textBox_AviDataFolder.Location = new System.Drawing.Point(170, 154);
            this.textBox_AviDataFolder.Size = new System.Drawing.Size(215, 20);
            // 
            // label_MaxSavingTime
            // 
            this.label_MaxSavingTime.Location = new System.Drawing.Point(12, 184);
            this.label_MaxSavingTime.Size = new System.Drawing.Size(150, 20);
            this.label_MaxSavingTime.Text = "Minutes of one AVI file";
            // 
            // numericUpDown_MaxSavingTime
            // 
            this.numericUpDown_MaxSavingTime.Location = new System.Drawing.Point(170, 182);
            this.numericUpDown_MaxSavingTime.Minimum = 1;
            this.numericUpDown_MaxSavingTime.Maximum = 60000;
            this.numericUpDown_MaxSavingTime.Size = new System.Drawing.Size(80, 20);
            // 
            // checkBox_AutoStart
            // 
            this.checkBox_AutoStart.Location = new System.Drawing.Point(12, 210);
            this.checkBox_AutoStart.Size = new System.Drawing.Size(300, 20);
            this.checkBox_AutoStart.Text = "Auto start";
            // 
            // checkBox_Reconnection
            // 
            this.checkBox_Reconnection.Location = new System.Drawing.Point(12, 238);
            this.checkBox_Reconnection.Size = new System.Drawing.Size(300, 20);
            this.checkBox_Reconnection.Text = "Reconnect";
            // 
            // button_OK
            // 
            this.button_OK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.button_OK.Location = new System.Drawing.Point(224, 272);
            this.button_OK.Size = new System.Drawing.Size(75, 25);
            this.button_OK.Text = "OK";
            this.button_OK.Click += new System.EventHandler(this.button_OK_Click);
            // 
            // button_Cancel
            // 
            this.button_Cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.button_Cancel.Location = new System.Drawing.Point(310, 272);
            this.button_Cancel.Size = new System.Drawing.Size(75, 25);
            this.button_Cancel.Text = "Cancel";
            // 
            // OptionDialog
            // 
            this.AcceptButton = this.button_OK;
            this.CancelButton = this.button_Cancel;
            this.ClientSize = new System.Drawing.Size(400, 310);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.label_IpAddress,
            this.numericUpDown_IpAddress1,
            this.numericUpDown_IpAddress2,
            this.numericUpDown_IpAddress3,
            this.numericUpDown_IpAddress4,
            this.label_ServicePort,
            this.numericUpDown_ServicePort,
            this.checkBox_FitToWindows,
            this.checkBox_ShowCurrentDateTime,
            this.checkBox_AviDataSaving,
            this.label_AviDataFolder,
            this.textBox_AviDataFolder,
            this.label_MaxSavingTime,
            this.numericUpDown_MaxSavingTime,
            this.checkBox_AutoStart,
            this.checkBox_Reconnection,
            this.button_OK,
            this.button_Cancel});
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "OptionDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Option";
            this.Load += new System.EventHandler(this.OptionDialog_Load);
            this.ResumeLayout(false);
        }
    }
}
