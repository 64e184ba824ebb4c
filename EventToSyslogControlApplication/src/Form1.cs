/*
 * Lets a user view and edit the EventToSyslog settings, which are kept as separate values under
 * one registry key. The constructor builds the controls. loadSettings then fills AppProperties
 * from the registry and from the machine's list of event logs, and showSettings copies those
 * properties into the controls, so loadSettings must run first. On Save, buttonSave_Click copies
 * the controls back into AppProperties, and saveSettings writes every value together with a fresh
 * last-change time. loadSettings and saveSettings are static and touch no control, so they work on
 * AppProperties alone.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace EventToSyslogControlApplication
{
    public partial class Form1 : Form
    {
        // Settings of the EventToSyslog service, the value names are the names of the AppProperties
        internal const string BASEREGISTRY = @"SOFTWARE\DalleTra\EventToSyslog";

        public Form1()
        {
            InitializeComponent();
            // showSettings uses the values loaded here as control indexes. If a stored value is
            // out of a control's range, showSettings throws and the form is never created.
            loadSettings();
            showSettings();
        }

        // Reads the settings from the registry, the key and missing values are created with defaults
        internal static void loadSettings()
        {
            // Checks and creates the path one level at a time, parent key first, so the
            // EventToSyslog subkey is only checked once its parent exists.
            RegistryOperation.testIfKeyExistsAndCreate("SOFTWARE", "DalleTra");
            RegistryOperation.testIfKeyExistsAndCreate(@"SOFTWARE\DalleTra", "EventToSyslog");

            // Each read passes a value name and a default of the type the property needs. The
            // results go through Convert, so a stored value that Convert cannot turn into an int
            // or bool throws, and nothing in this method catches it.
            AppProperties.SyslogReceiver = RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "SyslogReceiver", "127.0.0.1");
            // Stored as the protocol combo's index: 0 UDP, 1 TCP, 2 TCP with TLS, in the order the
            // designer adds the items.
            AppProperties.SyslogProtocol = Convert.ToInt32(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "SyslogProtocol", 0));
            AppProperties.SyslogPort = Convert.ToInt32(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "SyslogPort", 514));
            AppProperties.SyslogRFC5424 = Convert.ToBoolean(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "SyslogRFC5424", true));
            AppProperties.RFC5424OptionIgnorSSLErrors = Convert.ToBoolean(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "RFC5424OptionIgnorSSLErrors", false));
            AppProperties.RFC5424OptionInUTC = Convert.ToBoolean(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "RFC5424OptionInUTC", true));
            AppProperties.RFC5424OptionTimestampMS = Convert.ToBoolean(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "RFC5424OptionTimestampMS", false));
            AppProperties.RFC5424OptionUnicode = Convert.ToBoolean(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "RFC5424OptionUnicode", false));
            // Facility and severities are positions in combos filled from the enum names. For
            // example, defaultInfoSeverity 6 selects the seventh SeverityTypes name.
            AppProperties.defaultFacility = Convert.ToInt32(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "defaultFacility", 1));
            AppProperties.defaultInfoActive = Convert.ToBoolean(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "defaultInfoActive", true));
            AppProperties.defaultInfoSeverity = Convert.ToInt32(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "defaultInfoSeverity", 6));
            AppProperties.defaultWarningActive = Convert.ToBoolean(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "defaultWarningActive", true));
            AppProperties.defaultWarningSeverity = Convert.ToInt32(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "defaultWarningSeverity", 4));
            AppProperties.defaultErrorActive = Convert.ToBoolean(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "defaultErrorActive", true));
            AppProperties.defaultErrorSeverity = Convert.ToInt32(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "defaultErrorSeverity", 3));
            AppProperties.defaultAuditSuccActive = Convert.ToBoolean(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "defaultAuditSuccActive", true));
            AppProperties.defaultAuditSuccSeverity = Convert.ToInt32(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "defaultAuditSuccSeverity", 5));
            AppProperties.defaultAuditFailActive = Convert.ToBoolean(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "defaultAuditFailActive", true));
            AppProperties.defaultAuditFailSeverity = Convert.ToInt32(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "defaultAuditFailSeverity", 4));
            // Each slot has one pair of registry values named by its index. Slot 3, for example,
            // uses EventLogs3 and EventLogsActive3.
            for (int i = 0; i < AppProperties.EventLogs.Length; i++)
            {
                AppProperties.EventLogs[i] = RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "EventLogs" + i, "");
                AppProperties.EventLogsActive[i] = Convert.ToBoolean(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "EventLogsActive" + i, false));
            }
            // Stored as text in the pattern yyyy-MM-dd HH:mm:ss.fff, which is the pattern
            // saveSettings writes. When no value is stored, the current time is formatted and
            // parsed instead.
            AppProperties.DateTimeLastChange = DateTime.Parse(RegistryOperation.RetrivedFromRegistry(BASEREGISTRY, "DateTimeLastChange", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")));

            // Event logs of this machine not yet in the list are added inactive
            foreach (EventLog eventLog in EventLog.GetEventLogs())
            {
                // free is recomputed for each machine log, because every addition fills the first
                // empty slot. Example: with slots Application, System and then an empty slot, an
                // unlisted log Security goes into slot 2 and keeps the active flag read for slot
                // 2, which defaults to false. Once no slot is empty, free is -1 and the remaining
                // logs are left out.
                int free = Array.IndexOf(AppProperties.EventLogs, "");
                // A log already present in any slot is not added a second time. New slots only
                // reach the registry when Save is pressed.
                if (Array.IndexOf(AppProperties.EventLogs, eventLog.Log) < 0 && free >= 0)
                {
                    AppProperties.EventLogs[free] = eventLog.Log;
                }
            }
        }

        // Writes the settings to the registry, the new DateTimeLastChange last: the service restarts when it changes
        internal static void saveSettings()
        {
            // The time is set before anything is written, so the stored text and the label the
            // caller updates show the same instant.
            AppProperties.DateTimeLastChange = DateTime.Now;
            RegistryOperation.SendToRegistryKey(BASEREGISTRY, "SyslogReceiver", AppProperties.SyslogReceiver);
            RegistryOperation.SendToRegistryKey(BASEREGISTRY, "SyslogProtocol", AppProperties.SyslogProtocol);
            RegistryOperation.SendToRegistryKey(BASEREGISTRY, "SyslogPort", AppProperties.SyslogPort);
            RegistryOperation.SendToRegistryKey(BASEREGISTRY, "SyslogRFC5424", AppProperties.SyslogRFC5424);
            RegistryOperation.SendToRegistryKey(BASEREGISTRY, "RFC5424OptionIgnorSSLErrors", AppProperties.RFC5424OptionIgnorSSLErrors);
            RegistryOperation.SendToRegistryKey(BASEREGISTRY, "RFC5424OptionInUTC", AppProperties.RFC5424OptionInUTC);
            RegistryOperation.SendToRegistryKey(BASEREGISTRY, "RFC5424OptionTimestampMS", AppProperties.RFC5424OptionTimestampMS);
            RegistryOperation.SendToRegistryKey(BASEREGISTRY, "RFC5424OptionUnicode", AppProperties.RFC5424OptionUnicode);
            RegistryOperation.SendToRegistryKey(BASEREGISTRY, "defaultFacility", AppProperties.defaultFacility);
            RegistryOperation.SendToRegistryKey(BASEREGISTRY, "defaultInfoActive", AppProperties.defaultInfoActive);
            RegistryOperation.SendToRegistryKey(BASEREGISTRY, "defaultInfoSeverity", AppProperties.defaultInfoSeverity);
            RegistryOperation.SendToRegistryKey(BASEREGISTRY, "defaultWarningActive", AppProperties.defaultWarningActive);
            RegistryOperation.SendToRegistryKey(BASEREGISTRY, "defaultWarningSeverity", AppProperties.defaultWarningSeverity);
            RegistryOperation.SendToRegistryKey(BASEREGISTRY, "defaultErrorActive", AppProperties.defaultErrorActive);
            RegistryOperation.SendToRegistryKey(BASEREGISTRY, "defaultErrorSeverity", AppProperties.defaultErrorSeverity);
            RegistryOperation.SendToRegistryKey(BASEREGISTRY, "defaultAuditSuccActive", AppProperties.defaultAuditSuccActive);
            RegistryOperation.SendToRegistryKey(BASEREGISTRY, "defaultAuditSuccSeverity", AppProperties.defaultAuditSuccSeverity);
            RegistryOperation.SendToRegistryKey(BASEREGISTRY, "defaultAuditFailActive", AppProperties.defaultAuditFailActive);
            RegistryOperation.SendToRegistryKey(BASEREGISTRY, "defaultAuditFailSeverity", AppProperties.defaultAuditFailSeverity);
            // Every slot is written back, including those with empty names, which keeps the slot
            // numbering that the reading code expects.
            for (int i = 0; i < AppProperties.EventLogs.Length; i++)
            {
                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "EventLogs" + i, AppProperties.EventLogs[i]);
                RegistryOperation.SendToRegistryKey(BASEREGISTRY, "EventLogsActive" + i, AppProperties.EventLogsActive[i]);
            }
            // Uses the same text pattern that loadSettings and the service's registry read pass to
            // DateTime.Parse.
            RegistryOperation.SendToRegistryKey(BASEREGISTRY, "DateTimeLastChange", AppProperties.DateTimeLastChange.ToString("yyyy-MM-dd HH:mm:ss.fff"));
        }

        /// <summary>
        /// Adds list items without clearing the list first, so it depends on being called only
        /// once, from the constructor.
        /// </summary>
        private void showSettings()
        {
            textBoxSyslogReceiver.Text = AppProperties.SyslogReceiver;
            // Setting SelectedIndex outside the combo's item range throws
            // ArgumentOutOfRangeException.
            comboBoxSyslogProtocol.SelectedIndex = AppProperties.SyslogProtocol;
            // Assigning a Value outside the designer's range of 0 to 65535 throws.
            numericUpDownSyslogPort.Value = AppProperties.SyslogPort;
            checkBoxSyslogRFC5424.Checked = AppProperties.SyslogRFC5424;
            checkBoxIgnorSSLErrors.Checked = AppProperties.RFC5424OptionIgnorSSLErrors;
            checkBoxInUTC.Checked = AppProperties.RFC5424OptionInUTC;
            checkBoxTimestampMS.Checked = AppProperties.RFC5424OptionTimestampMS;
            checkBoxUnicode.Checked = AppProperties.RFC5424OptionUnicode;
            comboBoxFacility.SelectedIndex = AppProperties.defaultFacility;
            // Rows 0 to 4 of checkBoxActive and comboBoxSeverity are Information, Warning, Error,
            // Audit success and Audit failure, which is the order of entryTypes in the designer.
            checkBoxActive[0].Checked = AppProperties.defaultInfoActive;
            comboBoxSeverity[0].SelectedIndex = AppProperties.defaultInfoSeverity;
            checkBoxActive[1].Checked = AppProperties.defaultWarningActive;
            comboBoxSeverity[1].SelectedIndex = AppProperties.defaultWarningSeverity;
            checkBoxActive[2].Checked = AppProperties.defaultErrorActive;
            comboBoxSeverity[2].SelectedIndex = AppProperties.defaultErrorSeverity;
            checkBoxActive[3].Checked = AppProperties.defaultAuditSuccActive;
            comboBoxSeverity[3].SelectedIndex = AppProperties.defaultAuditSuccSeverity;
            checkBoxActive[4].Checked = AppProperties.defaultAuditFailActive;
            comboBoxSeverity[4].SelectedIndex = AppProperties.defaultAuditFailSeverity;
            for (int i = 0; i < AppProperties.EventLogs.Length; i++)
            {
                // Empty slots are skipped, so list position i need not match slot i.
                // buttonSave_Click therefore maps items back by name.
                if (AppProperties.EventLogs[i] != "")
                    checkedListBoxEventLogs.Items.Add(AppProperties.EventLogs[i], AppProperties.EventLogsActive[i]);
            }
            labelLastChange.Text = "Last change: " + AppProperties.DateTimeLastChange.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }

        /// <summary>
        /// Copies every control into AppProperties using the same index mapping that showSettings
        /// used, then saves.
        /// </summary>
        private void buttonSave_Click(object sender, EventArgs e)
        {
            AppProperties.SyslogReceiver = textBoxSyslogReceiver.Text;
            AppProperties.SyslogProtocol = comboBoxSyslogProtocol.SelectedIndex;
            AppProperties.SyslogPort = (int)numericUpDownSyslogPort.Value;
            AppProperties.SyslogRFC5424 = checkBoxSyslogRFC5424.Checked;
            AppProperties.RFC5424OptionIgnorSSLErrors = checkBoxIgnorSSLErrors.Checked;
            AppProperties.RFC5424OptionInUTC = checkBoxInUTC.Checked;
            AppProperties.RFC5424OptionTimestampMS = checkBoxTimestampMS.Checked;
            AppProperties.RFC5424OptionUnicode = checkBoxUnicode.Checked;
            AppProperties.defaultFacility = comboBoxFacility.SelectedIndex;
            AppProperties.defaultInfoActive = checkBoxActive[0].Checked;
            AppProperties.defaultInfoSeverity = comboBoxSeverity[0].SelectedIndex;
            AppProperties.defaultWarningActive = checkBoxActive[1].Checked;
            AppProperties.defaultWarningSeverity = comboBoxSeverity[1].SelectedIndex;
            AppProperties.defaultErrorActive = checkBoxActive[2].Checked;
            AppProperties.defaultErrorSeverity = comboBoxSeverity[2].SelectedIndex;
            AppProperties.defaultAuditSuccActive = checkBoxActive[3].Checked;
            AppProperties.defaultAuditSuccSeverity = comboBoxSeverity[3].SelectedIndex;
            AppProperties.defaultAuditFailActive = checkBoxActive[4].Checked;
            AppProperties.defaultAuditFailSeverity = comboBoxSeverity[4].SelectedIndex;
            for (int i = 0; i < checkedListBoxEventLogs.Items.Count; i++)
            {
                // Array.IndexOf finds the slot whose name equals the item text. Example: list item
                // 2, Security, held in slot 5 sets EventLogsActive[5]. If a name sits in two
                // slots, only the first slot is updated.
                AppProperties.EventLogsActive[Array.IndexOf(AppProperties.EventLogs, checkedListBoxEventLogs.Items[i])] = checkedListBoxEventLogs.GetItemChecked(i);
            }
            saveSettings();
            // Shows the time that saveSettings has just stored.
            labelLastChange.Text = "Last change: " + AppProperties.DateTimeLastChange.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }
    }
}
