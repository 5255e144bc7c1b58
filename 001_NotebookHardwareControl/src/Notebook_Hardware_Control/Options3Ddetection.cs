using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Notebook_Hardware_Control
{
    /// <summary>
    /// The 3D-detection options: the process filter (processes that are always or never taken as a
    /// 3D application), whether only the active application counts, and the process explorer that
    /// adds processes to the filter. The statics are what ForegroundProcessMonitor and the process
    /// explorer read; they are kept in the "Process3Ddetection" settings.
    /// </summary>
    public class Options3Ddetection : Form
    {
        private const string Section = "Process3Ddetection";

        public static bool filterOutProcesses;
        public static bool onlyActiveApp;
        /// <summary>
        /// True when the process filter has entries.
        /// </summary>
        public static bool processListChanged;
        public static List<string> processNames = new List<string>();
        public static List<string> processDescriptions = new List<string>();
        public static List<string> processCompanies = new List<string>();
        public static List<string> processFilePaths = new List<string>();
        /// <summary>
        /// Modules (lower case) whose presence in the foreground process marks it as a 3D application.
        /// </summary>
        public static List<string> hookedModules = new List<string>();

        private ListView filterList;
        private CheckBox filterOutCheck;
        private CheckBox onlyActiveAppCheck;
        private Button removeButton;
        private Button explorerButton;
        private Button closeButton;
        private ProcessExplorer explorer;

        public Options3Ddetection()
        {
            this.filterList = new ListView();
            this.filterOutCheck = new CheckBox();
            this.onlyActiveAppCheck = new CheckBox();
            this.removeButton = new Button();
            this.explorerButton = new Button();
            this.closeButton = new Button();
            this.SuspendLayout();
            this.filterList.View = View.Details;
            this.filterList.FullRowSelect = true;
            this.filterList.Columns.Add("Process", 140);
            this.filterList.Columns.Add("Description", 140);
            this.filterList.Columns.Add("Company Name", 120);
            this.filterList.Columns.Add("File Name", 200);
            this.filterList.Location = new Point(12, 12);
            this.filterList.Size = new Size(516, 200);
            this.filterOutCheck.Text = "Exclude the processes of the filter (otherwise they are taken as 3D applications)";
            this.filterOutCheck.Location = new Point(12, 220);
            this.filterOutCheck.Size = new Size(516, 20);
            this.onlyActiveAppCheck.Text = "Only the active application";
            this.onlyActiveAppCheck.Location = new Point(12, 244);
            this.onlyActiveAppCheck.Size = new Size(516, 20);
            this.removeButton.Text = "Remove";
            this.removeButton.Location = new Point(12, 276);
            this.removeButton.Size = new Size(90, 23);
            this.removeButton.Click += OnRemoveClick;
            this.explorerButton.Text = "Processes...";
            this.explorerButton.Location = new Point(108, 276);
            this.explorerButton.Size = new Size(90, 23);
            this.explorerButton.Click += OnExplorerClick;
            this.closeButton.Text = "Close";
            this.closeButton.Location = new Point(453, 276);
            this.closeButton.Size = new Size(75, 23);
            this.closeButton.DialogResult = DialogResult.OK;
            this.Controls.Add(this.filterList);
            this.Controls.Add(this.filterOutCheck);
            this.Controls.Add(this.onlyActiveAppCheck);
            this.Controls.Add(this.removeButton);
            this.Controls.Add(this.explorerButton);
            this.Controls.Add(this.closeButton);
            this.CancelButton = this.closeButton;
            this.ClientSize = new Size(540, 311);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "3D process detection";
            this.ResumeLayout(false);
            this.filterOutCheck.Checked = filterOutProcesses;
            this.onlyActiveAppCheck.Checked = onlyActiveApp;
            this.filterOutCheck.CheckedChanged += OnFilterOutChanged;
            this.onlyActiveAppCheck.CheckedChanged += OnOnlyActiveAppChanged;
            RefreshProcessList(false);
        }

        /// <summary>
        /// Reads the flags and the process filter from the "Process3Ddetection" settings.
        /// </summary>
        public static void LoadSettings()
        {
            filterOutProcesses = SettingsStore.GetBool(Section, "FilterOut", false);
            onlyActiveApp = SettingsStore.GetBool(Section, "OnlyActiveApp", false);
            processNames.Clear();
            processDescriptions.Clear();
            processCompanies.Clear();
            processFilePaths.Clear();
            SettingsStore.ProcessFilterXml.LoadProcessFilter(Section, ref processNames, ref processDescriptions, ref processCompanies, ref processFilePaths);
            processListChanged = processNames.Count > 0;
        }

        /// <summary>
        /// Shows the process filter again after it changed; with save, also writes it to the settings.
        /// </summary>
        public void RefreshProcessList(bool save)
        {
            processListChanged = processNames.Count > 0;
            if (save)
            {
                SettingsStore.ProcessFilterXml.SaveProcessFilter(Section, ref processNames, ref processDescriptions, ref processCompanies, ref processFilePaths);
            }
            this.filterList.Items.Clear();
            for (int i = 0; i < processNames.Count; i++)
            {
                this.filterList.Items.Add(new ListViewItem(new string[] { processNames[i], processDescriptions[i], processCompanies[i], processFilePaths[i] }));
            }
        }

        private void OnRemoveClick(object sender, EventArgs e)
        {
            if (this.filterList.SelectedIndices.Count == 0)
            {
                return;
            }
            int index = this.filterList.SelectedIndices[0];
            processNames.RemoveAt(index);
            processDescriptions.RemoveAt(index);
            processCompanies.RemoveAt(index);
            processFilePaths.RemoveAt(index);
            RefreshProcessList(true);
        }

        private void OnExplorerClick(object sender, EventArgs e)
        {
            if ((this.explorer == null) || this.explorer.IsDisposed)
            {
                this.explorer = new ProcessExplorer(this);
            }
            this.explorer.Show();
            this.explorer.BringToFront();
        }

        private void OnFilterOutChanged(object sender, EventArgs e)
        {
            filterOutProcesses = this.filterOutCheck.Checked;
            SettingsStore.SetBool(Section, "FilterOut", filterOutProcesses);
        }

        private void OnOnlyActiveAppChanged(object sender, EventArgs e)
        {
            onlyActiveApp = this.onlyActiveAppCheck.Checked;
            SettingsStore.SetBool(Section, "OnlyActiveApp", onlyActiveApp);
        }

        public void CloseProcessExplorer()
        {
            if ((this.explorer != null) && !this.explorer.IsDisposed)
            {
                this.explorer.Close();
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            this.CloseProcessExplorer();
            base.OnFormClosed(e);
        }
    }
}
