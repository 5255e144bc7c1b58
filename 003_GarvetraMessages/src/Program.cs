/*
 * Sends one command to another program by broadcasting a registered window message chosen from the
 * command line. Main reads the arguments in order and matches each against the long and short
 * switches. A match picks a category as wParam (CPU speed or profile) and a value as lParam, and
 * hands both to SendToGarvetra. SendToGarvetra registers the shared message name and posts the
 * message to every top-level window. For a profile change, the profile name is first written to
 * the current user's registry. Help and error text appear through ShowMessage message boxes.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace GarvetraMessages
{
	class Program
	{
		private const string Caption = "Notebook Hardware Control Messages  -  Send messages to GARVETRA";
		private const string SendFailedText = "Send message to Notebook Hardware Control faild!";
		private const string RegistryFailedText = "Write to the Windows registry faild!";
		private const string WrongArgumentText = "ERROR -> Wrong command-line argument!\n\n";
		private const string HelpText = "The following command-line arguments are available to change GARVETRA settings:\n\n-cs or -cpu_switch to switch the cpu speed settings\n-cp or -cpu_performance to set maximum cpu speed\n-co or -cpu_optimized to set battery optimized cpu speed\n-cb or -cpu_battery to set maximum battery cpu speed\n-cd or -cpu_dynamic to set dynamic switching cpu speed\n\n-ps or -profile_switch to switch the current garvetra profile\n-pc \"name\" or -profile_change \"name\" to change to the garvetra profile\n\n\nExample:\n    nhcmsg.exe -cs\n    nhcmsg.exe -pc \"Balanced performance profile\"\n\n";
		private const string ArgCpuSwitch = "-cpu_switch";
		private const string ArgCpuSwitchShort = "-cs";
		private const string ArgCpuPerformance = "-cpu_performance";
		private const string ArgCpuPerformanceShort = "-cp";
		private const string ArgCpuOptimized = "-cpu_optimized";
		private const string ArgCpuOptimizedShort = "-co";
		private const string ArgCpuBattery = "-cpu_battery";
		private const string ArgCpuBatteryShort = "-cb";
		private const string ArgCpuDynamic = "-cpu_dynamic";
		private const string ArgCpuDynamicShort = "-cd";
		private const string ArgProfileSwitch = "-profile_switch";
		private const string ArgProfileSwitchShort = "-ps";
		private const string ArgProfileChange = "-profile_change";
		private const string ArgProfileChangeShort = "-pc";
		/// <summary>
		/// The standard HWND_BROADCAST handle, which makes PostMessage deliver to all top-level
		/// windows.
		/// </summary>
		public const uint HwndBroadcast = 0xFFFF;
		public const string MessageName = "NotebookHardwareControl_WindowsMessage";
		/// <summary>
		/// Equals 65536, the wParam that Main passes for every CPU speed switch; the speed itself
		/// travels in lParam as one of the next five values.
		/// </summary>
		public const uint CpuSpeedMessage = 0x10000;
		public const uint CpuSwitch = 0;
		public const uint CpuPerformance = 1;
		public const uint CpuBattery = 2;
		public const uint CpuOptimized = 3;
		public const uint CpuDynamic = 4;
		/// <summary>
		/// Equals 131072, the wParam for profile commands; lParam 0 switches profiles and 1 changes
		/// to the named profile.
		/// </summary>
		public const uint ProfileMessage = 0x20000;
		public const uint ProfileSwitch = 0;
		public const uint ProfileChange = 1;
		[System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
		public static extern uint RegisterWindowMessage(string lpString);
		[System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
		public static extern bool PostMessage(IntPtr hWnd, uint msg, uint wParam, uint lParam);
		/// <summary>
		/// Picks the information icon when isInformation is true and the error icon otherwise.
		/// ServiceNotification lets the box appear even though this process opens no window of its
		/// own.
		/// </summary>
		public static void ShowMessage(string text, bool isInformation)
		{
			if (isInformation)
			{
				MessageBox.Show(text, "Notebook Hardware Control Messages  -  Send messages to GARVETRA", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
			}
			else
			{
				MessageBox.Show(text, "Notebook Hardware Control Messages  -  Send messages to GARVETRA", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
			}
		}
		/// <summary>
		/// Returns true only when both registration and posting succeed, and shows an error box in
		/// either failure case.
		/// </summary>
		private static bool SendToGarvetra(uint wParam, uint lParam)
		{
			bool result = false;
			// Registering the same name returns the same ID in every process, so sender and
			// receiver agree on the message without sharing a constant.
			uint messageId = RegisterWindowMessage("NotebookHardwareControl_WindowsMessage");
			// RegisterWindowMessage returns a value in the range 0xC000 to 0xFFFF on success and 0
			// on failure, so anything below 0xC000 means no usable message ID.
			if (messageId >= 0xC000)
			{
				// PostMessage queues the message and returns at once, so true here only means it
				// was posted, not that any window acted on it.
				result = PostMessage((IntPtr)0xFFFF, messageId, wParam, lParam);
				if (!result)
				{
					ShowMessage("Send message to Notebook Hardware Control faild!", false);
				}
			}
			else
			{
				ShowMessage("Send message to Notebook Hardware Control faild!", false);
			}
			return result;
		}
		private static void Main(string[] args)
		{
			if (args.Length == 0)
			{
				ShowMessage("The following command-line arguments are available to change GARVETRA settings:\n\n-cs or -cpu_switch to switch the cpu speed settings\n-cp or -cpu_performance to set maximum cpu speed\n-co or -cpu_optimized to set battery optimized cpu speed\n-cb or -cpu_battery to set maximum battery cpu speed\n-cd or -cpu_dynamic to set dynamic switching cpu speed\n\n-ps or -profile_switch to switch the current garvetra profile\n-pc \"name\" or -profile_change \"name\" to change to the garvetra profile\n\n\nExample:\n    nhcmsg.exe -cs\n    nhcmsg.exe -pc \"Balanced performance profile\"\n\n", true);
			}
			else
			{
				bool handled = false;
				// Only the first recognised switch takes effect, because the loop breaks once
				// handled is set. For example, "-cs -cp" sends only the CPU switch command.
				for (int i = 0; i < args.Length; i++)
				{
					switch (args[i])
					{
						case "-cpu_switch":
						case "-cs":
							SendToGarvetra(65536u, 0u);
							handled = true;
							break;
						case "-cpu_performance":
						case "-cp":
							SendToGarvetra(65536u, 1u);
							handled = true;
							break;
						case "-cpu_optimized":
						case "-co":
							SendToGarvetra(65536u, 3u);
							handled = true;
							break;
						case "-cpu_battery":
						case "-cb":
							SendToGarvetra(65536u, 2u);
							handled = true;
							break;
						case "-cpu_dynamic":
						case "-cd":
							SendToGarvetra(65536u, 4u);
							handled = true;
							break;
						case "-profile_switch":
						case "-ps":
							SendToGarvetra(131072u, 0u);
							handled = true;
							break;
						case "-profile_change":
						case "-pc":
							// The name must follow the switch and be longer than three characters,
							// so "abc" is rejected. A rejected -pc leaves handled false, and the
							// loop then tests the next argument as a switch.
							if (i + 1 < args.Length && args[i + 1].Length > 3)
							{
								try
								{
									// CreateSubKey opens the key if it already exists, and the
									// null value name writes the key's default value.
									Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\telrevo\\GARVETRA");
									key.SetValue(null, args[i + 1]);
									key.Close();
								}
								catch
								{
									ShowMessage("Write to the Windows registry faild!", true);
								}
								// This runs after the try block, so the change message is posted
								// whether or not the registry write threw.
								SendToGarvetra(131072u, 1u);
								handled = true;
							}
							break;
					}
					if (handled)
					{
						break;
					}
				}
				// Reached when no argument matched a switch, including when -pc or -profile_change
				// had no valid name after it.
				if (!handled)
				{
					ShowMessage("ERROR -> Wrong command-line argument!\n\nThe following command-line arguments are available to change GARVETRA settings:\n\n-cs or -cpu_switch to switch the cpu speed settings\n-cp or -cpu_performance to set maximum cpu speed\n-co or -cpu_optimized to set battery optimized cpu speed\n-cb or -cpu_battery to set maximum battery cpu speed\n-cd or -cpu_dynamic to set dynamic switching cpu speed\n\n-ps or -profile_switch to switch the current garvetra profile\n-pc \"name\" or -profile_change \"name\" to change to the garvetra profile\n\n\nExample:\n    nhcmsg.exe -cs\n    nhcmsg.exe -pc \"Balanced performance profile\"\n\n", false);
				}
			}
		}
	}
}
