/*
 * A modal editor for the program's list of up to ten profiles, kept in static arrays that other
 * code reads. On construction the static names, section tags and icon ids are copied into a
 * ListView plus a parallel list of 16x16 PictureBoxes, one per row, and a timer starts re-checking
 * name lengths every 250 ms. The right-click menu moves, adds, renames, deletes and re-icons rows
 * by changing the ListView and the PictureBoxes together, so that row i and iconBoxes[i] always
 * describe the same profile. OK compares the rows with the static arrays and writes them back only
 * if something differs, copying SettingsStore sections for new profiles and removing the sections
 * of deleted ones; Cancel closes without writing anything.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

namespace Notebook_Hardware_Control
{
	public class ProfileEditorForm : System.Windows.Forms.Form
	{
		// constants
		public const int MaxProfileCount = 10;
		/// <summary>
		/// Rename checking rejects names shorter than 4 or longer than 35 characters and puts back
		/// the name saved in originalNames.
		/// </summary>
		public const int MinProfileNameLength = 4;
		public const int MaxProfileNameLength = 35;
		public const UInt16 MaxRetryCount = 5;
		public const UInt16 MinRetryCount = 1;
		public const UInt16 MaxDeviceValue = 9999;
		public const UInt16 MinDeviceValue = 1;
		public const UInt16 DefaultLevel = 50;
		/// <summary>
		/// Layout numbers: each row after the first makes ProfileList 17 pixels taller, and the
		/// icon for row n sits at left 381, top 30 + 17n inside profilesGroupBox, so row 2's icon
		/// is at top 64.
		/// </summary>
		private const int RowHeight = 17;
		private const int IconLeft = 381;
		private const int IconTop = 30;

		private System.Windows.Forms.ToolStripMenuItem iconPenguinMenuItem;
		private System.Windows.Forms.ToolStripMenuItem iconMozillaMenuItem;
		private System.Windows.Forms.GroupBox hintGroupBox;
		public System.Windows.Forms.PictureBox HintIcon;
		public System.Windows.Forms.Label HintLabel;
		private System.Windows.Forms.GroupBox profilesGroupBox;
		public System.Windows.Forms.Label CurrentProfilesLabel;
		public System.Windows.Forms.ListView ProfileList;
		private System.Windows.Forms.GroupBox titleGroupBox;
		public System.Windows.Forms.Label HardwareInfoTitleLabel;
		private System.Windows.Forms.ColumnHeader profileColumn;
		public System.Windows.Forms.PictureBox HardwareInfoIcon;
		private System.Windows.Forms.GroupBox helpGroupBox;
		public System.Windows.Forms.PictureBox HelpIcon;
		public System.Windows.Forms.Label HelpTitleLabel;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.Button okButton;
		public System.Windows.Forms.Label HelpTextLabel;
		private System.Windows.Forms.Timer validationTimer;
		private System.Windows.Forms.ToolTip toolTip;
		private System.Windows.Forms.ContextMenuStrip profileMenu;
		private System.Windows.Forms.ToolStripMenuItem moveUpMenuItem;
		private System.Windows.Forms.ToolStripMenuItem moveDownMenuItem;
		private System.Windows.Forms.ToolStripSeparator separator1;
		private System.Windows.Forms.ToolStripMenuItem addProfileMenuItem;
		private System.Windows.Forms.ToolStripSeparator separator2;
		private System.Windows.Forms.ToolStripMenuItem renameProfileMenuItem;
		private System.Windows.Forms.ToolStripSeparator separator3;
		private System.Windows.Forms.ToolStripMenuItem deleteProfileMenuItem;
		private System.Windows.Forms.ToolStripMenuItem iconMenuItem;
		private System.Windows.Forms.ToolStripMenuItem iconAcBatteryMenuItem;
		private System.Windows.Forms.ToolStripMenuItem iconSnowballMenuItem;
		private System.Windows.Forms.ToolStripMenuItem iconBatteryLevelMenuItem;
		private System.Windows.Forms.ToolStripMenuItem iconFlashMenuItem;
		private System.Windows.Forms.ToolStripMenuItem iconInternetMenuItem;
		private System.Windows.Forms.ToolStripMenuItem iconGamesMenuItem;
		private System.Windows.Forms.ToolStripMenuItem iconMusicMenuItem;
		private System.Windows.Forms.ToolStripMenuItem iconMovieMenuItem;
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Set to true only by OK when the edited rows differ from the static arrays; the
		/// constructor resets it, so it reflects the latest dialog only.
		/// </summary>
		public static bool ProfilesModified = false;
		
		// Create profile variables
		public static byte[] ProfileIconIds = new byte[10];
		/// <summary>
		/// All three arrays are indexed by row, and only the first ProfileCount entries count:
		/// ProfileIconIds holds each row's Tag, which SaveProfiles uses as a SettingsStore section
		/// number, SavedIconIds the icon id shown beside the row, and ProfileNames its text.
		/// </summary>
		public static byte[] SavedIconIds = new byte[10];
		public static string[] ProfileNames = new string[10];
		public static byte ProfileCount = 0;
		
		public static byte ReservedByteA = 0;
		public static byte ReservedByteB = 0;
		public static bool ReservedFlagA = false;
		public static ushort ReservedUShort = 0;
		public static int ReservedInt = 0;
		public static byte ReservedByteC = 0;
		public static bool ReservedFlagB = false;
		public static bool ReservedFlagC = false;
		public static byte ReservedByteD = 0;
		public static bool ReservedFlagD = false;	

		/// <summary>
		/// One PictureBox per ListView row, in the same order; every row operation updates both
		/// lists so their indices stay aligned.
		/// </summary>
		private System.Collections.ArrayList iconBoxes = new System.Collections.ArrayList();
		private int editIndex;
		/// <summary>
		/// Indexed by section tag, so it has 11 slots to take tags up to MaxProfileCount; delete
		/// sets a flag, reusing the tag for a new row clears it, and any flags still set are
		/// removed from SettingsStore on save.
		/// </summary>
		private bool[] removedSections = new bool[11];
		private bool isEditing = false;
		/// <summary>
		/// Name of each row before its latest rename, used by ValidateNames to undo a rejected
		/// name.
		/// </summary>
		private string[] originalNames = new string[10];
		public ProfileEditorForm()
		{
			//
			// Erforderlich für die Windows Form-Designerunterstützung
			//
			InitializeComponent();
			Icon = new Icon(MainForm.ResourceType, Literals.StringUnpacker.Unpack("", 1234513101));
			// Cleared here so that OK alone decides whether this dialog changed anything.
			ProfilesModified = false;
			// Must run after InitializeComponent, because it fills controls that the designer code
			// creates.
			LoadProfiles();
		}

		/// <summary>
		/// Die verwendeten Ressourcen bereinigen.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing  == true)
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Vom Windows Form-Designer generierter Code
		/// <summary>
		/// Designer layout: ProfileList starts 28 pixels high, which fits one row, and LoadProfiles
		/// grows it; the Cancel button closes through DialogResult.Cancel with no handler, and the
		/// 250 ms validation timer stays off until LoadProfiles enables it.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProfileEditorForm));
			this.profilesGroupBox = new System.Windows.Forms.GroupBox();
			this.CurrentProfilesLabel = new System.Windows.Forms.Label();
			this.ProfileList = new System.Windows.Forms.ListView();
			this.profileColumn = new System.Windows.Forms.ColumnHeader();
			this.profileMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.moveUpMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.moveDownMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.separator1 = new System.Windows.Forms.ToolStripSeparator();
			this.addProfileMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.separator2 = new System.Windows.Forms.ToolStripSeparator();
			this.renameProfileMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.iconMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.iconSnowballMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.iconAcBatteryMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.iconBatteryLevelMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.iconFlashMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.iconInternetMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.iconGamesMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.iconMusicMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.iconMovieMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.iconPenguinMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.iconMozillaMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.separator3 = new System.Windows.Forms.ToolStripSeparator();
			this.deleteProfileMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.titleGroupBox = new System.Windows.Forms.GroupBox();
			this.HardwareInfoIcon = new System.Windows.Forms.PictureBox();
			this.HardwareInfoTitleLabel = new System.Windows.Forms.Label();
			this.helpGroupBox = new System.Windows.Forms.GroupBox();
			this.HelpTextLabel = new System.Windows.Forms.Label();
			this.HelpIcon = new System.Windows.Forms.PictureBox();
			this.HelpTitleLabel = new System.Windows.Forms.Label();
			this.cancelButton = new System.Windows.Forms.Button();
			this.okButton = new System.Windows.Forms.Button();
			this.validationTimer = new System.Windows.Forms.Timer(this.components);
			this.toolTip = new System.Windows.Forms.ToolTip(this.components);
			this.HintIcon = new System.Windows.Forms.PictureBox();
			this.hintGroupBox = new System.Windows.Forms.GroupBox();
			this.HintLabel = new System.Windows.Forms.Label();
			this.profilesGroupBox.SuspendLayout();
			this.profileMenu.SuspendLayout();
			this.titleGroupBox.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.HardwareInfoIcon)).BeginInit();
			this.helpGroupBox.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.HelpIcon)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.HintIcon)).BeginInit();
			this.hintGroupBox.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.profilesGroupBox.Controls.Add(this.CurrentProfilesLabel);
			this.profilesGroupBox.Controls.Add(this.ProfileList);
			this.profilesGroupBox.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.profilesGroupBox.Location = new System.Drawing.Point(16, 48);
			this.profilesGroupBox.Name = "groupBox1";
			this.profilesGroupBox.Size = new System.Drawing.Size(408, 216);
			this.profilesGroupBox.TabIndex = 211;
			this.profilesGroupBox.TabStop = false;
			// 
			// label1
			// 
			this.CurrentProfilesLabel.AutoSize = true;
			this.CurrentProfilesLabel.Cursor = System.Windows.Forms.Cursors.Default;
			this.CurrentProfilesLabel.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.CurrentProfilesLabel.ForeColor = System.Drawing.Color.Black;
			this.CurrentProfilesLabel.Location = new System.Drawing.Point(5, 12);
			this.CurrentProfilesLabel.Name = "label1";
			this.CurrentProfilesLabel.Size = new System.Drawing.Size(110, 13);
			this.CurrentProfilesLabel.TabIndex = 211;
			this.CurrentProfilesLabel.Text = "Current Profiles";
			// 
			// listView1
			// 
			this.ProfileList.BackColor = System.Drawing.Color.White;
			this.ProfileList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																				  this.profileColumn});
			this.ProfileList.ContextMenuStrip = this.profileMenu;
			this.ProfileList.Font = new System.Drawing.Font("Verdana", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.ProfileList.ForeColor = System.Drawing.Color.DeepSkyBlue;
			this.ProfileList.FullRowSelect = true;
			this.ProfileList.GridLines = true;
			this.ProfileList.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
			this.ProfileList.Location = new System.Drawing.Point(8, 28);
			this.ProfileList.MultiSelect = false;
			this.ProfileList.Name = "listView1";
			this.ProfileList.Size = new System.Drawing.Size(368, 28);
			this.ProfileList.TabIndex = 210;
			this.ProfileList.UseCompatibleStateImageBehavior = false;
			this.ProfileList.View = System.Windows.Forms.View.Details;
			// 
			// columnHeader1
			// 
			this.profileColumn.Width = 355;
			// 
			// contextMenuStrip1
			// 
			this.profileMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
																				this.moveUpMenuItem,
																				this.moveDownMenuItem,
																				this.separator1,
																				this.addProfileMenuItem,
																				this.separator2,
																				this.renameProfileMenuItem,
																				this.iconMenuItem,
																				this.separator3,
																				this.deleteProfileMenuItem});
			this.profileMenu.Name = "contextMenuStrip1";
			this.profileMenu.Size = new System.Drawing.Size(158, 154);
			// 
			// menuItem_up
			// 
			this.moveUpMenuItem.Name = "menuItem_up";
			this.moveUpMenuItem.Size = new System.Drawing.Size(157, 22);
			this.moveUpMenuItem.Text = "Move Up";
			this.moveUpMenuItem.Click += new System.EventHandler(this.MoveUp_Click);
			// 
			// menuItem_down
			// 
			this.moveDownMenuItem.Name = "menuItem_down";
			this.moveDownMenuItem.Size = new System.Drawing.Size(157, 22);
			this.moveDownMenuItem.Text = "Move Down";
			this.moveDownMenuItem.Click += new System.EventHandler(this.MoveDown_Click);
			// 
			// toolStripSeparator1
			// 
			this.separator1.Name = "toolStripSeparator1";
			this.separator1.Size = new System.Drawing.Size(154, 6);
			// 
			// menuItem_add
			// 
			this.addProfileMenuItem.Name = "menuItem_add";
			this.addProfileMenuItem.Size = new System.Drawing.Size(157, 22);
			this.addProfileMenuItem.Text = "Add Profile";
			this.addProfileMenuItem.Click += new System.EventHandler(this.AddProfile_Click);
			// 
			// toolStripSeparator2
			// 
			this.separator2.Name = "toolStripSeparator2";
			this.separator2.Size = new System.Drawing.Size(154, 6);
			// 
			// menuItem_edit
			// 
			this.renameProfileMenuItem.Name = "menuItem_edit";
			this.renameProfileMenuItem.Size = new System.Drawing.Size(157, 22);
			this.renameProfileMenuItem.Text = Literals.StringUnpacker.Unpack("", 1193322133);
			this.renameProfileMenuItem.Click += new System.EventHandler(this.RenameProfile_Click);
			// 
			// iconToolStripMenuItem
			// 
			this.iconMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
																						  this.iconSnowballMenuItem,
																						  this.iconAcBatteryMenuItem,
																						  this.iconBatteryLevelMenuItem,
																						  this.iconFlashMenuItem,
																						  this.iconInternetMenuItem,
																						  this.iconGamesMenuItem,
																						  this.iconMusicMenuItem,
																						  this.iconMovieMenuItem,
																						  this.iconPenguinMenuItem,
																						  this.iconMozillaMenuItem});
			this.iconMenuItem.Name = "iconToolStripMenuItem";
			this.iconMenuItem.Size = new System.Drawing.Size(157, 22);
			this.iconMenuItem.Text = "Icon";
			// 
			// ToolStripMenuItem_icon_0
			// 
			this.iconSnowballMenuItem.Name = "ToolStripMenuItem_icon_0";
			this.iconSnowballMenuItem.Size = new System.Drawing.Size(181, 22);
			this.iconSnowballMenuItem.Text = "Snowball";
			this.iconSnowballMenuItem.Click += new System.EventHandler(this.IconSnowball_Click);
			// 
			// ToolStripMenuItem_icon_1
			// 
			this.iconAcBatteryMenuItem.Name = "ToolStripMenuItem_icon_1";
			this.iconAcBatteryMenuItem.Size = new System.Drawing.Size(181, 22);
			this.iconAcBatteryMenuItem.Text = "AC Line and Battery";
			this.iconAcBatteryMenuItem.Click += new System.EventHandler(this.IconAcBattery_Click);
			// 
			// ToolStripMenuItem_icon_2
			// 
			this.iconBatteryLevelMenuItem.Name = "ToolStripMenuItem_icon_2";
			this.iconBatteryLevelMenuItem.Size = new System.Drawing.Size(181, 22);
			this.iconBatteryLevelMenuItem.Text = "Battery Level";
			this.iconBatteryLevelMenuItem.Click += new System.EventHandler(this.IconBatteryLevel_Click);
			// 
			// ToolStripMenuItem_icon_3
			// 
			this.iconFlashMenuItem.Name = "ToolStripMenuItem_icon_3";
			this.iconFlashMenuItem.Size = new System.Drawing.Size(181, 22);
			this.iconFlashMenuItem.Text = "Flash";
			this.iconFlashMenuItem.Click += new System.EventHandler(this.IconFlash_Click);
			// 
			// ToolStripMenuItem_icon_4
			// 
			this.iconInternetMenuItem.Name = "ToolStripMenuItem_icon_4";
			this.iconInternetMenuItem.Size = new System.Drawing.Size(181, 22);
			this.iconInternetMenuItem.Text = "Internet";
			this.iconInternetMenuItem.Click += new System.EventHandler(this.IconInternet_Click);
			// 
			// ToolStripMenuItem_icon_5
			// 
			this.iconGamesMenuItem.Name = "ToolStripMenuItem_icon_5";
			this.iconGamesMenuItem.Size = new System.Drawing.Size(181, 22);
			this.iconGamesMenuItem.Text = "Games";
			this.iconGamesMenuItem.Click += new System.EventHandler(this.IconGames_Click);
			// 
			// ToolStripMenuItem_icon_6
			// 
			this.iconMusicMenuItem.Name = "ToolStripMenuItem_icon_6";
			this.iconMusicMenuItem.Size = new System.Drawing.Size(181, 22);
			this.iconMusicMenuItem.Text = "Music";
			this.iconMusicMenuItem.Click += new System.EventHandler(this.IconMusic_Click);
			// 
			// ToolStripMenuItem_icon_7
			// 
			this.iconMovieMenuItem.Name = "ToolStripMenuItem_icon_7";
			this.iconMovieMenuItem.Size = new System.Drawing.Size(181, 22);
			this.iconMovieMenuItem.Text = "Movie";
			this.iconMovieMenuItem.Click += new System.EventHandler(this.IconMovie_Click);
			// 
			// ToolStripMenuItem_icon_8
			// 
			this.iconPenguinMenuItem.Name = "ToolStripMenuItem_icon_8";
			this.iconPenguinMenuItem.Size = new System.Drawing.Size(181, 22);
			this.iconPenguinMenuItem.Text = "Penguin";
			this.iconPenguinMenuItem.Click += new System.EventHandler(this.IconPenguin_Click);
			// 
			// ToolStripMenuItem_icon_9
			// 
			this.iconMozillaMenuItem.Name = "ToolStripMenuItem_icon_9";
			this.iconMozillaMenuItem.Size = new System.Drawing.Size(181, 22);
			this.iconMozillaMenuItem.Text = "Mozilla";
			this.iconMozillaMenuItem.Click += new System.EventHandler(this.IconMozilla_Click);
			// 
			// toolStripSeparator3
			// 
			this.separator3.Name = "toolStripSeparator3";
			this.separator3.Size = new System.Drawing.Size(154, 6);
			// 
			// menuItem_delete
			// 
			this.deleteProfileMenuItem.Name = "menuItem_delete";
			this.deleteProfileMenuItem.Size = new System.Drawing.Size(157, 22);
			this.deleteProfileMenuItem.Text = Literals.StringUnpacker.Unpack("", 511873486);
			this.deleteProfileMenuItem.Click += new System.EventHandler(this.DeleteProfile_Click);
			// 
			// groupBox2
			// 
			this.titleGroupBox.Controls.Add(this.HardwareInfoIcon);
			this.titleGroupBox.Controls.Add(this.HardwareInfoTitleLabel);
			this.titleGroupBox.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.titleGroupBox.Location = new System.Drawing.Point(16, 8);
			this.titleGroupBox.Name = "groupBox2";
			this.titleGroupBox.Size = new System.Drawing.Size(408, 40);
			this.titleGroupBox.TabIndex = 212;
			this.titleGroupBox.TabStop = false;
			// 
			// pictureBox3
			// 
			this.HardwareInfoIcon.Cursor = System.Windows.Forms.Cursors.Default;
			this.HardwareInfoIcon.Image = ((System.Drawing.Image)(resources.GetObject(Literals.StringUnpacker.Unpack("", 218201861))));
			this.HardwareInfoIcon.Location = new System.Drawing.Point(8, 12);
			this.HardwareInfoIcon.Name = Literals.StringUnpacker.Unpack("", 2024750058);
			this.HardwareInfoIcon.Size = new System.Drawing.Size(24, 24);
			this.HardwareInfoIcon.TabIndex = 209;
			this.HardwareInfoIcon.TabStop = false;
			this.toolTip.SetToolTip(this.HardwareInfoIcon, Literals.StringUnpacker.Unpack("", 1451175585));
			// 
			// label_HardwareInfoTitel
			// 
			this.HardwareInfoTitleLabel.AutoSize = true;
			this.HardwareInfoTitleLabel.Cursor = System.Windows.Forms.Cursors.Default;
			this.HardwareInfoTitleLabel.Font = new System.Drawing.Font("Verdana", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.HardwareInfoTitleLabel.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(128)), ((System.Byte)(128)), ((System.Byte)(255)));
			this.HardwareInfoTitleLabel.Location = new System.Drawing.Point(37, 14);
			this.HardwareInfoTitleLabel.Name = "label_HardwareInfoTitel";
			this.HardwareInfoTitleLabel.Size = new System.Drawing.Size(306, 16);
			this.HardwareInfoTitleLabel.TabIndex = 208;
			this.HardwareInfoTitleLabel.Text = Literals.StringUnpacker.Unpack("", 217293255);
			// 
			// groupBox3
			// 
			this.helpGroupBox.Controls.Add(this.HelpTextLabel);
			this.helpGroupBox.Controls.Add(this.HelpIcon);
			this.helpGroupBox.Controls.Add(this.HelpTitleLabel);
			this.helpGroupBox.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.helpGroupBox.Location = new System.Drawing.Point(16, 325);
			this.helpGroupBox.Name = "groupBox3";
			this.helpGroupBox.Size = new System.Drawing.Size(408, 68);
			this.helpGroupBox.TabIndex = 242;
			this.helpGroupBox.TabStop = false;
			// 
			// label3
			// 
			this.HelpTextLabel.Cursor = System.Windows.Forms.Cursors.Default;
			this.HelpTextLabel.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.HelpTextLabel.ForeColor = System.Drawing.Color.Gray;
			this.HelpTextLabel.Location = new System.Drawing.Point(37, 32);
			this.HelpTextLabel.Name = "label3";
			this.HelpTextLabel.Size = new System.Drawing.Size(360, 32);
			this.HelpTextLabel.TabIndex = 210;
			this.HelpTextLabel.Text = "If you click with the right mouse button on a profile, a menu with move, add, renam" +
				"e and delete profile will be shown.";
			// 
			// pictureBox2
			// 
			this.HelpIcon.Cursor = System.Windows.Forms.Cursors.Default;
			this.HelpIcon.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox2.Image")));
			this.HelpIcon.Location = new System.Drawing.Point(8, 16);
			this.HelpIcon.Name = "pictureBox2";
			this.HelpIcon.Size = new System.Drawing.Size(24, 24);
			this.HelpIcon.TabIndex = 209;
			this.HelpIcon.TabStop = false;
			this.toolTip.SetToolTip(this.HelpIcon, "How add, move, rename or delete a profile?");
			// 
			// label2
			// 
			this.HelpTitleLabel.AutoSize = true;
			this.HelpTitleLabel.Cursor = System.Windows.Forms.Cursors.Default;
			this.HelpTitleLabel.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.HelpTitleLabel.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(128)), ((System.Byte)(128)), ((System.Byte)(255)));
			this.HelpTitleLabel.Location = new System.Drawing.Point(37, 14);
			this.HelpTitleLabel.Name = "label2";
			this.HelpTitleLabel.Size = new System.Drawing.Size(293, 13);
			this.HelpTitleLabel.TabIndex = 208;
			this.HelpTitleLabel.Text = "How add, move, rename or delete a profile?";
			// 
			// btnCancel
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.cancelButton.Location = new System.Drawing.Point(344, 411);
			this.cancelButton.Name = "btnCancel";
			this.cancelButton.Size = new System.Drawing.Size(80, 24);
			this.cancelButton.TabIndex = 244;
			this.cancelButton.Text = "Cancel";
			// 
			// btnOK
			// 
			this.okButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.okButton.Location = new System.Drawing.Point(240, 411);
			this.okButton.Name = "btnOK";
			this.okButton.Size = new System.Drawing.Size(80, 24);
			this.okButton.TabIndex = 243;
			this.okButton.Text = "OK";
			this.okButton.Click += new System.EventHandler(this.OkButton_Click);
			// 
			// timer1
			// 
			this.validationTimer.Interval = 250;
			this.validationTimer.Tick += new System.EventHandler(this.ValidationTimer_Tick);
			// 
			// pictureBox1
			// 
			this.HintIcon.Cursor = System.Windows.Forms.Cursors.Default;
			this.HintIcon.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
			this.HintIcon.Location = new System.Drawing.Point(8, 16);
			this.HintIcon.Name = "pictureBox1";
			this.HintIcon.Size = new System.Drawing.Size(24, 24);
			this.HintIcon.TabIndex = 209;
			this.HintIcon.TabStop = false;
			this.toolTip.SetToolTip(this.HintIcon, "How add, move, rename or delete a profile?");
			// 
			// groupBox4
			// 
			this.hintGroupBox.Controls.Add(this.HintIcon);
			this.hintGroupBox.Controls.Add(this.HintLabel);
			this.hintGroupBox.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.hintGroupBox.Location = new System.Drawing.Point(16, 270);
			this.hintGroupBox.Name = "groupBox4";
			this.hintGroupBox.Size = new System.Drawing.Size(408, 49);
			this.hintGroupBox.TabIndex = 245;
			this.hintGroupBox.TabStop = false;
			// 
			// label5
			// 
			this.HintLabel.Cursor = System.Windows.Forms.Cursors.Default;
			this.HintLabel.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.HintLabel.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(128)), ((System.Byte)(128)), ((System.Byte)(255)));
			this.HintLabel.Location = new System.Drawing.Point(37, 14);
			this.HintLabel.Name = "label5";
			this.HintLabel.Size = new System.Drawing.Size(360, 32);
			this.HintLabel.TabIndex = 208;
			this.HintLabel.Text = Literals.StringUnpacker.Unpack("", 1679494196);
			// 
			// ProfileEditorForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.WhiteSmoke;
			this.ClientSize = new System.Drawing.Size(441, 452);
			this.Controls.Add(this.hintGroupBox);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.titleGroupBox);
			this.Controls.Add(this.helpGroupBox);
			this.Controls.Add(this.profilesGroupBox);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = Literals.StringUnpacker.Unpack("", 1872924457);
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = Literals.StringUnpacker.Unpack("", 728621374);
			this.profilesGroupBox.ResumeLayout(false);
			this.profilesGroupBox.PerformLayout();
			this.profileMenu.ResumeLayout(false);
			this.titleGroupBox.ResumeLayout(false);
			this.titleGroupBox.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.HardwareInfoIcon)).EndInit();
			this.helpGroupBox.ResumeLayout(false);
			this.helpGroupBox.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.HelpIcon)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.HintIcon)).EndInit();
			this.hintGroupBox.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion
		/// <summary>
		/// Loads an embedded bitmap whose resource name is a fixed prefix plus a suffix chosen by
		/// icon id; ids 1 to 9 each have their own suffix, and 0 or any value above 9 falls to the
		/// default case.
		/// </summary>
		public static Bitmap LoadIconBitmap(byte iconId)
		{
			string iconName = null;
			switch(iconId)
			{
				case 1:
					iconName = Literals.StringUnpacker.Unpack("", 896257936);
					break;
				case 2:
					iconName = Literals.StringUnpacker.Unpack("", 147240393);
					break;
				case 3:
					iconName = Literals.StringUnpacker.Unpack("", 1780722010);
					break;
				case 4:
					iconName = Literals.StringUnpacker.Unpack("", 1972788385);
					break;
				case 5:
					iconName = Literals.StringUnpacker.Unpack("", 2060709230);
					break;
				case 6:
					iconName = Literals.StringUnpacker.Unpack("", 1671059755);
					break;
				case 7:
					iconName = Literals.StringUnpacker.Unpack("", 1763238409);
					break;
				case 8:
					iconName = Literals.StringUnpacker.Unpack("", 1587402122);
					break;
				case 9:
					iconName = Literals.StringUnpacker.Unpack("", 1651860619);
					break;
				default:
					iconName = Literals.StringUnpacker.Unpack("", 1052426722);
					break;
			}
			return new Bitmap(MainForm.ResourceType, Literals.StringUnpacker.Unpack("", 522436778) + iconName);
		}

		/// <summary>
		/// Same lookup as LoadIconBitmap, with its own prefix and set of suffixes; ids 1 to 9 are
		/// distinct and every other id takes the default.
		/// </summary>
		public static Bitmap LoadAltIconBitmap(byte iconId)
		{
			string iconName = null;
			switch(iconId)
			{
				case 1:
					iconName = Literals.StringUnpacker.Unpack("", 985543022);
					break;
				case 2:
					iconName = Literals.StringUnpacker.Unpack("", 665626814);
					break;
				case 3:
					iconName = Literals.StringUnpacker.Unpack("", 1003360133);
					break;
				case 4:
					iconName = Literals.StringUnpacker.Unpack("", 1475848948);
					break;
				case 5:
					iconName = Literals.StringUnpacker.Unpack("", 1424624676);
					break;
				case 6:
					iconName = Literals.StringUnpacker.Unpack("", 1665782813);
					break;
				case 7:
					iconName = Literals.StringUnpacker.Unpack("", 274165760);
					break;
				case 8:
					iconName = Literals.StringUnpacker.Unpack("", 174543887);
					break;
				case 9:
					iconName = Literals.StringUnpacker.Unpack("", 50989774);
					break;
				default:
					iconName = Literals.StringUnpacker.Unpack("", 1898040760);
					break;
			}	
			return new Bitmap(MainForm.ResourceType, Literals.StringUnpacker.Unpack("", 2017831595) + iconName);
		}

		public void ShowMessage(string message)
		{
			// The box has no owner window, and the ServiceNotification option makes it appear even
			// when the form is not active, which matters because the timer can raise it at any
			// moment.
			MessageBox.Show(message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
		}

		private void LoadProfiles()
		{
			// Gives each of the ten icon menu items its picture, using the same ids that its click
			// handler passes to SetIcon.
			this.iconSnowballMenuItem.Image = ProfileEditorForm.LoadIconBitmap(0);
			this.iconAcBatteryMenuItem.Image = ProfileEditorForm.LoadIconBitmap(1);
			this.iconBatteryLevelMenuItem.Image = ProfileEditorForm.LoadIconBitmap(2);
			this.iconFlashMenuItem.Image = ProfileEditorForm.LoadIconBitmap(3);
			this.iconInternetMenuItem.Image = ProfileEditorForm.LoadIconBitmap(4);
			this.iconGamesMenuItem.Image = ProfileEditorForm.LoadIconBitmap(5);
			this.iconMusicMenuItem.Image = ProfileEditorForm.LoadIconBitmap(6);
			this.iconMovieMenuItem.Image = ProfileEditorForm.LoadIconBitmap(7);
			this.iconPenguinMenuItem.Image = ProfileEditorForm.LoadIconBitmap(8);
			this.iconMozillaMenuItem.Image = ProfileEditorForm.LoadIconBitmap(9);

			// Row 0 is added outside the loop because the designer height already fits one row;
			// only rows 1 and up add RowHeight.
			this.ProfileList.Items.Add(ProfileEditorForm.ProfileNames[0]);
			this.ProfileList.Items[0].Tag = ProfileEditorForm.ProfileIconIds[0];
			this.AddIconBox(ProfileEditorForm.SavedIconIds[0]);

			// For example, ProfileCount 3 adds rows 1 and 2 here, growing the list from 28 to 62
			// pixels and placing icons at tops 47 and 64.
			for (int index = 1; index < ProfileEditorForm.ProfileCount; index++)
			{
				this.ProfileList.Items.Add(ProfileEditorForm.ProfileNames[index]);
				this.ProfileList.Items[index].Tag = ProfileEditorForm.ProfileIconIds[index];
				this.ProfileList.Height += RowHeight;
				this.AddIconBox(ProfileEditorForm.SavedIconIds[index]);
			}

			// Applies the add and delete limits for the loaded row count before the menu is first
			// opened.
			this.UpdateMenuState();
			// Subscribed here rather than in the designer code; the handler enables menu items for
			// the current selection each time the menu opens.
			this.profileMenu.Opening += 
				new System.ComponentModel.CancelEventHandler(this.ProfileMenu_Opening);
			// From now on ValidateNames runs every 250 ms for as long as the dialog is open, until
			// OK turns the timer off.
			this.validationTimer.Enabled = true;
		}
		/// <summary>
		/// Appends a PictureBox for the next row: its position comes from its index in iconBoxes,
		/// and its Tag keeps the icon id so that it can be compared and saved later.
		/// </summary>
		private void AddIconBox(byte iconId)
		{
			this.iconBoxes.Add(new System.Windows.Forms.PictureBox());

			System.Windows.Forms.PictureBox pItem = (System.Windows.Forms.PictureBox)this.iconBoxes[this.iconBoxes.Count - 1];

			pItem.Top = IconTop + RowHeight * (this.iconBoxes.Count - 1);
			pItem.Left = IconLeft;
			pItem.Width = 16;
			pItem.Height = 16;
			pItem.Image = ProfileEditorForm.LoadIconBitmap(iconId);
			pItem.Tag = iconId;
			this.profilesGroupBox.Controls.Add(pItem);
		}
		/// <summary>
		/// Decides which menu items are usable for the row under the cursor before the menu shows.
		/// </summary>
		private void ProfileMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
		{
			bool hasSelection = false;

			if (this.ProfileList.SelectedIndices.Count != 0)
			{
				hasSelection = true;
			}
			// With no selection every item is disabled and the method returns, which is why the
			// click handlers can read SelectedIndices[0] without checking it.
			for (int i = 0; i < this.profileMenu.Items.Count; i++)
			{
				this.profileMenu.Items[i].Enabled = hasSelection;
			}
			if (!hasSelection)
			{
				return;
			}

			int selectedIndex = this.ProfileList.SelectedIndices[0];
			// Shows the selected row's current icon on the Icon submenu entry.
			this.iconMenuItem.Image = ((System.Windows.Forms.PictureBox)
				this.iconBoxes[selectedIndex]).Image;

			// Move Up is off on the first row and Move Down on the last; with a single row, both
			// are off.
			if (this.ProfileList.Items.Count == 1)
			{
				this.moveUpMenuItem.Enabled = false;
				this.moveDownMenuItem.Enabled = false;
			}
			else
			{
				if (selectedIndex == 0)
				{
					this.moveUpMenuItem.Enabled = false;
				}
				else
				{
					this.moveUpMenuItem.Enabled = true;
				}
				if (selectedIndex == this.ProfileList.Items.Count - 1)
				{
					this.moveDownMenuItem.Enabled = false;
				}
				else
				{
					this.moveDownMenuItem.Enabled = true;
				}
			}
			// Needed after the enable-all loop above, which would otherwise leave Delete usable on
			// the last remaining row and Add usable at ten rows.
			this.UpdateMenuState();
		}
		/// <summary>
		/// Delete is allowed only while more than one row exists, so the list never becomes empty;
		/// Add is allowed only below MaxProfileCount rows.
		/// </summary>
		private void UpdateMenuState()
		{
			if (this.ProfileList.Items.Count != 1)
			{
				this.deleteProfileMenuItem.Enabled = true;
			}
			else
			{
				this.deleteProfileMenuItem.Enabled = false;
			}
			if (this.ProfileList.Items.Count < MaxProfileCount)
			{
				this.addProfileMenuItem.Enabled = true;
			}
			else
			{
				this.addProfileMenuItem.Enabled = false;
			}
		}
		/// <summary>
		/// Moves the selected row up by swapping its text, section tag, icon image and icon id with
		/// the row above, then selecting the upper row; the PictureBoxes stay in place and only
		/// their contents change. AddProfile_Click also calls it repeatedly with null arguments.
		/// </summary>
		private void MoveUp_Click(object sender, System.EventArgs e)
		{

			int index = this.ProfileList.SelectedIndices[0];
			if (index == 0)
			{
				return;
			}
			// All eight values are read before any is written, so that the swap does not overwrite
			// data it still needs.
			byte iconId = (byte)((System.Windows.Forms.PictureBox)this.iconBoxes[index]).Tag;
			string text = this.ProfileList.Items[index].Text;
			System.Drawing.Image image = 
				((System.Windows.Forms.PictureBox)this.iconBoxes[index]).Image;
			byte tag = (byte)this.ProfileList.Items[index].Tag;
			byte tag2 = (byte)((System.Windows.Forms.PictureBox)this.iconBoxes[index - 1]).Tag;
			string text2 = this.ProfileList.Items[index - 1].Text;
			System.Drawing.Image image2 = 
				((System.Windows.Forms.PictureBox)this.iconBoxes[index - 1]).Image;
			byte tag3 = (byte)this.ProfileList.Items[index - 1].Tag;
			((System.Windows.Forms.PictureBox)this.iconBoxes[index - 1]).Tag = iconId;
			((System.Windows.Forms.PictureBox)this.iconBoxes[index - 1]).Image = image;
			this.ProfileList.Items[index - 1].Text = text;
			this.ProfileList.Items[index - 1].Tag = tag;
			// With MultiSelect off, selecting the upper row clears the old selection, so a second
			// call moves the same profile up again.
			this.ProfileList.Items[index - 1].Selected = true;
			((System.Windows.Forms.PictureBox)this.iconBoxes[index]).Tag = tag2;
			((System.Windows.Forms.PictureBox)this.iconBoxes[index]).Image = image2;
			this.ProfileList.Items[index].Text = text2;
			this.ProfileList.Items[index].Tag = tag3;
		}
		/// <summary>
		/// Mirror of MoveUp_Click: swaps the selected row with the one below and moves the
		/// selection down along with it.
		/// </summary>
		private void MoveDown_Click(object sender, System.EventArgs e)
		{

			int index = this.ProfileList.SelectedIndices[0];
			if (index == this.ProfileList.Items.Count - 1)
			{
				return;
			}
			byte iconId = (byte)((System.Windows.Forms.PictureBox)this.iconBoxes[index + 1]).Tag;
			string text = this.ProfileList.Items[index + 1].Text;
			System.Drawing.Image image = 
				((System.Windows.Forms.PictureBox)this.iconBoxes[index + 1]).Image;
			byte tag = (byte)this.ProfileList.Items[index + 1].Tag;
			byte tag2 = (byte)((System.Windows.Forms.PictureBox)this.iconBoxes[index]).Tag;
			string text2 = this.ProfileList.Items[index].Text;
			System.Drawing.Image image2 = 
				((System.Windows.Forms.PictureBox)this.iconBoxes[index]).Image;
			byte tag3 = (byte)this.ProfileList.Items[index].Tag;
			((System.Windows.Forms.PictureBox)this.iconBoxes[index + 1]).Tag = tag2;
			((System.Windows.Forms.PictureBox)this.iconBoxes[index + 1]).Image = image2;
			this.ProfileList.Items[index + 1].Text = text2;
			this.ProfileList.Items[index + 1].Tag = tag3;
			this.ProfileList.Items[index + 1].Selected = true;
			((System.Windows.Forms.PictureBox)this.iconBoxes[index]).Tag = iconId;
			((System.Windows.Forms.PictureBox)this.iconBoxes[index]).Image = image;
			this.ProfileList.Items[index].Text = text;
			this.ProfileList.Items[index].Tag = tag;
		}
		/// <summary>
		/// Deletes the selected row and its icon, and closes the gap by moving every later icon up
		/// one row.
		/// </summary>
		private void DeleteProfile_Click(object sender, System.EventArgs e)
		{
			int selectedIndex = this.ProfileList.SelectedIndices[0];
			// The section is only flagged here; SettingsStore is not touched unless OK saves.
			this.removedSections[(byte)this.ProfileList.Items[selectedIndex].Tag] = true;
			this.ProfileList.Items[selectedIndex].Remove();
			this.ProfileList.Height -= RowHeight;
			this.profilesGroupBox.Controls.Remove((
				System.Windows.Forms.PictureBox)this.iconBoxes[selectedIndex]);
			this.iconBoxes.RemoveAt(selectedIndex);
			for (int i = selectedIndex; i < this.iconBoxes.Count; i++)
			{
				((System.Windows.Forms.PictureBox)this.iconBoxes[i]).Top -= RowHeight;
			}
			this.UpdateMenuState();
		}
		/// <summary>
		/// Appends a new row with the lowest free section tag, then moves it to sit just below the
		/// selected row.
		/// </summary>
		private void AddProfile_Click(object sender, System.EventArgs e)
		{
			this.ProfileList.Height += RowHeight;
			byte newTag = 0;
			// Takes the first tag from 1 to 10 that no row uses, or the first that exceeds the row
			// count. Tags {1,3} give 2; tags {1,2} give 3. Add is disabled at ten rows, so a free
			// tag always exists when this runs.
			for (int newTagInt = 1; newTagInt <= MaxProfileCount; newTagInt++)
			{
				bool tagFound = false;
				for (int i = 0; i < this.ProfileList.Items.Count; i++)
				{
					if ((byte)this.ProfileList.Items[i].Tag == newTagInt)
					{
						tagFound = true;
						break;
					}
				}
				if (newTagInt > this.ProfileList.Items.Count || !tagFound)
				{
					newTag = (byte)newTagInt;
					break;
				}
			}
			// Read before the new row is added, because the move count below is measured from it.
			int selectedIndex = this.ProfileList.SelectedIndices[0];
			this.ProfileList.Items.Add("New Profile " + newTag);
			// The default icon id is the new row count minus 2, capped at 7: with 3 rows before
			// the add, the count becomes 4 and the id is 2.
			byte iconId = (byte)(this.ProfileList.Items.Count - 2);
			if (iconId > 7)
			{
				iconId = 7;
			}
			this.AddIconBox(iconId);
			this.ProfileList.Items[this.ProfileList.Items.Count - 1].Tag = newTag;
			this.ProfileList.Items[this.ProfileList.Items.Count - 1].Selected = true;
			// Example: 4 rows after the add with row 0 selected gives 4 - 1 - 0 - 1 = 2 moves, so
			// the new row ends at index 1.
			int moves = this.ProfileList.Items.Count - 1 - selectedIndex - 1;
			for (int i = 0; i < moves; i++)
			{
				this.MoveUp_Click(null, null);
			}
			this.UpdateMenuState();
		}
		/// <summary>
		/// Starts in-place editing of the selected row's name, after first checking any rename
		/// still open.
		/// </summary>
		private void RenameProfile_Click(object sender, System.EventArgs e)
		{
			if (this.isEditing)
			{
				this.ValidateNames();
			}
			this.editIndex = this.ProfileList.SelectedIndices[0];
			// Saved so that ValidateNames can restore this row if the new name has the wrong
			// length.
			this.originalNames[this.editIndex] = this.ProfileList.Items[this.editIndex].Text;
			this.isEditing = true;
			this.ProfileList.LabelEdit = true;
			this.ProfileList.Items[this.editIndex].BeginEdit();
			// Attached once per rename; the handler removes itself, so repeated renames do not
			// pile up handlers.
			this.ProfileList.AfterLabelEdit += 
				new System.Windows.Forms.LabelEditEventHandler(this.ProfileList_AfterLabelEdit);
		}
		private void ProfileList_AfterLabelEdit(object sender, 
			System.Windows.Forms.LabelEditEventArgs e)
		{
			// Removing with a new delegate works because delegates to the same method on the same
			// object compare equal.
			this.ProfileList.AfterLabelEdit -= 
				new System.Windows.Forms.LabelEditEventHandler(this.ProfileList_AfterLabelEdit);
			this.ProfileList.LabelEdit = false;
			// An empty separator array makes TrimEnd strip trailing white space.
			this.ProfileList.Items[this.editIndex].Text = 
				this.ProfileList.Items[this.editIndex].Text.TrimEnd(new char[0]);
		}
		/// <summary>
		/// Sets the selected row's icon on the Icon menu entry and on the row's PictureBox, whose
		/// Tag is what OK compares and saves.
		/// </summary>
		private void SetIcon(byte iconId)
		{

			int selectedIndex = this.ProfileList.SelectedIndices[0];
			this.iconMenuItem.Image = ProfileEditorForm.LoadIconBitmap(iconId);
			((System.Windows.Forms.PictureBox)this.iconBoxes[selectedIndex]).Image = this.iconMenuItem.Image;
			((System.Windows.Forms.PictureBox)this.iconBoxes[selectedIndex]).Tag = iconId;
			// Publishes the icon id atomically to BatteryOverlayController's shared CurrentLevel
			// and then calls UpdateDisplayState with 5; this takes effect at once, before OK, and
			// nothing in this form reverts it.
			Interlocked.Exchange(ref BatteryOverlayController.SharedState.CurrentLevel, iconId);
			BatteryOverlayController.UpdateDisplayState(5);
		}
		private void IconSnowball_Click(object sender, System.EventArgs e)
		{
			this.SetIcon(0);
		}
		private void IconAcBattery_Click(object sender, System.EventArgs e)
		{
			this.SetIcon(1);
		}
		private void IconBatteryLevel_Click(object sender, System.EventArgs e)
		{
			this.SetIcon(2);
		}
		private void IconFlash_Click(object sender, System.EventArgs e)
		{
			this.SetIcon(3);
		}
		private void IconInternet_Click(object sender, System.EventArgs e)
		{
			this.SetIcon(4);
		}
		private void IconGames_Click(object sender, System.EventArgs e)
		{
			this.SetIcon(5);
		}
		private void IconMusic_Click(object sender, System.EventArgs e)
		{
			this.SetIcon(6);
		}
		private void IconMovie_Click(object sender, System.EventArgs e)
		{
			this.SetIcon(7);
		}
		private void IconPenguin_Click(object sender, System.EventArgs e)
		{
			this.SetIcon(8);
		}
		private void IconMozilla_Click(object sender, System.EventArgs e)
		{
			this.SetIcon(9);
		}
		/// <summary>
		/// Checks every row, not only the one being renamed, and on a bad length shows a message
		/// and restores the row from originalNames.
		/// </summary>
		private void ValidateNames()
		{
			for (int i = 0; i < this.ProfileList.Items.Count; i++)
			{
				bool flag = false;

				// A row can break at most one of the two limits, so each row shows at most one
				// message; for example "Gam" (3 characters) is below 4 and is reverted.
				if (this.ProfileList.Items[i].Text.Length 
					< MinProfileNameLength)
				{
					flag = true;
					this.ShowMessage(Literals.StringUnpacker.Unpack("", 1068026078)
						+ MinProfileNameLength + " character)");
				}
				if (this.ProfileList.Items[i].Text.Length 
					> MaxProfileNameLength)
				{
					flag = true;
					this.ShowMessage(Literals.StringUnpacker.Unpack("", 501305821)
						+ MaxProfileNameLength + " character)");
				}
				if (flag)
				{
					this.ProfileList.Items[i].Text = 
						this.originalNames[i];
				}
			}
			// Clearing this lets the next rename start without checking names again first.
			this.isEditing = false;
		}
		/// <summary>
		/// Runs every 250 ms, so a name typed with a bad length is reverted soon after the edit
		/// ends.
		/// </summary>
		private void ValidationTimer_Tick(object sender, System.EventArgs e)
		{
			this.ValidateNames();
		}
		private void OkButton_Click(object sender, System.EventArgs e)
		{
			// Stopped first so that no tick can raise a message box while the rows are being
			// compared and saved.
			this.validationTimer.Enabled = false;
			this.ValidateNames();
			// A change in row count is a modification by itself; with the same count, rows are
			// compared in order by section tag, then name, then icon id, and the loop stops at the
			// first difference.
			if (
				ProfileEditorForm.ProfileCount == this.ProfileList.Items.Count)
			{

				for (int i = 0; i < this.ProfileList.Items.Count; i++)
				{
					if (
						ProfileEditorForm.ProfileIconIds[i] != (byte)this.ProfileList.Items[i].Tag)
					{
						ProfileEditorForm.ProfilesModified = true;
						break;
					}
					else if (
						ProfileEditorForm.ProfileNames[i] != this.ProfileList.Items[i].Text)
					{
						ProfileEditorForm.ProfilesModified = true;
						break;
					}
					else if (
						ProfileEditorForm.SavedIconIds[i] != (byte)((System.Windows.Forms.PictureBox)this.iconBoxes[i]).Tag)
					{
						ProfileEditorForm.ProfilesModified = true;
						break;
					}
				}
			}
			else
			{
				// Adding or deleting rows always leads to a save.
				ProfileEditorForm.ProfilesModified = true;
			}
			// Unchanged rows close the dialog without calling SettingsStore at all.
			if (!ProfileEditorForm.ProfilesModified)
			{
				this.Close();
				return;
			}
			this.SaveProfiles();
			this.Close();
		}
		/// <summary>
		/// Writes the rows back into the static arrays, creating settings sections for new profiles
		/// and removing those of deleted ones.
		/// </summary>
		private void SaveProfiles()
		{
			byte oldCount = ProfileEditorForm.ProfileCount;
			// The old tags are copied before the loop overwrites ProfileIconIds, so the
			// new-profile test checks the saved order and not the partly rewritten one.
			byte[] oldTags = (byte[])ProfileEditorForm.ProfileIconIds.Clone();
			ProfileEditorForm.ProfileCount = (byte)this.ProfileList.Items.Count;

			for (int i = 0; i < ProfileEditorForm.ProfileCount; i++)
			{
				// Example: saved tags {1,2,3}, profile 2 deleted, then a new row added; the new
				// row takes free tag 2, and because removedSections[2] is set, its section is
				// copied again and the flag cleared, so tag 2 is not removed below.
				byte tag = (byte)this.ProfileList.Items[i].Tag;
				// a new profile: its section was none of the saved ones, or a deleted one's
				if (this.removedSections[tag] || Array.IndexOf(oldTags, tag, 0, oldCount) == -1)
				{
					this.removedSections[tag] = false;
					// The new section is filled by copying from
					// SettingsStore.m_lastStoredProfileID.
					SettingsStore.CopySection(SettingsStore.m_lastStoredProfileID, tag);
				}
				// ProfileIconIds receives the row's section tag, while SavedIconIds receives the
				// icon id from the matching PictureBox.
				ProfileEditorForm.ProfileIconIds[i] = tag;
				ProfileEditorForm.ProfileNames[i] = this.ProfileList.Items[i].Text;
				ProfileEditorForm.SavedIconIds[i] = (byte)
					((System.Windows.Forms.PictureBox)this.iconBoxes[i]).Tag;
			}
			// Must follow the loop, because the loop clears the flags of reused tags, and those
			// sections must stay.
			this.RemoveDeletedSections();
		}
		private void RemoveDeletedSections()
		{
			// Starts at 1, matching the tags that AddProfile_Click gives out, and removes each
			// section still flagged after saving.
			for (int i = 1; i < this.removedSections.Length; i++)
			{

				if (this.removedSections[i])
				{
					SettingsStore.RemoveSection((byte)i);
				}
			}
		}
	}
}
