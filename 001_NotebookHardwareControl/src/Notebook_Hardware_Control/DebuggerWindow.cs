/*
 * Builds a window that shows one collapsible panel per hardware device loaded by ProfileLoader,
 * plus a status panel at index 0 that can also show a live, color-coded log of hardware calls. The
 * constructor creates the panels and, for each device, an Enable check box, clickable value labels
 * and a hidden configuration tree, then restores check states and panel expanded states from
 * SettingsStore. RefreshAll polls: it rereads member values into labels and trees, refreshes the
 * status text, and, while the log box is visible, copies new entries from the nested DebugLog ring
 * buffer into the RichTextBox. Device index d maps to panel d + 1 and to position d in
 * valueLabels, enableCheckBoxes and configTrees, so these lists must be built in the same loop
 * order. User edits go back through ProfileLoader.ApplyDevice or ApplyChildDevice and are saved in
 * SettingsStore.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Literals;


namespace Notebook_Hardware_Control
{
    /// <summary>
    /// A fixed-size form; lastBrightnessLevel and KeepRunning are static and so are shared by every
    /// instance.
    /// </summary>
    public class DebuggerWindow : Form
    {
        /// <summary>
        /// Set true at the end of a constructor that found devices, and false when the form closes
        /// or is disposed; the constructor's early return for a null device list leaves it false.
        /// </summary>
        public static bool KeepRunning = false;

        /// <summary>
        /// Last brightness level read while logging was on; static, so it survives closing and
        /// reopening the window. Starting at -1 makes the first logged read differ from any level
        /// of zero or more.
        /// </summary>
        private static int lastBrightnessLevel = -1;

        /// <summary>
        /// Row count given to the status panel, index 0, when it is added to panelStack.
        /// </summary>
        private const Int32 StatusPanelRows = 13;
        /// <summary>
        /// Vertical spacing in pixels between value labels, and also the amount the status panel
        /// grows or shrinks when the log box is shown or hidden.
        /// </summary>
        private const Int32 RowHeight = 20;

        /// <summary>
        /// Length of the literal ")   .  .  .   " that AppendResult and AppendError write: 1 + 3 +
        /// 1 + 2 + 1 + 2 + 1 + 3 = 14, so the selection that recolors it covers exactly that tail.
        /// Changing the literal means changing this as well.
        /// </summary>
        private const Int32 ResultTrailLength = 14;

        /// <summary>
        /// Amount every device panel is animated by when the configuration trees are shown, and
        /// animated back by when they are hidden.
        /// </summary>
        private const Int32 DetailsPanelGrowth = 15;

        /// <summary>
        /// Character limit of the log box, 262144 (256 × 1024); TrimLog cuts text from the front
        /// once TextLength exceeds it.
        /// </summary>
        private const Int32 MaxLogLength = 262144;

        /// <summary>
        /// IsUpdatePending as of the last status repaint; UpdateStatusLabel skips work while this
        /// still matches, unless forced.
        /// </summary>
        private bool lastUpdatePending;
        /// <summary>
        /// Ordered stack of collapsible panels: index 0 is the status panel, index d + 1 belongs to
        /// device d.
        /// </summary>
        private PanelStack panelStack;
        /// <summary>
        /// One list of value labels per device, indexed [device][member]; stays null when the
        /// constructor returns early for a null device list.
        /// </summary>
        private List<Label>[] valueLabels;
        /// <summary>
        /// Last applied choice for showing the configuration trees, loaded from and saved to
        /// SettingsStore.
        /// </summary>
        private bool showConfigDetails;
        /// <summary>
        /// 0 while the trees are hidden, 1 while shown; ShowConfigDetails compares against it so
        /// each panel is animated once per real change and never twice in the same direction.
        /// </summary>
        private int configDetailsState;
        /// <summary>
        /// 0 or 1 like configDetailsState, guarding the status panel's RowHeight animation in
        /// ShowDebugWindow.
        /// </summary>
        private int debugWindowState;
        /// <summary>
        /// Position in DebugLog.Entries just past the last entry copied to the log box; reset to 0
        /// when logging is switched on.
        /// </summary>
        private int lastShownIndex;
        /// <summary>
        /// DebugLog.LastTicks at the last copy, used to tell whether more than a full buffer of
        /// entries arrived since.
        /// </summary>
        private ulong lastShownTicks;
        /// <summary>
        /// Makes UpdateDebugLog add its single poll-method entry only once per logging session;
        /// cleared when logging is switched on.
        /// </summary>
        private bool pollMethodLogged;
        private IContainer components;
        private PictureBox pictureBox_status;
        private Panel panel_status;
        private CollapsiblePanel dropDownGroupBox_status;
        private Label label_Product;
        private Label label_Manufacturer;
        private CheckBox checkBox_ShowConfigDetails;
        private GroupBox groupBox_debugWindow;
        private RichTextBox richTextBox_acpiDebug;
        private CheckBox checkBox_debugWindow;
        private GroupBox groupBox_status;
        private Label label_acpi_form_status;
        private PictureBox pictureBox1;
        /// <summary>
        /// Public so other code can set their text; they are added straight to the form, outside
        /// the panel stack.
        /// </summary>
        public Label VoltageImportantLabel;
        public Label AlertLabel;
        private CheckBox checkBox_debugWindowPause;
        private CheckBox checkBox_debugWindow_ShowOnlyErrors;
        private Label label_File;
        private Label label_Class;
        /// <summary>
        /// Taken from MainForm.Instance when the form is built; used to refresh the main status and
        /// to enable the brightness menu item.
        /// </summary>
        private MainForm mainForm = MainForm.Instance;
        /// <summary>
        /// Enable check boxes in device order, so enableCheckBoxes[d] belongs to device d and panel
        /// d + 1.
        /// </summary>
        private List<CheckBox> enableCheckBoxes = new List<CheckBox>(0);
        /// <summary>
        /// Configuration trees in device order; AnimatePanels reaches the tree for panel i as
        /// configTrees[i - 1].
        /// </summary>
        private List<TreeView> configTrees = new List<TreeView>(0);
        /// <summary>
        /// Cached per-panel expanded flags as stored in SettingsStore, one character per panel in
        /// panelStack order, with '0' for collapsed.
        /// </summary>
        private string panelStates = "";


        /// <summary>
        /// Boxed into an Enable check box's Tag so the shared handler can find its device and
        /// panel.
        /// </summary>
        private struct CheckBoxTag
        {
            public Int32 GroupIndex;
            public Int32 PanelIndex;
        }

        /// <summary>
        /// Boxed into a value label's Tag so ValueLabel_Click can find the device, member and panel
        /// behind the clicked label.
        /// </summary>
        private struct LabelTag
        {
            public Int32 GroupIndex;
            public Int32 ItemIndex;
            public Int32 PanelIndex;
        }


        /// <summary>
        /// Builds the panels in a fixed order: the status panel first, then for each device its
        /// panel, Enable check box, value labels and configuration tree. The per-device lists
        /// depend on this order because they are indexed by device while panels are indexed by
        /// device + 1.
        /// </summary>
        public DebuggerWindow()
        {
            InitializeComponent();
            Icon = new Icon(MainForm.ResourceType, string.Intern(StringUnpacker.Unpack("", 871885926)));
            Shown += new EventHandler(Form_Shown);
            panel_status.Click += new EventHandler(Form_Shown);
            FormClosing += new FormClosingEventHandler(Form_Closing);

            panelStack = new PanelStack();
            // The status panel goes in first so that it takes index 0, which UpdateStatusLabel and
            // ShowDebugWindow address directly.
            panelStack.AddPanel(panel_status, "ACPI Control System Status", null, StatusPanelRows, 0, dropDownGroupBox_status);

            // Appends to the designer-set label text, so each label reads as its resource caption
            // followed by the profile value.
            label_Product.Text += ProfileLoader.ProductName;
            label_Manufacturer.Text += ProfileLoader.ManufacturerName;
            label_Class.Text += ProfileLoader.ProductClassName;
            label_File.Text += ProfileLoader.ConfigFileName;
            // The log box and its group box grow by the same 70 so the box keeps filling the
            // group.
            richTextBox_acpiDebug.Height += 70;
            groupBox_debugWindow.Height += 70;

            // With no device list nothing else is built: valueLabels stays null, KeepRunning stays
            // false and no saved states are restored.
            if (ProfileLoader.Devices == null)
            {
                return;
            }

            // Lists are created for every device up front so AddValueLabel can add to
            // valueLabels[device] without checking.
            valueLabels = new List<Label>[ProfileLoader.Devices.Length];
            for (int i = 0; i < valueLabels.Length; i++)
            {
                valueLabels[i] = new List<Label>(0);
            }

            for (int device = 0; device < ProfileLoader.Devices.Length; device++)
            {
                string description = ProfileLoader.Devices[device].DescriptionText;
                string icon = GetIconResource(ProfileLoader.Devices[device].IconIndex);
                // Panel height in rows: a base of four plus two per member. For example three
                // members give 4 + 3 × 2 = 10 rows, and AddConfigTree then places the tree 10 × 10
                // = 100 pixels below the title.
                int rows = 4;
                if (ProfileLoader.Devices[device].HasChildren)
                {
                    rows += ProfileLoader.Devices[device].Children.Length * 2;
                }

                panelStack.AddPanel(panel_status, description, new Bitmap(MainForm.ResourceType, icon), rows, 10, null);
                // Panel index device + 1 skips the status panel at index 0.
                AddEnableCheckBox(device, device + 1);

                if (ProfileLoader.Devices[device].HasChildren)
                {
                    for (int member = 0; member < ProfileLoader.Devices[device].Children.Length; member++)
                    {
                        AddValueLabel(device, member, device + 1);
                    }
                }

                // Gets the row count so the hidden tree starts below the value labels.
                AddConfigTree(device, device + 1, rows);
            }

            // Forced, because lastUpdatePending starts false and would otherwise skip the first
            // paint when no update is pending.
            UpdateStatusLabel(true);
            KeepRunning = true;
            // Check boxes are restored from device state and settings before panel states, with
            // their handlers detached so the restore itself saves nothing and applies no device.
            InitializeCheckStates();
            RestorePanelStates();
        }

        /// <summary>
        /// Syncs every check box with its stored state without firing the handlers that save
        /// changes. It needs Devices to be non-null and the per-device lists to be fully built.
        /// </summary>
        public void InitializeCheckStates()
        {
            for (int device = 0; device < ProfileLoader.Devices.Length; device++)
            {
                int panel = device + 1;
                // Detached before CheckState is set and reattached after, so the restore does not
                // call ApplyDevice or write settings; removing first also keeps a single
                // subscription when this method runs again.
                enableCheckBoxes[device].CheckedChanged -= new EventHandler(EnableCheckBox_CheckedChanged);

                if (ProfileLoader.Devices[device].IsActive)
                {
                    enableCheckBoxes[device].CheckState = CheckState.Checked;
                    // Active panels get a white body and a (128, 128, 255) title, inactive ones a
                    // light gray body and dark gray title, the same pair
                    // EnableCheckBox_CheckedChanged applies.
                    panelStack.Panels[panel].BackColor = Color.White;
                    panelStack.Panels[panel].SetTitleColor(Color.FromArgb(128, 128, 255));
                }
                else
                {
                    enableCheckBoxes[device].CheckState = CheckState.Unchecked;
                    panelStack.Panels[panel].BackColor = Color.FromArgb(240, 240, 240);
                    panelStack.Panels[panel].SetTitleColor(Color.DarkGray);
                }

                enableCheckBoxes[device].CheckedChanged += new EventHandler(EnableCheckBox_CheckedChanged);
                // Value labels and the tree follow IsActive so an inactive device cannot be edited
                // from this window.
                SetDeviceControlsEnabled(device, ProfileLoader.Devices[device].IsActive);
            }

            // All four option handlers are detached while saved states load, and only the first
            // two are reattached at the end. The pause and errors-only handlers are attached by
            // ShowDebugWindow(true), which runs before their states are set, so while logging is
            // on those assignments run the handlers and save the same values back.
            checkBox_ShowConfigDetails.CheckedChanged -= new EventHandler(ShowConfigDetails_CheckedChanged);
            checkBox_debugWindow.CheckedChanged -= new EventHandler(DebugWindow_CheckedChanged);
            checkBox_debugWindowPause.CheckedChanged -= new EventHandler(Pause_CheckedChanged);
            checkBox_debugWindow_ShowOnlyErrors.CheckStateChanged -= new EventHandler(ShowOnlyErrors_CheckStateChanged);

            showConfigDetails = SettingsStore.GetBool(string.Intern(StringUnpacker.Unpack("", 88715643)), string.Intern(StringUnpacker.Unpack("", 962515404)), false);
            if (showConfigDetails)
            {
                checkBox_ShowConfigDetails.CheckState = CheckState.Checked;
            }
            else
            {
                checkBox_ShowConfigDetails.CheckState = CheckState.Unchecked;
            }
            // Called after the check box is set; with configDetailsState starting at 0, a saved
            // false causes no animation and a saved true grows each panel once.
            ShowConfigDetails(showConfigDetails);

            // The log box follows whether DebugLog is already running, not a stored setting read
            // here.
            if (DebugLog.IsLoggingEnabled)
            {
                checkBox_debugWindow.CheckState = CheckState.Checked;
                ShowDebugWindow(true);
            }
            else
            {
                checkBox_debugWindow.CheckState = CheckState.Unchecked;
                ShowDebugWindow(false);
            }

            // DebugLog.ShowOnlyErrors and DebugLog.Pause are static and are assigned before their
            // check boxes, so the log state matches the setting even when no handler runs.
            DebugLog.ShowOnlyErrors = SettingsStore.GetBool(string.Intern(StringUnpacker.Unpack("", 2020038866)), string.Intern(StringUnpacker.Unpack("", 410385246)), "ShowOnlyErrors", false);
            if (DebugLog.ShowOnlyErrors)
            {
                checkBox_debugWindow_ShowOnlyErrors.CheckState = CheckState.Checked;
            }
            else
            {
                checkBox_debugWindow_ShowOnlyErrors.CheckState = CheckState.Unchecked;
            }

            DebugLog.Pause = SettingsStore.GetBool(string.Intern(StringUnpacker.Unpack("", 1517376085)), string.Intern(StringUnpacker.Unpack("", 1927253723)), "Pause", false);
            if (DebugLog.Pause)
            {
                checkBox_debugWindowPause.CheckState = CheckState.Checked;
            }
            else
            {
                checkBox_debugWindowPause.CheckState = CheckState.Unchecked;
            }

            checkBox_ShowConfigDetails.CheckedChanged += new EventHandler(ShowConfigDetails_CheckedChanged);
            checkBox_debugWindow.CheckedChanged += new EventHandler(DebugWindow_CheckedChanged);
        }

        /// <summary>
        /// Polling entry point: values first, then the status label unforced so it repaints only
        /// when IsUpdatePending changed, then the log only while its group box is visible, since
        /// DebugLog.Entries is null while logging is off.
        /// </summary>
        public void RefreshAll()
        {
            RefreshValues();
            UpdateStatusLabel(false);
            if (groupBox_debugWindow.Visible)
            {
                UpdateDebugLog();
            }
        }

        /// <summary>
        /// Sets the status text, color and panel 0 icon from three states in priority order: an
        /// update pending, then logging enabled, then neither. Without force it returns while
        /// IsUpdatePending equals the last painted value, so a change in logging alone needs force,
        /// which DebugWindow_CheckedChanged passes.
        /// </summary>
        private void UpdateStatusLabel(bool force)
        {
            if (lastUpdatePending == ProfileLoader.IsUpdatePending && !force)
            {
                return;
            }

            lastUpdatePending = ProfileLoader.IsUpdatePending;

            if (ProfileLoader.IsUpdatePending)
            {
                label_acpi_form_status.Text = string.Intern(StringUnpacker.Unpack("", 1871708239));
                label_acpi_form_status.ForeColor = Color.Coral;
                panelStack.Panels[0].SetIcon(new Bitmap(MainForm.ResourceType, string.Intern(StringUnpacker.Unpack("", 1617648849))));
            }
            else if (DebugLog.IsLoggingEnabled)
            {
                label_acpi_form_status.Text = string.Intern(StringUnpacker.Unpack("", 1325090930));
                label_acpi_form_status.ForeColor = Color.Orange;
                panelStack.Panels[0].SetIcon(new Bitmap(MainForm.ResourceType, string.Intern(StringUnpacker.Unpack("", 1625189022))));
            }
            else
            {
                label_acpi_form_status.Text = string.Intern(StringUnpacker.Unpack("", 1236254702));
                label_acpi_form_status.ForeColor = Color.FromArgb(0, 192, 0);
                panelStack.Panels[0].SetIcon(new Bitmap(MainForm.ResourceType, string.Intern(StringUnpacker.Unpack("", 1079419103))));
            }
        }

        /// <summary>
        /// Rereads the brightness level, then every member value into its label and into its tree's
        /// value line.
        /// </summary>
        private void RefreshValues()
        {
            if (ProfileLoader.BrightnessControl.IsAvailable)
            {
                int level = 0;
                // The first read runs between PauseLogging and ResumeLogging, so IsLoggingEnabled
                // is false during it; only when the level differs from lastBrightnessLevel is it
                // read again with logging restored and then remembered.
                if (DebugLog.IsLoggingEnabled)
                {
                    DebugLog.PauseLogging();
                    ProfileLoader.BrightnessControl.ReadCurrentLevel(ref level);
                    DebugLog.ResumeLogging();

                    if (lastBrightnessLevel != level)
                    {
                        ProfileLoader.BrightnessControl.ReadCurrentLevel(ref level);
                        lastBrightnessLevel = level;
                    }
                }
                else
                {
                    // With logging off the level is read once and nothing is remembered, so
                    // lastBrightnessLevel keeps its last logged value.
                    ProfileLoader.BrightnessControl.ReadCurrentLevel(ref level);
                }
            }

            for (int device = 0; device < ProfileLoader.Devices.Length; device++)
            {
                // Walks valueLabels rather than Children, so a device without members has no
                // labels and is skipped without touching Children.
                for (int member = 0; member < valueLabels[device].Count; member++)
                {
                    var item = ProfileLoader.Devices[device].Children[member];
                    // ValueField is read as a static field (null target) and unboxed as int, so it
                    // must hold an Int32.
                    int value = (int)item.ValueField.GetValue(null);
                    valueLabels[device][member].Text = FormatValue(device, member);
                    // Nodes[2] is the Members node, and child 2 under each member is the value
                    // line built by AddConfigTree; reordering those nodes would make this
                    // overwrite the wrong line. Example: field Level holding 5 with unit "%" gives
                    // "Level = 5%".
                    configTrees[device].Nodes[2].Nodes[member].Nodes[2].Text = string.Concat(new object[] { item.ValueField.Name, " = ", value, item.UnitName });
                }
            }
        }

        /// <summary>
        /// Maps IconIndex 1 to 5 to a resource name for the panel bitmap; any other index,
        /// including 0, takes the default.
        /// </summary>
        private string GetIconResource(int icon)
        {
            switch (icon)
            {
                case 4:
                    return string.Intern(StringUnpacker.Unpack("", 1770270743));
                case 5:
                    return string.Intern(StringUnpacker.Unpack("", 1760419774));
                case 1:
                    return string.Intern(StringUnpacker.Unpack("", 2054285977));
                case 2:
                    return string.Intern(StringUnpacker.Unpack("", 484532593));
                case 3:
                    return string.Intern(StringUnpacker.Unpack("", 1419118163));
                default:
                    return string.Intern(StringUnpacker.Unpack("", 1725508422));
            }
        }

        /// <summary>
        /// Text for the Icon line of the Settings node; as in GetIconResource, indexes outside 1 to
        /// 5 fall to the default text.
        /// </summary>
        private string GetIconDescription(int icon)
        {
            switch (icon)
            {
                case 1:
                    return string.Intern(StringUnpacker.Unpack("", 1349587785));
                case 2:
                    return "Fan icon (2)";
                case 3:
                    return "Battery icon (3)";
                case 4:
                    return "Audio icon (4)";
                case 5:
                    return "Temperature icon (5)";
                default:
                    return "Hardware icon (0)";
            }
        }

        /// <summary>
        /// Enables or disables a device's value labels and configuration tree together; the Enable
        /// box itself stays usable so the device can be switched back on.
        /// </summary>
        private void SetDeviceControlsEnabled(int device, bool enabled)
        {
            for (int i = 0; i < valueLabels[device].Count; i++)
            {
                valueLabels[device][i].Enabled = enabled;
            }
            configTrees[device].Enabled = enabled;
        }

        /// <summary>
        /// Reads the stored string of per-panel flags and expands or collapses each panel to match.
        /// If the stored length differs from the panel count, for example an empty string when
        /// nothing was stored yet, the current states are saved first, which makes the loop below
        /// match them and change nothing.
        /// </summary>
        private void RestorePanelStates()
        {
            panelStates = SettingsStore.GetString(string.Intern(StringUnpacker.Unpack("", 866275150)), string.Intern(StringUnpacker.Unpack("", 964047721)), "");

            if (panelStates.Length != panelStack.Panels.Count)
            {
                SavePanelStates();
            }

            for (int i = 0; i < panelStates.Length; i++)
            {
                // Only '0' collapses; any other character expands.
                if (panelStates[i] == '0')
                {
                    if (panelStack.Panels[i].IsExpanded)
                    {
                        panelStack.Panels[i].Collapse();
                    }
                }
                else if (!panelStack.Panels[i].IsExpanded)
                {
                    panelStack.Panels[i].Expand();
                }
            }
        }

        /// <summary>
        /// Rebuilds panelStates with one character per panel in stack order, '0' for collapsed, and
        /// writes it to SettingsStore.
        /// </summary>
        private void SavePanelStates()
        {
            panelStates = "";
            for (int i = 0; i < panelStack.Panels.Count; i++)
            {
                if (panelStack.Panels[i].IsExpanded)
                {
                    panelStates += string.Intern(StringUnpacker.Unpack("", 883647837));
                }
                else
                {
                    panelStates += "0";
                }
            }
            SettingsStore.SetString(string.Intern(StringUnpacker.Unpack("", 1896148815)), string.Intern(StringUnpacker.Unpack("", 1358997795)), panelStates);
        }

        /// <summary>
        /// Called while closing; writes settings only when some panel's state differs from the
        /// cached string. A length mismatch saves at once, which also keeps the index loop below
        /// inside the string. Expanded panels are compared against '1'.
        /// </summary>
        private void SavePanelStatesIfChanged()
        {
            if (panelStates.Length != panelStack.Panels.Count)
            {
                SavePanelStates();
                return;
            }

            bool changed = false;
            for (int i = 0; i < panelStack.Panels.Count; i++)
            {
                if (panelStack.Panels[i].IsExpanded)
                {
                    if (panelStates[i] != '1')
                    {
                        changed = true;
                    }
                }
                else if (panelStates[i] != '0')
                {
                    changed = true;
                }
            }

            if (changed)
            {
                SavePanelStates();
            }
        }

        /// <summary>
        /// Creates one member's label at a fixed row and registers it in both valueLabels[device]
        /// and the panel's controls. Member m sits 30 + m × 20 below the title, so members 0, 1 and
        /// 2 land at 30, 50 and 70.
        /// </summary>
        private void AddValueLabel(int device, int member, int panel)
        {
            Label label = new Label();
            label.Left = 22;
            label.Top = 30 + member * RowHeight + panelStack.Panels[panel].TitleHeight;
            label.Text = FormatValue(device, member);
            label.AutoSize = true;

            LabelTag tag = default(LabelTag);
            tag.GroupIndex = device;
            tag.ItemIndex = member;
            tag.PanelIndex = panel;
            label.Tag = tag;

            // Only members with an accessor get the underlined, hand-cursor look and a Click
            // handler; the others copy the debug check box's font and color and cannot be edited.
            if (ProfileLoader.Devices[device].Children[member].HasAccessor)
            {
                label.Font = new Font("Verdana", 8.25f, FontStyle.Underline, GraphicsUnit.Point, (byte)0);
                label.ForeColor = Color.DarkTurquoise;
                label.Cursor = Cursors.Hand;
                label.Click += new EventHandler(ValueLabel_Click);
            }
            else
            {
                label.Font = checkBox_debugWindow.Font;
                label.ForeColor = checkBox_debugWindow.ForeColor;
                label.Cursor = Cursors.Default;
            }

            valueLabels[device].Add(label);
            panelStack.Panels[panel].Controls.Add(label);
        }

        /// <summary>
        /// Edits one member value and, on success, stores it in its static field, applies it
        /// through ProfileLoader, repaints the label and saves it. Accessor.Offset acts as the
        /// minimum and Accessor.Index as the maximum; result 0 means accepted, 1 unparsable, 2
        /// below the minimum and 3 above the maximum.
        /// </summary>
        private void ValueLabel_Click(object sender, EventArgs e)
        {
            LabelTag tag = (LabelTag)((Label)sender).Tag;
            var member = ProfileLoader.Devices[tag.GroupIndex].Children[tag.ItemIndex];
            int value = (int)member.ValueField.GetValue(null);
            bool isSwitch = false;
            int result = 0;

            // A range of exactly 0 to 1 makes the member a switch that toggles on click instead of
            // asking for input: any nonzero value becomes 0, and 0 becomes 1.
            if (member.HasAccessor && member.Accessor.Offset == 0 && member.Accessor.Index == 1)
            {
                isSwitch = true;
            }

            if (isSwitch)
            {
                if (value != 0)
                {
                    value = 0;
                }
                else
                {
                    value = 1;
                }
            }
            else
            {
                // Prompts with the current value filled in; the hint shows Accessor.Count after
                // "Default: " together with the unit.
                string input = InputBox.ShowInputBox(member.DisplayName, string.Concat(new object[] { "Default: ", member.Accessor.Count, member.UnitName, ")" }), member.OwnerName, value.ToString());
                // Empty input leaves value unchanged with result 0, so the current value is still
                // written, applied and saved.
                if (input != "")
                {
                    try
                    {
                        // Convert.ToInt32 throws on text that is not an integer or does not fit 32
                        // bits, and the catch turns either case into result 1. Example: with range
                        // 0 to 100, "150" gives result 3 and "abc" gives result 1.
                        int entered = Convert.ToInt32(input);
                        if (entered < member.Accessor.Offset)
                        {
                            result = 2;
                        }
                        else if (entered > member.Accessor.Index)
                        {
                            result = 3;
                        }
                        else
                        {
                            value = entered;
                        }
                    }
                    catch
                    {
                        result = 1;
                    }
                }
            }

            if (result == 0)
            {
                // The field is set first, before ApplyChildDevice and before FormatValue, which
                // reads it back for the label text.
                member.ValueField.SetValue(null, value);
                ProfileLoader.ApplyChildDevice(tag.GroupIndex, tag.ItemIndex);
                ((Label)sender).Text = FormatValue(tag.GroupIndex, tag.ItemIndex);
                // Saved under manufacturer, product class, device name and member owner name, so
                // each member keeps its own value per product.
                SettingsStore.SetInt(string.Intern(StringUnpacker.Unpack("", 1096248327)), ProfileLoader.ManufacturerName, ProfileLoader.ProductClassName, ProfileLoader.Devices[tag.GroupIndex].DeviceName, member.OwnerName, value);
                return;
            }

            // Failures only show a message; the field, the device and the settings are left
            // untouched.
            string message;
            if (result == 2)
            {
                message = string.Concat("\nThis value is to small. The minimum input value is ", member.Accessor.Offset, member.UnitName);
            }
            else if (result == 3)
            {
                message = string.Concat("\nThis value is to large. The maximum input value is ", member.Accessor.Index, member.UnitName);
            }
            else
            {
                message = "ERROR! -> Wrong input value!";
            }

            MessageBox.Show(message, string.Intern(StringUnpacker.Unpack("", 1697782564)), MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
        }

        /// <summary>
        /// Builds "DisplayName: value" for a label. For a 0-to-1 switch whose unit text is longer
        /// than two characters and contains '|', the unit is split into an off text and an on text
        /// instead of being appended. Example: unit "Off|On" has its separator at 3; value 0 gives
        /// "Off" via Substring(0, 3), any nonzero value gives "On" via Substring(4, 2).
        /// </summary>
        private string FormatValue(int device, int member)
        {
            var item = ProfileLoader.Devices[device].Children[member];
            int separator = -1;

            if (item.HasAccessor && item.Accessor.Offset == 0 && item.Accessor.Index == 1
                && item.UnitName != null && item.UnitName.Length > 2)
            {
                separator = item.UnitName.IndexOf("|");
            }

            string text = item.DisplayName + ": ";
            // No '|' (IndexOf gave -1) or not a switch: the raw value is followed directly by the
            // unit, with no space between.
            if (separator == -1)
            {
                text = string.Concat(text, item.ValueField.GetValue(null), item.UnitName);
            }
            else
            {
                string unit = item.UnitName;
                if ((int)item.ValueField.GetValue(null) != 0)
                {
                    text += unit.Substring(separator + 1, unit.Length - (separator + 1));
                }
                else
                {
                    text += unit.Substring(0, separator);
                }
            }
            return text;
        }

        /// <summary>
        /// Creates the device's Enable box 5 pixels below the panel title and adds it to
        /// enableCheckBoxes in device order. No handler is attached here; InitializeCheckStates
        /// attaches it after setting the initial state.
        /// </summary>
        private void AddEnableCheckBox(int device, int panel)
        {
            CheckBox checkBox = new CheckBox();
            checkBox.Font = checkBox_debugWindow.Font;
            checkBox.ForeColor = checkBox_debugWindow.ForeColor;
            checkBox.Left = 6;
            checkBox.Top = 5 + panelStack.Panels[panel].TitleHeight;
            checkBox.Text = "Enable";

            CheckBoxTag tag = default(CheckBoxTag);
            tag.GroupIndex = device;
            tag.PanelIndex = panel;
            checkBox.Tag = tag;

            enableCheckBoxes.Add(checkBox);
            panelStack.Panels[panel].Controls.Add(checkBox);
        }

        /// <summary>
        /// Runs when the user toggles a device: recolors the panel, sets IsActive, saves the
        /// choice, reapplies the device and updates its controls.
        /// </summary>
        private void EnableCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            CheckBoxTag tag = (CheckBoxTag)((CheckBox)sender).Tag;
            string state;

            if (((CheckBox)sender).CheckState == CheckState.Checked)
            {
                panelStack.Panels[tag.PanelIndex].BackColor = Color.White;
                panelStack.Panels[tag.PanelIndex].SetTitleColor(Color.FromArgb(128, 128, 255));
                ProfileLoader.Devices[tag.GroupIndex].IsActive = true;
                state = string.Intern(StringUnpacker.Unpack("", 1390378377));
            }
            else
            {
                panelStack.Panels[tag.PanelIndex].BackColor = Color.FromArgb(240, 240, 240);
                panelStack.Panels[tag.PanelIndex].SetTitleColor(Color.DarkGray);
                ProfileLoader.Devices[tag.GroupIndex].IsActive = false;
                // The state is saved as text; the unchecked value is "0".
                state = "0";
            }

            // For the one device whose name matches this value, compared ignoring case, brightness
            // control follows the device's active flag and the main form's brightness menu item is
            // enabled from ApplyPowerState's result.
            if (string.Compare(ProfileLoader.Devices[tag.GroupIndex].DeviceName, string.Intern(StringUnpacker.Unpack("", 1028169588)), true) == 0)
            {
                ProfileLoader.BrightnessControl.IsPolicyEnabled = ProfileLoader.Devices[tag.GroupIndex].IsActive;
                mainForm.BrightnessMenuItem.Enabled = ProfileLoader.BrightnessControl.ApplyPowerState(true);
            }

            SettingsStore.SetString(string.Intern(StringUnpacker.Unpack("", 393888108)), ProfileLoader.ManufacturerName, ProfileLoader.ProductClassName, ProfileLoader.Devices[tag.GroupIndex].DeviceName, "Enable", state);
            // ApplyDevice runs after IsActive is set so it sees the new state.
            ProfileLoader.ApplyDevice(tag.GroupIndex, false);
            SetDeviceControlsEnabled(tag.GroupIndex, ProfileLoader.Devices[tag.GroupIndex].IsActive);
        }

        /// <summary>
        /// Shows or hides every device's tree and resizes the device panels, acting only when the
        /// state actually changes.
        /// </summary>
        private void ShowConfigDetails(bool show)
        {
            if (show)
            {
                if (configDetailsState != 1)
                {
                    configDetailsState = 1;
                    AnimatePanels(DetailsPanelGrowth, true);
                }
            }
            else if (configDetailsState != 0)
            {
                configDetailsState = 0;
                AnimatePanels(-DetailsPanelGrowth, false);
            }
        }

        /// <summary>
        /// Starts at 1 to skip the status panel; panel i pairs with configTrees[i - 1]. A positive
        /// delta grows the panels as the trees appear, a negative one shrinks them back.
        /// </summary>
        private void AnimatePanels(int delta, bool treesVisible)
        {
            for (int i = 1; i < panelStack.Panels.Count; i++)
            {
                panelStack.Panels[i].AnimateBy(delta);
                configTrees[i - 1].Visible = treesVisible;
            }
        }

        /// <summary>
        /// Applies the new choice at once and then saves it.
        /// </summary>
        private void ShowConfigDetails_CheckedChanged(object sender, EventArgs e)
        {
            if (checkBox_ShowConfigDetails.CheckState == CheckState.Unchecked)
            {
                showConfigDetails = false;
            }
            else
            {
                showConfigDetails = true;
            }
            ShowConfigDetails(showConfigDetails);
            SettingsStore.SetBool(string.Intern(StringUnpacker.Unpack("", 1954995523)), string.Intern(StringUnpacker.Unpack("", 493405504)), showConfigDetails);
        }

        /// <summary>
        /// Builds a read-only summary tree of the device's profile with three fixed top nodes:
        /// Settings (0), Functions (1) and Members (2). RefreshValues depends on this layout, since
        /// under Members each member node's child 2 is its value line. The tree starts hidden and
        /// is placed rows × 10 below the title, for 10 rows at 100, under the last value label.
        /// </summary>
        private void AddConfigTree(int device, int panel, int rows)
        {
            var profile = ProfileLoader.Devices[device];
            TreeView tree = new TreeView();
            tree.Visible = false;
            tree.ForeColor = Color.ForestGreen;
            tree.Font = new Font("Verdana", 8.25f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            tree.Width = 492;
            tree.Height = 140;
            tree.Left = 23;
            tree.Top = rows * 10 + panelStack.Panels[panel].TitleHeight;

            bool isBrightness = false;
            // Brightness extras are added only for the device with this name, compared ignoring
            // case, and only when brightness control is available.
            if (string.Compare(profile.DeviceName, string.Intern(StringUnpacker.Unpack("", 555871946)), true) == 0
                && ProfileLoader.BrightnessControl.IsAvailable)
            {
                isBrightness = true;
            }

            tree.Nodes.Add("Settings");
            tree.Nodes[0].Nodes.Add(string.Concat("name = ", profile.DeviceName));
            tree.Nodes[0].Nodes.Add(string.Concat("description = ", profile.DescriptionText));
            tree.Nodes[0].Nodes.Add(string.Concat("default_enable = ", profile.DefaultEnable.ToString().ToLower()));
            tree.Nodes[0].Nodes.Add(string.Concat("Icon = ", GetIconDescription(profile.IconIndex)));
            if (profile.HasInitialisation)
            {
                tree.Nodes[0].Nodes.Add("use 'bool initialisation'");
            }
            if (isBrightness)
            {
                tree.Nodes[0].Nodes.Add(string.Concat("minimum_brightness_level = ", ProfileLoader.BrightnessControl.MinimumLevel));
                tree.Nodes[0].Nodes.Add(string.Concat("maximum_brightness_level = ", ProfileLoader.BrightnessControl.MaximumLevel));
                tree.Nodes[0].Nodes.Add(string.Concat(string.Intern(StringUnpacker.Unpack("", 806669267)), ProfileLoader.BrightnessControl.LevelStep));
            }

            tree.Nodes.Add("Functions");
            // Index of the next Functions child; it advances after each added function so the
            // interval lines attach under the refresh node just added. Example: init and refresh
            // without close put refresh at 1, so its interval goes under Nodes[1].Nodes[1].
            int function = 0;
            if (profile.HasInit)
            {
                tree.Nodes[1].Nodes.Add(string.Intern(StringUnpacker.Unpack("", 309572237)));
                function++;
            }
            if (profile.HasClose)
            {
                tree.Nodes[1].Nodes.Add(string.Intern(StringUnpacker.Unpack("", 2020812405)));
                function++;
            }
            if (profile.HasRefresh)
            {
                tree.Nodes[1].Nodes.Add(string.Intern(StringUnpacker.Unpack("", 1816410098)));
                tree.Nodes[1].Nodes[function].Nodes.Add(string.Concat(string.Intern(StringUnpacker.Unpack("", 1093801252)), profile.RefreshCount, " sec"));
                function++;
            }
            if (profile.HasHighspeedRefresh)
            {
                tree.Nodes[1].Nodes.Add(string.Intern(StringUnpacker.Unpack("", 1603869569)));
                tree.Nodes[1].Nodes[function].Nodes.Add(string.Concat("highspeed_refresh_interval = ", profile.HighspeedInterval, " msec"));
                function++;
            }
            // The two brightness entries are added last and do not advance the counter, as nothing
            // is attached under them.
            if (isBrightness)
            {
                tree.Nodes[1].Nodes.Add(string.Intern(StringUnpacker.Unpack("", 1222097519)));
                tree.Nodes[1].Nodes.Add(string.Intern(StringUnpacker.Unpack("", 780568845)));
            }

            tree.Nodes.Add("Members");
            if (profile.HasChildren)
            {
                for (int member = 0; member < profile.Children.Length; member++)
                {
                    var item = profile.Children[member];
                    // Child order under each member is fixed: description (0), a fixed line (1),
                    // value (2), unit (3) and, with an accessor, the accessor node (4) that the
                    // lines below index directly.
                    TreeNode node = tree.Nodes[2].Nodes.Add(item.OwnerName);
                    node.Nodes.Add(string.Concat("description = ", item.DisplayName));
                    node.Nodes.Add(string.Intern(StringUnpacker.Unpack("", 587771811)));
                    // Concat of an object array treats a null unit as empty, so a member without a
                    // unit shows just "Name = value".
                    node.Nodes.Add(string.Concat(new object[] { item.ValueField.Name, " = ", item.ValueField.GetValue(null), item.UnitName }));
                    if (item.UnitName != null)
                    {
                        node.Nodes.Add(string.Concat("unit = ", item.UnitName));
                    }
                    else
                    {
                        node.Nodes.Add("unit = (none)");
                    }

                    // The accessor node lists Offset, Index and Count, which ValueLabel_Click uses
                    // as minimum, maximum and the default shown in its prompt.
                    if (item.HasAccessor)
                    {
                        node.Nodes.Add(string.Intern(StringUnpacker.Unpack("", 1435753047)));
                        node.Nodes[4].Nodes.Add(string.Intern(StringUnpacker.Unpack("", 667150722)));
                        node.Nodes[4].Nodes.Add(string.Concat(string.Intern(StringUnpacker.Unpack("", 1061887841)), item.Accessor.Offset));
                        node.Nodes[4].Nodes.Add(string.Concat(string.Intern(StringUnpacker.Unpack("", 1671172172)), item.Accessor.Index));
                        node.Nodes[4].Nodes.Add(string.Concat(string.Intern(StringUnpacker.Unpack("", 270097681)), item.Accessor.Count));
                        if (item.Accessor.HasMethod)
                        {
                            node.Nodes[4].Nodes.Add(string.Intern(StringUnpacker.Unpack("", 1178141323)));
                        }
                    }
                }
            }

            configTrees.Add(tree);
            panelStack.Panels[panel].Controls.Add(tree);
        }

        /// <summary>
        /// Switching logging on starts a fresh 1000-entry buffer, shows the log box, saves the
        /// choice, forces both status displays and resets the copy position so the first
        /// UpdateDebugLog starts at entry 0. Switching off drops the buffer, hides and clears the
        /// box, and saves and refreshes the same way.
        /// </summary>
        private void DebugWindow_CheckedChanged(object sender, EventArgs e)
        {
            if (checkBox_debugWindow.CheckState == CheckState.Checked)
            {
                DebugLog.StartLogging();
                ShowDebugWindow(true);
                SettingsStore.SetBool(string.Intern(StringUnpacker.Unpack("", 1321008856)), string.Intern(StringUnpacker.Unpack("", 2098750109)), true);
                UpdateStatusLabel(true);
                mainForm.UpdateStatus(true);
                // Must be reset because StartLogging restarts Count at 0, so an old position could
                // lie past the new entries.
                lastShownIndex = 0;
                pollMethodLogged = false;
                UpdateDebugLog();
                return;
            }

            DebugLog.StopLogging();
            ShowDebugWindow(false);
            SettingsStore.SetBool(string.Intern(StringUnpacker.Unpack("", 806074620)), string.Intern(StringUnpacker.Unpack("", 1798065701)), false);
            UpdateStatusLabel(true);
            mainForm.UpdateStatus(true);
        }

        /// <summary>
        /// Shows or hides the log box and its pause and errors-only boxes. Their handlers are
        /// attached on show and detached on hide, so they act only while the log is visible. The
        /// status panel grows by RowHeight on the first show and shrinks on the next hide, guarded
        /// by debugWindowState.
        /// </summary>
        private void ShowDebugWindow(bool show)
        {
            if (show)
            {
                groupBox_debugWindow.Visible = true;
                checkBox_debugWindowPause.Visible = true;
                checkBox_debugWindowPause.CheckedChanged += new EventHandler(Pause_CheckedChanged);
                checkBox_debugWindow_ShowOnlyErrors.Visible = true;
                checkBox_debugWindow_ShowOnlyErrors.CheckStateChanged += new EventHandler(ShowOnlyErrors_CheckStateChanged);
                if (debugWindowState != 1)
                {
                    debugWindowState = 1;
                    panelStack.Panels[0].AnimateBy(RowHeight);
                }
            }
            else
            {
                groupBox_debugWindow.Visible = false;
                checkBox_debugWindowPause.Visible = false;
                checkBox_debugWindowPause.CheckedChanged -= new EventHandler(Pause_CheckedChanged);
                checkBox_debugWindow_ShowOnlyErrors.Visible = false;
                checkBox_debugWindow_ShowOnlyErrors.CheckStateChanged -= new EventHandler(ShowOnlyErrors_CheckStateChanged);
                // Clears the text on hide, so showing again starts from an empty box.
                richTextBox_acpiDebug.Clear();
                if (debugWindowState != 0)
                {
                    debugWindowState = 0;
                    panelStack.Panels[0].AnimateBy(-RowHeight);
                }
            }
        }

        /// <summary>
        /// Mirrors the check box into the static DebugLog.ShowOnlyErrors and saves it.
        /// </summary>
        private void ShowOnlyErrors_CheckStateChanged(object sender, EventArgs e)
        {
            if (checkBox_debugWindow_ShowOnlyErrors.CheckState == CheckState.Checked)
            {
                DebugLog.ShowOnlyErrors = true;
            }
            else
            {
                DebugLog.ShowOnlyErrors = false;
            }
            SettingsStore.SetBool(string.Intern(StringUnpacker.Unpack("", 409811557)), string.Intern(StringUnpacker.Unpack("", 1054734556)), "ShowOnlyErrors", DebugLog.ShowOnlyErrors);
        }

        /// <summary>
        /// Mirrors the check box into DebugLog.Pause and saves it; while paused, UpdateDebugLog
        /// copies nothing and entries keep accumulating in the buffer.
        /// </summary>
        private void Pause_CheckedChanged(object sender, EventArgs e)
        {
            if (checkBox_debugWindowPause.CheckState == CheckState.Checked)
            {
                DebugLog.Pause = true;
            }
            else
            {
                DebugLog.Pause = false;
            }
            SettingsStore.SetBool(string.Intern(StringUnpacker.Unpack("", 1985790609)), string.Intern(StringUnpacker.Unpack("", 2055321852)), "Pause", DebugLog.Pause);
        }

        /// <summary>
        /// Copies entries added since the last call from the DebugLog ring buffer into the log box,
        /// oldest first. Count is the next slot to be written, so after a wrap the oldest entry
        /// sits at Count. If more than 1000 entries arrived since the last copy (by LastTicks), the
        /// whole buffer is copied from Count to the end, then from 0 to Count. Otherwise it copies
        /// from lastShownIndex to Count, or, if writing wrapped since, to the end and then from 0.
        /// Example: lastShownIndex 990 and Count 5 copy 990 to 999, then 0 to 4: 15 entries.
        /// </summary>
        private void UpdateDebugLog()
        {
            // While paused nothing is copied and lastShownIndex stays put, so on resume the
            // entries added meanwhile are caught up, up to a full buffer.
            if (DebugLog.Pause)
            {
                return;
            }

            if (ProfileLoader.PollScheduler.CurrentIndex != -1 && !pollMethodLogged)
            {
                pollMethodLogged = true;
                DebugLog.AddEntry(DebugLog.EntryKind.Operation26, false, ProfileLoader.ToDottedName(ProfileLoader.Devices[ProfileLoader.PollScheduler.CurrentIndex].HighspeedRefreshMethod.ReflectedType.FullName), null, 0, 0, 0);
            }

            bool appended = false;

            // Before the first wrap the entries sit in 0 to Count - 1 in order, so only the new
            // tail is copied.
            if (!DebugLog.Wrapped)
            {
                for (int i = lastShownIndex; i < DebugLog.Count; i++)
                {
                    AppendLogEntry(i);
                    appended = true;
                }
            }
            else if (DebugLog.LastTicks - lastShownTicks > 1000ul)
            {
                for (int i = DebugLog.Count; i < DebugLog.Entries.Length; i++)
                {
                    AppendLogEntry(i);
                    appended = true;
                }
                for (int i = 0; i < DebugLog.Count; i++)
                {
                    AppendLogEntry(i);
                    appended = true;
                }
            }
            else if (lastShownIndex <= DebugLog.Count)
            {
                for (int i = lastShownIndex; i < DebugLog.Count; i++)
                {
                    AppendLogEntry(i);
                    appended = true;
                }
            }
            else
            {
                for (int i = lastShownIndex; i < DebugLog.Entries.Length; i++)
                {
                    AppendLogEntry(i);
                    appended = true;
                }
                for (int i = 0; i < DebugLog.Count; i++)
                {
                    AppendLogEntry(i);
                    appended = true;
                }
            }

            // Position and tick count advance only when something was copied; then the box is
            // trimmed and the caret is placed after the last character.
            if (appended)
            {
                lastShownTicks = DebugLog.LastTicks;
                lastShownIndex = DebugLog.Count;
                TrimLog();
                richTextBox_acpiDebug.Select(richTextBox_acpiDebug.TextLength, 0);
            }
        }

        /// <summary>
        /// Writes one log entry as a colored call line: a name and '(' from AppendCallStart, the
        /// arguments with separators, then a result tail. Each kind decides which of Path, Text,
        /// Offset and Length are shown and whether Offset is drawn as a plain number or as a ref
        /// value. ErrorCode values a kind recognizes produce an error tail; any other value falls
        /// back to AppendResult with the Nested flag, which prints OK when true.
        /// </summary>
        private void AppendLogEntry(int index)
        {
            DebugLog.LogEntry entry = DebugLog.Entries[index];
            byte flags = 0;
            string access = null;
            string lockRule = null;
            string updateRule = null;
            string prefix;
            string scope = null;
            string name = null;
            int number = 0;
            string data = null;

            switch (entry.Kind)
            {
                case DebugLog.EntryKind.Null:
                    AppendCallStart(string.Intern(StringUnpacker.Unpack("", 1735297135)));
                    AppendString(entry.Path, ",");
                    AppendReference(entry.Offset);
                    AppendResult(entry.Nested);
                    break;

                case DebugLog.EntryKind.Byte:
                    AppendCallStart(string.Intern(StringUnpacker.Unpack("", 1141910618)));
                    AppendString(entry.Path, ",");
                    AppendNumber(entry.Offset);
                    AppendResult(entry.Nested);
                    break;

                case DebugLog.EntryKind.Word:
                    AppendCallStart(string.Intern(StringUnpacker.Unpack("", 83593947)));
                    AppendString(entry.Path, ",");
                    AppendString(entry.Text, ",");
                    AppendReference(entry.Offset);
                    AppendResult(entry.Nested);
                    break;

                case DebugLog.EntryKind.DWord:
                    AppendCallStart(string.Intern(StringUnpacker.Unpack("", 2003729061)));
                    AppendString(entry.Path, ",");
                    AppendString(entry.Text, ",");
                    AppendNumber(entry.Offset);
                    AppendResult(entry.Nested);
                    break;

                case DebugLog.EntryKind.QWord:
                    AppendCallStart(string.Intern(StringUnpacker.Unpack("", 69369521)));
                    AppendString(entry.Path, ",");
                    AppendNumber(entry.Offset, ",");
                    AppendReference(entry.Length);
                    AppendResult(entry.Nested);
                    break;

                case DebugLog.EntryKind.Text:
                    AppendCallStart(string.Intern(StringUnpacker.Unpack("", 1377587534)));
                    AppendString(entry.Path, ",");
                    AppendNumber(entry.Offset, ",");
                    AppendNumber(entry.Length);
                    AppendResult(entry.Nested);
                    break;

                case DebugLog.EntryKind.Buffer:
                    AppendCallStart(string.Intern(StringUnpacker.Unpack("", 1273634892)));
                    AppendString(entry.Path);
                    AppendResult(entry.Nested);
                    break;

                case DebugLog.EntryKind.Package:
                    AppendCallStart(string.Intern(StringUnpacker.Unpack("", 299362018)));
                    AppendString(entry.Path, ",");
                    AppendReference(entry.Offset);
                    AppendResult(entry.Nested);
                    break;

                case DebugLog.EntryKind.ElementName:
                    AppendCallStart(string.Intern(StringUnpacker.Unpack("", 493631913)));
                    AppendString(entry.Path, ",");
                    AppendNumber(entry.Offset);
                    AppendResult(entry.Nested);
                    break;

                case DebugLog.EntryKind.MethodName:
                    AppendCallStart(string.Intern(StringUnpacker.Unpack("", 1045923452)));
                    AppendString(entry.Path, ",");
                    AppendNumber(entry.Offset, ",");
                    AppendReference(entry.Length);
                    AppendResult(entry.Nested);
                    break;

                // Text packs a field name and a value: four hex digits giving the name length, the
                // name, then the value. Example: "0003ABC12" gives name "ABC" and value "12". The
                // length is parsed as a byte, so a length above 255 throws.
                case DebugLog.EntryKind.FieldName:
                    {
                        int nameLength = byte.Parse(entry.Text.Substring(0, 4), NumberStyles.HexNumber);
                        string fieldName = entry.Text.Substring(4, nameLength);
                        string fieldValue = entry.Text.Substring(4 + nameLength, entry.Text.Length - (4 + nameLength));
                        AppendCallStart(string.Intern(StringUnpacker.Unpack("", 1763333967)));
                        AppendString(entry.Path, ",");
                        AppendString(fieldName, ",");
                        AppendNumber(entry.Offset, ",");
                        AppendString(fieldValue, ",");
                        AppendNumber(entry.Length);
                        AppendResult(entry.Nested);
                    }
                    break;

                case DebugLog.EntryKind.NameSegment:
                    AppendCallStart(string.Intern(StringUnpacker.Unpack("", 1339834361)));
                    AppendString(entry.Path);
                    AppendResult(entry.Nested);
                    // Read data is optional; when Text is set it is added as a gray block below
                    // the line.
                    if (entry.Text != null)
                    {
                        AppendData(entry.Text);
                    }
                    break;

                case DebugLog.EntryKind.ReturnValue:
                    AppendCallStart(string.Intern(StringUnpacker.Unpack("", 1362846772)));
                    AppendString(entry.Path, ",");
                    AppendNumber(entry.Offset, ",");
                    AppendNumber(entry.Length, ",");
                    AppendString(entry.Text);
                    // Codes -1 and -3 to -6 have messages; -2 and every other value print the
                    // normal result.
                    if (entry.ErrorCode == -1)
                    {
                        AppendError("Method name not found");
                    }
                    else if (entry.ErrorCode == -3)
                    {
                        AppendError("Index too large");
                    }
                    else if (entry.ErrorCode == -4)
                    {
                        AppendError("DataLength too large");
                    }
                    else if (entry.ErrorCode == -5)
                    {
                        AppendError("Index + DataLength too large");
                    }
                    else if (entry.ErrorCode == -6)
                    {
                        AppendError("Data array too small");
                    }
                    else
                    {
                        AppendResult(entry.Nested);
                    }
                    break;

                case DebugLog.EntryKind.IndexValue:
                    AppendCallStart(string.Intern(StringUnpacker.Unpack("", 289579060)));
                    AppendString(entry.Path, ",");
                    AppendReference(entry.Offset);
                    AppendResult(entry.Nested);
                    break;

                case DebugLog.EntryKind.Operation14:
                    AppendCallStart(string.Intern(StringUnpacker.Unpack("", 574075600)));
                    AppendString(entry.Path, ",");
                    AppendNumber(entry.Offset);
                    // Only -1 and -2 have messages here; other codes print the normal result.
                    if (entry.ErrorCode == -1)
                    {
                        AppendError(string.Intern(StringUnpacker.Unpack("", 1485669037)));
                    }
                    else if (entry.ErrorCode == -2)
                    {
                        AppendError(string.Intern(StringUnpacker.Unpack("", 802347563)));
                    }
                    else
                    {
                        AppendResult(entry.Nested);
                    }
                    break;

                case DebugLog.EntryKind.Operation15:
                    AppendCallStart(string.Intern(StringUnpacker.Unpack("", 1295121270)));
                    AppendString(entry.Path, ",");
                    AppendNumber(entry.Offset, ",");
                    AppendString(entry.Text);
                    if (entry.ErrorCode == -1)
                    {
                        AppendError("Method to overwrite not found");
                    }
                    else if (entry.ErrorCode == -2)
                    {
                        AppendError("Method to overwrite too small");
                    }
                    else
                    {
                        AppendResult(entry.Nested);
                    }
                    break;

                case DebugLog.EntryKind.Operation16:
                    // Text holds four hex digits: flags in the first two, attributes in the last
                    // two.
                    ParseFieldFlags(ref flags, ref access, ref lockRule, ref updateRule, entry.Text);
                    AppendCallStart(string.Intern(StringUnpacker.Unpack("", 1409889228)));
                    AppendString(entry.Path, ",");
                    AppendReference(entry.Offset, ",");
                    AppendNumber(entry.Length, ",");
                    AppendNumber((int)flags, ",");
                    AppendString(access, ",");
                    AppendString(lockRule, ",");
                    AppendString(updateRule);
                    if (entry.ErrorCode == -1)
                    {
                        AppendError(string.Intern(StringUnpacker.Unpack("", 127490266)));
                    }
                    else if (entry.ErrorCode == -2)
                    {
                        AppendError(string.Intern(StringUnpacker.Unpack("", 944939577)));
                    }
                    else
                    {
                        AppendResult(entry.Nested);
                    }
                    break;

                case DebugLog.EntryKind.Operation17:
                    // Here the four flag digits are the last four characters of Text, and anything
                    // before them is shown as a trailing prefix argument. Text must have at least
                    // four characters or Substring throws. Example: "AB0113" gives prefix "AB" and
                    // flag digits "0113".
                    prefix = "";
                    if (entry.Text.Length > 4)
                    {
                        prefix = entry.Text.Substring(0, entry.Text.Length - 4);
                    }
                    ParseFieldFlags(ref flags, ref access, ref lockRule, ref updateRule, entry.Text.Substring(entry.Text.Length - 4, 4));
                    AppendCallStart(string.Intern(StringUnpacker.Unpack("", 831346352)));
                    AppendString(entry.Path, ",");
                    AppendReference(entry.Offset, ",");
                    AppendNumber(entry.Length, ",");
                    AppendNumber((int)flags, ",");
                    AppendString(access, ",");
                    AppendString(lockRule, ",");
                    AppendString(updateRule, ",");
                    AppendString(prefix);
                    if (entry.ErrorCode == -1)
                    {
                        AppendError("Method to overwrite not found");
                    }
                    else if (entry.ErrorCode == -2)
                    {
                        AppendError("Method to overwrite too small");
                    }
                    else
                    {
                        AppendResult(entry.Nested);
                    }
                    break;

                case DebugLog.EntryKind.Operation18:
                    ParseFieldFlags(ref flags, ref access, ref lockRule, ref updateRule, entry.Text);
                    AppendCallStart(string.Intern(StringUnpacker.Unpack("", 1196263193)));
                    AppendString(entry.Path, ",");
                    AppendNumber(entry.Offset, ",");
                    AppendNumber(entry.Length, ",");
                    AppendNumber((int)flags, ",");
                    AppendString(access, ",");
                    AppendString(lockRule, ",");
                    AppendString(updateRule);
                    if (entry.ErrorCode == -1)
                    {
                        AppendError(string.Intern(StringUnpacker.Unpack("", 992398136)));
                    }
                    else if (entry.ErrorCode == -2)
                    {
                        AppendError(string.Intern(StringUnpacker.Unpack("", 1093269052)));
                    }
                    else
                    {
                        AppendResult(entry.Nested);
                    }
                    break;

                // Same Text layout as the Operation17 case, but Offset is shown as a plain number
                // rather than a ref value.
                case DebugLog.EntryKind.Operation19:
                    prefix = "";
                    if (entry.Text.Length > 4)
                    {
                        prefix = entry.Text.Substring(0, entry.Text.Length - 4);
                    }
                    ParseFieldFlags(ref flags, ref access, ref lockRule, ref updateRule, entry.Text.Substring(entry.Text.Length - 4, 4));
                    AppendCallStart(string.Intern(StringUnpacker.Unpack("", 99098571)));
                    AppendString(entry.Path, ",");
                    AppendNumber(entry.Offset, ",");
                    AppendNumber(entry.Length, ",");
                    AppendNumber((int)flags, ",");
                    AppendString(access, ",");
                    AppendString(lockRule, ",");
                    AppendString(updateRule, ",");
                    AppendString(prefix);
                    if (entry.ErrorCode == -1)
                    {
                        AppendError("Method to overwrite not found");
                    }
                    else if (entry.ErrorCode == -2)
                    {
                        AppendError("Method to overwrite too small");
                    }
                    else
                    {
                        AppendResult(entry.Nested);
                    }
                    break;

                case DebugLog.EntryKind.Operation20:
                    // Scope and name come from Path, an optional number and data from Text, and
                    // Length picks which of three argument lists is printed. A Length other than
                    // 0, 1 or 2 prints no call start, only the result tail.
                    ParsePath(entry.Path, entry.Text, ref scope, ref name, ref number, ref data);
                    switch (entry.Length)
                    {
                        case 0:
                            AppendCallStart(string.Intern(StringUnpacker.Unpack("", 58113379)));
                            AppendString(scope, ",");
                            AppendString(name, ",");
                            AppendReference(entry.Offset);
                            break;
                        case 1:
                            AppendCallStart(string.Intern(StringUnpacker.Unpack("", 1054993249)));
                            AppendString(scope, ",");
                            AppendString(name, ",");
                            AppendNumber(number, ",");
                            AppendReference(entry.Offset);
                            break;
                        case 2:
                            AppendCallStart(string.Intern(StringUnpacker.Unpack("", 586013599)));
                            AppendString(scope, ",");
                            AppendString(name, ",");
                            AppendString(data, ",");
                            AppendReference(entry.Offset);
                            break;
                    }
                    // Code -3 has no message here and prints the normal result, while the
                    // Operation21 case below reports -3 as a write value that is too large.
                    if (entry.ErrorCode == -1)
                    {
                        AppendError("Method name not found");
                    }
                    else if (entry.ErrorCode == -2)
                    {
                        AppendError("Element name not found");
                    }
                    else if (entry.ErrorCode == -4)
                    {
                        AppendError("Buffer index too large");
                    }
                    else if (entry.ErrorCode == -5)
                    {
                        AppendError("Package path not valid");
                    }
                    else
                    {
                        AppendResult(entry.Nested);
                    }
                    break;

                case DebugLog.EntryKind.Operation21:
                    // Same parsing and argument layout as Operation20, with Offset printed as a
                    // plain number instead of a ref value.
                    ParsePath(entry.Path, entry.Text, ref scope, ref name, ref number, ref data);
                    switch (entry.Length)
                    {
                        case 0:
                            AppendCallStart(string.Intern(StringUnpacker.Unpack("", 1817677146)));
                            AppendString(scope, ",");
                            AppendString(name, ",");
                            AppendNumber(entry.Offset);
                            break;
                        case 1:
                            AppendCallStart(string.Intern(StringUnpacker.Unpack("", 481329862)));
                            AppendString(scope, ",");
                            AppendString(name, ",");
                            AppendNumber(number, ",");
                            AppendNumber(entry.Offset);
                            break;
                        case 2:
                            AppendCallStart(string.Intern(StringUnpacker.Unpack("", 589479261)));
                            AppendString(scope, ",");
                            AppendString(name, ",");
                            AppendString(data, ",");
                            AppendNumber(entry.Offset);
                            break;
                    }
                    if (entry.ErrorCode == -1)
                    {
                        AppendError("Method name not found");
                    }
                    else if (entry.ErrorCode == -2)
                    {
                        AppendError("Element name not found");
                    }
                    else if (entry.ErrorCode == -3)
                    {
                        AppendError("Write value too large");
                    }
                    else if (entry.ErrorCode == -4)
                    {
                        AppendError("Buffer index too large");
                    }
                    else if (entry.ErrorCode == -5)
                    {
                        AppendError("Package path not valid");
                    }
                    else
                    {
                        AppendResult(entry.Nested);
                    }
                    break;

                case DebugLog.EntryKind.Operation22:
                    // Operations 22 to 26 print the entry path joined with a fixed suffix as the
                    // call name and take no arguments; AppendSpace fills the gap before the tail.
                    AppendCallStart(entry.Path + string.Intern(StringUnpacker.Unpack("", 1461620566)));
                    AppendSpace();
                    AppendResult(entry.Nested);
                    break;

                case DebugLog.EntryKind.Operation23:
                    AppendCallStart(entry.Path + ".close");
                    AppendSpace();
                    AppendResult(entry.Nested);
                    break;

                case DebugLog.EntryKind.Operation24:
                    AppendCallStart(entry.Path + string.Intern(StringUnpacker.Unpack("", 1768710917)));
                    AppendSpace();
                    AppendResult(entry.Nested);
                    break;

                case DebugLog.EntryKind.Operation25:
                    AppendCallStart(entry.Path + string.Intern(StringUnpacker.Unpack("", 1136391029)));
                    AppendSpace();
                    AppendResult(entry.Nested);
                    break;

                case DebugLog.EntryKind.Operation26:
                    AppendCallStart(entry.Path + string.Intern(StringUnpacker.Unpack("", 568255928)));
                    AppendSpace();
                    AppendResult(entry.Nested);
                    break;

                // Operations 27 and 28 take one argument, printed as a plain number and as a ref
                // value respectively.
                case DebugLog.EntryKind.Operation27:
                    AppendCallStart(entry.Path + string.Intern(StringUnpacker.Unpack("", 568627296)));
                    AppendNumber(entry.Offset);
                    AppendResult(entry.Nested);
                    break;

                case DebugLog.EntryKind.Operation28:
                    AppendCallStart(entry.Path + string.Intern(StringUnpacker.Unpack("", 538416726)));
                    AppendReference(entry.Offset);
                    AppendResult(entry.Nested);
                    break;
            }
        }

        /// <summary>
        /// Appends the call name and recolors it by selecting the characters just appended, counted
        /// back from TextLength, then appends '(' in black. Every Append helper follows this
        /// append-then-select-back pattern, so each selection length must equal the number of
        /// characters just appended.
        /// </summary>
        private void AppendCallStart(string text)
        {
            richTextBox_acpiDebug.AppendText(text);
            richTextBox_acpiDebug.Select(richTextBox_acpiDebug.TextLength - text.Length, text.Length);
            richTextBox_acpiDebug.SelectionColor = Color.MediumSeaGreen;
            richTextBox_acpiDebug.AppendText("(");
            richTextBox_acpiDebug.Select(richTextBox_acpiDebug.TextLength - 1, 1);
            richTextBox_acpiDebug.SelectionColor = Color.Black;
        }

        /// <summary>
        /// Two spaces placed between '(' and the result tail for kinds that have no arguments.
        /// </summary>
        private void AppendSpace()
        {
            richTextBox_acpiDebug.AppendText("  ");
        }

        private void AppendString(string text)
        {
            AppendString(text, null);
        }

        /// <summary>
        /// Writes text in quotes in dark gray, then an optional separator plus a space in black.
        /// The selection covers text.Length + 2 to include both quotes; text is dereferenced for
        /// its length, so it must not be null. Example: AB with a comma separator appends four gray
        /// characters (AB in quotes) and two black ones (comma and space).
        /// </summary>
        private void AppendString(string text, string separator)
        {
            richTextBox_acpiDebug.AppendText("\"" + text + "\"");
            richTextBox_acpiDebug.Select(richTextBox_acpiDebug.TextLength - text.Length - 2, text.Length + 2);
            richTextBox_acpiDebug.SelectionColor = Color.DarkGray;
            if (separator != null)
            {
                richTextBox_acpiDebug.AppendText(separator + " ");
                richTextBox_acpiDebug.Select(richTextBox_acpiDebug.TextLength - separator.Length - 1, separator.Length + 1);
                richTextBox_acpiDebug.SelectionColor = Color.Black;
            }
        }

        private void AppendNumber(int value)
        {
            AppendNumber(value, null);
        }

        /// <summary>
        /// Numbers are orange; the selection length is the length of the decimal text, so -12
        /// colors 3 characters.
        /// </summary>
        private void AppendNumber(int value, string separator)
        {
            string text = value.ToString();
            richTextBox_acpiDebug.AppendText(text);
            richTextBox_acpiDebug.Select(richTextBox_acpiDebug.TextLength - text.Length, text.Length);
            richTextBox_acpiDebug.SelectionColor = Color.Orange;
            if (separator != null)
            {
                richTextBox_acpiDebug.AppendText(separator + " ");
                richTextBox_acpiDebug.Select(richTextBox_acpiDebug.TextLength - separator.Length - 1, separator.Length + 1);
                richTextBox_acpiDebug.SelectionColor = Color.Black;
            }
        }

        private void AppendReference(int value)
        {
            AppendReference(value, null);
        }

        /// <summary>
        /// A ref value is shown as "ref " in blue followed by the number in orange; the 4 in the
        /// first selection is the length of "ref ".
        /// </summary>
        private void AppendReference(int value, string separator)
        {
            richTextBox_acpiDebug.AppendText("ref ");
            richTextBox_acpiDebug.Select(richTextBox_acpiDebug.TextLength - 4, 4);
            richTextBox_acpiDebug.SelectionColor = Color.DodgerBlue;
            string text = value.ToString();
            richTextBox_acpiDebug.AppendText(text);
            richTextBox_acpiDebug.Select(richTextBox_acpiDebug.TextLength - text.Length, text.Length);
            richTextBox_acpiDebug.SelectionColor = Color.Orange;
            if (separator != null)
            {
                richTextBox_acpiDebug.AppendText(separator + " ");
                richTextBox_acpiDebug.Select(richTextBox_acpiDebug.TextLength - separator.Length - 1, separator.Length + 1);
                richTextBox_acpiDebug.SelectionColor = Color.Black;
            }
        }

        /// <summary>
        /// Closes the call with the 14-character tail, then prints OK in blue on success, or
        /// otherwise appends the failure text and makes its last five characters bold coral; both
        /// paths end the line with a newline.
        /// </summary>
        private void AppendResult(bool success)
        {
            richTextBox_acpiDebug.AppendText(")   .  .  .   ");
            richTextBox_acpiDebug.Select(richTextBox_acpiDebug.TextLength - ResultTrailLength, ResultTrailLength);
            richTextBox_acpiDebug.SelectionColor = Color.Black;
            if (success)
            {
                richTextBox_acpiDebug.AppendText("OK");
                richTextBox_acpiDebug.Select(richTextBox_acpiDebug.TextLength - 2, 2);
                richTextBox_acpiDebug.SelectionColor = Color.Blue;
                richTextBox_acpiDebug.AppendText("\n");
            }
            else
            {
                richTextBox_acpiDebug.AppendText(string.Intern(StringUnpacker.Unpack("", 242152119)));
                richTextBox_acpiDebug.Select(richTextBox_acpiDebug.TextLength - 5, 5);
                richTextBox_acpiDebug.SelectionColor = Color.Coral;
                richTextBox_acpiDebug.SelectionFont = new Font(richTextBox_acpiDebug.Font, FontStyle.Bold);
                richTextBox_acpiDebug.AppendText("\n");
            }
        }

        /// <summary>
        /// Same tail as AppendResult, followed by a fixed prefix and the message; the last 9 +
        /// message length characters, meaning the message and the nine characters before it, are
        /// made bold coral.
        /// </summary>
        private void AppendError(string message)
        {
            richTextBox_acpiDebug.AppendText(")   .  .  .   ");
            richTextBox_acpiDebug.Select(richTextBox_acpiDebug.TextLength - ResultTrailLength, ResultTrailLength);
            richTextBox_acpiDebug.SelectionColor = Color.Black;
            richTextBox_acpiDebug.AppendText(string.Intern(StringUnpacker.Unpack("", 653470223)) + message);
            richTextBox_acpiDebug.Select(richTextBox_acpiDebug.TextLength - (9 + message.Length), 9 + message.Length);
            richTextBox_acpiDebug.SelectionColor = Color.Coral;
            richTextBox_acpiDebug.SelectionFont = new Font(richTextBox_acpiDebug.Font, FontStyle.Bold);
            richTextBox_acpiDebug.AppendText("\n");
        }

        /// <summary>
        /// Appends data inside a byte-array declaration on its own lines, in gray monospace. The
        /// selection length 22 + data.Length is the 20 characters of the opening line including its
        /// newline, the data, and the closing brace with its newline.
        /// </summary>
        private void AppendData(string data)
        {
            richTextBox_acpiDebug.AppendText("byte[] ReadData = {\n" + data + "}\n");
            richTextBox_acpiDebug.Select(richTextBox_acpiDebug.TextLength - (22 + data.Length), 22 + data.Length);
            richTextBox_acpiDebug.SelectionColor = Color.DarkGray;
            richTextBox_acpiDebug.SelectionFont = new Font(FontFamily.GenericMonospace, 8f);
        }

        /// <summary>
        /// Decodes four hex digits: the first two are returned as flags, the next two are
        /// attributes split into an access type (low four bits), a lock bit (bit 4) and an update
        /// rule (bits 2 and 3). Example: attributes 0x13 give access 3 = DWordAcc, lock bit 1 =
        /// Lock and update (0x13 &gt;&gt; 2) &amp; 3 = 0 = Preserve.
        /// </summary>
        private void ParseFieldFlags(ref byte flags, ref string access, ref string lockRule, ref string updateRule, string hex)
        {
            flags = byte.Parse(hex.Substring(0, 2), NumberStyles.HexNumber);
            byte attributes = byte.Parse(hex.Substring(2, 2), NumberStyles.HexNumber);

            byte accessType = (byte)(attributes & 0x0F);
            // Access type 1 and any value above 5 both reach ByteAcc through the default case.
            switch (accessType)
            {
                case 0:
                    access = "AnyAcc";
                    break;
                case 2:
                    access = "WordAcc";
                    break;
                case 3:
                    access = "DWordAcc";
                    break;
                case 4:
                    access = "QWordAcc";
                    break;
                case 5:
                    access = "BufferAcc";
                    break;
                default:
                    access = "ByteAcc";
                    break;
            }

            byte lockBit = (byte)(attributes >> 4 & 1);
            if (lockBit == 0)
            {
                lockRule = "NoLock";
            }
            else
            {
                lockRule = "Lock";
            }

            // Update values 0 and 3 both print Preserve.
            byte update = (byte)(attributes >> 2 & 3);
            if (update == 1)
            {
                updateRule = "WriteAsOnes";
            }
            else if (update == 2)
            {
                updateRule = "WriteAsZeros";
            }
            else
            {
                updateRule = "Preserve";
            }
        }

        /// <summary>
        /// Reads length-prefixed strings: Path is four hex digits of scope length, the scope, four
        /// hex digits of name length, then the name; Text is four hex digits giving number, then
        /// data. Example: Path "0002AB0004WXYZ" gives scope "AB" and name "WXYZ"; Text "000Aab"
        /// gives number 10 and data "ab". Any part not found is returned as the literal text
        /// "null", so AppendString never receives null for these.
        /// </summary>
        private void ParsePath(string path, string text, ref string scope, ref string name, ref int number, ref string data)
        {
            // Paths shorter than 8 characters are ignored, and a zero length leaves that part
            // unset.
            if (path != null && path.Length >= 8)
            {
                int scopeLength = int.Parse(path.Substring(0, 4), NumberStyles.HexNumber);
                if (scopeLength > 0)
                {
                    scope = path.Substring(4, scopeLength);
                }

                int nameLength = int.Parse(path.Substring(scopeLength + 4, 4), NumberStyles.HexNumber);
                if (nameLength > 0)
                {
                    name = path.Substring(scopeLength + 8, nameLength);
                }
            }

            if (text != null && text.Length >= 4)
            {
                number = int.Parse(text.Substring(0, 4), NumberStyles.HexNumber);
                if (text.Length > 4)
                {
                    data = text.Substring(4, text.Length - 4);
                }
            }

            if (scope == null)
            {
                scope = "null";
            }
            if (name == null)
            {
                name = "null";
            }
            if (data == null)
            {
                data = "null";
            }
        }

        /// <summary>
        /// When the box holds more than MaxLogLength characters, whole lines are removed from the
        /// front. It looks for the first newline between positions 26214 and 52428, about a tenth
        /// and a fifth of the limit, and cuts the text up to and including it; if none is found the
        /// cut falls at 52428. The cut replaces a selection starting at 0 with its own text minus
        /// the first position + 1 characters.
        /// </summary>
        private void TrimLog()
        {
            if (richTextBox_acpiDebug.TextLength > MaxLogLength)
            {
                int start = 26214;
                int end = start * 2;
                int position = start;

                while (position < end)
                {
                    richTextBox_acpiDebug.Select(position, 1);
                    if (richTextBox_acpiDebug.SelectedText == "\n")
                    {
                        break;
                    }
                    position++;
                }

                richTextBox_acpiDebug.Select(0, position + 2);
                richTextBox_acpiDebug.SelectedText = richTextBox_acpiDebug.SelectedText.Remove(0, position + 1);
            }
        }

        /// <summary>
        /// Also wired to the status panel's Click, so clicking that panel moves focus to it.
        /// </summary>
        private void Form_Shown(object sender, EventArgs e)
        {
            panel_status.Focus();
        }

        /// <summary>
        /// Clears KeepRunning and saves panel states; expand and collapse changes made while the
        /// window is open are saved only here.
        /// </summary>
        private void Form_Closing(object sender, FormClosingEventArgs e)
        {
            KeepRunning = false;
            SavePanelStatesIfChanged();
        }

        /// <summary>
        /// Dispose also clears KeepRunning, which covers disposal without a FormClosing event, then
        /// releases the designer components.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            KeepRunning = false;
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style setup: creates the fixed controls, applies layout and captions from the
        /// form's resources and nests the status widgets inside dropDownGroupBox_status within
        /// panel_status, with layout suspended until all are added. The per-device controls are
        /// added later by the constructor, not here.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(DebuggerWindow));
            pictureBox_status = new PictureBox();
            panel_status = new Panel();
            pictureBox1 = new PictureBox();
            VoltageImportantLabel = new Label();
            AlertLabel = new Label();
            dropDownGroupBox_status = new CollapsiblePanel();
            groupBox_status = new GroupBox();
            label_acpi_form_status = new Label();
            checkBox_debugWindow_ShowOnlyErrors = new CheckBox();
            checkBox_debugWindowPause = new CheckBox();
            checkBox_debugWindow = new CheckBox();
            groupBox_debugWindow = new GroupBox();
            richTextBox_acpiDebug = new RichTextBox();
            checkBox_ShowConfigDetails = new CheckBox();
            label_Product = new Label();
            label_Manufacturer = new Label();
            label_File = new Label();
            label_Class = new Label();
            ((ISupportInitialize)pictureBox_status).BeginInit();
            panel_status.SuspendLayout();
            ((ISupportInitialize)pictureBox1).BeginInit();
            dropDownGroupBox_status.SuspendLayout();
            groupBox_status.SuspendLayout();
            groupBox_debugWindow.SuspendLayout();
            this.SuspendLayout();

            resources.ApplyResources(pictureBox_status, "pictureBox_status");
            pictureBox_status.Name = "pictureBox_status";
            pictureBox_status.TabStop = false;

            resources.ApplyResources(panel_status, "panel_status");
            panel_status.Controls.Add(dropDownGroupBox_status);
            panel_status.Name = "panel_status";

            resources.ApplyResources(pictureBox1, "pictureBox1");
            pictureBox1.Name = "pictureBox1";
            pictureBox1.TabStop = false;

            resources.ApplyResources(VoltageImportantLabel, "label_voltage_important");
            VoltageImportantLabel.FlatStyle = FlatStyle.System;
            VoltageImportantLabel.ForeColor = Color.Coral;
            VoltageImportantLabel.Name = "label_voltage_important";

            resources.ApplyResources(AlertLabel, "label1");
            AlertLabel.FlatStyle = FlatStyle.System;
            AlertLabel.ForeColor = Color.Coral;
            AlertLabel.Name = "label1";

            dropDownGroupBox_status.Controls.Add(groupBox_status);
            dropDownGroupBox_status.Controls.Add(checkBox_debugWindow_ShowOnlyErrors);
            dropDownGroupBox_status.Controls.Add(checkBox_debugWindowPause);
            dropDownGroupBox_status.Controls.Add(checkBox_debugWindow);
            dropDownGroupBox_status.Controls.Add(groupBox_debugWindow);
            dropDownGroupBox_status.Controls.Add(checkBox_ShowConfigDetails);
            dropDownGroupBox_status.Controls.Add(label_Product);
            dropDownGroupBox_status.Controls.Add(label_Manufacturer);
            dropDownGroupBox_status.Controls.Add(label_File);
            dropDownGroupBox_status.Controls.Add(label_Class);
            resources.ApplyResources(dropDownGroupBox_status, "dropDownGroupBox_status");
            dropDownGroupBox_status.Name = "dropDownGroupBox_status";
            dropDownGroupBox_status.TabStop = false;

            groupBox_status.BackColor = Color.Snow;
            groupBox_status.Controls.Add(label_acpi_form_status);
            resources.ApplyResources(groupBox_status, "groupBox_status");
            groupBox_status.Name = "groupBox_status";
            groupBox_status.TabStop = false;

            label_acpi_form_status.BackColor = Color.Snow;
            resources.ApplyResources(label_acpi_form_status, "label_acpi_form_status");
            label_acpi_form_status.ForeColor = Color.FromArgb(0, 192, 0);
            label_acpi_form_status.Name = "label_acpi_form_status";

            resources.ApplyResources(checkBox_debugWindow_ShowOnlyErrors, "checkBox_debugWindow_ShowOnlyErrors");
            checkBox_debugWindow_ShowOnlyErrors.ForeColor = Color.FromArgb(128, 128, 255);
            checkBox_debugWindow_ShowOnlyErrors.Name = "checkBox_debugWindow_ShowOnlyErrors";
            checkBox_debugWindow_ShowOnlyErrors.UseVisualStyleBackColor = true;

            resources.ApplyResources(checkBox_debugWindowPause, "checkBox_debugWindowPause");
            checkBox_debugWindowPause.ForeColor = Color.FromArgb(128, 128, 255);
            checkBox_debugWindowPause.Name = "checkBox_debugWindowPause";
            checkBox_debugWindowPause.UseVisualStyleBackColor = true;

            resources.ApplyResources(checkBox_debugWindow, "checkBox_debugWindow");
            checkBox_debugWindow.ForeColor = Color.FromArgb(128, 128, 255);
            checkBox_debugWindow.Name = "checkBox_debugWindow";
            checkBox_debugWindow.UseVisualStyleBackColor = true;

            groupBox_debugWindow.BackColor = Color.Snow;
            groupBox_debugWindow.Controls.Add(richTextBox_acpiDebug);
            resources.ApplyResources(groupBox_debugWindow, "groupBox_debugWindow");
            groupBox_debugWindow.Name = "groupBox_debugWindow";
            groupBox_debugWindow.TabStop = false;

            richTextBox_acpiDebug.BackColor = Color.Snow;
            richTextBox_acpiDebug.BorderStyle = BorderStyle.None;
            resources.ApplyResources(richTextBox_acpiDebug, "richTextBox_acpiDebug");
            richTextBox_acpiDebug.ForeColor = Color.DarkGray;
            richTextBox_acpiDebug.HideSelection = false;
            richTextBox_acpiDebug.Name = "richTextBox_acpiDebug";
            richTextBox_acpiDebug.ReadOnly = true;

            resources.ApplyResources(checkBox_ShowConfigDetails, "checkBox_ShowConfigDetails");
            checkBox_ShowConfigDetails.ForeColor = Color.FromArgb(128, 128, 255);
            checkBox_ShowConfigDetails.Name = "checkBox_ShowConfigDetails";
            checkBox_ShowConfigDetails.UseVisualStyleBackColor = true;

            resources.ApplyResources(label_Product, "label_Product");
            label_Product.ForeColor = Color.FromArgb(128, 128, 255);
            label_Product.Name = "label_Product";

            resources.ApplyResources(label_Manufacturer, "label_Manufacturer");
            label_Manufacturer.ForeColor = Color.FromArgb(128, 128, 255);
            label_Manufacturer.Name = "label_Manufacturer";

            resources.ApplyResources(label_File, "label_File");
            label_File.ForeColor = Color.FromArgb(128, 128, 255);
            label_File.Name = "label_File";

            resources.ApplyResources(label_Class, "label_Class");
            label_Class.ForeColor = Color.FromArgb(128, 128, 255);
            label_Class.Name = "label_Class";

            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.Controls.Add(AlertLabel);
            this.Controls.Add(VoltageImportantLabel);
            this.Controls.Add(pictureBox1);
            this.Controls.Add(panel_status);
            this.Controls.Add(pictureBox_status);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            this.Name = string.Intern(StringUnpacker.Unpack("", 1014390308));
            ((ISupportInitialize)pictureBox_status).EndInit();
            panel_status.ResumeLayout(false);
            ((ISupportInitialize)pictureBox1).EndInit();
            dropDownGroupBox_status.ResumeLayout(false);
            dropDownGroupBox_status.PerformLayout();
            groupBox_status.ResumeLayout(false);
            groupBox_debugWindow.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }


        #region

        /// <summary>
        /// DebugWindowDynamicLog to Store information about methods or data and drivers.
        /// </summary>
        public class DebugLog
        {
            /// <summary>
            /// Kind of logged call, which AppendLogEntry uses to pick the call name and argument
            /// layout. Members take default values in order, so each OperationN member equals N:
            /// Operation14 is 14 and Operation28 is 28.
            /// </summary>
            public enum EntryKind
            {
                Null,
                Byte,
                Word,
                DWord,
                QWord,
                Text,
                Buffer,
                Package,
                ElementName,
                MethodName,
                FieldName,
                NameSegment,
                ReturnValue,
                IndexValue,

                Operation14,
                Operation15,
                Operation16,
                Operation17,
                Operation18,
                Operation19,
                Operation20,
                Operation21,
                Operation22,
                Operation23,
                Operation24,
                Operation25,
                Operation26,
                Operation27,
                Operation28
            }

            /// <summary>
            /// Ring buffer size; AddEntry wraps Count back to 0 after writing slot 999.
            /// </summary>
            public const Int32 MaxEntries = 1000;

            /// <summary>
            /// One logged call. Path and Text carry strings whose layout depends on Kind, some of
            /// them length-prefixed hex; Nested is printed as OK when true; ErrorCode selects an
            /// error message in some kinds.
            /// </summary>
            public struct LogEntry
            {
                public EntryKind Kind;
                public bool Nested;
                public string Path;
                public string Text;
                public Int32 Offset;
                public Int32 Length;
                public Int32 ErrorCode;
            }

            public static bool ShowOnlyErrors = false;            // show only errors in log

            public static bool Pause = false;           // pause log display

            /// <summary>
            /// Backing flag for IsLoggingEnabled; PauseLogging and ResumeLogging switch it off and
            /// back without touching the buffer.
            /// </summary>
            private static bool isEnabled = false;

            /// <summary>
            /// Null until StartLogging and again after StopLogging; AddEntry and the display code
            /// index it directly.
            /// </summary>
            public static LogEntry[] Entries;

            /// <summary>
            /// Value of isEnabled saved by the last PauseLogging; a single slot, so pause calls do
            /// not nest.
            /// </summary>
            public static bool SavedLoggingState;

            /// <summary>
            /// Next slot AddEntry writes; after a wrap it is also the oldest entry.
            /// </summary>
            public static Int32 Count;

            /// <summary>
            /// Total entries added since StartLogging; it does not wrap with the buffer, so the
            /// display can tell how many arrived since its last copy.
            /// </summary>
            public static UInt64 LastTicks;

            /// <summary>
            /// True once the buffer has filled at least once; from then on every slot holds an
            /// entry.
            /// </summary>
            public static bool Wrapped;

            public static bool IsLoggingEnabled
            {
                get { return isEnabled; }
            }

            /// <summary>
            /// Allocates a fresh buffer, dropping any earlier entries, and resets the counters
            /// before enabling.
            /// </summary>
            public static void StartLogging()
            {
                Entries = new LogEntry[MaxEntries];        // 1000 log entries

                Count = 0;

                LastTicks = 0;
                Wrapped = false;
                isEnabled = true;
            }

            /// <summary>
            /// Disables logging and drops the buffer; AddEntry needs StartLogging to have run
            /// since, because it writes into Entries.
            /// </summary>
            public static void StopLogging()
            {
                isEnabled = false;
                Entries = null;
            }

            /// <summary>
            /// Turns logging off temporarily, remembering the prior state for ResumeLogging. A
            /// second PauseLogging before ResumeLogging saves false and leaves logging off after
            /// the resume.
            /// </summary>
            public static void PauseLogging()
            {
                SavedLoggingState = isEnabled;
                isEnabled = false;
            }

            public static void ResumeLogging()
            {
                isEnabled = SavedLoggingState;
            }

            /// <summary>
            /// Stores an entry at Count and advances. It does not check isEnabled, so callers
            /// decide whether to log. Example: writing slot 999 sets Wrapped and moves Count to 0,
            /// so the next entry overwrites the oldest. LastTicks rises on every call either way.
            /// </summary>
            public static void AddEntry(EntryKind kind, bool nested, string path, string text
                , Int32 offset, Int32 length, Int32 errorCode)
            {
                LogEntry entry;

                entry.Kind = kind;
                entry.Nested = nested;
                entry.Path = path;
                entry.Text = text;
                entry.Offset = offset;
                entry.Length = length;
                entry.ErrorCode = errorCode;

                Entries[Count] = entry;

                // Count at 999 means the slot just written was the last one in the array.
                if (Count >= MaxEntries - 1)
                {
                    Wrapped = true;
                    Count = 0;
                }
                else
                {
                    Count++;
                }

                LastTicks++;
            }

            /// <summary>
            /// Formats bytes as two-digit uppercase hex inside braces. Example: {10, 255} gives "{
            /// 0A, FF }"; an empty array gives "{  }" with two spaces.
            /// </summary>
            public static string BytesToHex(byte[] data)
            {
                return "{ " + string.Join(", ", Array.ConvertAll(data, b => string.Format("{0:X2}", b))) + " }";
            }

        }
        #endregion

    }
}
