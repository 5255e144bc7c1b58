using System;
using System.Runtime.InteropServices;

namespace Notebook_Hardware_Control
{
	/// <summary>
	/// The product's kernel driver: its device handle, the control codes of its ACPI requests
	/// (HardwareAccess), evaluation requests and firmware-table requests (SmbiosParser), and the
	/// model specific register, CPUID, PCI configuration and I/O port requests.
	/// </summary>
	internal static class DeviceControl
	{
		private const uint GenericReadWrite = 0xC0000000;
		private const uint OpenExisting = 3;

		/// <summary>
		/// The driver's device name is not in the sources.
		/// </summary>
		private const string DeviceName = "";

		public static int DeviceHandle = Interop.Kernel32.CreateFile(DeviceName, GenericReadWrite, 0u, IntPtr.Zero, OpenExisting, 0u, IntPtr.Zero);

		public static readonly uint IoctlAux0 = Interop.IoControl.CtlCode(0x22u, 0x800u, 0u, 0u);
		public static readonly uint IoctlAux1 = Interop.IoControl.CtlCode(0x22u, 0x801u, 0u, 0u);
		public static readonly uint IoctlAux2 = Interop.IoControl.CtlCode(0x22u, 0x802u, 0u, 0u);
		private static readonly uint IoctlReadMsr = Interop.IoControl.CtlCode(0x22u, 0x803u, 0u, 0u);
		private static readonly uint IoctlWriteMsr = Interop.IoControl.CtlCode(0x22u, 0x804u, 0u, 0u);
		private static readonly uint IoctlReadPci = Interop.IoControl.CtlCode(0x22u, 0x805u, 0u, 0u);
		private static readonly uint IoctlCpuId = Interop.IoControl.CtlCode(0x22u, 0x806u, 0u, 0u);
		private static readonly uint IoctlReadPort = Interop.IoControl.CtlCode(0x22u, 0x807u, 0u, 0u);
		private static readonly uint IoctlWritePort = Interop.IoControl.CtlCode(0x22u, 0x808u, 0u, 0u);

		/// <summary>
		/// Reads a model specific register of the processor the thread runs on.
		/// </summary>
		public static bool ReadMemoryPair(uint index, ref uint low, ref uint high, int handle)
		{
			IntPtr buffer = Marshal.AllocHGlobal(16);
			uint bytesReturned = 0;
			bool success;

			Marshal.WriteInt32(buffer, 0, (int)index);
			success = Interop.Kernel32.DeviceIoControl(handle, IoctlReadMsr, buffer, 4u, buffer, 8u, ref bytesReturned, IntPtr.Zero);
			if (success)
			{
				low = (uint)Marshal.ReadInt32(buffer, 0);
				high = (uint)Marshal.ReadInt32(buffer, 4);
			}
			Marshal.FreeHGlobal(buffer);
			return success;
		}

		/// <summary>
		/// Writes a model specific register of the processor the thread runs on.
		/// </summary>
		public static bool WriteMemoryPair(uint index, uint low, uint high, int handle)
		{
			IntPtr buffer = Marshal.AllocHGlobal(16);
			uint bytesReturned = 0;
			bool success;

			Marshal.WriteInt32(buffer, 0, (int)index);
			Marshal.WriteInt32(buffer, 4, (int)low);
			Marshal.WriteInt32(buffer, 8, (int)high);
			success = Interop.Kernel32.DeviceIoControl(handle, IoctlWriteMsr, buffer, 12u, IntPtr.Zero, 0u, ref bytesReturned, IntPtr.Zero);
			Marshal.FreeHGlobal(buffer);
			return success;
		}

		/// <summary>
		/// Runs CPUID with EAX = leaf on the processor the thread runs on.
		/// </summary>
		public static bool ReadCpuId(uint leaf, ref uint eax, ref uint ebx, ref uint ecx, ref uint edx, int handle)
		{
			IntPtr buffer = Marshal.AllocHGlobal(16);
			uint bytesReturned = 0;
			bool success;

			Marshal.WriteInt32(buffer, 0, (int)leaf);
			success = Interop.Kernel32.DeviceIoControl(handle, IoctlCpuId, buffer, 4u, buffer, 16u, ref bytesReturned, IntPtr.Zero);
			if (success)
			{
				eax = (uint)Marshal.ReadInt32(buffer, 0);
				ebx = (uint)Marshal.ReadInt32(buffer, 4);
				ecx = (uint)Marshal.ReadInt32(buffer, 8);
				edx = (uint)Marshal.ReadInt32(buffer, 12);
			}
			Marshal.FreeHGlobal(buffer);
			return success;
		}

		/// <summary>
		/// Reads the configuration dword at offset of a PCI function.
		/// </summary>
		public static bool ReadIndexedValue(uint bus, uint device, uint function, uint offset, ref uint value)
		{
			IntPtr buffer = Marshal.AllocHGlobal(16);
			uint bytesReturned = 0;
			bool success;

			Marshal.WriteInt32(buffer, 0, (int)bus);
			Marshal.WriteInt32(buffer, 4, (int)device);
			Marshal.WriteInt32(buffer, 8, (int)function);
			Marshal.WriteInt32(buffer, 12, (int)offset);
			success = Interop.Kernel32.DeviceIoControl(DeviceHandle, IoctlReadPci, buffer, 16u, buffer, 4u, ref bytesReturned, IntPtr.Zero);
			if (success)
			{
				value = (uint)Marshal.ReadInt32(buffer, 0);
			}
			Marshal.FreeHGlobal(buffer);
			return success;
		}

		/// <summary>
		/// Reads the dword at an I/O port.
		/// </summary>
		public static bool ReadPortValue(uint port, ref uint value)
		{
			IntPtr buffer = Marshal.AllocHGlobal(16);
			uint bytesReturned = 0;
			bool success;

			Marshal.WriteInt32(buffer, 0, (int)port);
			success = Interop.Kernel32.DeviceIoControl(DeviceHandle, IoctlReadPort, buffer, 4u, buffer, 4u, ref bytesReturned, IntPtr.Zero);
			if (success)
			{
				value = (uint)Marshal.ReadInt32(buffer, 0);
			}
			Marshal.FreeHGlobal(buffer);
			return success;
		}

		/// <summary>
		/// Writes a dword to an I/O port.
		/// </summary>
		public static bool WritePortValue(uint port, uint value)
		{
			IntPtr buffer = Marshal.AllocHGlobal(16);
			uint bytesReturned = 0;
			bool success;

			Marshal.WriteInt32(buffer, 0, (int)port);
			Marshal.WriteInt32(buffer, 4, (int)value);
			success = Interop.Kernel32.DeviceIoControl(DeviceHandle, IoctlWritePort, buffer, 8u, IntPtr.Zero, 0u, ref bytesReturned, IntPtr.Zero);
			Marshal.FreeHGlobal(buffer);
			return success;
		}
	}
}
