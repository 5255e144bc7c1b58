/*
 * Loads the saved profile list from SettingsStore, keeps the tray menu and the four profile combo
 * boxes in step with it, and follows the power state to pick the active profile.
 * InitializeControls reads the profiles, or writes a single default profile if none are usable. It
 * then calls RebuildProfileMenu, which fills the menus, shows the AC or battery profile and calls
 * ApplySelectedProfile to point SettingsStore at that profile's stored number. Writes that belong
 * to the shared index 0 save m_lastStoredProfileID first and restore it afterwards, so the active
 * profile index is left unchanged.
 */
using System;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Notebook_Hardware_Control
{
	public partial class MainForm : Form
	{
		/// <summary>
		/// Asks for confirmation, writes the new "Enable" value under index 0 and exits the
		/// application. If the user cancels, the checkbox is set back to its previous state.
		/// </summary>
		private void OnEnableCheckChanged(object sender, EventArgs e)
		{
			bool ready = activeCheck();
			if (!indexCheck(get_څ[15] + get_څ[4]) || !ready)
			{
				RefreshMenus(ready);
				resetAction();
			}
			if (enableCheckBox.CheckState == CheckState.Checked)
			{
				DialogResult dialogResult = MessageBox.Show(Resources.Text12, Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
				if (dialogResult == DialogResult.OK)
				{
					IsActive = true;
					byte b = SettingsStore.m_lastStoredProfileID;
					SettingsStore.SetCurrentIndex(0);
					SettingsStore.SetString(Resources.RegKey4, "Enable", Resources.Text9);
					SettingsStore.SetCurrentIndex(b);
					ExitApplication(true, true);
				}
				else
				{
					// Setting CheckState raises CheckedChanged again, so the handler is detached
					// while the box is reverted; otherwise the revert would show the opposite
					// prompt.
					enableCheckBox.CheckedChanged -= new EventHandler(OnEnableCheckChanged);
					enableCheckBox.CheckState = CheckState.Unchecked;
					enableCheckBox.CheckedChanged += new EventHandler(OnEnableCheckChanged);
				}
			}
			else
			{
				DialogResult dialogResult2 = MessageBox.Show(Resources.Text11, Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
				if (dialogResult2 == DialogResult.OK)
				{
					IsActive = false;
					byte b2 = SettingsStore.m_lastStoredProfileID;
					SettingsStore.SetCurrentIndex(0);
					SettingsStore.SetString(Resources.RegKey4, "Enable", "0");
					SettingsStore.SetCurrentIndex(b2);
					ExitApplication(true, true);
				}
				else
				{
					enableCheckBox.CheckedChanged -= new EventHandler(OnEnableCheckChanged);
					enableCheckBox.CheckState = CheckState.Checked;
					enableCheckBox.CheckedChanged += new EventHandler(OnEnableCheckChanged);
				}
			}
		}

		private void InitializeControls()
		{
			if (!byteCondition(get_څ[7] >> 3))
			{
				RefreshInverted(false);
				refreshAction2();
				return;
			}
			SettingsStore.SetCurrentIndex(0);
			ProfileEditorForm.ProfileCount = 0;
			// Reads names in slot order and stops at the first missing name or one outside 4 to 35
			// characters. Any later slots are ignored, so ProfileCount is the length of the valid
			// prefix.
			for (int cached = 0; cached < ن; cached++)
			{
				string text = SettingsStore.GetString(Resources.RegKey5, "Name" + cached, "");
				if (text == "" || text.Length < 4 || text.Length > 35)
				{
					break;
				}
				ProfileEditorForm.ProfileNames[cached] = text;
				ProfileEditorForm.ProfileIconIds[cached] = SettingsStore.GetByte(Resources.RegKey2, "Number" + cached, 1, 1, ن);
				ProfileEditorForm.SavedIconIds[cached] = SettingsStore.GetByte(Resources.RegKey3, "Icon" + cached, 1, 0, 9);
				ProfileEditorForm.ProfileCount++;
			}
			// True means no profile number repeats; a repeat or an empty list falls through to
			// rebuilding a single default profile.
			bool unique = HasDuplicateProfiles();
			if (unique && ProfileEditorForm.ProfileCount != 0)
			{
				ProfileEditorForm.ReservedByteA = SettingsStore.GetByte(Resources.RegKey2, "Number0", 0, 0, (byte)(ProfileEditorForm.ProfileCount - 1));
				ProfileEditorForm.ReservedByteB = SettingsStore.GetByte(Resources.RegKey3, "Icon0", 0, 0, (byte)(ProfileEditorForm.ProfileCount - 1));
			}
			else
			{
				if (!unique)
				{
					for (int cached = 0; cached < ن; cached++)
					{
						SettingsStore.RemoveKey(Resources.RegKey7);
					}
				}
				SettingsStore.SetString(Resources.RegKey5, "Name0", "Default Profile");
				SettingsStore.SetString(Resources.RegKey2, "Number0", string.Empty);
				SettingsStore.SetString(Resources.RegKey3, "Icon0", Resources.Text);
				SettingsStore.SetString(Resources.RegKey4, "24Hour", "0");
				SettingsStore.SetString(Resources.RegKey4, "NumberNumLock", "0");
				ProfileEditorForm.ProfileIconIds[0] = 1;
				ProfileEditorForm.ProfileNames[0] = "Default Profile";
				ProfileEditorForm.SavedIconIds[0] = 1;
				ProfileEditorForm.ReservedByteA = 0;
				ProfileEditorForm.ReservedByteB = 0;
				ProfileEditorForm.ProfileCount = 1;
			}
			// The event handlers are attached only after this first rebuild, which is why
			// RebuildProfileMenu(true) skips detaching and reattaching them.
			RebuildProfileMenu(true);
			byte b = SettingsStore.m_lastStoredProfileID;
			SettingsStore.SetCurrentIndex(0);
			LoadDetectionSettings();
			LoadIdleSettings();
			SettingsStore.SetCurrentIndex(b);
			PositionComboBox.SelectedIndexChanged += new EventHandler(OnProfileSelectionChanged);
			ModeComboBox.SelectedIndexChanged += new EventHandler(OnModeSelectionChanged);
			resetButton.Click += new EventHandler(ConfigureProfiles);
			firstIconBox.Click += new EventHandler(SaveProfileSlot);
			profileIconA.Click += new EventHandler(SaveModeSlot);
			applyLabel.Click += new EventHandler(PromptIdleTime);
			idleCheckBox.CheckedChanged += new EventHandler(OnIdleEnabledChanged);
			IdleComboBox.SelectedIndexChanged += new EventHandler(OnIdleIndexChanged);
			idleIconBox.Click += new EventHandler(SaveIdleSlot);
			autoStartCheck.CheckedChanged += new EventHandler(SaveDetectionSettings);
			DetectionComboBox.SelectedIndexChanged += new EventHandler(OnIconIndexChanged);
			detectionIconBox.Click += new EventHandler(SaveDetectionSlot);
			toolTip.SetToolTip(firstSwitchBox, Resources.Text1);
			toolTip.SetToolTip(secondSwitchBox, Resources.Text2);
			toolTip.SetToolTip(secondActiveMarker, Resources.Text3);
			toolTip.SetToolTip(firstActiveMarker, Resources.Text4);
		}

		/// <summary>
		/// Counts, for each profile, how many entries share its ProfileIconIds value, including
		/// itself, so a count above 1 is a repeat. For example, ids {1,2,1} reach a count of 2 at
		/// i=0, num=2 and return false. A count of zero profiles returns true.
		/// </summary>
		private bool HasDuplicateProfiles()
		{
			for (int i = 0; i < ProfileEditorForm.ProfileCount; i++)
			{
				byte b = 0;
				for (int num = 0; num < ProfileEditorForm.ProfileCount; num++)
				{
					if (ProfileEditorForm.ProfileIconIds[i] == ProfileEditorForm.ProfileIconIds[num])
					{
						b++;
					}
					if (b > 1)
					{
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Greys out or hides the profile controls, sets the store to index 1, and replaces the
		/// switch tooltips and the main label text.
		/// </summary>
		private void DisableControls()
		{
			PositionComboBox.Enabled = false;
			ModeComboBox.Enabled = false;
			firstActiveMarker.Visible = false;
			secondActiveMarker.Visible = false;
			resetButton.Enabled = false;
			profileLabel11.Enabled = false;
			profileLabel10.Enabled = false;
			idleCheckBox.Enabled = false;
			profileNameLabel.Enabled = false;
			applyLabel.Enabled = false;
			IdleComboBox.Enabled = false;
			idleIconBox.Visible = false;
			autoStartCheck.Enabled = false;
			autoStartLabel.Enabled = false;
			DetectionComboBox.Enabled = false;
			detectionIconBox.Visible = false;
			applyButton.Enabled = false;
			SettingsStore.SetCurrentIndex(1);
			toolTip.SetToolTip(firstSwitchBox, Resources.Text21);
			toolTip.SetToolTip(secondSwitchBox, Resources.Text22);
			profileLabel4.Visible = false;
			profileLabel5.Visible = false;
			profileLabel6.Visible = false;
			profileLabel7.Visible = false;
			profileLabel1.Visible = false;
			profileLabel2.Visible = false;
			profileLabel3.Visible = false;
			profileLabel9.Visible = false;
			profileLabel8.Text = Resources.Text7;
		}

		/// <summary>
		/// Pass false on later rebuilds so the selection handlers are detached while the lists are
		/// cleared and refilled, and then reattached; this keeps the programmatic SelectedIndex
		/// changes below from acting as user choices.
		/// </summary>
		private void RebuildProfileMenu(bool initial)
		{
			if (!initial)
			{
				PositionComboBox.SelectedIndexChanged -= new EventHandler(OnProfileSelectionChanged);
				ModeComboBox.SelectedIndexChanged -= new EventHandler(OnModeSelectionChanged);
				IdleComboBox.SelectedIndexChanged -= new EventHandler(OnIdleIndexChanged);
				DetectionComboBox.SelectedIndexChanged -= new EventHandler(OnIconIndexChanged);
			}
			PositionComboBox.Items.Clear();
			ModeComboBox.Items.Clear();
			IdleComboBox.Items.Clear();
			DetectionComboBox.Items.Clear();
			// Removes the old profile items at position ڣ until ڦ reaches zero. The insert loop
			// then raises ڦ back to ProfileCount.
			while (ڦ > 0)
			{
				ڦ--;
				TrayMenu.Items[ڣ].Click -= new EventHandler(OnProfileMenuItemClick);
				TrayMenu.Items.RemoveAt(ڣ);
			}
			int index = 0;
			// Inserts tray items at ڣ from the last profile to the first, so each insert pushes
			// the later ones down. With three profiles, inserting 2, then 1, then 0 gives the
			// order 0,1,2, matching the combo boxes, which are filled in ascending order through
			// index.
			for (int i = ProfileEditorForm.ProfileCount - 1; i >= 0; i--)
			{
				ڦ++;
				TrayMenu.Items.Insert(ڣ, new ToolStripMenuItem(ProfileEditorForm.ProfileNames[i], ProfileEditorForm.LoadIconBitmap(ProfileEditorForm.SavedIconIds[i]), OnProfileMenuItemClick));
				PositionComboBox.Items.Add(ProfileEditorForm.ProfileNames[index]);
				ModeComboBox.Items.Add(ProfileEditorForm.ProfileNames[index]);
				IdleComboBox.Items.Add(ProfileEditorForm.ProfileNames[index]);
				DetectionComboBox.Items.Add(ProfileEditorForm.ProfileNames[index]);
				index++;
			}
			PositionComboBox.SelectedIndex = ProfileEditorForm.ReservedByteA;
			ModeComboBox.SelectedIndex = ProfileEditorForm.ReservedByteB;
			firstIconBox.Image = ProfileEditorForm.LoadIconBitmap(ProfileEditorForm.SavedIconIds[ProfileEditorForm.ReservedByteA]);
			profileIconA.Image = ProfileEditorForm.LoadIconBitmap(ProfileEditorForm.SavedIconIds[ProfileEditorForm.ReservedByteB]);
			if (BatteryMonitor.OnAcPower)
			{
				ShowFirstProfile();
			}
			else
			{
				ShowSecondProfile();
			}
			ApplySelectedProfile();
			// A stored idle or detection index can point past a shortened list; it is reset to 0
			// and saved, so the SelectedIndex assignment stays in range.
			if (ProfileEditorForm.ReservedByteC >= ProfileEditorForm.ProfileCount)
			{
				ProfileEditorForm.ReservedByteC = 0;
				SettingsStore.SetByte(Resources.RegKey6, "Index", ProfileEditorForm.ReservedByteC);
			}
			IdleComboBox.SelectedIndex = ProfileEditorForm.ReservedByteC;
			if (ProfileEditorForm.ReservedByteD >= ProfileEditorForm.ProfileCount)
			{
				ProfileEditorForm.ReservedByteD = 0;
				SettingsStore.SetByte("Process3Ddetection", "Index", ProfileEditorForm.ReservedByteD);
			}
			DetectionComboBox.SelectedIndex = ProfileEditorForm.ReservedByteD;
			if (!initial)
			{
				PositionComboBox.SelectedIndexChanged += new EventHandler(OnProfileSelectionChanged);
				ModeComboBox.SelectedIndexChanged += new EventHandler(OnModeSelectionChanged);
				IdleComboBox.SelectedIndexChanged += new EventHandler(OnIdleIndexChanged);
				DetectionComboBox.SelectedIndexChanged += new EventHandler(OnIconIndexChanged);
			}
		}

		/// <summary>
		/// Shows the AC profile (ReservedByteA). The Interlocked.Exchange sets ModeChanged to 1
		/// atomically, so other threads see the flag.
		/// </summary>
		private void ShowFirstProfile()
		{
			Interlocked.Exchange(ref BatteryOverlayController.SharedState.ModeChanged, 1L);
			firstActiveMarker.Visible = true;
			secondActiveMarker.Visible = false;
			CheckProfileMenuItem(ProfileEditorForm.ReservedByteA);
			SetLabelsText(PositionComboBox.Items[ProfileEditorForm.ReservedByteA].ToString());
		}

		/// <summary>
		/// Battery counterpart of ShowFirstProfile, using ReservedByteB and ModeComboBox.
		/// </summary>
		private void ShowSecondProfile()
		{
			Interlocked.Exchange(ref BatteryOverlayController.SharedState.ModeChanged, 1L);
			firstActiveMarker.Visible = false;
			secondActiveMarker.Visible = true;
			CheckProfileMenuItem(ProfileEditorForm.ReservedByteB);
			SetLabelsText(ModeComboBox.Items[ProfileEditorForm.ReservedByteB].ToString());
		}

		private void SetLabelsText(string text)
		{
			profileLabel10.Text = text;
			profileLabel4.Text = text;
			profileLabel5.Text = text;
			profileLabel6.Text = text;
			profileLabel7.Text = text;
			profileLabel1.Text = text;
			profileLabel2.Text = text;
			profileLabel3.Text = text;
			profileLabel9.Text = text;
			profileLabel8.Text = text;
		}

		/// <summary>
		/// Picks the list position from the power state, then switches the store to that profile's
		/// stored number rather than its position. For example, ReservedByteA = 2 with
		/// ProfileIconIds[2] = 5 calls SetCurrentIndex(5).
		/// </summary>
		private void ApplySelectedProfile()
		{
			if (BatteryMonitor.OnAcPower)
			{
				ڧ = ProfileEditorForm.ReservedByteA;
			}
			else
			{
				ڧ = ProfileEditorForm.ReservedByteB;
			}
			SettingsStore.SetCurrentIndex(ProfileEditorForm.ProfileIconIds[ڧ]);
		}

		/// <summary>
		/// Finds the clicked item's offset among the ڦ items starting at ڣ. It then selects that
		/// offset in the AC or battery combo box, whose own handler applies the change. If nothing
		/// matches, i stays 0 and the first profile is selected.
		/// </summary>
		private void OnProfileMenuItemClick(object sender, EventArgs e)
		{
			int i = 0;
			int num = 0;
			while (true)
			{
				if (num >= ڦ)
				{
					if (BatteryMonitor.OnAcPower)
					{
						PositionComboBox.SelectedIndex = i;
					}
					else
					{
						ModeComboBox.SelectedIndex = i;
					}
					break;
				}
				if (TrayMenu.Items[ڣ + num] != sender)
				{
					num++;
					continue;
				}
				i = num;
				num++;
			}
		}

		/// <summary>
		/// Checks only the item at the given offset and unchecks the rest. An index outside 0 to
		/// ڦ-1 leaves every item unchecked. The cast holds because RebuildProfileMenu inserts only
		/// ToolStripMenuItem objects at these positions.
		/// </summary>
		private void CheckProfileMenuItem(int index)
		{
			int num = 0;
			while (true)
			{
				if (num >= ڦ)
				{
					break;
				}
				if (num == index)
				{
					((ToolStripMenuItem)TrayMenu.Items[ڣ + num]).Checked = true;
				}
				else
				{
					((ToolStripMenuItem)TrayMenu.Items[ڣ + num]).Checked = false;
				}
				num++;
			}
		}
	}
}
