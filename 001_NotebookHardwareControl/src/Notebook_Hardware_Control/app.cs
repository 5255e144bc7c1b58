/*
 * Detects the Windows version from the runtime, decides whether the foreground process counts as a
 * 3D application, and exchanges commands with a service through the shared ServiceChannel view.
 * IsAtLeast compares against CurrentOsVersion, which stays Unknown until DetectOperatingSystem has
 * run. ForegroundProcessMonitor.Update checks the foreground process against the lists in
 * Options3Ddetection and keeps tracked process ids between calls. Each DriverCommands method holds
 * MemoryFreeSemaphore while it writes parameters into View, sends one command code and reads a
 * result flag back.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Management;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Notebook_Hardware_Control {
	public static class OsDetector {
		/// <summary>
		/// Determines the operating system type.
		/// </summary>
		public static void DetectOperatingSystem() {
			try {
				//Get Operating System information
				if (System.Environment.OSVersion.Platform == PlatformID.Win32NT) {
					switch (System.Environment.OSVersion.Version.Major) {
						// Version 5.0 maps to Windows2000 and 5.1 or 5.2 to WindowsXp; a major
						// version below 5 matches no case and leaves Unknown.
						case 5:
							if (System.Environment.OSVersion.Version.Minor == 0)
								CurrentOsVersion = WindowsVersion.Windows2000;
							else if (System.Environment.OSVersion.Version.Minor > 0)
								CurrentOsVersion = WindowsVersion.WindowsXp;
							break;
						default:
							// Every major version above 5 (6.x, 10.x) is reported as WindowsVista,
							// the highest value the enum has.
							if (System.Environment.OSVersion.Version.Major > 5)
								CurrentOsVersion = WindowsVersion.WindowsVista;
							break;
					}
				} else if (System.Environment.OSVersion.Platform == PlatformID.Unix) {
					// Mono difference: Mono reports Unix; the stand-ins of stubs/ answer as Windows Vista and later do
					CurrentOsVersion = WindowsVersion.WindowsVista;
				}
			} catch { }
		}
    /// <summary>
    /// Checks if OS type = OSVersion or higher.
    /// </summary>
    public static bool IsAtLeast(WindowsVersion version) {
      // Relies on the enum values rising with the version, so IsAtLeast(WindowsXp) is true for
      // WindowsXp (2) and WindowsVista (3).
      if (CurrentOsVersion >= version) return true;
      return false;
    }
    public static WindowsVersion CurrentOsVersion = WindowsVersion.Unknown;
    public static string UnknownOsText = "unknown operating system";
    public enum WindowsVersion {
      Unknown = 0,
      Windows2000 = 1,
      WindowsXp = 2,
      WindowsVista = 3
    }
  }
	public static class ForegroundProcessMonitor {
		public static bool Update() {
			bool flag = false;
			bool matched = false;
			ProcessModuleCollection processModuleCollection = null;
			string text = null;
			int processId = 0;
			// A zero process id, such as when there is no foreground window, skips the examination
			// and gives false unless a tracked process is still alive.
			IntPtr window = Interop.NativeMethods.GetForegroundWindow();
			Interop.NativeMethods.GetWindowThreadProcessId(window, ref processId);
			// The foreground process is only examined when its id changes, so repeat calls for the
			// same window take the result of its examination.
			if (lastProcessId != processId) {
				lastProcessId = processId;
				ActiveProcessId = 0;
				if (processId != 0) {
					try {
						Process process = Process.GetProcessById(processId);
						if (process != null) {
							// When processListChanged is false, matched stays false and the
							// process goes straight to the module scan below.
							if (Options3Ddetection.processListChanged) {
								matched = false;
								text = process.MainModule.ModuleName;
								for (int i = 0; i < Options3Ddetection.processNames.Count; i++) {
									if (Options3Ddetection.processNames[i] != text) continue;
									// With an empty description, a name match is enough. With
									// a non-empty one, the product name must also equal it.
									if (Options3Ddetection.processDescriptions[i] == "") {
										matched = true;
										break;
									}
									string productName = null;
									try {
										productName = process.MainModule.FileVersionInfo.ProductName;
									} catch { }
									if (productName != Options3Ddetection.processDescriptions[i]) continue;
									matched = true;
									break;
								}
							}
							// A listed process is either forced on or forced off, depending on
							// filterOutProcesses, and its modules are not scanned.
							if (matched) {
								if (Options3Ddetection.filterOutProcesses) {
									flag = false;
								} else {
									flag = true;
								}
							} else {
								// Module names are lowercased before comparison, so hookedModules
								// must hold lowercase names to match.
								processModuleCollection = process.Modules;
								for (int j = 0; j < processModuleCollection.Count; j++) {
									text = processModuleCollection[j].ModuleName.ToLowerInvariant();
									for (int k = 0; k < Options3Ddetection.hookedModules.Count; k++) {
										if (Options3Ddetection.hookedModules[k] != text) continue;
										// Tracking is only kept when onlyActiveApp is off, and
										// Contains stops the same process from being added twice.
										if (!Options3Ddetection.onlyActiveApp && !TrackedProcessIds.Contains(process.Id))
											TrackedProcessIds.Add(process.Id);
										ActiveProcessId = processId;
										flag = true;
										break;
									}
								}
							}
						}
					} catch { }
				}
				// Any exception in the examination leaves flag as it was when the exception
				// occurred and caches that value for this process id.
				examinedResult = flag;
			} else {
				flag = examinedResult;
			}
			// When the foreground process does not qualify, a tracked process that is still
			// running keeps the result true.
			if (!flag && !Options3Ddetection.onlyActiveApp && TrackedProcessIds.Count > 0) {
				int removed = 0;
				int tracked = TrackedProcessIds.Count;
				for (int i = 0; i < TrackedProcessIds.Count; i++) {
					Process process = null;
					try {
						process = Process.GetProcessById(TrackedProcessIds[i]);
					} catch {
						process = null;
					}
					if (process != null) {
						try {
							process.Dispose();
						} catch { }
						process = null;
					} else {
						// Decrementing i makes the loop revisit the same index, which now holds
						// the next id after RemoveAt.
						TrackedProcessIds.RemoveAt(i--);
						removed++;
					}
				}
				// If at least one tracked process still exists the result is true. For example, 3
				// tracked with 1 gone gives removed 1 < 3, so true; if all 3 are gone, 3 < 3 fails
				// and the result stays false.
				if (removed < tracked) flag = true;
			}
			IsActive = flag;
			return IsActive;
		}
		private static int lastProcessId = 0;
		private static bool examinedResult = false;
		public static int ActiveProcessId = 0;
		public static bool IsActive = false;
		public static List<int> TrackedProcessIds = new List<int>(0);
	}
  public class DriverCommands {
    public class ValueQuery {
      public static bool Check(int value) {
        var result = false;
        int previousCount;
        // 0xffffffff waits without a timeout, so each call blocks until no other command is using
        // the shared view.
        Interop.Kernel32.WaitForSingleObject(ServiceChannel.MemoryFreeSemaphore, 0xffffffff);
        // The result slot at 0xC0C is cleared first, so a stale value from an earlier command is
        // never read as this one's answer.
        Marshal.WriteInt32(ServiceChannel.View, 0xC0C, 0);
        Marshal.WriteInt32(ServiceChannel.View, 0xC10, 0x100);
        Marshal.WriteInt32(ServiceChannel.View, 0xC14, value);
        // The result is read only when SendCommand reports success; otherwise the method returns
        // false.
        if (ServiceChannel.SendCommand(0xB00u))
          result = System.Convert.ToBoolean(Marshal.ReadInt32(ServiceChannel.View, 0xC0C));
        Interop.Kernel32.ReleaseSemaphore(ServiceChannel.MemoryFreeSemaphore, 1, out previousCount);
        return result;
      }
    }
    public class PayloadSender {
      public static bool SendPayload(string firstText, string secondText, string thirdText) {
        var result = false;
        int previousCount;
        var firstBytes = System.Text.Encoding.Unicode.GetBytes(firstText);
        var secondBytes = System.Text.Encoding.Unicode.GetBytes(secondText);
        var thirdBytes = System.Text.Encoding.Unicode.GetBytes(thirdText);
        Interop.Kernel32.WaitForSingleObject(ServiceChannel.MemoryFreeSemaphore, 0xffffffff);
        Marshal.WriteInt32(ServiceChannel.View, 0xC0C, 0);
        Marshal.WriteInt32(ServiceChannel.View, 0xC10, 1);
        // The lengths are byte counts of UTF-16 text, two bytes per character, so "ab" is written
        // as 4; no terminator is appended.
        Marshal.WriteInt32(ServiceChannel.View, 0xC14, firstBytes.Length);
        Marshal.WriteInt32(ServiceChannel.View, 0xC18, secondBytes.Length);
        Marshal.WriteInt32(ServiceChannel.View, 0xC1C, thirdBytes.Length);
        Marshal.Copy(firstBytes, 0, ServiceChannel.UserNameBuffer, firstBytes.Length);
        Marshal.Copy(secondBytes, 0, ServiceChannel.DomainNameBuffer, secondBytes.Length);
        // The third text is copied to the start of View, so its length must stay below offset
        // 0xC0C to leave the parameter slots intact.
        Marshal.Copy(thirdBytes, 0, ServiceChannel.View, thirdBytes.Length);
        if (ServiceChannel.SendCommand(0x500u))
          result = System.Convert.ToBoolean(Marshal.ReadInt32(ServiceChannel.View, 0xC0C));
        Interop.Kernel32.ReleaseSemaphore(ServiceChannel.MemoryFreeSemaphore, 1, out previousCount);
        return result;
      }
    }
    /// <summary>
    /// Uses the same parameter slots and name buffers as SendPayload but does not write 0xC10 or
    /// 0xC1C, and sends command 0x501.
    /// </summary>
    public static bool SendTextPair(string firstText, string secondText) {
      var result = false;
      int previousCount;
      var firstBytes = System.Text.Encoding.Unicode.GetBytes(firstText);
      var secondBytes = System.Text.Encoding.Unicode.GetBytes(secondText);
      Interop.Kernel32.WaitForSingleObject(ServiceChannel.MemoryFreeSemaphore, 0xffffffff);
      Marshal.WriteInt32(ServiceChannel.View, 0xC0C, 0);
      Marshal.WriteInt32(ServiceChannel.View, 0xC14, firstBytes.Length);
      Marshal.WriteInt32(ServiceChannel.View, 0xC18, secondBytes.Length);
      Marshal.Copy(firstBytes, 0, ServiceChannel.UserNameBuffer, firstBytes.Length);
      Marshal.Copy(secondBytes, 0, ServiceChannel.DomainNameBuffer, secondBytes.Length);
      if (ServiceChannel.SendCommand(0x501u))
        result = System.Convert.ToBoolean(Marshal.ReadInt32(ServiceChannel.View, 0xC0C));
      Interop.Kernel32.ReleaseSemaphore(ServiceChannel.MemoryFreeSemaphore, 1, out previousCount);
      return result;
    }
    /// <summary>
    /// Sends command 0x9 with no parameters and returns the flag the service leaves at 0xC0C.
    /// </summary>
    public static bool CheckStatus() {
      var result = false;
      int previousCount;
      Interop.Kernel32.WaitForSingleObject(ServiceChannel.MemoryFreeSemaphore, 0xffffffff);
      Marshal.WriteInt32(ServiceChannel.View, 0xC0C, 0);
      if (ServiceChannel.SendCommand(0x9u))
        result = System.Convert.ToBoolean(Marshal.ReadInt32(ServiceChannel.View, 0xC0C));
      Interop.Kernel32.ReleaseSemaphore(ServiceChannel.MemoryFreeSemaphore, 1, out previousCount);
      return result;
    }
  }
}
