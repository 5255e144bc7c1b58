using System;

namespace Notebook_Hardware_Control
{
	/// <summary>
	/// The taskbar window the battery overlay is attached to (ᒃ); remove_ᒅ lets it go again.
	/// </summary>
	public static class AttachedTaskbar
	{
		private static IntPtr ᒂ = IntPtr.Zero;

		public static void set_ᒃ(IntPtr taskbar)
		{
			ᒂ = taskbar;
		}

		public static void remove_ᒅ()
		{
			ᒂ = IntPtr.Zero;
		}
	}
}
