using System;
using System.Runtime.InteropServices;

namespace Notebook_Hardware_Control
{
	/// <summary>
	/// The registered window message through which nhcmsg.exe, a second garvetra start, the tray
	/// overlays and the options dialogs command the main window (its WndProc in MainForm.Lifecycle.cs).
	/// The wParam selects the group: 0x10000 CPU speed, 0x20000 profile, 0xFFFF0000 window/monitor.
	/// </summary>
	public static class WindowMessages
	{
		/// <summary>
		/// The name nhcmsg.exe registers too; every process on the desktop gets the same id for it.
		/// </summary>
		public const string MessageName = "NotebookHardwareControl_WindowsMessage";

		/// <summary>
		/// The registered id, 0 until Register succeeds.
		/// </summary>
		public static uint MessageId = 0;

		[DllImport("user32.dll", SetLastError = true)]
		private static extern uint RegisterWindowMessage(string lpString);

		/// <summary>
		/// Registers the message; true when the id is a registered one (0xC000 and above).
		/// </summary>
		public static bool Register()
		{
			MessageId = RegisterWindowMessage(MessageName);
			return MessageId >= 0xC000;
		}
	}
}
