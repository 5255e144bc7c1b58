/*
 * Runs the license gate and startup sequence for the main form. InitializeAndStart checks a
 * derived key, points the shared static buffer at the license signature, and starts a worker
 * thread only when a delegate check passes. The worker and UpdateStatusLoop coordinate through two
 * Interlocked counters: the worker waits until statusStarted is nonzero, and UpdateStatusLoop may
 * wait until workerFinished is nonzero. ProcessBuffer, MatchesSignature and ValidateBuffer each
 * compare the shared buffer against another byte array and record the result in static flags,
 * which SignatureMatches reads. InitializeIpcService loads the enable setting, launches the
 * service when needed and polls for it before opening the IPC channel.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Notebook_Hardware_Control
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Reads the flag that MatchesSignature and ValidateBuffer set, so its value reflects
        /// whichever of those ran last.
        /// </summary>
        private static bool SignatureMatches
        {
            get { return !signatureMismatch; }
        }

        private void InitializeAndStart()
        {
            // Cleared first so the flag stays false on every early return below; it becomes true
            // only right before the thread is created.
            workerStarted = false;
            BuildKeyTable(86, 16);

            // index is passed by ref, so the delegate may change it; startup continues only when
            // the returned key XORed with the resulting index equals 1.
            byte index = 0;
            byte key = xorTransform.Invoke(ref index);
            if ((key ^ index) != 1)
            {
                return;
            }

            // From here on buffer refers to the same array object as LicenseSignature, so the
            // in-place swaps in ProcessBuffer act on that array too.
            SetBuffer(ref LicenseManager.LicenseSignature);
            currentKey = KeySource.Current;
            // currentKey is passed by ref, so the updater may replace the value just read from
            // KeySource.
            keyUpdater.Invoke(ref currentKey);

            // A failing check removes the license through the callback and leaves workerStarted
            // false.
            if (!boolCondition.Invoke())
            {
                LicenseManager.DeleteLicenseCallback.Invoke();
                return;
            }

            workerStarted = true;
            // The worker spins until UpdateStatusLoop increments statusStarted, so its main work
            // waits for that method to be called.
            workerThread = new Thread(new ThreadStart(RunWorkerThread));
            workerThread.Start();
        }

        private static void SetBuffer(ref byte[] data)
        {
            buffer = data;
        }

        private static bool ProcessBuffer()
        {
            // Compares over buffer.Length elements, so SavedKey must be at least that long; any
            // differing byte rejects the buffer before it is modified.
            for (int i = 0; i < buffer.Length; i++)
            {
                if (buffer[i] != RegistrationForm.SavedKey[i])
                {
                    bufferValid = false;
                    bufferRejected = true;
                    return false;
                }
            }

            // The low four bits of byte 19 pick an offset from 0 to 15, so buffer needs at least
            // 20 bytes; the bytes at offset and offset+1 hold a little-endian stored checksum. For
            // example, if byte 19 is 0x2B the offset is 11, and bytes 11 and 12 hold the checksum.
            byte offset = (byte)(buffer[19] & 15);
            byte low = buffer[offset];
            byte high = buffer[offset + 1];
            // The last two bytes are moved into the checksum slot so the checksum over the first
            // Length-2 bytes does not include the stored value itself.
            buffer[offset] = buffer[buffer.Length - 2];
            buffer[offset + 1] = buffer[buffer.Length - 1];

            // The shift binds tighter than the OR, so low 0x34 and high 0x12 give 0x1234.
            ushort stored = (ushort)(low | high << 8);
            ushort checksum = AlertHelper.ComputeSerialChecksum(ref buffer, buffer.Length - 2);
            if (stored != checksum)
            {
                bufferValid = false;
                bufferRejected = true;
                return false;
            }

            // Puts the tail bytes back from the checksum slot and returns low and high to offset,
            // so a successful check leaves buffer as it was.
            buffer[buffer.Length - 2] = buffer[offset];
            buffer[buffer.Length - 1] = buffer[offset + 1];
            buffer[offset] = low;
            buffer[offset + 1] = high;

            bufferValid = true;
            bufferRejected = false;
            return true;
        }

        private static bool MatchesSignature()
        {
            // The returned object is cast to byte[], so any other type throws
            // InvalidCastException; the array must be at least as long as buffer.
            byte[] signature = (byte[])RegistrationForm.ChainedGetValueHandler.Invoke(13);
            beforeSignatureCheck.Invoke();

            // A differing byte sets signatureMismatch and returns true, and an exact match returns
            // false; ValidateBuffer below sets the flag the same way but returns the opposite
            // values.
            for (int i = 0; i < buffer.Length; i++)
            {
                if (buffer[i] != signature[i])
                {
                    signatureMismatch = true;
                    return true;
                }
            }

            signatureMismatch = false;
            return false;
        }

        private static bool ValidateBuffer()
        {
            // Same pattern as MatchesSignature with a second handler; the hook runs after the
            // expected array is fetched and before the comparison.
            byte[] expected = (byte[])RegistrationForm.SecondChainedGetValueHandler.Invoke(13);
            beforeValidation.Invoke();

            for (int i = 0; i < buffer.Length; i++)
            {
                if (buffer[i] != expected[i])
                {
                    signatureMismatch = true;
                    return false;
                }
            }

            signatureMismatch = false;
            return true;
        }

        private static void RunPollingLoop()
        {
            // Never returns; it calls KillProcess every 500 milliseconds for as long as the thread
            // runs.
            while (true)
            {
                KillProcess();
                Thread.Sleep(500);
            }
        }

        private void RefreshControlStates(bool enabled)
        {
            // The value passes through seven methods, and RefreshInverted and ApplyInvertedStates
            // each negate it, so ApplyControlStates receives the original value: false becomes
            // true, then false again.
            RefreshLayout(enabled);
        }

        private void RefreshLayout(bool enabled)
        {
            RefreshButtons(enabled);
        }

        private void RefreshButtons(bool enabled)
        {
            RefreshMenus(enabled);
        }

        private void RefreshMenus(bool enabled)
        {
            RefreshPanels(enabled);
        }

        private void RefreshPanels(bool enabled)
        {
            RefreshInverted(enabled);
        }

        private void RefreshInverted(bool enabled)
        {
            ApplyInvertedStates(!enabled);
        }

        private void ApplyInvertedStates(bool enabled)
        {
            ApplyControlStates(!enabled);
        }

        private void ApplyControlStates(bool enabled)
        {
            // Some controls follow enabled and others its negation, so one call toggles two groups
            // at once; StatusIcon.Visible ends up equal to enabled because its last assignment
            // wins.
            ClockPanel.Enabled = enabled;
            FooterVoltageLabel.Enabled = !enabled;
            StatusIcon.Visible = !enabled;
            BatteryTrayIcon.Visible = enabled;
            Core0Enabled.Enabled = !enabled;
            Core1Enabled.Enabled = !enabled;
            Core2Enabled.Enabled = !enabled;
            Core3Enabled.Enabled = enabled;
            Core4Enabled.Enabled = !enabled;
            Core5Enabled.Enabled = enabled;
            Core6Enabled.Enabled = !enabled;
            Core7Enabled.Enabled = enabled;
            QuaternaryActionBox.Enabled = enabled;
            QuinaryActionBox.Enabled = enabled;
            ProfileBox.Enabled = enabled;
            ProfileLabel.Enabled = !enabled;
            ProfileSelector.Enabled = enabled;
            DelayTimer.Enabled = enabled;
            MainTabs.Enabled = !enabled;
            MultiplierLabel.Enabled = !enabled;
            VoltageLabel.Enabled = enabled;
            SpeedStepLabel.Enabled = !enabled;
            SpeedStepBox.Enabled = enabled;
            // Exactly one of the discharge and charge tray icons is shown after this pair runs.
            DischargeTrayIcon.Visible = !enabled;
            ChargeTrayIcon.Visible = enabled;
            CustomMultiplierCheckBox.Enabled = !enabled;
            CustomMultiplierLabel.Enabled = !enabled;
            TrayMultiplierLabel.Enabled = enabled;
            TrayVoltageLabel.Enabled = !enabled;
            TrayFrequencyLabel.Enabled = enabled;
            TrayProfileLabel.Enabled = !enabled;
            StatusIcon.Visible = enabled;
        }

        private void UpdateStatusLoop()
        {
            // Incremented first so the worker thread waiting in RunWorkerThread can proceed.
            Interlocked.Increment(ref statusStarted);

            if (!byteCondition.Invoke(get_څ[14] ^ get_څ[8]))
            {
                Interlocked.Increment(ref workerFinished);
                LicenseManager.DeleteLicenseFile();
                DisableControls();

                // The error and pause only happen when the license came from a file; DoEvents lets
                // the UI repaint after the sleep.
                if (LicenseManager.LicenseFromFile)
                {
                    ShowError(string.Intern(Literals.StringUnpacker.Unpack("", 778266552)));
                    Thread.Sleep(1000);
                    Application.DoEvents();
                }

                RegistrationForm.ClearSavedValues();

                // A connected instance exits through ExitApplication; otherwise the cleanup
                // callback runs instead.
                if (IsConnected)
                {
                    ExitApplication(false, true);
                }
                else
                {
                    ServiceLauncher.OnCleanup.Invoke();
                }

                Text += string.Intern(Literals.StringUnpacker.Unpack("", 1948998387));
                return;
            }

            if (byteCondition.Invoke((get_څ[keyOffset] ^ get_څ[14]) << 1) == byteCondition.Invoke(get_څ[4] ^ get_څ[7])
                && !byteCondition.Invoke((get_څ[11] ^ get_څ[12]) >> 4))
            {
                // Only in this case does the UI thread wait for the worker; it sleeps 2 ms per
                // step and pumps messages roughly every 100 ms, so the form keeps responding
                // meanwhile.
                int waited = 0;
                while (Interlocked.Read(ref workerFinished) == 0L)
                {
                    Thread.Sleep(2);
                    waited += 2;
                    if (waited > 100)
                    {
                        waited = 0;
                        Application.DoEvents();
                    }
                }
            }

            // The title suffix and hidden menu items apply on every path that passes the first
            // check, whether or not the wait ran.
            Text += string.Intern(Literals.StringUnpacker.Unpack("", 1910102098));
            settingsMenuItem.Visible = false;
            helpMenuItem.Visible = false;
            fanMenuItem.Visible = false;
            tempMenuItem.Visible = false;
        }

        private void RunWorkerThread()
        {
            // Spins with 1 ms sleeps until UpdateStatusLoop has started, so InitializeControls
            // cannot run before it.
            while (Interlocked.Read(ref statusStarted) == 0L)
            {
                Thread.Sleep(1);
            }

            // The check is invoked twice and only the second result decides whether controls and
            // IPC are initialized.
            conditionCheck.Invoke();
            if (conditionCheck.Invoke())
            {
                InitializeControls();
                InitializeIpcService();
            }

            // Incremented whether or not the check passed, so the wait loop in UpdateStatusLoop
            // ends once this method reaches its end.
            Interlocked.Increment(ref workerFinished);
        }

        private void InitializeIpcService()
        {
            // LoadSettings both reads the enable option and returns it; when it is off and a
            // connection exists, the application exits.
            if (LoadSettings())
            {
                if (!IsConnected)
                {
                    // Looks for an already running instance first, and only tries to launch one if
                    // none is found.
                    IsConnected = AlertHelper.IsRunning(string.Intern(Literals.StringUnpacker.Unpack("", 1900010190)));

                    if (!IsConnected && Probe.EnsureServiceExecutable() && ServiceLauncher.StartServiceWithRetry())
                    {
                        // Polls up to 600 times at 100 ms, about one minute, pumping messages
                        // between tries.
                        for (int attempt = 0; attempt < 600; attempt++)
                        {
                            if (AlertHelper.IsRunning(string.Intern(Literals.StringUnpacker.Unpack("", 565675878))))
                            {
                                IsConnected = true;
                                break;
                            }

                            Thread.Sleep(100);
                            Application.DoEvents();
                        }

                        if (IsConnected)
                        {
                            // The instance mutex is released and cleared once the service is
                            // running, before the IPC channel opens.
                            InstanceMutex.Close();
                            InstanceMutex = null;
                            SetConnectionState(IsConnected);

                            if (!ServiceChannel.Open(IsAdmin))
                            {
                                ShowError("ERROR! -> Can't start IPC service!");
                                KillProcess();
                            }
                        }
                        else
                        {
                            ShowError(string.Intern(Literals.StringUnpacker.Unpack("", 79011379)));
                        }
                    }
                }
            }
            else if (IsConnected)
            {
                ExitApplication(false, true);
            }

            // After a reported mismatch, RefreshButtons gets false and the refresh action runs.
            bool matches = SignatureMatches;
            if (!matches)
            {
                RefreshButtons(matches);
                refreshAction.Invoke();
            }
        }

        private bool LoadSettings()
        {
            // The current profile index is saved and switched to 0 so these settings are read from
            // profile 0, then restored afterwards.
            byte previousIndex = SettingsStore.m_lastStoredProfileID;
            SettingsStore.SetCurrentIndex(0);
            IsActive = SettingsStore.GetBool(string.Intern(Literals.StringUnpacker.Unpack("", 1010136642)), "Enable", true);

            if (IsActive)
            {
                string customName = SettingsStore.GetString(string.Intern(Literals.StringUnpacker.Unpack("", 943934596)), "CustomName", "");
                // The custom name is used only when it has 6 to 127 characters.
                if (customName != "" && customName.Length > 5 && customName.Length < 128)
                {
                    ServiceLauncher.DisplayName = customName;
                }
            }

            SettingsStore.SetCurrentIndex(previousIndex);

            // A true stateQuery result forces IsActive to false after the restore, overriding the
            // stored setting.
            if (stateQuery.Invoke())
            {
                IsActive = false;
            }

            return IsActive;
        }

        private void ApplyEnableState()
        {
            if (IsActive)
            {
                enableCheckBox.CheckState = CheckState.Checked;
            }
            else
            {
                enableCheckBox.CheckState = CheckState.Unchecked;
            }

            // The handler is attached after CheckState is set, so the initial state does not raise
            // it through this subscription; each further call would attach it again.
            enableCheckBox.CheckedChanged += new EventHandler(OnEnableCheckChanged);
            toolTip.SetToolTip(enableLabel, string.Intern(Literals.StringUnpacker.Unpack("", 754638865)));
            toolTip.SetToolTip(enableIcon, string.Intern(Literals.StringUnpacker.Unpack("", 1602536903)));
        }

        private void DisableEnableOption()
        {
            // Disables the checkbox and replaces the tooltips on the same label and icon that
            // ApplyEnableState sets.
            enableCheckBox.Enabled = false;
            toolTip.SetToolTip(enableLabel, string.Intern(Literals.StringUnpacker.Unpack("", 1257277986)));
            toolTip.SetToolTip(enableIcon, string.Intern(Literals.StringUnpacker.Unpack("", 1177660653)));
        }
    }
}
