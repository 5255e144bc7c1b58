/*
 * A Windows Forms dialog that shows details of one process and lets the user kill it. The
 * constructor fills the labels from the process-info record. It also reads the creation date, file
 * version and shell icon from the image file, and looks up the parent's name by its id. Any null
 * or empty value is shown as "n/a". The kill button asks for confirmation, ends the process either
 * directly or through ServiceChannel depending on MainForm.IsActive, and then closes the form.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using Interop;
namespace Notebook_Hardware_Control
{
    /// <summary>
    /// Displays process properties
    /// </summary>
    public class ProcessProperties : Form
    {
        /* Variables that don't change */
        private IContainer components = null; // Global variable container
        /* Variables that change */
        private System.Diagnostics.Process process = null; // Holds the process to be killed when the request comes
        /// <summary>
        /// Output buffer that SHGetFileInfo fills by reference in GetFileIcon; only its IconHandle
        /// is read afterwards.
        /// </summary>
        private ShellMethods.ShellFileInfo shellFileInfo;

        /* GUI */
        private Button button_kill_process;
        private Panel panel1;
        private GroupBox groupBox1;
        private Label label_path;
        private TextBox textBox_path;
        private Label label_date;
        private Label label_version;
        private Label label_date_text;
        private Label label_version_text;
        private Label label_company;
        private Label label_name;
        private PictureBox pictureBox_process;
        private Button button_exit;
        private Label label_parent_text;
        private Label label_started_text;
        private Label label_parent;
        private Label label_started;
        private Label label_description;
        private Label label_description_text;

        /// <summary>
        /// Default constructor
        /// </summary>
        public ProcessProperties(ProcessExplorer.ProcessInfo2 ProcessInfo, System.Diagnostics.Process _process) {
            InitializeComponent(); // Sets up form
            // With no Process the form keeps its designer defaults: the title "Process Properties"
            // and the ". . ." placeholders.
            if (_process == null)
                return;

            /* Basic information */
            process = _process;
            // The record's icon is turned into a window icon via an HICON; without one, the
            // embedded "process_blank.ico" resource is used.
            if (ProcessInfo.Icon != null)
                Icon = Icon.FromHandle(((Bitmap)ProcessInfo.Icon).GetHicon());
            else
                Icon = Icon.FromHandle((new Bitmap(MainForm.ResourceType, "process_blank.ico")).GetHicon());
            this.Text = ProcessInfo.ModuleName+" ("+ProcessInfo.ProcessId+")";

            /* Detailed File Information */
            FileInfo fi = null;
            string fileDate = null;
            if (ProcessInfo.FilePath != null)
            {
                pictureBox_process.Image = GetFileIcon(ProcessInfo.FilePath);
                fi = new FileInfo(ProcessInfo.FilePath);
                /* Date */
                try
                {
                    System.DateTime tempTime = fi.CreationTime;
                    fileDate = tempTime.ToString();
                    fi = null;
                }
                catch { }
            }
            // Covers both a null FilePath and a shell lookup that returned no icon, so the picture
            // box always gets an image from the embedded resources.
            if (pictureBox_process.Image == null)
                pictureBox_process.Image = new Bitmap(MainForm.ResourceType, "UNREADABLE_RESOURCE");
            textBox_path.Text = ValueOrNa(ProcessInfo.FilePath);
            label_date.Text = ValueOrNa(fileDate);
            label_name.Text = ValueOrNa(ProcessInfo.ModuleName);
            label_company.Text = ValueOrNa(ProcessInfo.CompanyName);
            label_description.Text = ValueOrNa(ProcessInfo.ProductName);
            /* Process timing */
            label_started.Text = ValueOrNa(ProcessInfo.StartTime.ToString());
            string processName = null;
            bool parentFound = false;
            try
            {
                // GetProcessById throws when no process has that id, and the exception is caught.
                // In that case, or when IsIncluded is false, the label reads, for example,
                // "<Non-existent Process> (4)".
                if (ProcessInfo.IsIncluded)
                {
                    Process tempProcess = Process.GetProcessById(ProcessInfo.ParentId);
                    processName = tempProcess.ProcessName;
                    parentFound = true;
                }
            }
            catch { }
            if (parentFound)
                label_parent.Text = (processName) + " (" + ProcessInfo.ParentId + ")";
            else
                label_parent.Text = "<Non-existent Process> ("+ProcessInfo.ParentId+")";
            /* Version */
            string version = null;
            // GetVersionInfo throws for a null path or a missing file; the catch leaves version
            // null, so the label shows "n/a".
            try
            {
                version = FileVersionInfo.GetVersionInfo(ProcessInfo.FilePath).FileVersion;
            }
            catch { }
            label_version.Text = ValueOrNa(version);
        }
        /// <summary>
        /// Maps null and "" to "n/a" and returns every other string unchanged, e.g. "1.0" stays
        /// "1.0".
        /// </summary>
        private string ValueOrNa(string a)
        {
            if (a == null || a == "") return "n/a";
            return a;
        }
        /// <summary>
        /// Takes a file path and returns an image (icon only) to associate with it
        /// </summary>
        /// <param name="location">File path</param>
        /// <returns>Icon</returns>
        private Image GetFileIcon(string location)
        {
            IntPtr result;
            Image img = null;

            // A zero result means the lookup failed, and the method returns null so the
            // constructor's fallback image applies.
            result = ShellMethods.SHGetFileInfo(location, 0u, ref shellFileInfo, (uint)Marshal.SizeOf(shellFileInfo), 256u);
            if (result != IntPtr.Zero)
            {
                // The icon is copied into a managed bitmap before its native handle is destroyed,
                // so the returned Image does not use the handle.
                Icon icn = Icon.FromHandle(shellFileInfo.IconHandle);
                img = icn.ToBitmap();
                /* Clean up the allocated icon */
                NativeMethods.DestroyIcon(shellFileInfo.IconHandle);
            }
            return img;
        }
        private void button_exit_Click(object sender, EventArgs e) { Close(); }

        private void button_kill_process_Click(object sender, EventArgs e)
        {
            // Button2 (No) is the default, so pressing Enter does not kill the process.
            if (MessageBox.Show("Are you sure you want kill " + this.Text + "?", this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                // The direct Kill swallows any exception, such as one for a process that already
                // exited. The form closes after a Yes whichever path ran.
                if (!MainForm.IsActive)
                {
                    try
                    {
                        process.Kill();
                    }
                    catch { }
                }
                else
                    ServiceChannel.KillProcess(process.Id);
                Close();
            }
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Clean up resources
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: value labels start as ". . ." until the constructor overwrites them.
        /// The minimum and maximum sizes let the width vary from 482 to 1000 while the height stays
        /// at 365.
        /// </summary>
        private void InitializeComponent()
        {
            this.button_kill_process = new System.Windows.Forms.Button();
            this.panel1 = new System.Windows.Forms.Panel();
            this.label_parent = new System.Windows.Forms.Label();
            this.label_started = new System.Windows.Forms.Label();
            this.label_parent_text = new System.Windows.Forms.Label();
            this.label_started_text = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.label_path = new System.Windows.Forms.Label();
            this.textBox_path = new System.Windows.Forms.TextBox();
            this.label_date = new System.Windows.Forms.Label();
            this.label_version = new System.Windows.Forms.Label();
            this.label_date_text = new System.Windows.Forms.Label();
            this.label_version_text = new System.Windows.Forms.Label();
            this.label_company = new System.Windows.Forms.Label();
            this.label_name = new System.Windows.Forms.Label();
            this.pictureBox_process = new System.Windows.Forms.PictureBox();
            this.button_exit = new System.Windows.Forms.Button();
            this.label_description_text = new System.Windows.Forms.Label();
            this.label_description = new System.Windows.Forms.Label();
            this.panel1.SuspendLayout();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox_process)).BeginInit();
            this.SuspendLayout();
            this.button_kill_process.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.button_kill_process.Location = new System.Drawing.Point(224, 287);
            this.button_kill_process.Name = "button_kill_process";
            this.button_kill_process.Size = new System.Drawing.Size(100, 25);
            this.button_kill_process.TabIndex = 1;
            this.button_kill_process.Text = "Kill Process";
            this.button_kill_process.UseVisualStyleBackColor = true;
            this.button_kill_process.Click += new System.EventHandler(this.button_kill_process_Click);
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panel1.BackColor = System.Drawing.SystemColors.Window;
            this.panel1.Controls.Add(this.label_parent);
            this.panel1.Controls.Add(this.label_started);
            this.panel1.Controls.Add(this.label_parent_text);
            this.panel1.Controls.Add(this.label_started_text);
            this.panel1.Controls.Add(this.groupBox1);
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(495, 268);
            this.panel1.TabIndex = 9;
            this.label_parent.AutoSize = true;
            this.label_parent.Location = new System.Drawing.Point(97, 232);
            this.label_parent.Name = "label_parent";
            this.label_parent.Size = new System.Drawing.Size(22, 13);
            this.label_parent.TabIndex = 15;
            this.label_parent.Text = ". . .";
            this.label_started.AutoSize = true;
            this.label_started.Location = new System.Drawing.Point(97, 214);
            this.label_started.Name = "label_started";
            this.label_started.Size = new System.Drawing.Size(22, 13);
            this.label_started.TabIndex = 14;
            this.label_started.Text = ". . .";
            this.label_parent_text.AutoSize = true;
            this.label_parent_text.Location = new System.Drawing.Point(20, 232);
            this.label_parent_text.Name = "label_parent_text";
            this.label_parent_text.Size = new System.Drawing.Size(41, 13);
            this.label_parent_text.TabIndex = 12;
            this.label_parent_text.Text = "Parent:";
            this.label_started_text.AutoSize = true;
            this.label_started_text.Location = new System.Drawing.Point(20, 214);
            this.label_started_text.Name = "label_started_text";
            this.label_started_text.Size = new System.Drawing.Size(44, 13);
            this.label_started_text.TabIndex = 11;
            this.label_started_text.Text = "Started:";
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.label_description);
            this.groupBox1.Controls.Add(this.label_description_text);
            this.groupBox1.Controls.Add(this.label_path);
            this.groupBox1.Controls.Add(this.textBox_path);
            this.groupBox1.Controls.Add(this.label_date);
            this.groupBox1.Controls.Add(this.label_version);
            this.groupBox1.Controls.Add(this.label_date_text);
            this.groupBox1.Controls.Add(this.label_version_text);
            this.groupBox1.Controls.Add(this.label_company);
            this.groupBox1.Controls.Add(this.label_name);
            this.groupBox1.Controls.Add(this.pictureBox_process);
            this.groupBox1.Location = new System.Drawing.Point(15, 15);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(436, 186);
            this.groupBox1.TabIndex = 1;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Image File";
            this.label_path.AutoSize = true;
            this.label_path.Location = new System.Drawing.Point(13, 129);
            this.label_path.Name = "label_path";
            this.label_path.Size = new System.Drawing.Size(32, 13);
            this.label_path.TabIndex = 8;
            this.label_path.Text = "Path:";
            this.textBox_path.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBox_path.BackColor = System.Drawing.SystemColors.Window;
            this.textBox_path.Location = new System.Drawing.Point(16, 145);
            this.textBox_path.Name = "textBox_path";
            this.textBox_path.ReadOnly = true;
            this.textBox_path.Size = new System.Drawing.Size(401, 20);
            this.textBox_path.TabIndex = 7;
            this.label_date.AutoSize = true;
            this.label_date.Location = new System.Drawing.Point(82, 84);
            this.label_date.Name = "label_date";
            this.label_date.Size = new System.Drawing.Size(22, 13);
            this.label_date.TabIndex = 6;
            this.label_date.Text = ". . .";
            this.label_version.AutoSize = true;
            this.label_version.Location = new System.Drawing.Point(82, 66);
            this.label_version.Name = "label_version";
            this.label_version.Size = new System.Drawing.Size(22, 13);
            this.label_version.TabIndex = 5;
            this.label_version.Text = ". . .";
            this.label_date_text.AutoSize = true;
            this.label_date_text.Location = new System.Drawing.Point(13, 84);
            this.label_date_text.Name = "label_date_text";
            this.label_date_text.Size = new System.Drawing.Size(33, 13);
            this.label_date_text.TabIndex = 4;
            this.label_date_text.Text = "Date:";
            this.label_version_text.AutoSize = true;
            this.label_version_text.Location = new System.Drawing.Point(13, 66);
            this.label_version_text.Name = "label_version_text";
            this.label_version_text.Size = new System.Drawing.Size(45, 13);
            this.label_version_text.TabIndex = 3;
            this.label_version_text.Text = "Version:";
            this.label_company.AutoSize = true;
            this.label_company.Location = new System.Drawing.Point(82, 41);
            this.label_company.Name = "label_company";
            this.label_company.Size = new System.Drawing.Size(22, 13);
            this.label_company.TabIndex = 2;
            this.label_company.Text = ". . .";
            this.label_name.AutoSize = true;
            this.label_name.Location = new System.Drawing.Point(82, 24);
            this.label_name.Name = "label_name";
            this.label_name.Size = new System.Drawing.Size(22, 13);
            this.label_name.TabIndex = 1;
            this.label_name.Text = ". . .";
            this.pictureBox_process.Location = new System.Drawing.Point(16, 24);
            this.pictureBox_process.Name = "pictureBox_process";
            this.pictureBox_process.Size = new System.Drawing.Size(32, 32);
            this.pictureBox_process.TabIndex = 0;
            this.pictureBox_process.TabStop = false;
            this.button_exit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.button_exit.Location = new System.Drawing.Point(351, 287);
            this.button_exit.Name = "button_exit";
            this.button_exit.Size = new System.Drawing.Size(100, 25);
            this.button_exit.TabIndex = 0;
            this.button_exit.Text = "Exit";
            this.button_exit.UseVisualStyleBackColor = true;
            this.button_exit.Click += new System.EventHandler(this.button_exit_Click);
            this.label_description_text.AutoSize = true;
            this.label_description_text.Location = new System.Drawing.Point(13, 102);
            this.label_description_text.Name = "label_description_text";
            this.label_description_text.Size = new System.Drawing.Size(63, 13);
            this.label_description_text.TabIndex = 9;
            this.label_description_text.Text = "Description:";
            this.label_description.AutoSize = true;
            this.label_description.Location = new System.Drawing.Point(82, 102);
            this.label_description.Name = "label_description";
            this.label_description.Size = new System.Drawing.Size(22, 13);
            this.label_description.TabIndex = 10;
            this.label_description.Text = ". . .";
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(466, 329);
            this.Controls.Add(this.button_exit);
            this.Controls.Add(this.button_kill_process);
            this.Controls.Add(this.panel1);
            this.MaximumSize = new System.Drawing.Size(1000, 365);
            this.MinimumSize = new System.Drawing.Size(482, 365);
            this.Name = "ProcessProperties";
            this.Text = "Process Properties";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox_process)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion
    }
}
