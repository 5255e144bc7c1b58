/*
 * Handles the main form's option and helper UI: toolbar icon hover images, modal dialogs, help and
 * external processes, a brightness highlight on picture boxes, and the show-all switch that trims
 * or restores the tab set. Hover handlers keep a state per icon (1 after enter, 2 after leave), so
 * each transition loads one bitmap. FlashPictureBox and RestorePictureBox share pendingPictureBox,
 * savedBitmap and two Interlocked flags: a flash keeps a copy of a box's image and brightens the
 * shown image, and a restore puts the copy back. InitializeTabPages must run before
 * ApplyTabVisibility, because every later rebuild of the tab set uses the allTabPages snapshot it
 * takes. The show-all flag lives in IsDirty and is persisted through SettingsStore at index 0.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;
using System.Threading;
using System.Management;

namespace Notebook_Hardware_Control
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Switches the monitoring graph layer on or off and sets the toggle button's image and
        /// tooltip to match the new state.
        /// </summary>
        private void UpdateGraphToggleImage(bool show)
        {
            if (show)
            {
                SensorGraphOverlay.ShowDesktopLayer = true;
                SecondaryToggleButton.BackgroundImage = new Bitmap(ResourceType, Literals.StringUnpacker.Unpack("", 153124941));
                toolTip.SetToolTip(SecondaryToggleButton, "Hide the monitoring graph");
            }
            else
            {
                SensorGraphOverlay.ShowDesktopLayer = false;
                SecondaryToggleButton.BackgroundImage = new Bitmap(ResourceType, Literals.StringUnpacker.Unpack("", 940414015));
                toolTip.SetToolTip(SecondaryToggleButton, "Show the monitoring graph");
            }
            // Both branches end here, so every toggle requests a reset. Setting the elapsed count
            // to the refresh interval leaves the overlay's counter at a full interval rather than
            // partway through one.
            SensorGraphOverlay.RequestReset = true;
            SensorGraphOverlay.ElapsedTicks = SensorGraphOverlay.RefreshIntervalMs;
        }

        private void FirstDialogMenuClick(object sender, EventArgs e)
        {
            ShowFirstDialog();
        }

        private void FirstDialogButtonClick(object sender, EventArgs e)
        {
            ShowFirstDialog();
        }

        /// <summary>
        /// The menu item and the button both route here, so the two entry points always behave the
        /// same.
        /// </summary>
        private void ShowFirstDialog()
        {
            AboutForm about = new AboutForm();
            // ShowDialog blocks until the dialog closes. Dispose is then called explicitly because
            // a modal form is not disposed when it closes.
            about.ShowDialog(this);
            about.Dispose();
            // Runs only after the dialog is closed and disposed.
            ReapplyWorkingSet();
        }

        private void SecondDialogMenuClick(object sender, EventArgs e)
        {
            ShowSecondDialog();
        }

        private void SecondDialogButtonClick(object sender, EventArgs e)
        {
            ShowSecondDialog();
        }

        private void ShowSecondDialog()
        {
            Access_Reports access_reports = new Access_Reports();
            access_reports.ShowDialog(this);
            access_reports.Dispose();
            ReapplyWorkingSet();
        }

        /// <summary>
        /// The dialogOpen flag ignores a second click while the registration dialog is still open,
        /// so the form is never shown twice at once.
        /// </summary>
        private void ThirdDialogClick(object sender, EventArgs e)
        {
            if (dialogOpen)
            {
                return;
            }
            dialogOpen = true;
            RegistrationForm licence = new RegistrationForm();
            licence.ShowDialog(this);
            licence.Dispose();
            // The window is activated again after closing only when ConfirmDialogs is set.
            if (ConfirmDialogs)
            {
                AlertHelper.ActivateWindow(this);
            }
            // The flag is cleared only on the normal path after the dialog returns.
            dialogOpen = false;
        }

        private void OpenHelpFile(object sender, EventArgs e)
        {
            try
            {
                // The help file is expected next to the application. The empty catch hides any
                // failure to start it, such as a missing file.
                Process.Start(AppDirectory + "\\AboutGARVETRA.chm");
            }
            catch { }
        }

        private void OpenVoltageHelpClick(object sender, System.EventArgs e)
        {
            ShowVoltageHelp();
        }

        /// <summary>
        /// Picks a help topic by CPU family. Families other than these three open nothing.
        /// Exceptions thrown by Help_CPU are swallowed here.
        /// </summary>
        private void ShowVoltageHelp()
        {
            try
            {
                switch (CpuControl.Family)
                {
                    case CpuControl.CpuFamily.Sonoma:
                        Help_CPU("Voltage_Sonoma.htm");
                        break;
                    case CpuControl.CpuFamily.Dothan:
                        Help_CPU("Voltage_Dothan.htm");
                        break;
                    case CpuControl.CpuFamily.Banias:
                        Help_CPU("Voltage_Banias.htm");
                        break;
                }
            }
            catch { }
        }

        private void Help_CPU (string section)
        {
            // hh.exe with the ms-its: form "file::/topic" opens one topic inside the compiled help
            // file. For example, "Voltage_Dothan.htm" becomes
            // ms-its:<AppDirectory>\AboutGARVETRA.chm::/Voltage_Dothan.htm. This method has no
            // catch of its own, so callers must handle failures.
            Process.Start("hh.exe", "ms-its:" + AppDirectory + "\\AboutGARVETRA.chm" + "::/" + section);
        }

        /// <summary>
        /// Loads the hover image only when moving into state 1. Repeated enter events then do not
        /// create a new bitmap each time. Every icon pair below follows this pattern.
        /// </summary>
        private void GraphIconMouseEnter(object sender, MouseEventArgs e)
        {
            if (graphIconState != 1)
            {
                graphIconState = 1;
                GraphIcon.BackgroundImage = new Bitmap(ResourceType, "CloseButton1");
            }
        }

        /// <summary>
        /// State 2 marks the pointer as outside. The check stops repeated leave events from
        /// reloading the same image.
        /// </summary>
        private void GraphIconMouseLeave(object sender, EventArgs e)
        {
            if (graphIconState != 2)
            {
                graphIconState = 2;
                GraphIcon.BackgroundImage = new Bitmap(ResourceType, "CloseButton2");
            }
        }

        private void ViewIconMouseEnter(object sender, MouseEventArgs e)
        {
            if (viewIconState != 1)
            {
                viewIconState = 1;
                ViewIcon.BackgroundImage = new Bitmap(ResourceType, "InfoButton1");
            }
        }

        private void ViewIconMouseLeave(object sender, EventArgs e)
        {
            if (viewIconState != 2)
            {
                viewIconState = 2;
                ViewIcon.BackgroundImage = new Bitmap(ResourceType, "InfoButton2");
            }
        }

        private void ZoomIconMouseEnter(object sender, MouseEventArgs e)
        {
            if (zoomIconState != 1)
            {
                zoomIconState = 1;
                ZoomIcon.BackgroundImage = new Bitmap(ResourceType, "ReportsButton1");
            }
        }

        private void ZoomIconMouseLeave(object sender, EventArgs e)
        {
            if (zoomIconState != 2)
            {
                zoomIconState = 2;
                ZoomIcon.BackgroundImage = new Bitmap(ResourceType, "ReportsButton2");
            }
        }

        private void ExportIconMouseEnter(object sender, MouseEventArgs e)
        {
            if (exportIconState != 1)
            {
                exportIconState = 1;
                ExportIcon.BackgroundImage = new Bitmap(ResourceType, "LicenceButton1");
            }
        }

        private void ExportIconMouseLeave(object sender, EventArgs e)
        {
            if (exportIconState != 2)
            {
                exportIconState = 2;
                ExportIcon.BackgroundImage = new Bitmap(ResourceType, "LicenceButton2");
            }
        }

        /// <summary>
        /// Same enter/leave pattern as the other icons, with its state kept in the field shown.
        /// </summary>
        private void PrintIconMouseEnter(object sender, MouseEventArgs e)
        {
            if (ۮ != 1)
            {
                ۮ = 1;
                PrintIcon.BackgroundImage = new Bitmap(ResourceType, "MinimizeButton1");
            }
        }

        private void PrintIconMouseLeave(object sender, EventArgs e)
        {
            if (ۮ != 2)
            {
                ۮ = 2;
                PrintIcon.BackgroundImage = new Bitmap(ResourceType, "MinimizeButton2");
            }
        }

        /// <summary>
        /// Same enter/leave pattern as the other icons, with its state kept in the field shown.
        /// </summary>
        private void SaveIconMouseEnter(object sender, MouseEventArgs e)
        {
            if (ۯ != 1)
            {
                ۯ = 1;
                SaveIcon.BackgroundImage = new Bitmap(ResourceType, "HelpButton1");
            }
        }

        private void SaveIconMouseLeave(object sender, EventArgs e)
        {
            if (ۯ != 2)
            {
                ۯ = 2;
                SaveIcon.BackgroundImage = new Bitmap(ResourceType, "HelpButton2");
            }
        }

        private void RefreshIconMouseEnter(object sender, MouseEventArgs e)
        {
            if (refreshIconState != 1)
            {
                refreshIconState = 1;
                RefreshIcon.BackgroundImage = new Bitmap(ResourceType, Literals.StringUnpacker.Unpack("", 257922151));
            }
        }

        private void RefreshIconMouseLeave(object sender, EventArgs e)
        {
            if (refreshIconState != 2)
            {
                refreshIconState = 2;
                RefreshIcon.BackgroundImage = new Bitmap(ResourceType, Literals.StringUnpacker.Unpack("", 1780253382));
            }
        }

        private void HelpIconMouseEnter(object sender, MouseEventArgs e)
        {
            if (helpIconState != 1)
            {
                helpIconState = 1;
                HelpIcon.BackgroundImage = new Bitmap(ResourceType, Literals.StringUnpacker.Unpack("", 1180302037));
            }
        }

        private void HelpIconMouseLeave(object sender, EventArgs e)
        {
            if (helpIconState != 2)
            {
                helpIconState = 2;
                HelpIcon.BackgroundImage = new Bitmap(ResourceType, Literals.StringUnpacker.Unpack("", 117713338));
            }
        }

        private void SettingsIconMouseEnter(object sender, MouseEventArgs e)
        {
            if (settingsIconState != 1)
            {
                settingsIconState = 1;
                SettingsIcon.BackgroundImage = new Bitmap(ResourceType, Literals.StringUnpacker.Unpack("", 2127674956));
            }
        }

        private void SettingsIconMouseLeave(object sender, EventArgs e)
        {
            if (settingsIconState != 2)
            {
                settingsIconState = 2;
                SettingsIcon.BackgroundImage = new Bitmap(ResourceType, Literals.StringUnpacker.Unpack("", 689436303));
            }
        }

        private void LogIconMouseEnter(object sender, MouseEventArgs e)
        {
            if (logIconState != 1)
            {
                logIconState = 1;
                LogIcon.BackgroundImage = new Bitmap(ResourceType, Literals.StringUnpacker.Unpack("", 548564668));
            }
        }

        private void LogIconMouseLeave(object sender, EventArgs e)
        {
            if (logIconState != 2)
            {
                logIconState = 2;
                LogIcon.BackgroundImage = new Bitmap(ResourceType, Literals.StringUnpacker.Unpack("", 2057867702));
            }
        }

        private void OpenSupportSite(object sender, EventArgs e)
        {
            // The empty catch means a failure to open the browser is silently ignored.
            try
            {
                Process.Start("http://support.example/hello.html");
            }
            catch { }
        }

        /// <summary>
        /// Every action box's leave handler restores whichever box was last highlighted, not
        /// necessarily the sender.
        /// </summary>
        private void PrimaryActionLeave(object sender, EventArgs e)
        {
            RestorePictureBox();
        }

        /// <summary>
        /// Each enter handler highlights its own box. The quaternary and quinary boxes pass a
        /// different amount field from the other four.
        /// </summary>
        private void PrimaryActionEnter(object sender, MouseEventArgs e)
        {
            FlashPictureBox(PrimaryActionBox, ط);
        }

        private void SecondaryActionLeave(object sender, EventArgs e)
        {
            RestorePictureBox();
        }

        private void SecondaryActionEnter(object sender, MouseEventArgs e)
        {
            FlashPictureBox(SecondaryActionBox, ط);
        }

        private void TertiaryActionLeave(object sender, EventArgs e)
        {
            RestorePictureBox();
        }

        private void TertiaryActionEnter(object sender, MouseEventArgs e)
        {
            FlashPictureBox(TertiaryActionBox, ط);
        }

        private void QuaternaryActionLeave(object sender, EventArgs e)
        {
            RestorePictureBox();
        }

        private void QuaternaryActionEnter(object sender, MouseEventArgs e)
        {
            FlashPictureBox(QuaternaryActionBox, ه);
        }

        private void QuinaryActionLeave(object sender, EventArgs e)
        {
            RestorePictureBox();
        }

        private void QuinaryActionEnter(object sender, MouseEventArgs e)
        {
            FlashPictureBox(QuinaryActionBox, ه);
        }

        private void SenaryActionLeave(object sender, EventArgs e)
        {
            RestorePictureBox();
        }

        private void SenaryActionEnter(object sender, MouseEventArgs e)
        {
            FlashPictureBox(SenaryActionBox, ط);
        }

        /// <summary>
        /// Highlights one picture box by brightening its image in place, after keeping a copy for
        /// RestorePictureBox. Precondition: picturebox.Image must be a non-null Bitmap, because it
        /// is cloned and then cast.
        /// </summary>
        private void FlashPictureBox(PictureBox picturebox, int amount)
        {
            // While another flash is in progress, a new one is ignored rather than queued.
            if (System.Threading.Interlocked.Read(ref refreshBusy) != 0)
            {
                return;
            }
            // Entering the box that is already highlighted does nothing, so brightness is not
            // applied twice.
            if (picturebox == pendingPictureBox)
            {
                return;
            }
            // Any earlier highlight is undone first, so at most one box is brightened at a time.
            RestorePictureBox();
            System.Threading.Interlocked.Exchange(ref refreshBusy, 1);
            // Update paints any pending invalid region at once, and Refresh invalidates and
            // repaints, so the box is fully drawn before its image is copied.
            picturebox.Update();
            picturebox.Refresh();
            picturebox.Update();
            picturebox.Refresh();
            pendingPictureBox = picturebox;
            // The clone is taken before AdjustBrightness changes the box's image, so savedBitmap
            // holds the unbrightened pixels.
            savedBitmap = new Bitmap((Image)picturebox.Image.Clone());
            BitmapAdjuster.AdjustBrightness((Bitmap)picturebox.Image, amount);
            picturebox.Invalidate();
            picturebox.Update();
            picturebox.Refresh();
            // Marks that a saved copy exists. RestorePictureBox checks this flag before touching
            // pendingPictureBox.
            System.Threading.Interlocked.Exchange(ref imageSwapped, 1);
            System.Threading.Interlocked.Exchange(ref refreshBusy, 0);
        }

        /// <summary>
        /// Does nothing unless a flash has completed. Otherwise it shows the saved copy again and
        /// clears both the pending box and the copy, so the next flash starts clean.
        /// </summary>
        private void RestorePictureBox()
        {
            if (System.Threading.Interlocked.Read(ref imageSwapped) != 0)
            {
                pendingPictureBox.Image = savedBitmap;
                pendingPictureBox = null;
                savedBitmap = null;
                System.Threading.Interlocked.Exchange(ref imageSwapped, 0);
            }
        }

        /// <summary>
        /// Starts regedit from the system directory. Its argument string joins the system directory
        /// path with two unpacked pieces.
        /// </summary>
        private void OpenSystemTool (object sender, EventArgs e)
        {
            string regedit = Environment.SystemDirectory + "\\" + "regedit.exe";
            string param = Environment.SystemDirectory + Literals.StringUnpacker.Unpack("", 1347008041) + Environment.SystemDirectory + Literals.StringUnpacker.Unpack("", 652895444);
            Process process = Process.Start(regedit, param);
        }

        /// <summary>
        /// Passes nulls because ToggleShowAllOptions ignores its sender and event arguments.
        /// </summary>
        private void ToggleShowAllOptionsClick(object sender, EventArgs e)
        {
            ToggleShowAllOptions(null, null);
        }

        /// <summary>
        /// Flips the show-all flag, updates the toggle's icon and label, and rebuilds the tabs
        /// without jumping to the first page.
        /// </summary>
        private void ToggleShowAllOptions(object sender, EventArgs e)
        {
            IsDirty = !IsDirty;
            UpdateShowAllToggle();
            ApplyTabVisibility(IsDirty, false);
            // The flag is always written under store index 0. The previous index is saved and
            // restored so the active profile selection is unchanged.
            byte index = SettingsStore.m_lastStoredProfileID;
            SettingsStore.SetCurrentIndex(0);
            SettingsStore.SetBool("UserInterface", "ShowAllOptions", IsDirty);
            SettingsStore.SetCurrentIndex(index);
        }

        /// <summary>
        /// Copies every tab page into allTabPages before any are removed. This keeps the full set
        /// available for later rebuilds.
        /// </summary>
        private void InitializeTabPages()
        {
            allTabPages = new System.Windows.Forms.TabPage[MainTabs.TabPages.Count];
            for(int index = 0; index < MainTabs.TabPages.Count; index ++)
            {
                allTabPages[index] = MainTabs.TabPages[index];
            }
            byte current = SettingsStore.m_lastStoredProfileID;
            SettingsStore.SetCurrentIndex(0);
            // Reads under index 0, matching where ToggleShowAllOptions writes, and defaults to
            // false (reduced view) when no value is stored.
            IsDirty = SettingsStore.GetBool("UserInterface", "ShowAllOptions", false);
            SettingsStore.SetCurrentIndex(current);
            UpdateShowAllToggle();
            // Passing true selects the first tab on startup.
            ApplyTabVisibility(IsDirty, true);
        }

        private void UpdateShowAllToggle ()
        {
            if (IsDirty)
            {
                showAllIcon.Image = new Bitmap(ResourceType, "HideAllButton");
                showAllLabel.Text = "Hide all GARVETRA options and settings";
            }
            else
            {
                showAllIcon.Image = new Bitmap(ResourceType, "ShowAllButton");
                showAllLabel.Text = "Show all GARVETRA options and settings";
            }
            toolTip.SetToolTip(showAllIcon, showAllLabel.Text);
        }

        /// <summary>
        /// Rebuilds the tab set only when it is not already in the requested state, so repeated
        /// calls are cheap. The control is hidden during Clear and Add so the intermediate states
        /// are not drawn.
        /// </summary>
        private void ApplyTabVisibility (bool show, bool set_index)
        {
            if (show)
            {
                if (MainTabs.TabPages.Count != allTabPages.Length)
                {
                    MainTabs.Visible = false;
                    MainTabs.TabPages.Clear();
                    MainTabs.TabPages.AddRange(allTabPages);
                    MainTabs.Refresh();
                    MainTabs.Visible = true;
                    if (set_index)
                    {
                        MainTabs.SelectedIndex = 0;
                    }
                    else
                    {
                        // Index 8 in the full set is allTabPages[8], the same page as index 2 in
                        // the reduced set. A toggle that is not from startup therefore keeps that
                        // page selected in both views.
                        MainTabs.SelectedIndex = 8;
                    }
                }
            }
            else
            {
                if (MainTabs.TabPages.Count == allTabPages.Length)
                {
                    MainTabs.Visible = false;
                    MainTabs.TabPages.Clear();
                    // The reduced view keeps four pages in order: 0, 7, 8 and 9. This needs at
                    // least ten pages in allTabPages.
                    MainTabs.TabPages.Add(allTabPages[0]);
                    MainTabs.TabPages.Add(allTabPages[7]);
                    MainTabs.TabPages.Add(allTabPages[8]);
                    MainTabs.TabPages.Add(allTabPages[9]);
                    MainTabs.Refresh();
                    MainTabs.Visible = true;
                    if (set_index)
                    {
                        MainTabs.SelectedIndex = 0;
                    }
                    else
                    {
                        // Position 2 here holds allTabPages[8], the page selected by the full
                        // view's index 8.
                        MainTabs.SelectedIndex = 2;
                    }
                }
            }
        }

        /// <summary>
        /// Releases the designer's component container when disposing from code, then lets the base
        /// form release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
