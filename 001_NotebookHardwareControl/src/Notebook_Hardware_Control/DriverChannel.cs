namespace Notebook_Hardware_Control
{
	/// <summary>
	/// A channel to the product's driver, open while the main window starts up; it is closed when
	/// the object goes. The driver's device name is not in the sources.
	/// </summary>
	public class DriverChannel
	{
		private const string DeviceName = "";
		private const uint GenericReadWrite = 0xC0000000;
		private const uint OpenExisting = 3;

		private readonly int handle;

		public DriverChannel()
		{
			handle = Interop.Kernel32.CreateFile(DeviceName, GenericReadWrite, 0u, System.IntPtr.Zero, OpenExisting, 0u, System.IntPtr.Zero);
		}

		~DriverChannel()
		{
			if (handle != -1)
			{
				Interop.Kernel32.CloseHandle(handle);
			}
		}
	}
}
