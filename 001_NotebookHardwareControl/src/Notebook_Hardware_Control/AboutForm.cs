/*
 * Shows a fixed-size dialog with a banner, a clickable logo, two labels, an OK button and an
 * update-check button. The logo swaps its background bitmap when the mouse moves over it and when
 * it leaves. Both bitmaps are loaded from resources found relative to MainForm.ResourceType.
 * Clicking the logo starts a target through the shell. The update button runs the main form's
 * CheckForUpdate on a new thread, away from the UI thread.
 */
using System;
using System.Management ;
using System.Drawing ;
using System.Drawing.Imaging ;
using System.Windows.Forms ;
using Microsoft.Win32 ;
using System.Diagnostics ;
using System.Threading ;

 

namespace Notebook_Hardware_Control
{ 
    public class AboutForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Captured once when the dialog is constructed, so CheckUpdatesButton_Click uses whatever
        /// instance MainForm.Instance held at that moment.
        /// </summary>
        private MainForm mainForm = MainForm.Instance;
        private System.Windows.Forms.Button okButton; 
        public System.Windows.Forms.PictureBox LogoPictureBox;
        private System.Windows.Forms.Label infoLabel;
        private System.Windows.Forms.Label dateLabel;
        private System.Windows.Forms.Button checkUpdatesButton ;
        private System.Windows.Forms.Panel mainPanel;
        private System.Windows.Forms.PictureBox bannerPictureBox;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        public AboutForm()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            Icon = new System.Drawing.Icon(MainForm.ResourceType, Literals.StringUnpacker.Unpack("", 1861961312));
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AboutForm));
            this.okButton = new System.Windows.Forms.Button();
            this.LogoPictureBox = new System.Windows.Forms.PictureBox();
            this.infoLabel = new System.Windows.Forms.Label();
            this.dateLabel = new System.Windows.Forms.Label();
            this.checkUpdatesButton = new System.Windows.Forms.Button();
            this.mainPanel = new System.Windows.Forms.Panel();
            this.bannerPictureBox = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.LogoPictureBox)).BeginInit();
            this.mainPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.bannerPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // btnOK
            // 
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.okButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.okButton.Location = new System.Drawing.Point(180, 200);
            this.okButton.Name = "btnOK";
            this.okButton.Size = new System.Drawing.Size(64, 24);
            this.okButton.TabIndex = 1;
            this.okButton.Text = "OK";
            // 
            // pictureBox2
            // 
            this.LogoPictureBox.BackColor = System.Drawing.Color.White;
            this.LogoPictureBox.BackgroundImage = ((System.Drawing.Image)(resources.GetObject(Literals.StringUnpacker.Unpack("", 329546425))));
            this.LogoPictureBox.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.LogoPictureBox.Cursor = System.Windows.Forms.Cursors.Hand;
            this.LogoPictureBox.Location = new System.Drawing.Point(50, 108);
            this.LogoPictureBox.Name = Literals.StringUnpacker.Unpack("", 1843415975);
            this.LogoPictureBox.Size = new System.Drawing.Size(131, 17);
            this.LogoPictureBox.TabIndex = 2;
            this.LogoPictureBox.TabStop = false;
            this.LogoPictureBox.MouseLeave += new System.EventHandler(this.LogoPictureBox_MouseLeave);
            this.LogoPictureBox.Click += new System.EventHandler(this.LogoPictureBox_Click);
            this.LogoPictureBox.MouseMove += new System.Windows.Forms.MouseEventHandler(this.LogoPictureBox_MouseMove);
            // 
            // label1
            // 
            this.infoLabel.BackColor = System.Drawing.Color.White;
            this.infoLabel.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.infoLabel.ForeColor = System.Drawing.Color.Black;
            this.infoLabel.Location = new System.Drawing.Point(29, 145);
            this.infoLabel.Name = "label1";
            this.infoLabel.Size = new System.Drawing.Size(216, 16);
            this.infoLabel.TabIndex = 3;
            this.infoLabel.Text = Literals.StringUnpacker.Unpack("", 2139049206);
            this.infoLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // label2
            // 
            this.dateLabel.BackColor = System.Drawing.Color.White;
            this.dateLabel.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.dateLabel.ForeColor = System.Drawing.Color.Black;
            this.dateLabel.Location = new System.Drawing.Point(149, 163);
            this.dateLabel.Name = "label2";
            this.dateLabel.Size = new System.Drawing.Size(96, 16);
            this.dateLabel.TabIndex = 4;
            this.dateLabel.Text = "04 May 2007";
            this.dateLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // button_checkupdates
            // 
            this.checkUpdatesButton.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.checkUpdatesButton.Location = new System.Drawing.Point(8, 200);
            this.checkUpdatesButton.Name = "button_checkupdates";
            this.checkUpdatesButton.Size = new System.Drawing.Size(112, 23);
            this.checkUpdatesButton.TabIndex = 5;
            this.checkUpdatesButton.Text = "check for updates";
            this.checkUpdatesButton.Click += new System.EventHandler(this.CheckUpdatesButton_Click);
            // 
            // panel1
            // 
            this.mainPanel.BackColor = System.Drawing.Color.White;
            this.mainPanel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.mainPanel.Controls.Add(this.bannerPictureBox);
            this.mainPanel.Location = new System.Drawing.Point(0, 0);
            this.mainPanel.Name = "panel1";
            this.mainPanel.Size = new System.Drawing.Size(254, 190);
            this.mainPanel.TabIndex = 6;
            // 
            // pictureBox1
            // 
            this.bannerPictureBox.BackColor = System.Drawing.Color.White;
            this.bannerPictureBox.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("pictureBox1.BackgroundImage")));
            this.bannerPictureBox.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.bannerPictureBox.Location = new System.Drawing.Point(0, 0);
            this.bannerPictureBox.Name = "pictureBox1";
            this.bannerPictureBox.Size = new System.Drawing.Size(250, 172);
            this.bannerPictureBox.TabIndex = 1;
            this.bannerPictureBox.TabStop = false;
            // 
            // info
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(253, 234);
            this.Controls.Add(this.checkUpdatesButton);
            this.Controls.Add(this.dateLabel);
            this.Controls.Add(this.infoLabel);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.LogoPictureBox);
            this.Controls.Add(this.mainPanel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "info";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = Literals.StringUnpacker.Unpack("", 1034617035);
            ((System.ComponentModel.ISupportInitialize)(this.LogoPictureBox)).EndInit();
            this.mainPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.bannerPictureBox)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion
        private void LogoPictureBox_Click(object sender, System.EventArgs e)
        {
            try
            {
                // Any failure to start the process, such as a missing handler, is swallowed, so a
                // click never raises an exception out of the handler.
                System.Diagnostics.Process.Start(Literals.StringUnpacker.Unpack("", 2095521974));
            }
            catch
            {

            }

        }

        private void LogoPictureBox_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            this.LogoPictureBox.BackgroundImage = new Bitmap(MainForm.ResourceType, Literals.StringUnpacker.Unpack("", 2076522179));
        }

        private void LogoPictureBox_MouseLeave(object sender, System.EventArgs e)
        {
            this.LogoPictureBox.BackgroundImage = new Bitmap(MainForm.ResourceType, Literals.StringUnpacker.Unpack("", 384384450));
        }

        private void CheckUpdatesButton_Click(object sender, System.EventArgs e)
        {
            // The thread is a foreground thread that is neither tracked nor joined here, so the
            // check keeps running after this dialog closes and can keep the process alive until it
            // ends.
            Thread thread1 = new Thread(new ThreadStart(this.mainForm.CheckForUpdate));
            thread1.Start();
        }
    }
}
