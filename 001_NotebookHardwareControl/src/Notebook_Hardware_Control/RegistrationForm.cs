/*
 * Shows a modal registration window that collects a name, company and serial, checks them, saves
 * them through LicenseManager and then exits the application through the main form. Static fields
 * hold the saved name, company, status and key, and the form reads them on load. Delegates built
 * over GetSavedValue give other code a way to read those statics by selector. The serial check
 * decodes 24 bytes of hex and compares an embedded 16-bit value with
 * AlertHelper.ComputeSerialChecksum.
 */
namespace Notebook_Hardware_Control
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.Resources;
    using System.Windows.Forms;
    using System.Globalization;

    public class RegistrationForm : Form
    {
        private TextBox nameTextBox;
        private TextBox companyTextBox;
        private TextBox serialTextBox;
        private Button cancelButton;
        private Button okButton;
        private IContainer components;
        private Label overviewTitleLabel;
        private Label overviewTextLabel;
        private Label profilesTitleLabel;
        private Label profilesTextLabel;
        private Label resetTitleLabel;
        private Label resetTextLabel;
        private Label quickSelectTitleLabel;
        private Label quickSelectTextLabel;
        private Label instructionsLabel;
        private PictureBox backgroundPictureBox;
        public PictureBox InfoPictureBox;
        private Label purchaseLabel;
        private Label contactInfoLabel;
        private Label nameLabel;
        private Label companyLabel;
        private Label serialLabel;
        public PictureBox CustomerPictureBox;
        private Label trialLabel;
        private Label hostsFileLabel;
        private PictureBox detailsPictureBox;
        private Label detailsLabel;
        public PictureBox ActivationPictureBox;

        /// <summary>
        /// Resets the shared registration state; SavedKey becomes null, unlike its initial 24-byte
        /// array, so selector 13 then yields null.
        /// </summary>
        public static void ClearSavedValues()
        {
            SavedName = "";
            SavedCompany = "";
            SavedSerial = "";
            StatusCode = 0;
            SavedKey = null;
        }

        /// <summary>
        /// Maps a selector to a shared value: 10 is the name, 11 the company, 12 the boxed
        /// StatusCode and 13 the key; any other selector, 14 included, returns null, and
        /// SavedSerial has no selector.
        /// </summary>
        private static object GetSavedValue(int selector)
        {
            switch (selector)
            {
                case 10:
                    return SavedName;

                case 11:
                    return SavedCompany;

                case 12:
                    return StatusCode;

                case 13:
                    return SavedKey;
            }

            return null;
        }

        /// <summary>
        /// Taken from MainForm.Instance when the form is constructed, so it refers to whatever
        /// instance was set at that moment.
        /// </summary>
        private MainForm mainForm = MainForm.Instance;

        public delegate void ClearHandler2();

        public delegate object GetValueHandler2(int select);

        public delegate object ChainedGetValueHandler2(int select);

        public delegate object SecondChainedGetValueHandler2(int select);

        public static string SavedName = "";

        public static string SavedCompany = "";

        public static string SavedSerial = "";

        public static ushort StatusCode = 0;

        public static byte[] SavedKey = new byte[0x18];

        public static ClearHandler2 ClearHandler = new ClearHandler2(ClearSavedValues);

        public static GetValueHandler2 GetValueHandler = new GetValueHandler2(GetSavedValue);

        /// <summary>
        /// Binds to the GetValueHandler object that exists when this initializer runs, so it
        /// depends on GetValueHandler being declared and assigned first; reassigning
        /// GetValueHandler later does not change this chain.
        /// </summary>
        public static ChainedGetValueHandler2 ChainedGetValueHandler = new ChainedGetValueHandler2(GetValueHandler.Invoke);

        public static SecondChainedGetValueHandler2 SecondChainedGetValueHandler = new SecondChainedGetValueHandler2(ChainedGetValueHandler.Invoke);

        public RegistrationForm()
        {
            this.InitializeComponent();
            base.Icon = new Icon(MainForm.ResourceType, "Untitled.ico");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The background picture box is added to Controls last, which puts it at the bottom of the
        /// z-order so the labels and inputs draw over it.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(RegistrationForm));
            this.instructionsLabel = new Label();
            this.backgroundPictureBox = new PictureBox();
            this.InfoPictureBox = new PictureBox();
            this.purchaseLabel = new Label();
            this.CustomerPictureBox = new PictureBox();
            this.nameTextBox = new TextBox();
            this.contactInfoLabel = new Label();
            this.nameLabel = new Label();
            this.companyLabel = new Label();
            this.companyTextBox = new TextBox();
            this.serialLabel = new Label();
            this.serialTextBox = new TextBox();
            this.cancelButton = new Button();
            this.okButton = new Button();
            this.ActivationPictureBox = new PictureBox();
            this.trialLabel = new Label();
            this.hostsFileLabel = new Label();
            this.detailsPictureBox = new PictureBox();
            this.detailsLabel = new Label();
            this.overviewTitleLabel = new Label();
            this.overviewTextLabel = new Label();
            this.profilesTitleLabel = new Label();
            this.profilesTextLabel = new Label();
            this.resetTitleLabel = new Label();
            this.resetTextLabel = new Label();
            this.quickSelectTitleLabel = new Label();
            this.quickSelectTextLabel = new Label();
            ((ISupportInitialize) this.backgroundPictureBox).BeginInit();
            ((ISupportInitialize) this.InfoPictureBox).BeginInit();
            ((ISupportInitialize) this.CustomerPictureBox).BeginInit();
            ((ISupportInitialize) this.ActivationPictureBox).BeginInit();
            ((ISupportInitialize) this.detailsPictureBox).BeginInit();
            base.SuspendLayout();
            this.instructionsLabel.AutoSize = true;
            this.instructionsLabel.Font = new Font("Verdana", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.instructionsLabel.ForeColor = Color.FromArgb(0x80, 0x80, 0xff);
            this.instructionsLabel.Location = new Point(0x35, 70);
            this.instructionsLabel.Name = "label15";
            this.instructionsLabel.Size = new Size(0x18e, 13);
            this.instructionsLabel.TabIndex = 0xe0;
            this.instructionsLabel.Text = "Please register by filling all the fields (all text fields has to be filled)";
            this.backgroundPictureBox.BackColor = Color.White;
            this.backgroundPictureBox.BackgroundImage = (Image) resources.GetObject("pictureBox_status.BackgroundImage");
            this.backgroundPictureBox.BackgroundImageLayout = ImageLayout.Stretch;
            this.backgroundPictureBox.Location = new Point(0, 0);
            this.backgroundPictureBox.Name = "pictureBox_status";
            this.backgroundPictureBox.Size = new Size(550, 600);
            this.backgroundPictureBox.TabIndex = 0xe1;
            this.backgroundPictureBox.TabStop = false;
            this.InfoPictureBox.Cursor = Cursors.Default;
            this.InfoPictureBox.Image = (Image) resources.GetObject("pictureBox_info.Image");
            this.InfoPictureBox.Location = new Point(12, 70);
            this.InfoPictureBox.Name = "pictureBox_info";
            this.InfoPictureBox.Size = new Size(0x20, 0x20);
            this.InfoPictureBox.TabIndex = 0xe8;
            this.InfoPictureBox.TabStop = false;
            this.purchaseLabel.AutoSize = true;
            this.purchaseLabel.Font = new Font("Verdana", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.purchaseLabel.ForeColor = Color.FromArgb(0x80, 0x80, 0xff);
            this.purchaseLabel.Location = new Point(0x35, 0x177);
            this.purchaseLabel.Name = "label1";
            this.purchaseLabel.Size = new Size(0x56, 13);
            this.purchaseLabel.TabIndex = 0xf1;
            this.purchaseLabel.Text = "Purchase software";
            this.CustomerPictureBox.Cursor = Cursors.Default;
            this.CustomerPictureBox.Image = (Image) resources.GetObject("pictureBox_purchase.Image");
            this.CustomerPictureBox.Location = new Point(12, 0x177);
            this.CustomerPictureBox.Name = "pictureBox_purchase";
            this.CustomerPictureBox.Size = new Size(0x20, 0x20);
            this.CustomerPictureBox.TabIndex = 0xf2;
            this.CustomerPictureBox.TabStop = false;
            this.nameTextBox.BackColor = Color.White;
            this.nameTextBox.Font = new Font("Verdana", 8.25F);
            this.nameTextBox.ForeColor = SystemColors.WindowText;
            this.nameTextBox.Location = new Point(0x80, 0x1bf);
            this.nameTextBox.Name = "textBox_name";
            this.nameTextBox.Size = new Size(0x18e, 0x15);
            this.nameTextBox.TabIndex = 0;
            this.contactInfoLabel.Font = new Font("Verdana", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.contactInfoLabel.ForeColor = Color.FromArgb(0x80, 0x80, 0xff);
            this.contactInfoLabel.Location = new Point(0x35, 0x188);
            this.contactInfoLabel.Name = "label4";
            this.contactInfoLabel.Size = new Size(0x1d6, 40);
            this.contactInfoLabel.TabIndex = 0xf4;
            this.contactInfoLabel.Text = "Free users: The registration contac will be used when sending software updates.    \r\n Pro/Corp users: To provide a poper delivery 2 full name and 1 company name are requir" +
                "ed. \r\n";
            this.nameLabel.AutoSize = true;
            this.nameLabel.Font = new Font("Verdana", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.nameLabel.ForeColor = Color.FromArgb(0x80, 0x80, 0xff);
            this.nameLabel.Location = new Point(0x35, 0x1c1);
            this.nameLabel.Name = "label5";
            this.nameLabel.Size = new Size(0x2d, 13);
            this.nameLabel.TabIndex = 0xf5;
            this.nameLabel.Text = "Name:";
            this.companyLabel.AutoSize = true;
            this.companyLabel.Font = new Font("Verdana", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.companyLabel.ForeColor = Color.FromArgb(0x80, 0x80, 0xff);
            this.companyLabel.Location = new Point(0x35, 0x1d9);
            this.companyLabel.Name = "label6";
            this.companyLabel.Size = new Size(0x43, 13);
            this.companyLabel.TabIndex = 0xf6;
            this.companyLabel.Text = "Company:";
            this.companyTextBox.BackColor = Color.White;
            this.companyTextBox.Font = new Font("Verdana", 8.25F);
            this.companyTextBox.Location = new Point(0x80, 0x1d7);
            this.companyTextBox.Name = "textBox_company";
            this.companyTextBox.Size = new Size(0x18e, 0x15);
            this.companyTextBox.TabIndex = 1;
            this.serialLabel.AutoSize = true;
            this.serialLabel.Font = new Font("Verdana", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.serialLabel.ForeColor = Color.FromArgb(0x80, 0x80, 0xff);
            this.serialLabel.Location = new Point(0x35, 0x1f1);
            this.serialLabel.Name = "label7";
            this.serialLabel.Size = new Size(0x2d, 13);
            this.serialLabel.TabIndex = 0xf8;
            this.serialLabel.Text = "Serial:";
            this.serialTextBox.BackColor = Color.White;
            this.serialTextBox.Font = new Font("Verdana", 8.25F);
            this.serialTextBox.Location = new Point(0x80, 0x1ef);
            this.serialTextBox.Name = "textBox_serial";
            this.serialTextBox.Size = new Size(0x18e, 0x15);
            this.serialTextBox.TabIndex = 2;
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.FlatStyle = FlatStyle.System;
            this.cancelButton.Location = new Point(0x1c6, 0x217);
            this.cancelButton.Name = "btnCancel";
            this.cancelButton.Size = new Size(0x48, 0x18);
            this.cancelButton.TabIndex = 4;
            this.cancelButton.Text = "Cancel";
            this.okButton.FlatStyle = FlatStyle.System;
            this.okButton.Location = new Point(0x165, 0x217);
            this.okButton.Name = "btnOK";
            this.okButton.Size = new Size(0x48, 0x18);
            this.okButton.TabIndex = 3;
            this.okButton.Text = "OK";
            this.okButton.Click += new EventHandler(this.OkButton_Click);
            this.ActivationPictureBox.Cursor = Cursors.Default;
            this.ActivationPictureBox.Image = (Image) resources.GetObject("pictureBox_tips.Image");
            this.ActivationPictureBox.Location = new Point(12, 0x12b);
            this.ActivationPictureBox.Name = "pictureBox_tips";
            this.ActivationPictureBox.Size = new Size(0x20, 0x20);
            this.ActivationPictureBox.TabIndex = 0xfc;
            this.ActivationPictureBox.TabStop = false;
            this.trialLabel.AutoSize = true;
            this.trialLabel.Font = new Font("Verdana", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.trialLabel.ForeColor = Color.LimeGreen;
            this.trialLabel.Location = new Point(0x35, 296);
            this.trialLabel.Name = "label8";
            this.trialLabel.Size = new Size(0x16a, 13);
            this.trialLabel.TabIndex = 0xfd;
            this.trialLabel.Text = "Free users: GARVETRA Pro can be tried for 4 days. Enjoy!";
            this.hostsFileLabel.Font = new Font("Verdana", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.hostsFileLabel.ForeColor = Color.LimeGreen;
            this.hostsFileLabel.Location = new Point(0x35, 0x139);
            this.hostsFileLabel.Name = "label9";
            this.hostsFileLabel.RightToLeft = RightToLeft.No;
            this.hostsFileLabel.Size = new Size(0x1d6, 0x1d);
            this.hostsFileLabel.TabIndex = 0xfe;
            this.hostsFileLabel.Text = "If you get a dialog asking you name you should edit the C:\\Windows\\system32\\drivers" +
                "\\etc\\hosts file and remove all wshareware hosts lines!";
            this.detailsPictureBox.Cursor = Cursors.Hand;
            this.detailsPictureBox.Image = (Image) resources.GetObject("pictureBox_ShowAcpiDetails.Image");
            this.detailsPictureBox.Location = new Point(0x19b, 0x15c);
            this.detailsPictureBox.Name = "pictureBox_ShowAcpiDetails";
            this.detailsPictureBox.Size = new Size(0x10, 0x10);
            this.detailsPictureBox.TabIndex = 0x100;
            this.detailsPictureBox.TabStop = false;
            this.detailsPictureBox.Click += new EventHandler(this.DetailsPictureBox_Click);
            this.detailsLabel.BackColor = Color.White;
            this.detailsLabel.Cursor = Cursors.Hand;
            this.detailsLabel.FlatStyle = FlatStyle.System;
            this.detailsLabel.Font = new Font("Verdana", 9F, FontStyle.Bold | FontStyle.Underline, GraphicsUnit.Point, 0);
            this.detailsLabel.ForeColor = Color.DarkTurquoise;
            this.detailsLabel.Location = new Point(0x1b3, 0x15a);
            this.detailsLabel.Name = "label_ShowAcpiDetails";
            this.detailsLabel.Size = new Size(80, 0x10);
            this.detailsLabel.TabIndex = 0xff;
            this.detailsLabel.Text = "Details";
            this.detailsLabel.Click += new EventHandler(this.DetailsLabel_Click);
            this.overviewTitleLabel.AutoSize = true;
            this.overviewTitleLabel.Font = new Font("Verdana", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.overviewTitleLabel.ForeColor = Color.Orange;
            this.overviewTitleLabel.Location = new Point(0x38, 0x84);
            this.overviewTitleLabel.Name = "label2";
            this.overviewTitleLabel.Size = new Size(0x4d, 13);
            this.overviewTitleLabel.TabIndex = 0x101;
            this.overviewTitleLabel.Text = "1. PROFILES";
            this.overviewTextLabel.Font = new Font("Verdana", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.overviewTextLabel.ForeColor = Color.FromArgb(0x80, 0x80, 0xff);
            this.overviewTextLabel.Location = new Point(0x49, 0x95);
            this.overviewTextLabel.Name = "label3";
            this.overviewTextLabel.Size = new Size(0x1c5, 40);
            this.overviewTextLabel.TabIndex = 0x102;
            this.overviewTextLabel.Text = "Easily create, manage and activate custom profiles. You can overclock your CPU or m" +
                "emory and also change the clockspeed of your CPU as you like.";
            this.profilesTitleLabel.AutoSize = true;
            this.profilesTitleLabel.Font = new Font("Verdana", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.profilesTitleLabel.ForeColor = Color.Orange;
            this.profilesTitleLabel.Location = new Point(0x38, 0x60);
            this.profilesTitleLabel.Name = "label10";
            this.profilesTitleLabel.Size = new Size(0x55, 13);
            this.profilesTitleLabel.TabIndex = 0x103;
            this.profilesTitleLabel.Text = "1. PROFILES";
            this.profilesTextLabel.Font = new Font("Verdana", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.profilesTextLabel.ForeColor = Color.FromArgb(0x80, 0x80, 0xff);
            this.profilesTextLabel.Location = new Point(0x49, 0x71);
            this.profilesTextLabel.Name = "label11";
            this.profilesTextLabel.Size = new Size(0x1c5, 13);
            this.profilesTextLabel.TabIndex = 260;
            this.profilesTextLabel.Text = "Easily create, manage and activate custom profiles.";
            this.resetTitleLabel.AutoSize = true;
            this.resetTitleLabel.Font = new Font("Verdana", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.resetTitleLabel.ForeColor = Color.Orange;
            this.resetTitleLabel.Location = new Point(0x38, 0xe7);
            this.resetTitleLabel.Name = "label12";
            this.resetTitleLabel.Size = new Size(0xb4, 13);
            this.resetTitleLabel.TabIndex = 0x105;
            this.resetTitleLabel.Text = "3. RESET ORIGINAL VALUES";
            this.resetTextLabel.Font = new Font("Verdana", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.resetTextLabel.ForeColor = Color.FromArgb(0x80, 0x80, 0xff);
            this.resetTextLabel.Location = new Point(0x49, 0xf8);
            this.resetTextLabel.Name = "label13";
            this.resetTextLabel.Size = new Size(0x1c5, 27);
            this.resetTextLabel.TabIndex = 0x106;
            this.resetTextLabel.Text = "If you buy GARVETRA Professional you will also support the GARVETRA Project and the future d" +
                "evelopment of GARVETRA.";
            this.quickSelectTitleLabel.AutoSize = true;
            this.quickSelectTitleLabel.Font = new Font("Verdana", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.quickSelectTitleLabel.ForeColor = Color.Orange;
            this.quickSelectTitleLabel.Location = new Point(0x38, 195);
            this.quickSelectTitleLabel.Name = "label14";
            this.quickSelectTitleLabel.Size = new Size(0x87, 13);
            this.quickSelectTitleLabel.TabIndex = 0x107;
            this.quickSelectTitleLabel.Text = "2. QUICK SELECT";
            this.quickSelectTextLabel.Font = new Font("Verdana", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.quickSelectTextLabel.ForeColor = Color.FromArgb(0x80, 0x80, 0xff);
            this.quickSelectTextLabel.Location = new Point(0x49, 0xd4);
            this.quickSelectTextLabel.Name = "label16";
            this.quickSelectTextLabel.Size = new Size(0x1c5, 13);
            this.quickSelectTextLabel.TabIndex = 0x108;
            this.quickSelectTextLabel.Text = "Easily select profile.";
            base.AutoScaleDimensions = new SizeF(6F, 13F);
            base.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            base.ClientSize = new Size(546, 598);
            base.Controls.Add(this.quickSelectTextLabel);
            base.Controls.Add(this.quickSelectTitleLabel);
            base.Controls.Add(this.resetTextLabel);
            base.Controls.Add(this.resetTitleLabel);
            base.Controls.Add(this.profilesTextLabel);
            base.Controls.Add(this.profilesTitleLabel);
            base.Controls.Add(this.overviewTextLabel);
            base.Controls.Add(this.overviewTitleLabel);
            base.Controls.Add(this.detailsPictureBox);
            base.Controls.Add(this.detailsLabel);
            base.Controls.Add(this.hostsFileLabel);
            base.Controls.Add(this.trialLabel);
            base.Controls.Add(this.ActivationPictureBox);
            base.Controls.Add(this.cancelButton);
            base.Controls.Add(this.okButton);
            base.Controls.Add(this.serialTextBox);
            base.Controls.Add(this.companyTextBox);
            base.Controls.Add(this.nameTextBox);
            base.Controls.Add(this.serialLabel);
            base.Controls.Add(this.companyLabel);
            base.Controls.Add(this.nameLabel);
            base.Controls.Add(this.contactInfoLabel);
            base.Controls.Add(this.CustomerPictureBox);
            base.Controls.Add(this.purchaseLabel);
            base.Controls.Add(this.InfoPictureBox);
            base.Controls.Add(this.instructionsLabel);
            base.Controls.Add(this.backgroundPictureBox);
            base.FormBorderStyle = FormBorderStyle.FixedSingle;
            base.MaximizeBox = false;
            base.Name = "RegistrationWindow";
            base.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Register to GARVETRA or try GARVETRA Professional";
            base.Load += new EventHandler(this.RegistrationForm_Load);
            ((ISupportInitialize) this.backgroundPictureBox).EndInit();
            ((ISupportInitialize) this.InfoPictureBox).EndInit();
            ((ISupportInitialize) this.CustomerPictureBox).EndInit();
            ((ISupportInitialize) this.ActivationPictureBox).EndInit();
            ((ISupportInitialize) this.detailsPictureBox).EndInit();
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        public void ShowMessage(string message)
        {
            MessageBox.Show(message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
        }

        /// <summary>
        /// Pre-fills name and company from the shared statics, but the serial box always starts
        /// empty.
        /// </summary>
        private void RegistrationForm_Load(object sender, EventArgs e)
        {
            this.nameTextBox.Text = SavedName;
            this.companyTextBox.Text = SavedCompany;
            this.serialTextBox.Text = "";
        }

        /// <summary>
        /// Runs validation, asks for confirmation, saves, and exits only if every step succeeds;
        /// any failure or Cancel leaves the dialog open. Trimming removes spaces only, so tabs or
        /// line breaks still count toward lengths.
        /// </summary>
        private void OkButton_Click(object sender, EventArgs e)
        {
            ushort status = 0;
            string name = this.nameTextBox.Text.Trim(new char[] { ' ' });
            string company = this.companyTextBox.Text.Trim(new char[] { ' ' });
            string serial = this.serialTextBox.Text.Trim(new char[] { ' ' });
            if (!this.ValidateInput(name, company, serial, ref status))
            {
                return;
            }
            DialogResult result = MessageBox.Show("The most of the servers are done.\r\n\r\nClick OK to accept and register as Cracker : )\nClick Cancel to correct your input data.\n\nClick OK to Get Help/Additional Information", this.Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
            if (result != DialogResult.OK)
            {
                return;
            }
            if (!LicenseManager.SaveLicense(name, company, serial))
            {
                this.ShowMessage("The registration could not be saved.");
                return;
            }
            this.mainForm.ExitApplication(true, true);
        }

        /// <summary>
        /// Checks run in order and stop at the first failure. The name must be 5 to 50 characters
        /// after trimming, for example "  Al  " becomes "Al" and is too short. The company may be
        /// empty but not over 50, and the serial is checked last.
        /// </summary>
        private bool ValidateInput(string name, string company, string serial, ref ushort status)
        {
            if (name.Length < 5)
            {
                this.ShowMessage("The name is too short (minimum " + 5 + " character)");
                return false;
            }
            if (name.Length > 50)
            {
                this.ShowMessage("The name is too long (maximum " + 50 + " character)");
                return false;
            }
            if (company.Length > 50)
            {
                this.ShowMessage("The company name is too long (maximum " + 50 + " character)");
                return false;
            }
            if (!this.IsSerialValid(serial))
            {
                this.ShowMessage("The serial number is not valid.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Expects 51 characters: four groups of 12 hex digits separated by dashes at indexes 12,
        /// 25 and 38, which decode to exactly the 24 bytes of data.
        /// </summary>
        private bool IsSerialValid(string serial)
        {
            byte[] data = new byte[0x18];
            bool valid = false;
            if (serial.Length != 0x33)
            {
                return false;
            }
            if (serial.Substring(12, 1) != "-" || serial.Substring(25, 1) != "-" || serial.Substring(0x26, 1) != "-")
            {
                return false;
            }
            try
            {
                int count = 0;
                int position = 0;
                // Reads two hex digits per byte and steps over each dash, so positions 0, 2 … 10,
                // then 13 … 23, 26 … 36 and 39 … 49 fill bytes 0 to 23; a non-hex pair throws and
                // the catch leaves valid false.
                while (position < (serial.Length - 1))
                {
                    if ((position == 12) || (position == 25) || (position == 0x26))
                    {
                        position++;
                    }
                    string pair = serial.Substring(position, 2);
                    data[count] = byte.Parse(pair, NumberStyles.HexNumber);
                    count++;
                    position += 2;
                }
                // The low four bits of byte 19 choose where the stored checksum sits, from 0 to
                // 15. For example, 0x2B gives index 11, so bytes 11 and 12 hold it, little-endian,
                // and are refilled from bytes 22 and 23 before the first 22 bytes are checksummed.
                // Byte 19 itself is never overwritten because index + 1 is at most 16.
                int index = data[19] & 15;
                byte low = data[index];
                byte high = data[index + 1];
                data[index] = data[data.Length - 2];
                data[index + 1] = data[data.Length - 1];
                ushort stored = (ushort) (low | (high << 8));
                ushort computed = AlertHelper.ComputeSerialChecksum(ref data, data.Length - 2);
                if (stored == computed)
                {
                    valid = true;
                }
            }
            catch
            {
            }
            return valid;
        }

        private void DetailsLabel_Click(object sender, EventArgs e)
        {
            this.ShowHelp();
        }

        private void DetailsPictureBox_Click(object sender, EventArgs e)
        {
            this.ShowHelp();
        }

        /// <summary>
        /// The relative path resolves against the current working directory, and a failed launch is
        /// ignored.
        /// </summary>
        private void ShowHelp()
        {
            try
            {
                Process.Start(".\\helpres\\main.html");
            }
            catch
            {
            }
        }
    }
}
