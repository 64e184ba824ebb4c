namespace EventToSyslogControlApplication
{
    partial class Form1
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.textBoxSyslogReceiver = new System.Windows.Forms.TextBox();
            this.comboBoxSyslogProtocol = new System.Windows.Forms.ComboBox();
            this.numericUpDownSyslogPort = new System.Windows.Forms.NumericUpDown();
            this.checkBoxSyslogRFC5424 = new System.Windows.Forms.CheckBox();
            this.checkBoxInUTC = new System.Windows.Forms.CheckBox();
            this.checkBoxTimestampMS = new System.Windows.Forms.CheckBox();
            this.checkBoxUnicode = new System.Windows.Forms.CheckBox();
            this.checkBoxIgnorSSLErrors = new System.Windows.Forms.CheckBox();
            this.comboBoxFacility = new System.Windows.Forms.ComboBox();
            this.checkBoxActive = new System.Windows.Forms.CheckBox[5];
            this.comboBoxSeverity = new System.Windows.Forms.ComboBox[5];
            this.checkedListBoxEventLogs = new System.Windows.Forms.CheckedListBox();
            this.buttonSave = new System.Windows.Forms.Button();
            this.labelLastChange = new System.Windows.Forms.Label();
            this.SuspendLayout();

            addLabel("Syslog receiver", 12, 15);
            this.textBoxSyslogReceiver.Location = new System.Drawing.Point(130, 12);
            this.textBoxSyslogReceiver.Size = new System.Drawing.Size(150, 20);
            addLabel("Protocol", 12, 42);
            this.comboBoxSyslogProtocol.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxSyslogProtocol.Items.AddRange(new object[] { "UDP", "TCP", "TCP with TLS" });
            this.comboBoxSyslogProtocol.Location = new System.Drawing.Point(130, 39);
            this.comboBoxSyslogProtocol.Size = new System.Drawing.Size(150, 21);
            addLabel("Port", 12, 69);
            this.numericUpDownSyslogPort.Location = new System.Drawing.Point(130, 66);
            this.numericUpDownSyslogPort.Maximum = 65535;
            this.numericUpDownSyslogPort.Size = new System.Drawing.Size(80, 20);
            this.checkBoxSyslogRFC5424.Location = new System.Drawing.Point(12, 93);
            this.checkBoxSyslogRFC5424.Size = new System.Drawing.Size(260, 20);
            this.checkBoxSyslogRFC5424.Text = "RFC 5424 (else RFC 3164)";
            this.checkBoxInUTC.Location = new System.Drawing.Point(30, 116);
            this.checkBoxInUTC.Size = new System.Drawing.Size(240, 20);
            this.checkBoxInUTC.Text = "Timestamp in UTC";
            this.checkBoxTimestampMS.Location = new System.Drawing.Point(30, 139);
            this.checkBoxTimestampMS.Size = new System.Drawing.Size(240, 20);
            this.checkBoxTimestampMS.Text = "Timestamp with milliseconds";
            this.checkBoxUnicode.Location = new System.Drawing.Point(30, 162);
            this.checkBoxUnicode.Size = new System.Drawing.Size(240, 20);
            this.checkBoxUnicode.Text = "Unicode (UTF-8 with BOM)";
            this.checkBoxIgnorSSLErrors.Location = new System.Drawing.Point(30, 185);
            this.checkBoxIgnorSSLErrors.Size = new System.Drawing.Size(240, 20);
            this.checkBoxIgnorSSLErrors.Text = "Ignore SSL errors";
            addLabel("Default facility", 12, 217);
            this.comboBoxFacility.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxFacility.Items.AddRange(System.Enum.GetNames(typeof(AppProperties.FacilityTypes)));
            this.comboBoxFacility.Location = new System.Drawing.Point(130, 214);
            this.comboBoxFacility.Size = new System.Drawing.Size(150, 21);
            addLabel("Entry type, active and severity", 12, 247).Width = 260;
            string[] entryTypes = new string[] { "Information", "Warning", "Error", "Audit success", "Audit failure" };
            for (int i = 0; i < 5; i++)
            {
                this.checkBoxActive[i] = new System.Windows.Forms.CheckBox();
                this.checkBoxActive[i].Location = new System.Drawing.Point(12, 270 + i * 27);
                this.checkBoxActive[i].Size = new System.Drawing.Size(115, 20);
                this.checkBoxActive[i].Text = entryTypes[i];
                this.comboBoxSeverity[i] = new System.Windows.Forms.ComboBox();
                this.comboBoxSeverity[i].DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
                this.comboBoxSeverity[i].Items.AddRange(System.Enum.GetNames(typeof(AppProperties.SeverityTypes)));
                this.comboBoxSeverity[i].Location = new System.Drawing.Point(130, 270 + i * 27);
                this.comboBoxSeverity[i].Size = new System.Drawing.Size(150, 21);
                this.Controls.Add(this.checkBoxActive[i]);
                this.Controls.Add(this.comboBoxSeverity[i]);
            }
            addLabel("Event logs (checked: forwarded)", 300, 15).Width = 240;
            this.checkedListBoxEventLogs.CheckOnClick = true;
            this.checkedListBoxEventLogs.Location = new System.Drawing.Point(300, 39);
            this.checkedListBoxEventLogs.Size = new System.Drawing.Size(240, 340);
            this.buttonSave.Location = new System.Drawing.Point(12, 410);
            this.buttonSave.Size = new System.Drawing.Size(100, 25);
            this.buttonSave.Text = "Save";
            this.buttonSave.Click += new System.EventHandler(this.buttonSave_Click);
            this.labelLastChange.Location = new System.Drawing.Point(130, 415);
            this.labelLastChange.Size = new System.Drawing.Size(300, 20);

            this.ClientSize = new System.Drawing.Size(560, 450);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                this.textBoxSyslogReceiver, this.comboBoxSyslogProtocol, this.numericUpDownSyslogPort, this.checkBoxSyslogRFC5424,
                this.checkBoxInUTC, this.checkBoxTimestampMS, this.checkBoxUnicode, this.checkBoxIgnorSSLErrors, this.comboBoxFacility,
                this.checkedListBoxEventLogs, this.buttonSave, this.labelLastChange });
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Text = "DalleTra EventToSyslog";
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Label addLabel(string text, int x, int y)
        {
            System.Windows.Forms.Label label = new System.Windows.Forms.Label();
            label.Location = new System.Drawing.Point(x, y);
            label.Size = new System.Drawing.Size(115, 20);
            label.Text = text;
            this.Controls.Add(label);
            return label;
        }

        private System.Windows.Forms.TextBox textBoxSyslogReceiver;
        private System.Windows.Forms.ComboBox comboBoxSyslogProtocol;
        private System.Windows.Forms.NumericUpDown numericUpDownSyslogPort;
        private System.Windows.Forms.CheckBox checkBoxSyslogRFC5424;
        private System.Windows.Forms.CheckBox checkBoxInUTC;
        private System.Windows.Forms.CheckBox checkBoxTimestampMS;
        private System.Windows.Forms.CheckBox checkBoxUnicode;
        private System.Windows.Forms.CheckBox checkBoxIgnorSSLErrors;
        private System.Windows.Forms.ComboBox comboBoxFacility;
        private System.Windows.Forms.CheckBox[] checkBoxActive;
        private System.Windows.Forms.ComboBox[] comboBoxSeverity;
        private System.Windows.Forms.CheckedListBox checkedListBoxEventLogs;
        private System.Windows.Forms.Button buttonSave;
        private System.Windows.Forms.Label labelLastChange;
    }
}
