/*
 * Reads and changes the processor throttle policy of the active Windows power scheme, and keeps
 * the power-policy registry keys of the current user and the .DEFAULT hive in step. CanWritePolicy
 * sets directAccess, and every later read, write and activate call branches on it. When
 * directAccess is true, the native power API is called directly. Otherwise the request goes
 * through ServiceChannel's shared view: take the semaphore, clear the result slot at offset 3084,
 * write the arguments, send a command code, read the reply, then release the semaphore. Initialize
 * must run before the other calls, and ApplyProcessorPolicy is the entry point that loads,
 * adjusts, writes and activates the policy.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms.VisualStyles;
using System.Management;

using Microsoft.Win32;
using Interop;

namespace Notebook_Hardware_Control
{
    public class PowerPolicy
    {
        //Power Scheme or Power Policy stuff

        public static bool Succeeded = false, Enabled = false;
        /// <summary>
        /// Set only by CanWritePolicy; until it runs, the field stays false and every other method
        /// takes the ServiceChannel path.
        /// </summary>
        private static bool directAccess = false;
        /// <summary>
        /// AcPolicyValue and DcPolicyValue are the DynamicThrottle values wanted on AC and on
        /// battery; ApplyProcessorPolicy copies them into processorPolicy before the final write.
        /// </summary>
        public static byte AcPolicyValue = 0;
        public static byte DcPolicyValue = 0;
        public static byte AcThrottleSetting = 0;
        public static byte DcThrottleSetting = 0;
        /// <summary>
        /// ActiveSchemeHandle is refreshed only when LoadProcessorPolicy is called with
        /// refreshScheme true; before that it keeps 0xffff, and that value is passed on as it
        /// stands.
        /// </summary>
        public static uint MaxSchemeIndex = 0xffff;
        public static uint ActiveSchemeHandle = 0xffff;
        /// <summary>
        /// Cached policy of the active scheme, filled by LoadProcessorPolicy and edited in place
        /// and written back by ApplyProcessorPolicy.
        /// </summary>
        public static NativePowerApi.ProcessorPowerPolicy processorPolicy;

        public static bool CanWritePolicy()
        {
            bool result = false;

            int previousCount = 0;

            // For an admin, directAccess is forced true even when the API reports the scheme is
            // not writable, so the result can be false while later calls still go direct.
            if (MainForm.IsAdmin)
            {
                directAccess = true;
                return NativePowerApi.CanUserWritePwrScheme();
            }

            directAccess = NativePowerApi.CanUserWritePwrScheme();
            if (directAccess)
            {
                return true;
            }

            // 0xffffffff is INFINITE, so the call blocks until the shared view is free; this
            // serializes every command that uses offsets 3084 and 3088.
            Kernel32.WaitForSingleObject(ServiceChannel.MemoryFreeSemaphore, 0xffffffff);

            // The result slot is cleared first, so a reply that leaves it untouched reads as
            // false.
            Marshal.WriteInt32(ServiceChannel.View, 3084, 0);

            // The reply is read only when SendCommand reports success; otherwise result stays
            // false.
            if (ServiceChannel.SendCommand(0x100))
            {
                result = Convert.ToBoolean(Marshal.ReadInt32(ServiceChannel.View, 3084));
            }

            // The semaphore is released whether or not the command succeeded, so the next caller
            // is not blocked.
            Kernel32.ReleaseSemaphore(ServiceChannel.MemoryFreeSemaphore, 1, out previousCount);
            return result;
        }
        public static bool GetActiveScheme(ref uint schemeIndex)
        {
            bool result = false;

            int previousCount = 0;

            if (directAccess)
            {
                return NativePowerApi.GetActivePwrScheme(ref schemeIndex);
            }

            Kernel32.WaitForSingleObject(ServiceChannel.MemoryFreeSemaphore, 0xffffffff);

            Marshal.WriteInt32(ServiceChannel.View, 3084, 0);

            if (ServiceChannel.SendCommand(0x101))
            {
                result = Convert.ToBoolean(Marshal.ReadInt32(ServiceChannel.View, 3084));

                if (result)
                {
                    // The scheme index comes back in the slot right after the result, at offset
                    // 3088, and is copied out only when the result is true.
                    schemeIndex = (uint)Marshal.ReadInt32(ServiceChannel.View, 3088);
                }
            }

            Kernel32.ReleaseSemaphore(ServiceChannel.MemoryFreeSemaphore, 1, out previousCount);
            return result;
        }
        public static bool ReadProcessorPolicy(uint schemeIndex, ref NativePowerApi.ProcessorPowerPolicy policy)
        {
            bool result = false;

            int previousCount = 0;

            if (directAccess)
            {
                return NativePowerApi.ReadProcessorPwrScheme(schemeIndex, ref policy);
            }

            Kernel32.WaitForSingleObject(ServiceChannel.MemoryFreeSemaphore, 0xffffffff);

            Marshal.WriteInt32(ServiceChannel.View, 3084, 0);
            // The scheme index argument goes in at 3088, the same slot GetActiveScheme reads its
            // answer from.
            Marshal.WriteInt32(ServiceChannel.View, 3088, (int)schemeIndex);

            if (ServiceChannel.SendCommand(0x102))
            {
                result = Convert.ToBoolean(Marshal.ReadInt32(ServiceChannel.View, 3084));

                if (result)
                {
                    // The policy structure is read from the start of the view, not from 3088.
                    policy = (NativePowerApi.ProcessorPowerPolicy)Marshal.PtrToStructure(ServiceChannel.View, typeof(NativePowerApi.ProcessorPowerPolicy));
                }
            }

            Kernel32.ReleaseSemaphore(ServiceChannel.MemoryFreeSemaphore, 1, out previousCount);
            return result;
        }
        public static bool WriteProcessorPolicy(uint schemeIndex, ref NativePowerApi.ProcessorPowerPolicy policy)
        {
            bool result = false;

            int previousCount = 0;

            if (directAccess)
            {
                return NativePowerApi.WriteProcessorPwrScheme(schemeIndex, ref policy);
            }

            Kernel32.WaitForSingleObject(ServiceChannel.MemoryFreeSemaphore, 0xffffffff);

            Marshal.WriteInt32(ServiceChannel.View, 3084, 0);
            Marshal.WriteInt32(ServiceChannel.View, 3088, (int)schemeIndex);
            // The policy is marshalled to the start of the view after the two integer slots are
            // set; the reply is read again from 3084.
            Marshal.StructureToPtr(policy, ServiceChannel.View, true);

            if (ServiceChannel.SendCommand(0x103))
            {
                result = Convert.ToBoolean(Marshal.ReadInt32(ServiceChannel.View, 3084));
            }

            Kernel32.ReleaseSemaphore(ServiceChannel.MemoryFreeSemaphore, 1, out previousCount);
            return result;
        }
        public static bool SetActiveScheme(uint schemeIndex)
        {
            bool result = false;

            int previousCount = 0;

            if (directAccess)
            {
                result = NativePowerApi.SetActivePwrScheme(schemeIndex, IntPtr.Zero, IntPtr.Zero);
            }
            else
            {
                Kernel32.WaitForSingleObject(ServiceChannel.MemoryFreeSemaphore, 0xffffffff);

                Marshal.WriteInt32(ServiceChannel.View, 3084, 0);
                Marshal.WriteInt32(ServiceChannel.View, 3088, (int)schemeIndex);

                if (ServiceChannel.SendCommand(0x104))
                {
                    result = Convert.ToBoolean(Marshal.ReadInt32(ServiceChannel.View, 3084));
                }

                Kernel32.ReleaseSemaphore(ServiceChannel.MemoryFreeSemaphore, 1, out previousCount);
            }

            // Runs on both paths, so the CurrentPowerPolicy registry value is synced between the
            // two hives after each activation attempt, even a failed one.
            RestoreActiveScheme();
            return result;
        }
        public static bool Initialize()
        {
            Succeeded = false;
            try
            {
                int osVersion = (int)OsDetector.CurrentOsVersion;
                // Only an OsDetector value of exactly 2 passes this check; any other value, or an
                // exception, leaves Succeeded false and skips the key copy.
                if (osVersion > 1 && osVersion < 3)
                {
                    Succeeded = CanWritePolicy();
                }
            }
            catch
            {
                Succeeded = false;
            }

            if (Succeeded)
            {
                // CopyPolicyKeys depends on the directAccess value that CanWritePolicy just set,
                // so this order must be kept.
                CopyPolicyKeys();
            }
            return Succeeded;
        }
        public static void CopyPolicyKeys()
        {
            RegistryKey targetKey = null, sourceKey = null;
            try
            {
                // On the ServiceChannel path, the user's PowerPolicies key is rebuilt from
                // .DEFAULT; on the direct path, .DEFAULT is rebuilt from the user's key.
                if (!directAccess)
                {
                    try
                    {
                        // A failed delete, for example when the key is missing, is ignored so the
                        // copy still goes onto a fresh key.
                        Registry.CurrentUser.DeleteSubKeyTree(@"Control Panel\PowerCfg\PowerPolicies");
                    }
                    catch { }

                    var defaultPolicies = Registry.Users.OpenSubKey(@".DEFAULT\Control Panel\PowerCfg\PowerPolicies");
                    var userPolicies = Registry.CurrentUser.CreateSubKey(@"Control Panel\PowerCfg\PowerPolicies");

                    // CopyKey merges recursively; since the target was just deleted, the result
                    // mirrors the source.
                    CopyKey(ref defaultPolicies, ref userPolicies);

                    defaultPolicies.Close();
                    userPolicies.Close();

                    // ClearUserSchemes drops non-numeric or negative scheme keys before
                    // RestoreActiveScheme copies CurrentPowerPolicy into the user hive and
                    // activates it.
                    ClearUserSchemes(); RestoreActiveScheme();

                    try
                    {
                        Registry.CurrentUser.DeleteSubKeyTree(@"Control Panel\PowerCfg\DefaultProcessorThrottle");
                    }
                    catch { }

                    var defaultThrottle = Registry.Users.OpenSubKey(@".DEFAULT\Control Panel\PowerCfg\DefaultProcessorThrottle");
                    var userThrottle = Registry.CurrentUser.CreateSubKey(@"Control Panel\PowerCfg\DefaultProcessorThrottle");

                    CopyKey(ref defaultThrottle, ref userThrottle);

                    userThrottle.Close();
                    defaultThrottle.Close();
                }
                else
                {
                    // The user's non-numeric scheme keys are removed first, so they are not copied
                    // into .DEFAULT below.
                    ClearUserSchemes();

                    try
                    {
                        Registry.Users.DeleteSubKeyTree(@".DEFAULT\Control Panel\PowerCfg\PowerPolicies");
                    }
                    catch { }

                    // OpenSubKey returns null for a missing key, and the resulting exception in
                    // CopyKey is swallowed by the outer catch, ending the rest of the copy.
                    sourceKey = Registry.CurrentUser.OpenSubKey(@"Control Panel\PowerCfg\PowerPolicies");
                    targetKey = Registry.Users.CreateSubKey(@".DEFAULT\Control Panel\PowerCfg\PowerPolicies");

                    CopyKey(ref sourceKey, ref targetKey);
                    sourceKey.Close();
                    targetKey.Close();

                    RestoreActiveScheme();

                    try
                    {
                        Registry.Users.DeleteSubKeyTree(@".DEFAULT\Control Panel\PowerCfg\DefaultProcessorThrottle");
                    }
                    catch { }

                    sourceKey = Registry.CurrentUser.OpenSubKey(@"Control Panel\PowerCfg\DefaultProcessorThrottle");
                    targetKey = Registry.Users.CreateSubKey(@".DEFAULT\Control Panel\PowerCfg\DefaultProcessorThrottle");

                    CopyKey(ref sourceKey, ref targetKey);
                    sourceKey.Close();
                    targetKey.Close();
                }
            }
            catch { }
        }
        /// <summary>
        /// Copies the CurrentPowerPolicy value from the user hive to .DEFAULT when directAccess is
        /// true, and the other way otherwise. Only the second path also activates the scheme.
        /// </summary>
        public static void RestoreActiveScheme()
        {
            RegistryKey sourceKey = null, targetKey = null;
            Object currentPolicy = null;
            uint schemeIndex = 0;
            try
            {
                if (directAccess)
                {
                    sourceKey = Registry.CurrentUser.OpenSubKey(@"Control Panel\PowerCfg");
                    currentPolicy = sourceKey.GetValue("CurrentPowerPolicy");
                    sourceKey.Close();

                    targetKey = Registry.Users.CreateSubKey(@".DEFAULT\Control Panel\PowerCfg");
                    targetKey.SetValue("CurrentPowerPolicy", currentPolicy);
                    targetKey.Close();
                }
                else
                {
                    sourceKey = Registry.Users.OpenSubKey(@".DEFAULT\Control Panel\PowerCfg");
                    currentPolicy = sourceKey.GetValue("CurrentPowerPolicy");
                    sourceKey.Close();

                    targetKey = Registry.CurrentUser.CreateSubKey(@"Control Panel\PowerCfg");
                    targetKey.SetValue("CurrentPowerPolicy", currentPolicy);
                    targetKey.Close();

                    try
                    {
                        // If the stored value cannot be converted to a uint, activation is skipped
                        // but the registry copy made above stays.
                        schemeIndex = Convert.ToUInt32(currentPolicy);
                        NativePowerApi.SetActivePwrScheme(schemeIndex, IntPtr.Zero, IntPtr.Zero);
                    }
                    catch { }
                }
            }
            catch { }
        }
        /// <summary>
        /// Copies all values first, then recurses depth-first into each subkey. Values of the same
        /// name are overwritten, and target entries missing from the source are left in place.
        /// </summary>
        private static void CopyKey(ref RegistryKey source, ref RegistryKey target)
        {
            string[] valueNames = source.GetValueNames();
            string[] subKeyNames;

            int keyIndex = 0, valueIndex = 0;

            for (valueIndex = 0; valueIndex < valueNames.Length; valueIndex++)
            {
                target.SetValue(valueNames[valueIndex], source.GetValue(valueNames[valueIndex]));
            }

            subKeyNames = source.GetSubKeyNames();

            for (keyIndex = 0; keyIndex < subKeyNames.Length; keyIndex++)
            {
                var sourceSubKey = source.OpenSubKey(subKeyNames[keyIndex]);
                var targetSubKey = target.CreateSubKey(subKeyNames[keyIndex]);

                CopyKey(ref sourceSubKey, ref targetSubKey);

                // Each subkey pair is closed before the next name is handled, so only one pair per
                // tree level is open at a time.
                sourceSubKey.Close();
                targetSubKey.Close();

                sourceSubKey = null;
                targetSubKey = null;
            }
        }
        /// <summary>
        /// Repeats DeleteSchemeKeys until a pass reports done, rereading the subkey names each
        /// time. After any deletion, Flush commits the change.
        /// </summary>
        private static void ClearUserSchemes()
        {
            bool done = false;
            bool deleted = false;
            RegistryKey policies = Registry.CurrentUser.CreateSubKey(@"Control Panel\PowerCfg\PowerPolicies");
            while (!done)
            {
                done = DeleteSchemeKeys(ref policies, ref deleted);

                if (deleted)
                {
                    policies.Flush();
                }
            }
            policies.Close();
        }
        /// <summary>
        /// A subkey is invalid when its name does not parse as an Int32 or parses as negative. For
        /// example, with names {"0","x"}, the first pass deletes "x" and returns false, and the
        /// second sees only "0" and returns true.
        /// </summary>
        private static bool DeleteSchemeKeys(ref RegistryKey key, ref bool deleted)
        {
            int number = 0;
            string[] subKeyNames;
            int index = 0;

            bool done = true;
            bool invalid = false;

            subKeyNames = key.GetSubKeyNames();

            for (index = 0; index < subKeyNames.Length; index++)
            {
                invalid = false;
                try
                {
                    number = Convert.ToInt32(subKeyNames[index]);

                    if (number < 0)
                    {
                        invalid = true;
                    }
                }
                catch
                {
                    invalid = true;
                }

                if (invalid)
                {
                    // Any invalid key forces another pass, unless its deletion throws: done is
                    // then set true, which ends the caller's loop.
                    done = false;

                    try
                    {
                        key.DeleteSubKeyTree(subKeyNames[index]);
                        deleted = true;
                    }
                    catch { done = true; }
                }
            }
            return done;
        }
        /// <summary>
        /// On failure this shows an error and calls KillProcess; the return false after that only
        /// matters if KillProcess returns.
        /// </summary>
        public static bool LoadProcessorPolicy(bool refreshScheme)
        {
            try
            {
                if (refreshScheme)
                {
                    // The return value is ignored, so a failed lookup leaves ActiveSchemeHandle
                    // unchanged.
                    GetActiveScheme(ref ActiveSchemeHandle);
                }

                if (ReadProcessorPolicy(ActiveSchemeHandle, ref processorPolicy))
                {
                    // CheckAcSwitch runs only after a successful read, so it sees the freshly
                    // loaded processorPolicy.
                    CpuPowerController.CheckAcSwitch();

                    return true;
                }
            }
            catch { }

            MainForm.ShowStaticError("ERROR! -> Read Processor Policy failed!");
            MainForm.KillProcess();
            return false;
        }
        public static void ApplyProcessorPolicy(bool refreshScheme)
        {
            bool resetThrottle = false;
            try
            {
                // change processor policie(s)
                if (LoadProcessorPolicy(refreshScheme))
                {
                    if (CpuPowerController.ChangePending)
                    {
                        // When one side is asked for 3, only the struct is changed here, with 0 on
                        // that side; the write at the end of the method commits it. Which side
                        // counts is chosen by BatteryMonitor.OnAcPower.
                        if (BatteryMonitor.OnAcPower && AcPolicyValue == 3)
                        {
                            processorPolicy.ProcessorPolicyAc.DynamicThrottle = 0;
                            processorPolicy.ProcessorPolicyDc.DynamicThrottle = DcPolicyValue;
                        }
                        else if (!BatteryMonitor.OnAcPower && DcPolicyValue == 3)
                        {
                            processorPolicy.ProcessorPolicyAc.DynamicThrottle = AcPolicyValue;
                            processorPolicy.ProcessorPolicyDc.DynamicThrottle = 0;
                        }
                        else
                        {
                            // When neither active side asks for 3, both sides are written as 3 and
                            // activated, then the struct is set back to the wanted values. For
                            // example, with Ac=1 and Dc=2 on AC, 3/3 is committed first and the
                            // final write stores 1/2.
                            processorPolicy.ProcessorPolicyAc.DynamicThrottle = 3;
                            processorPolicy.ProcessorPolicyDc.DynamicThrottle = 3;

                            if (WriteProcessorPolicy(ActiveSchemeHandle, ref processorPolicy))
                            {
                                SetActiveScheme(ActiveSchemeHandle);
                            }

                            processorPolicy.ProcessorPolicyAc.DynamicThrottle = AcPolicyValue;
                            processorPolicy.ProcessorPolicyDc.DynamicThrottle = DcPolicyValue;
                        }
                    }

                    // When ShouldSwitch is false, the struct always ends with the wanted values,
                    // but an extra 0/0 write may come first.
                    if (!CpuPowerController.ShouldSwitch)
                    {
                        resetThrottle = false;

                        if (BatteryMonitor.OnAcPower)
                        {
                            // A reset is needed only when the side picked by OnAcPower should
                            // be 3 but the stored policy holds 1 or 2; other values are written
                            // straight through.
                            if (AcPolicyValue == 3 && (processorPolicy.ProcessorPolicyAc.DynamicThrottle == 2 || processorPolicy.ProcessorPolicyAc.DynamicThrottle == 1))
                            {
                                resetThrottle = true;
                            }
                        }
                        else
                        {
                            if (DcPolicyValue == 3 && (processorPolicy.ProcessorPolicyDc.DynamicThrottle == 2 || processorPolicy.ProcessorPolicyDc.DynamicThrottle == 1))
                            {
                                resetThrottle = true;
                            }
                        }

                        if (resetThrottle)
                        {
                            processorPolicy.ProcessorPolicyAc.DynamicThrottle = 0;
                            processorPolicy.ProcessorPolicyDc.DynamicThrottle = 0;

                            if (WriteProcessorPolicy(ActiveSchemeHandle, ref processorPolicy))
                            {
                                SetActiveScheme(ActiveSchemeHandle);
                            }
                        }

                        processorPolicy.ProcessorPolicyAc.DynamicThrottle = AcPolicyValue;
                        processorPolicy.ProcessorPolicyDc.DynamicThrottle = DcPolicyValue;
                    }

                    // The && short-circuits, so the scheme is activated only after a successful
                    // write; if either step fails, control falls through to the error and
                    // KillProcess.
                    if (WriteProcessorPolicy(ActiveSchemeHandle, ref processorPolicy) && SetActiveScheme(ActiveSchemeHandle))
                    {
                        return;
                    }
                }
            }
            catch { }

            MainForm.ShowStaticError("ERROR! -> Processor Policy change failed!");
            MainForm.KillProcess();
        }
    }
}
