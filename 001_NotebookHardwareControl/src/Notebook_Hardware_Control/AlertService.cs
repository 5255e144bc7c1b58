using System;
using System.Windows.Forms;

namespace Notebook_Hardware_Control
{
	/// <summary>
	/// Balloons and tooltips of the main window's tray icons: one icon per TrayIconMode, and the
	/// balloon on the first of the configured icons that is shown.
	/// </summary>
	public static class AlertService
	{
		public enum TrayIconMode
		{
			CpuClock = 0,
			CpuLoad = 1,
			CpuTemperature = 2,
			HdTemperature = 3
		}

		/// <summary>
		/// A tray icon's tooltip holds at most 63 characters.
		/// </summary>
		private const int MaxTipLength = 63;

		private static int iconCount = 0;

		/// <summary>
		/// Sets how many of the main window's tray icons the balloons may use.
		/// </summary>
		public static void Configure(int count)
		{
			iconCount = count;
		}

		/// <summary>
		/// The main window's tray icons, the CPU clock, CPU load, CPU temperature and HD temperature
		/// icons first (in TrayIconMode order), then the power scheme icon.
		/// </summary>
		private static NotifyIcon[] TrayIcons
		{
			get
			{
				MainForm form = MainForm.Instance;
				return new NotifyIcon[] { form.DischargeTrayIcon, form.FirstStatusIcon, form.ThirdStatusIcon, form.SecondStatusIcon, form.ChargeTrayIcon };
			}
		}

		/// <summary>
		/// Shows a balloon on the first configured tray icon that is shown. timeout is in
		/// milliseconds; uint.MaxValue leaves it to the system.
		/// </summary>
		public static void ShowBalloon(string title, string text, ShellMethods.BalloonIcon icon, uint timeout)
		{
			NotifyIcon[] icons = TrayIcons;
			for (int i = 0; i < icons.Length && i < iconCount; i++)
			{
				if (icons[i] != null && icons[i].Visible)
				{
					NotifyIcon shown = icons[i];
					MethodInvoker show = delegate { shown.ShowBalloonTip((int)Math.Min(timeout, int.MaxValue), title, text, (ToolTipIcon)icon); };
					// Mono shows a balloon as a window of the calling thread, and the update check's
					// thread has no message loop: it is shown on the main window's thread.
					if (MainForm.Instance.InvokeRequired)
						MainForm.Instance.BeginInvoke(show);
					else
						show();
					return;
				}
			}
		}

		/// <summary>
		/// Sets the tooltip of the tray icon of the given mode.
		/// </summary>
		public static void set_ၢ(TrayIconMode mode, string text)
		{
			NotifyIcon icon = TrayIcons[(int)mode];
			if (icon != null)
			{
				icon.Text = text.Length > MaxTipLength ? text.Substring(0, MaxTipLength) : text;
			}
		}
	}
}
