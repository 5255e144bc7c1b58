/*
 * Shows SMART data for one drive at a time and converts its power-on time into a years/days/hours
 * label. On load, every drive in DiskPowerControl.Drives is listed and the first one with
 * SupportsApm is selected. LoadDrive reads that drive's correction value and power-on time unit
 * from SettingsStore, then LoadAttributes fills the list from a flat
 * DiskPowerControl.SmartAttributes array that holds 30 slots per drive. Changing the drive, the
 * correction value or the unit saves the setting under the current drive index and redraws the
 * attributes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
namespace Notebook_Hardware_Control
{
	public class SmartForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Index into referenceComboBox: 0 means the raw power-on count is in seconds, 1 in
		/// minutes, and 2 in hours. It is reloaded per drive in LoadDrive, clamped to 0..2.
		/// </summary>
		private byte powerOnTimeReference;
		private System.Windows.Forms.Label smartStatusTextLabel;
		private System.Windows.Forms.GroupBox attributesGroupBox;
		private System.Windows.Forms.ListView attributesListView;
		private System.Windows.Forms.ColumnHeader idColumn;
		private System.Windows.Forms.ColumnHeader nameColumn;
		private System.Windows.Forms.ColumnHeader thresholdColumn;
		private System.Windows.Forms.ColumnHeader valueColumn;
		private System.Windows.Forms.ColumnHeader worstColumn;
		private System.Windows.Forms.ColumnHeader statusColumn;
		private System.Windows.Forms.ColumnHeader rawDataColumn;
		private System.Windows.Forms.ColumnHeader rawHexColumn;
		public System.Windows.Forms.Label attributesLabel;
		private System.Windows.Forms.GroupBox driveGroupBox;
		public System.Windows.Forms.Label smartStatusLabel;
		public System.Windows.Forms.Label temperatureLabel;
		private System.Windows.Forms.PictureBox temperaturePictureBox;
		private System.Windows.Forms.PictureBox driveErrorPictureBox;
		private System.Windows.Forms.PictureBox driveOkPictureBox;
		private System.Windows.Forms.PictureBox smartErrorPictureBox;
		private System.Windows.Forms.PictureBox smartOkPictureBox;
		private System.Windows.Forms.GroupBox optionsGroupBox;
		private System.Windows.Forms.Label showBalloonLabel;
		private System.Windows.Forms.CheckBox showBalloonCheckBox;
		private System.Windows.Forms.GroupBox lifeTimeGroupBox;
		private System.Windows.Forms.Label lifeTimeLabel;
		private System.Windows.Forms.Label lifeTimeTextLabel;
		private System.Windows.Forms.Label correctionValueLabel;
		private System.Windows.Forms.ToolTip toolTip;
		public System.Windows.Forms.StickyTextComboBox driveComboBox;
		private System.Windows.Forms.Label referenceLabel;
		private System.Windows.Forms.StickyTextComboBox referenceComboBox;
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Supplies GetLevelColor for the temperature label and stores the balloon-tip choice
		/// through SetShowSmartError.
		/// </summary>
		private MainForm controller = MainForm.Instance;
		/// <summary>
		/// Multiplier applied to the raw power-on count before unit conversion. The code keeps it
		/// above 0: LoadDrive replaces a stored 0 with 1, and the click handler rejects values of 0
		/// or less.
		/// </summary>
		private float correctionValue = 1f;
		public SmartForm()
		{
			this.InitializeComponent();
			this.Icon = new System.Drawing.Icon(MainForm.ResourceType, "tool");
		}
		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager componentResourceManager = new System.ComponentModel.ComponentResourceManager(typeof(SmartForm));
			this.smartStatusTextLabel = new System.Windows.Forms.Label();
			this.attributesGroupBox = new System.Windows.Forms.GroupBox();
			this.attributesListView = new System.Windows.Forms.ListView();
			this.idColumn = new System.Windows.Forms.ColumnHeader();
			this.nameColumn = new System.Windows.Forms.ColumnHeader();
			this.thresholdColumn = new System.Windows.Forms.ColumnHeader();
			this.valueColumn = new System.Windows.Forms.ColumnHeader();
			this.worstColumn = new System.Windows.Forms.ColumnHeader();
			this.statusColumn = new System.Windows.Forms.ColumnHeader();
			this.rawDataColumn = new System.Windows.Forms.ColumnHeader();
			this.rawHexColumn = new System.Windows.Forms.ColumnHeader();
			this.attributesLabel = new System.Windows.Forms.Label();
			this.driveGroupBox = new System.Windows.Forms.GroupBox();
			this.smartOkPictureBox = new System.Windows.Forms.PictureBox();
			this.driveComboBox = new System.Windows.Forms.StickyTextComboBox();
			this.smartStatusLabel = new System.Windows.Forms.Label();
			this.temperatureLabel = new System.Windows.Forms.Label();
			this.temperaturePictureBox = new System.Windows.Forms.PictureBox();
			this.driveErrorPictureBox = new System.Windows.Forms.PictureBox();
			this.driveOkPictureBox = new System.Windows.Forms.PictureBox();
			this.smartErrorPictureBox = new System.Windows.Forms.PictureBox();
			this.optionsGroupBox = new System.Windows.Forms.GroupBox();
			this.referenceLabel = new System.Windows.Forms.Label();
			this.referenceComboBox = new System.Windows.Forms.StickyTextComboBox();
			this.showBalloonLabel = new System.Windows.Forms.Label();
			this.showBalloonCheckBox = new System.Windows.Forms.CheckBox();
			this.lifeTimeGroupBox = new System.Windows.Forms.GroupBox();
			this.correctionValueLabel = new System.Windows.Forms.Label();
			this.lifeTimeLabel = new System.Windows.Forms.Label();
			this.lifeTimeTextLabel = new System.Windows.Forms.Label();
			this.toolTip = new System.Windows.Forms.ToolTip(this.components);
			this.attributesGroupBox.SuspendLayout();
			this.driveGroupBox.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)this.smartOkPictureBox).BeginInit();
			((System.ComponentModel.ISupportInitialize)this.temperaturePictureBox).BeginInit();
			((System.ComponentModel.ISupportInitialize)this.driveErrorPictureBox).BeginInit();
			((System.ComponentModel.ISupportInitialize)this.driveOkPictureBox).BeginInit();
			((System.ComponentModel.ISupportInitialize)this.smartErrorPictureBox).BeginInit();
			this.optionsGroupBox.SuspendLayout();
			this.lifeTimeGroupBox.SuspendLayout();
			base.SuspendLayout();
			this.smartStatusTextLabel.AutoSize = true;
			this.smartStatusTextLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.smartStatusTextLabel.Font = new System.Drawing.Font("Verdana", 8.25f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
			this.smartStatusTextLabel.ForeColor = System.Drawing.Color.Red;
			this.smartStatusTextLabel.Location = new System.Drawing.Point(8, 410);
			this.smartStatusTextLabel.Name = "label_smartStatusText";
			this.smartStatusTextLabel.Size = new System.Drawing.Size(160, 13);
			this.smartStatusTextLabel.TabIndex = 209;
			this.smartStatusTextLabel.Text = "SMART reported ERROR!";
			this.attributesGroupBox.Controls.Add(this.attributesListView);
			this.attributesGroupBox.Controls.Add(this.attributesLabel);
			this.attributesGroupBox.Controls.Add(this.smartStatusTextLabel);
			this.attributesGroupBox.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.attributesGroupBox.Location = new System.Drawing.Point(8, 48);
			this.attributesGroupBox.Name = "groupBox1";
			this.attributesGroupBox.Size = new System.Drawing.Size(672, 428);
			this.attributesGroupBox.TabIndex = 210;
			this.attributesGroupBox.TabStop = false;
			this.attributesListView.BackColor = System.Drawing.Color.White;
			this.attributesListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[]
			{
				this.idColumn,
				this.nameColumn,
				this.thresholdColumn,
				this.valueColumn,
				this.worstColumn,
				this.statusColumn,
				this.rawDataColumn,
				this.rawHexColumn
			});
			this.attributesListView.ForeColor = System.Drawing.Color.Black;
			this.attributesListView.FullRowSelect = true;
			this.attributesListView.GridLines = true;
			this.attributesListView.Location = new System.Drawing.Point(8, 30);
			this.attributesListView.Name = "listView1";
			this.attributesListView.Size = new System.Drawing.Size(656, 376);
			this.attributesListView.TabIndex = 210;
			this.attributesListView.UseCompatibleStateImageBehavior = false;
			this.attributesListView.View = System.Windows.Forms.View.Details;
			this.idColumn.Text = "ID";
			this.idColumn.Width = 30;
			this.nameColumn.Text = "Attribute name";
			this.nameColumn.Width = 200;
			this.thresholdColumn.Text = "Threshold";
			this.thresholdColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.thresholdColumn.Width = 62;
			this.valueColumn.Text = "Value";
			this.valueColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.valueColumn.Width = 50;
			this.worstColumn.Text = "Worst";
			this.worstColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.worstColumn.Width = 50;
			this.statusColumn.Text = "Status";
			this.statusColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.rawDataColumn.Text = "Raw Data";
			this.rawDataColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.rawDataColumn.Width = 100;
			this.rawHexColumn.Text = "Raw Hex";
			this.rawHexColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.rawHexColumn.Width = 100;
			this.attributesLabel.AutoSize = true;
			this.attributesLabel.Cursor = System.Windows.Forms.Cursors.Default;
			this.attributesLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.attributesLabel.Font = new System.Drawing.Font("Verdana", 8.25f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
			this.attributesLabel.ForeColor = System.Drawing.Color.Black;
			this.attributesLabel.Location = new System.Drawing.Point(8, 12);
			this.attributesLabel.Name = "label1";
			this.attributesLabel.Size = new System.Drawing.Size(118, 13);
			this.attributesLabel.TabIndex = 211;
			this.attributesLabel.Text = "SMART attributes";
			this.toolTip.SetToolTip(this.attributesLabel, "Information about SMART attributes for current drive");
			this.driveGroupBox.Controls.Add(this.smartOkPictureBox);
			this.driveGroupBox.Controls.Add(this.driveComboBox);
			this.driveGroupBox.Controls.Add(this.smartStatusLabel);
			this.driveGroupBox.Controls.Add(this.temperatureLabel);
			this.driveGroupBox.Controls.Add(this.temperaturePictureBox);
			this.driveGroupBox.Controls.Add(this.driveErrorPictureBox);
			this.driveGroupBox.Controls.Add(this.driveOkPictureBox);
			this.driveGroupBox.Controls.Add(this.smartErrorPictureBox);
			this.driveGroupBox.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.driveGroupBox.Location = new System.Drawing.Point(8, 0);
			this.driveGroupBox.Name = "groupBox2";
			this.driveGroupBox.Size = new System.Drawing.Size(672, 48);
			this.driveGroupBox.TabIndex = 211;
			this.driveGroupBox.TabStop = false;
			this.smartOkPictureBox.Image = (System.Drawing.Image)componentResourceManager.GetObject("pictureBox_smartOK.Image");
			this.smartOkPictureBox.Location = new System.Drawing.Point(584, 18);
			this.smartOkPictureBox.Name = "pictureBox_smartOK";
			this.smartOkPictureBox.Size = new System.Drawing.Size(18, 18);
			this.smartOkPictureBox.TabIndex = 212;
			this.smartOkPictureBox.TabStop = false;
			this.toolTip.SetToolTip(this.smartOkPictureBox, "Actual SMART status");
			this.driveComboBox.Font = new System.Drawing.Font("Verdana", 8.25f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
			this.driveComboBox.ForeColor = System.Drawing.Color.FromArgb(128, 128, 255);
			this.driveComboBox.FormattingEnabled = true;
			this.driveComboBox.ItemHeight = 13;
			this.driveComboBox.Location = new System.Drawing.Point(56, 16);
			this.driveComboBox.Name = "comboBox_smartHDname";
			this.driveComboBox.Size = new System.Drawing.Size(392, 21);
			this.driveComboBox.TabIndex = 238;
			this.smartStatusLabel.AutoSize = true;
			this.smartStatusLabel.Cursor = System.Windows.Forms.Cursors.Default;
			this.smartStatusLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.smartStatusLabel.Font = new System.Drawing.Font("Verdana", 9.75f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
			this.smartStatusLabel.ForeColor = System.Drawing.Color.Red;
			this.smartStatusLabel.Location = new System.Drawing.Point(608, 18);
			this.smartStatusLabel.Name = "label_smartSTATUS";
			this.smartStatusLabel.Size = new System.Drawing.Size(55, 16);
			this.smartStatusLabel.TabIndex = 211;
			this.smartStatusLabel.Text = "N/A";
			this.toolTip.SetToolTip(this.smartStatusLabel, "Actual SMART status");
			this.temperatureLabel.AutoSize = true;
			this.temperatureLabel.Cursor = System.Windows.Forms.Cursors.Default;
			this.temperatureLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.temperatureLabel.Font = new System.Drawing.Font("Verdana", 9.75f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
			this.temperatureLabel.Location = new System.Drawing.Point(512, 18);
			this.temperatureLabel.Name = "label_HDTemp";
			this.temperatureLabel.Size = new System.Drawing.Size(43, 16);
			this.temperatureLabel.TabIndex = 210;
			this.temperatureLabel.Text = "20°C";
			this.toolTip.SetToolTip(this.temperatureLabel, "Actual Hard Drive temperature");
			this.temperaturePictureBox.Image = (System.Drawing.Image)componentResourceManager.GetObject("pictureBox_HDTemp.Image");
			this.temperaturePictureBox.Location = new System.Drawing.Point(488, 14);
			this.temperaturePictureBox.Name = "pictureBox_HDTemp";
			this.temperaturePictureBox.Size = new System.Drawing.Size(12, 26);
			this.temperaturePictureBox.TabIndex = 209;
			this.temperaturePictureBox.TabStop = false;
			this.driveErrorPictureBox.Image = (System.Drawing.Image)componentResourceManager.GetObject("pictureBox_HDIcon_ERROR.Image");
			this.driveErrorPictureBox.Location = new System.Drawing.Point(13, 10);
			this.driveErrorPictureBox.Name = "pictureBox_HDIcon_ERROR";
			this.driveErrorPictureBox.Size = new System.Drawing.Size(32, 32);
			this.driveErrorPictureBox.TabIndex = 213;
			this.driveErrorPictureBox.TabStop = false;
			this.driveOkPictureBox.Image = (System.Drawing.Image)componentResourceManager.GetObject("pictureBox_HDIcon_OK.Image");
			this.driveOkPictureBox.Location = new System.Drawing.Point(13, 10);
			this.driveOkPictureBox.Name = "pictureBox_HDIcon_OK";
			this.driveOkPictureBox.Size = new System.Drawing.Size(35, 32);
			this.driveOkPictureBox.TabIndex = 207;
			this.driveOkPictureBox.TabStop = false;
			this.smartErrorPictureBox.Image = (System.Drawing.Image)componentResourceManager.GetObject("pictureBox_smartERROR.Image");
			this.smartErrorPictureBox.Location = new System.Drawing.Point(584, 18);
			this.smartErrorPictureBox.Name = "pictureBox_smartERROR";
			this.smartErrorPictureBox.Size = new System.Drawing.Size(18, 18);
			this.smartErrorPictureBox.TabIndex = 214;
			this.smartErrorPictureBox.TabStop = false;
			this.toolTip.SetToolTip(this.smartErrorPictureBox, "Actual SMART status");
			this.optionsGroupBox.Controls.Add(this.referenceLabel);
			this.optionsGroupBox.Controls.Add(this.referenceComboBox);
			this.optionsGroupBox.Controls.Add(this.showBalloonLabel);
			this.optionsGroupBox.Controls.Add(this.showBalloonCheckBox);
			this.optionsGroupBox.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.optionsGroupBox.Location = new System.Drawing.Point(8, 520);
			this.optionsGroupBox.Name = "groupBox3";
			this.optionsGroupBox.Size = new System.Drawing.Size(672, 40);
			this.optionsGroupBox.TabIndex = 212;
			this.optionsGroupBox.TabStop = false;
			this.referenceLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.referenceLabel.Font = new System.Drawing.Font("Verdana", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
			this.referenceLabel.ForeColor = System.Drawing.Color.Black;
			this.referenceLabel.Location = new System.Drawing.Point(390, 16);
			this.referenceLabel.Name = "label2";
			this.referenceLabel.Size = new System.Drawing.Size(201, 16);
			this.referenceLabel.TabIndex = 213;
			this.referenceLabel.Text = "Power-On Time reference:";
			this.referenceLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
			this.referenceComboBox.FormattingEnabled = true;
			this.referenceComboBox.Items.AddRange(new object[]
			{
				"Seconds",
				"Minutes",
				"Hours"
			});
			this.referenceComboBox.Location = new System.Drawing.Point(597, 13);
			this.referenceComboBox.Name = "comboBox_reference";
			this.referenceComboBox.Size = new System.Drawing.Size(68, 21);
			this.referenceComboBox.TabIndex = 211;
			this.showBalloonLabel.AutoSize = true;
			this.showBalloonLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.showBalloonLabel.Font = new System.Drawing.Font("Verdana", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
			this.showBalloonLabel.ForeColor = System.Drawing.Color.Black;
			this.showBalloonLabel.Location = new System.Drawing.Point(28, 16);
			this.showBalloonLabel.Name = "label_ShowBalloonMessage";
			this.showBalloonLabel.Size = new System.Drawing.Size(296, 13);
			this.showBalloonLabel.TabIndex = 210;
			this.showBalloonLabel.Text = "Show Balloon Tip on SMART error (recommended)";
			this.showBalloonCheckBox.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.showBalloonCheckBox.Location = new System.Drawing.Point(8, 16);
			this.showBalloonCheckBox.Name = "checkBox_ShowBalloonMessage";
			this.showBalloonCheckBox.Size = new System.Drawing.Size(16, 16);
			this.showBalloonCheckBox.TabIndex = 209;
			this.lifeTimeGroupBox.Controls.Add(this.correctionValueLabel);
			this.lifeTimeGroupBox.Controls.Add(this.lifeTimeLabel);
			this.lifeTimeGroupBox.Controls.Add(this.lifeTimeTextLabel);
			this.lifeTimeGroupBox.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.lifeTimeGroupBox.Location = new System.Drawing.Point(8, 480);
			this.lifeTimeGroupBox.Name = "groupBox4";
			this.lifeTimeGroupBox.Size = new System.Drawing.Size(672, 40);
			this.lifeTimeGroupBox.TabIndex = 213;
			this.lifeTimeGroupBox.TabStop = false;
			this.correctionValueLabel.Cursor = System.Windows.Forms.Cursors.Hand;
			this.correctionValueLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.correctionValueLabel.Font = new System.Drawing.Font("Verdana", 8.25f, System.Drawing.FontStyle.Underline, System.Drawing.GraphicsUnit.Point, 0);
			this.correctionValueLabel.ForeColor = System.Drawing.Color.Black;
			this.correctionValueLabel.Location = new System.Drawing.Point(449, 16);
			this.correctionValueLabel.Name = "label_correctionValue";
			this.correctionValueLabel.Size = new System.Drawing.Size(216, 16);
			this.correctionValueLabel.TabIndex = 214;
			this.correctionValueLabel.Text = ". . .";
			this.correctionValueLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
			this.toolTip.SetToolTip(this.correctionValueLabel, "Use the correction value to correct Power-On Time Count values (example: 0,1 | 0,01 | 10 ...)");
			this.correctionValueLabel.Click += new System.EventHandler(this.CorrectionValueLabel_Click);
			this.lifeTimeLabel.AutoSize = true;
			this.lifeTimeLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.lifeTimeLabel.Font = new System.Drawing.Font("Verdana", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
			this.lifeTimeLabel.ForeColor = System.Drawing.Color.Black;
			this.lifeTimeLabel.Location = new System.Drawing.Point(148, 16);
			this.lifeTimeLabel.Name = "label_HDLifeTime";
			this.lifeTimeLabel.Size = new System.Drawing.Size(27, 13);
			this.lifeTimeLabel.TabIndex = 213;
			this.lifeTimeLabel.Text = ". . .";
			this.lifeTimeTextLabel.AutoSize = true;
			this.lifeTimeTextLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.lifeTimeTextLabel.Font = new System.Drawing.Font("Verdana", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
			this.lifeTimeTextLabel.ForeColor = System.Drawing.Color.Black;
			this.lifeTimeTextLabel.Location = new System.Drawing.Point(8, 16);
			this.lifeTimeTextLabel.Name = "label_HDLifeTimeText";
			this.lifeTimeTextLabel.Size = new System.Drawing.Size(138, 13);
			this.lifeTimeTextLabel.TabIndex = 212;
			this.lifeTimeTextLabel.Text = "Power-On Time Count:";
			base.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
			base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.WhiteSmoke;
			base.ClientSize = new System.Drawing.Size(690, 568);
			base.Controls.Add(this.lifeTimeGroupBox);
			base.Controls.Add(this.optionsGroupBox);
			base.Controls.Add(this.driveGroupBox);
			base.Controls.Add(this.attributesGroupBox);
			base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			base.MaximizeBox = false;
			base.Name = "smart";
			base.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "SMART";
			base.Load += new System.EventHandler(this.SmartForm_Load);
			this.attributesGroupBox.ResumeLayout(false);
			this.attributesGroupBox.PerformLayout();
			this.driveGroupBox.ResumeLayout(false);
			this.driveGroupBox.PerformLayout();
			((System.ComponentModel.ISupportInitialize)this.smartOkPictureBox).EndInit();
			((System.ComponentModel.ISupportInitialize)this.temperaturePictureBox).EndInit();
			((System.ComponentModel.ISupportInitialize)this.driveErrorPictureBox).EndInit();
			((System.ComponentModel.ISupportInitialize)this.driveOkPictureBox).EndInit();
			((System.ComponentModel.ISupportInitialize)this.smartErrorPictureBox).EndInit();
			this.optionsGroupBox.ResumeLayout(false);
			this.optionsGroupBox.PerformLayout();
			this.lifeTimeGroupBox.ResumeLayout(false);
			this.lifeTimeGroupBox.PerformLayout();
			base.ResumeLayout(false);
		}
		/// <summary>
		/// Returns a display name for a SMART attribute id. Ids without a case return a single
		/// space, so the name cell is never null.
		/// </summary>
		private string GetAttributeName(byte id)
		{
			switch (id)
			{
			case 1:
				return "Raw Read Error Rate";
			case 2:
				return "Throughput Performance";
			case 3:
				return "Spin Up Time";
			case 4:
				return "Start/Stop Count";
			case 5:
				return "Reallocated Sector Count";
			case 6:
				return "Read Channel Margin";
			case 7:
				return "Seek Error Rate";
			case 8:
				return "Seek Time Performance";
			case 9:
				return "Power-On Hours Count";
			case 10:
				return "Spin-up Retry Count";
			case 11:
				return "Calibration Retry Count";
			case 12:
				return "Power Cycle Count";
			case 13:
				return "Soft Read Error Rate";
			case 191:
				return "G-Sense Error Rate";
			case 192:
				return "Power-Off Retract Cycle";
			case 193:
				return "Load/Unload Cycle Count";
			case 194:
				return "HDA Temperature";
			case 195:
				return "Hardware ECC Recovered";
			case 196:
				return "Reallocated Event Count";
			case 197:
				return "Current Pending Sector Count";
			case 198:
				return "Off-line Scan Uncorrectable Count";
			case 199:
				return "UltraDMA CRC Error Rate";
			case 200:
				return "Write Error Rate";
			case 201:
				return "Soft Read Error Rate";
			case 202:
				return "Data Address Mark Errors";
			case 203:
				return "Run Out Cancel";
			case 204:
				return "Soft ECC Correction";
			case 205:
				return "Thermal Asperity Rate";
			case 206:
				return "Flying Height";
			case 207:
				return "Spin High Current";
			case 208:
				return "Spin Buzz";
			case 209:
				return "Offline Seek Performance";
			case 220:
				return "Disk Shift";
			case 221:
				return "G-Sense Error Rate";
			case 222:
				return "Loaded Hours";
			case 223:
				return "Load/Unload Retry Count";
			case 224:
				return "Load Friction";
			case 225:
				return "Load/Unload Cycle Count";
			case 226:
				return "Load-in Time";
			case 227:
				return "Torque Amplification Count";
			case 228:
				return "Power-Off Retract Count";
			case 230:
				return "GMR Head Amplitude";
			case 231:
				return "Temperature";
			case 240:
				return "Head Flying Hours";
			case 250:
				return "Read Error Retry Rate";
			}
			return " ";
		}
		public void LoadAttributes(int driveIndex)
		{
			// Only the drive's TemperatureAlarm flag decides which icon pair and status texts
			// appear; the per-attribute statuses below do not affect them.
			if (DiskPowerControl.Drives[driveIndex].TemperatureAlarm)
			{
				this.driveErrorPictureBox.Visible = true;
				this.driveOkPictureBox.Visible = false;
				this.smartErrorPictureBox.Visible = true;
				this.smartOkPictureBox.Visible = false;
				this.smartStatusLabel.Text = "N/A";
				this.smartStatusLabel.ForeColor = System.Drawing.Color.Red;
				this.smartStatusTextLabel.Text = "WARNING! -> SMART reported problem!";
				this.smartStatusTextLabel.ForeColor = System.Drawing.Color.Red;
			}
			else
			{
				this.driveErrorPictureBox.Visible = false;
				this.driveOkPictureBox.Visible = true;
				this.smartErrorPictureBox.Visible = false;
				this.smartOkPictureBox.Visible = true;
				this.smartStatusLabel.Text = "OK";
				this.smartStatusLabel.ForeColor = System.Drawing.Color.Green;
				this.smartStatusTextLabel.Text = "SMART reported good status.";
				this.smartStatusTextLabel.ForeColor = System.Drawing.Color.Green;
			}
			// The colour comes from the controller's level scale, with 20 as the low bound and the
			// shared WarningTemperature as the high bound.
			this.temperatureLabel.ForeColor = this.controller.GetLevelColor(DiskPowerControl.Drives[driveIndex].Temperature, 20u, DiskPowerControl.WarningTemperature);
			this.temperatureLabel.Text = TrayIconOptions.FormatTemperature((int)DiskPowerControl.Drives[driveIndex].Temperature);
			this.attributesListView.Items.Clear();
			// Each drive owns 30 consecutive slots, so drive 2 reads slots 60..89. A slot whose
			// AttributeId is 0 is empty and is skipped.
			int num = driveIndex * 30;
			for (int i = num; i < num + 30; i++)
			{
				if (DiskPowerControl.SmartAttributes[i].AttributeId != 0)
				{
					System.Windows.Forms.ListViewItem listViewItem = new System.Windows.Forms.ListViewItem(string.Format("{0:X2}", DiskPowerControl.SmartAttributes[i].AttributeId));
					listViewItem.UseItemStyleForSubItems = false;
					System.Drawing.Color statusColor;
					System.Drawing.Color textColor;
					System.Drawing.Color valueColor;
					string status;
					// An attribute is marked WARNING in red when its Flags field is below its
					// Worst field; otherwise it is OK, with a blue value cell.
					if (DiskPowerControl.SmartAttributes[i].Flags < DiskPowerControl.SmartAttributes[i].Worst)
					{
						statusColor = System.Drawing.Color.Red;
						textColor = System.Drawing.Color.Red;
						valueColor = System.Drawing.Color.Red;
						status = "WARNING";
					}
					else
					{
						statusColor = System.Drawing.Color.Green;
						textColor = System.Drawing.Color.Black;
						valueColor = System.Drawing.Color.Blue;
						status = "OK";
					}
					listViewItem.ForeColor = textColor;
					// Row shading follows the slot index i rather than the number of rows shown,
					// so skipped empty slots shift the alternation.
					if (i % 2 != 0)
					{
						listViewItem.BackColor = System.Drawing.Color.AliceBlue;
					}
					else
					{
						listViewItem.BackColor = System.Drawing.Color.White;
					}
					listViewItem.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.5f, System.Drawing.FontStyle.Regular);
					listViewItem.SubItems.Add(this.GetAttributeName(DiskPowerControl.SmartAttributes[i].AttributeId), textColor, listViewItem.BackColor, listViewItem.Font);
					listViewItem.SubItems.Add(DiskPowerControl.SmartAttributes[i].Worst.ToString(), textColor, listViewItem.BackColor, listViewItem.Font);
					listViewItem.SubItems.Add(DiskPowerControl.SmartAttributes[i].Flags.ToString(), valueColor, listViewItem.BackColor, listViewItem.Font);
					listViewItem.SubItems.Add(DiskPowerControl.SmartAttributes[i].Value.ToString(), textColor, listViewItem.BackColor, listViewItem.Font);
					// The status cell gets its own bold font; every other cell shares the item's
					// regular 7.5pt font.
					listViewItem.SubItems.Add(status, statusColor, listViewItem.BackColor, new System.Drawing.Font("Microsoft Sans Serif", 7.5f, System.Drawing.FontStyle.Bold));
					listViewItem.SubItems.Add(DiskPowerControl.SmartAttributes[i].RawValue.ToString(), System.Drawing.Color.Gray, listViewItem.BackColor, listViewItem.Font);
					// X12 pads the raw value to 12 upper-case hex digits, for example 255 becomes
					// 0000000000FF.
					listViewItem.SubItems.Add(string.Format("{0:X12}", DiskPowerControl.SmartAttributes[i].RawValue), System.Drawing.Color.Gray, listViewItem.BackColor, listViewItem.Font);
					this.attributesListView.Items.Add(listViewItem);
					// Attribute 9 is turned into total hours using the correction value and unit,
					// then split into years, days and hours. Example: unit 0 (seconds), raw
					// 3,600,000, correction 1 gives 1000 hours, which is 41 days and 16 hours, and
					// the label reads "41 days,  16 hours".
					if (DiskPowerControl.SmartAttributes[i].AttributeId == 9)
					{
						decimal d = DiskPowerControl.SmartAttributes[i].RawValue;
						d *= (decimal)this.correctionValue;
						if (this.powerOnTimeReference == 0)
						{
							d = d / 60m / 60m;
						}
						else if (this.powerOnTimeReference == 1)
						{
							d /= 60m;
						}
						// Casting the decimal to ulong drops any fractional hours before the
						// modulo and division.
						ulong hours = (ulong)d % 24uL;
						ulong totalDays = (ulong)d / 24uL;
						if (hours != 1uL)
						{
							this.lifeTimeLabel.Text = hours.ToString() + " hours";
						}
						else
						{
							this.lifeTimeLabel.Text = hours.ToString() + " hour";
						}
						// The label is built right to left, prepending each larger unit. Days
						// always appear, even when 0, and a 365-day year is used.
						ulong days = totalDays % 365uL;
						ulong years = totalDays / 365uL;
						if (days != 1uL)
						{
							this.lifeTimeLabel.Text = days.ToString() + " days,  " + this.lifeTimeLabel.Text;
						}
						else
						{
							this.lifeTimeLabel.Text = days.ToString() + " day,  " + this.lifeTimeLabel.Text;
						}
						// Years are left out entirely when 0, and singular wording is used for
						// exactly 1.
						if (years == 1uL)
						{
							this.lifeTimeLabel.Text = years.ToString() + " year,  " + this.lifeTimeLabel.Text;
						}
						else if (years != 0uL)
						{
							this.lifeTimeLabel.Text = years.ToString() + " years,  " + this.lifeTimeLabel.Text;
						}
						this.correctionValueLabel.Text = "Correction value:  " + this.correctionValue.ToString();
					}
					// The handler is detached while the index is set. Otherwise the change would
					// fire ReferenceComboBox_SelectedIndexChanged, which saves the setting and
					// calls LoadAttributes again from inside this loop.
					this.referenceComboBox.SelectedIndexChanged -= new System.EventHandler(this.ReferenceComboBox_SelectedIndexChanged);
					this.referenceComboBox.SelectedIndex = this.powerOnTimeReference;
					this.referenceComboBox.SelectedIndexChanged += new System.EventHandler(this.ReferenceComboBox_SelectedIndexChanged);
				}
			}
		}
		/// <summary>
		/// If no drive supports APM, num stays -1 and is passed on as the selection and as the
		/// drive index.
		/// </summary>
		private void SmartForm_Load(object sender, System.EventArgs e)
		{
			int num = -1;
			this.driveComboBox.Items.Clear();
			for (int i = 0; i < DiskPowerControl.Drives.Length; i++)
			{
				this.driveComboBox.Items.Add(DiskPowerControl.Drives[i].Model + "  [" + DiskPowerControl.Drives[i].AlternatePath + "]");
				if (num == -1)
				{
					if (DiskPowerControl.Drives[i].SupportsApm)
					{
						num = i;
					}
				}
			}
			this.driveComboBox.SelectedIndex = num;
			// The selection handler is attached only after the initial index is set, so that
			// assignment does not trigger a second LoadDrive on top of the explicit call at the
			// end.
			this.driveComboBox.SelectedIndexChanged += new System.EventHandler(this.DriveComboBox_SelectedIndexChanged);
			if (DiskPowerControl.AlertsEnabled)
			{
				this.showBalloonCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
			}
			else
			{
				this.showBalloonCheckBox.CheckState = System.Windows.Forms.CheckState.Unchecked;
			}
			// The checkbox handler is attached after the initial state is set, so showing the form
			// does not call SetShowSmartError.
			this.showBalloonCheckBox.CheckedChanged += new System.EventHandler(this.ShowBalloonCheckBox_CheckedChanged);
			this.LoadDrive(num);
		}
		private void DriveComboBox_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			this.LoadDrive(this.driveComboBox.SelectedIndex);
		}
		/// <summary>
		/// Settings are keyed by drive index, for example "CorrectionValue1". They must be read
		/// before LoadAttributes, because it uses both fields.
		/// </summary>
		private void LoadDrive(int driveIndex)
		{
			this.correctionValue = SettingsStore.GetFloat("SMART", "CorrectionValue" + driveIndex, 1f, 0f, 1E+10f);
			// A stored 0 would zero the power-on time, so it is reset to 1 and written back.
			if (this.correctionValue == 0f)
			{
				this.correctionValue = 1f;
				SettingsStore.SetFloat("SMART", "CorrectionValue" + driveIndex, this.correctionValue);
			}
			this.powerOnTimeReference = SettingsStore.GetByte("SMART", "PowerOnTimeReference" + driveIndex, 0, 0, 2);
			this.LoadAttributes(driveIndex);
		}
		private void ShowBalloonCheckBox_CheckedChanged(object sender, System.EventArgs e)
		{
			if (this.showBalloonCheckBox.CheckState == System.Windows.Forms.CheckState.Checked)
			{
				this.controller.SetShowSmartError(true);
			}
			else
			{
				this.controller.SetShowSmartError(false);
			}
		}
		private void CorrectionValueLabel_Click(object sender, System.EventArgs e)
		{
			// Convert.ToSingle parses with the current culture, so "0,1" is accepted where the
			// comma is the decimal separator.
			string text = InputBox.ShowInputBox("Set new correction value", "default: 1  (example: 10 | 0,1)", "Correction value for Power-On Time Count", this.correctionValue.ToString());
			// An empty entry, unparsable text, or a value outside (0, 1e10] leaves the current
			// value unchanged; parse exceptions are discarded by the empty catch.
			if (text != "")
			{
				try
				{
					float num = System.Convert.ToSingle(text);
					if (num <= 1E+10)
					{
						if (num > 0f)
						{
							int selectedIndex = this.driveComboBox.SelectedIndex;
							this.correctionValue = num;
							// The value is saved under the drive selected in driveComboBox,
							// matching the key LoadDrive reads.
							SettingsStore.SetFloat("SMART", "CorrectionValue" + selectedIndex, this.correctionValue);
							this.LoadAttributes(selectedIndex);
						}
					}
				}
				catch
				{
				}
			}
		}
		/// <summary>
		/// The new unit is stored per drive and the list is redrawn right away. LoadAttributes
		/// suppresses this handler while it re-sets the index, so this does not loop.
		/// </summary>
		private void ReferenceComboBox_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			int selectedIndex = this.driveComboBox.SelectedIndex;
			this.powerOnTimeReference = (byte)this.referenceComboBox.SelectedIndex;
			SettingsStore.SetByte("SMART", "PowerOnTimeReference" + selectedIndex, this.powerOnTimeReference);
			this.LoadAttributes(selectedIndex);
		}
	}
}
