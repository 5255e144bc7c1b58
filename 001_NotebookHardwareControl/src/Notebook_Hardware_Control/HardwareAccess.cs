using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Notebook_Hardware_Control;

namespace Notebook_Hardware_Control
{
	/// <summary>
	/// Provides functions to send commands to a device driver with input and
	/// output buffers.
	/// </summary>
	internal class HardwareAccess
	{
	
	    private enum              DriverMode
	    {
	        None    = 0,
	        Legacy  = 1,
	        Current = 2
	    }
	
	    public struct Entry
	    {
	        public uint Key;
	        public uint Value;
	    }
	
	    public struct DeviceInfo
	    {
	        public uint Value00;
	        public uint Value01;
	        public uint Value02;
	        public uint Value03;
	        public uint Value04;
	        public uint Value05;
	        public uint Value06;
	        public uint Value07;
	        public uint Value08;
	        public uint Value09;
	        public uint Value10;
	        public uint Value11;
	        public uint Value12;
	        public uint Value13;
	        public uint Value14;
	        public uint Value15;
	        public uint Value16;
	    }
	
	    static               DriverMode driverMode =              DriverMode.None;
	
		private const         uint  MaxRequestSize   = 1024;
		private const         uint  MaxTransferCount = 100;
		
		public const          uint RegionSize512K    = 524288;
		public const          uint RegionSize832K    = 851968;
		
		private const         int  MaxBlockLength    = 1000;
		
		private const         uint ResponseSignature = 1114596673;
		
	    public static bool  CompatibilityMode = false;
	    public static bool  DriverReady = false;
	    public static uint  DriverValue1 = 0;
	    public static uint  DriverValue2 = 0;
	    public static uint  DriverValue3 = 0;
	
	    private static readonly uint CmdInitialize        = 2323305292;
	    private static readonly uint CmdQuery             = 2323009716;
	    private static readonly uint CmdSubmitTable       = 2323305084;
	    private static readonly uint CmdReadValue         = 2323316504;
	    private static readonly uint CmdAccessByte        = 2323314372;
	    private static readonly uint CmdAccessValue       = 2323019860;
	    private static readonly uint CmdExecute           = 2323066060;
	    private static readonly uint CmdCall              = 2323044360;
	    private static readonly uint CmdBlock             = 2323448563;
	    private static readonly uint CmdDeviceInfo        = 2323010348;
	    private static readonly uint CmdEntries           = 2323276136;
	    private static readonly uint CmdFlag              = 2323299024;
	    private static readonly uint CmdFlagWithArgument  = 2323011732;
	    private static readonly uint CmdTransfer          = 2317808037;
	
	
	    public static bool     EnumerateDevices()
	    {
	        int              deviceInfoSet;
	        Platform.SetupApi.DeviceInfoData deviceInfoData;
	        IntPtr           propertyBuffer;
	        uint             propertyBufferSize;
	        uint             propertyType   = 0;
	        uint             requiredSize   = 0;
	        uint             bytesReturned;
	        bool             success;
	
	        if (!OsDetector.IsAtLeast(OsDetector.WindowsVersion.WindowsVista))
	        {
	            driverMode = DriverMode.Legacy;
	        }
	        else
	        {
	            driverMode = DriverMode.Current;
	        }
	
	        deviceInfoSet = Platform.SetupApi.SetupDiGetClassDevsEx(IntPtr.Zero, string.Intern(Literals.StringUnpacker.Unpack("slwwgnÈ†maxphbakfkvœ†“rÅÅKVŠƒ_ZYXWgxuvÌƒiÌƒoª¦hn«­í½Jus", 447309263)), IntPtr.Zero, 4u, 0, null, IntPtr.Zero);
	        if (deviceInfoSet == -1)
	            return false;
	
	        deviceInfoData = default(Platform.SetupApi.DeviceInfoData);
	        deviceInfoData.Size = (uint)Marshal.SizeOf(typeof(Platform.SetupApi.DeviceInfoData));
	        Marshal.StructureToPtr(deviceInfoData, Platform.OutputBuffer, true);
	
	        if (!Platform.SetupApi.SetupDiEnumDeviceInfo(deviceInfoSet, 0u, Platform.OutputBuffer))
	        {
	            Platform.SetupApi.SetupDiDestroyDeviceInfoList(deviceInfoSet);
	            return false;
	        }
	
	        propertyBuffer = (IntPtr)((long)Platform.InputBuffer + 12);
	        propertyBufferSize = 300;
	        Platform.ZeroMemory(propertyBuffer, (int)propertyBufferSize / 4);
	
	        success = Platform.SetupApi.SetupDiGetDeviceRegistryProperty(deviceInfoSet, Platform.OutputBuffer, 14u, ref propertyType, propertyBuffer, propertyBufferSize, ref requiredSize);
	        Platform.SetupApi.SetupDiDestroyDeviceInfoList(deviceInfoSet);
	        if (!success)
	            return false;
	
	        Marshal.WriteInt32(Platform.InputBuffer, 0, (int)CmdInitialize);
	        Marshal.WriteInt32(Platform.InputBuffer, 4, (int)driverMode);
	        Marshal.WriteInt32(Platform.InputBuffer, 8, (int)requiredSize);
	
	        bytesReturned = 0;
	        success = Interop.Kernel32.DeviceIoControl(DeviceControl.DeviceHandle, DeviceControl.IoctlAux0, Platform.InputBuffer, 12 + requiredSize,
	                              Platform.OutputBuffer, 16u,
	                              ref bytesReturned, IntPtr.Zero);
	        if (success)
	        {
	            if (Marshal.ReadInt32(Platform.OutputBuffer, 0) != 0)
	                success = false;
	
	            DriverValue1 = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 4);
	            DriverValue2 = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 8);
	            DriverValue3 = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 12);
	        }
	
	        DriverReady = success;
	        return success;
	    }
	
	    public static void     ResetState()
	    {
	        DriverReady = false;
	        DriverValue1 = 0;
	        DriverValue2 = 0;
	        DriverValue3 = 0;
	    }
	
	    public static bool     QueryStatus(uint[]        request,
	                              ref bool       accepted,
							      ref uint       result,
	                              ref bool       hasValue,
							      ref uint       value)
	    {
	    
	        uint             requestSize = (uint)(8 + request.Length * 4);
	        int              index;
	        uint             bytesReturned;
	        bool             success;
	    
	        if (requestSize > MaxRequestSize)
	        {
	            hasValue = false;
	            accepted = false;
	            return false;
	        }
	
	        Marshal.WriteInt32(Platform.InputBuffer, 0, (int)CmdQuery);
	        Marshal.WriteInt32(Platform.InputBuffer, 4, request.Length);
	        for (index = 0; index < request.Length; index++)
	            Marshal.WriteInt32(Platform.InputBuffer, 8 + index * 4, (int)request[index]);
	
	        bytesReturned = 0;
	        success = Interop.Kernel32.DeviceIoControl(DeviceControl.DeviceHandle, DeviceControl.IoctlAux0, Platform.InputBuffer, requestSize,
	                              Platform.OutputBuffer, 16u,
	                              ref bytesReturned, IntPtr.Zero);
	        if (!success)
	        {
	            hasValue = false;
	            accepted = false;
	            return success;
	        }
	
	        if (Marshal.ReadInt32(Platform.OutputBuffer, 0) != 1)
	        {
	            accepted = false;
	        }
	        else
	        {
	            accepted = true;
	            result = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 4);
	        }
	
	        if (Marshal.ReadInt32(Platform.OutputBuffer, 8) == 1)
	        {
	            hasValue = true;
	            value = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 12);
	        }
	        else
	        {
	            hasValue = false;
	        }
	        
	        return success;
	    }
	
	    public static bool     SubmitTable(uint         id,
	                              uint[]       values,
	                              ref bool      accepted,
	                              ref uint      result)
	    {
	    
	        uint              requestSize = (uint)(12 + values.Length * 4);
	        uint              bytesReturned;
	        bool              success;
	        
	        if (requestSize > MaxRequestSize)
	        {
	            accepted = false;
	            return false;
	        }
	        
	        Marshal.WriteInt32(Platform.InputBuffer, 0, (int)CmdSubmitTable);
	        Marshal.WriteInt32(Platform.InputBuffer, 4, (int)id);
	        Marshal.WriteInt32(Platform.InputBuffer, 8, values.Length);
	        for (int index = 0; index < values.Length; index++)
	        {
	            Marshal.WriteInt32(Platform.InputBuffer, 12 + index * 4, (int)values[index]);
	        }
	        
	        bytesReturned = 0;
	        success = Interop.Kernel32.DeviceIoControl(DeviceControl.DeviceHandle, DeviceControl.IoctlAux0, Platform.InputBuffer, requestSize,
	                              Platform.OutputBuffer, 12u,
	                              ref bytesReturned, IntPtr.Zero);
	        
	        if (!success)
	        {
	            accepted = false;
	            return success;
	        }
	        
	        if (Marshal.ReadInt32(Platform.OutputBuffer, 8) != 0)
	        {
	            accepted = false;
	        }
	        else if (Marshal.ReadInt32(Platform.OutputBuffer, 0) == 1)
	        {
	            accepted = true;
	            result = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 4);
	        }
	        else
	        {
	            accepted = false;
	        }
	        
	        return success;
	    }
	
	    public static bool     ReadValue(uint          address,
	                              ref int         value,
	                              bool            flag,
	                              int             argument)
	    {
	    
	        uint             bytesReturned;
	        bool             success;
	        int              flagValue;
	
	        if (flag)
	        {
	            flagValue = 1;
	        }
	        else
	        {
	            flagValue = 0;
	        }
	        
	        Marshal.WriteInt32(Platform.InputBuffer, 0, (int)CmdReadValue);
	        Marshal.WriteInt32(Platform.InputBuffer, 4, (int)address);
	        Marshal.WriteInt32(Platform.InputBuffer, 8, flagValue);
	        Marshal.WriteInt32(Platform.InputBuffer, 12, argument);
	        
	        bytesReturned = 0;
	        success = Interop.Kernel32.DeviceIoControl(DeviceControl.DeviceHandle, DeviceControl.IoctlAux0, Platform.InputBuffer, 16u,
	                              Platform.OutputBuffer, 4u,
	                              ref bytesReturned, IntPtr.Zero);
	        if (success)
	        {
	            value = Marshal.ReadInt32(Platform.OutputBuffer, 0);
	        }
	            
	        return success;
	    }
	
	    public static bool     AccessByte(uint         address,
	                              int          index,
	                              ref byte      value,
	                              bool         flag,
	                              byte         argument)
	    {
	        uint              bytesReturned;
	        bool              success;
	        int               flagValue;
	        
	        if (flag)
	        {
	            flagValue = 1;
	        } else
	        {
	            flagValue = 0;
	        }
	        
	        Marshal.WriteInt32(Platform.InputBuffer, 0, (int)CmdAccessByte);
	        Marshal.WriteInt32(Platform.InputBuffer, 4, (int)address);
	        Marshal.WriteInt32(Platform.InputBuffer, 8, index);
	        Marshal.WriteInt32(Platform.InputBuffer, 12, flagValue);
	        Marshal.WriteInt32(Platform.InputBuffer, 16, (int)argument);
	        
	        bytesReturned = 0;
	        success = Interop.Kernel32.DeviceIoControl(DeviceControl.DeviceHandle, DeviceControl.IoctlAux0, Platform.InputBuffer, 20u,
	                              Platform.OutputBuffer, 8u,
	                              ref bytesReturned, IntPtr.Zero);
	
	        if (success)
	        {
	            if (Marshal.ReadInt32(Platform.OutputBuffer, 0) != 0)
	                success = false;
	            else
	                value = Marshal.ReadByte(Platform.OutputBuffer, 4);
	        }
	            
	        return success;
	    }
	
	    public static bool     AccessValue(uint         address,
	                              ref int         value,
	                              bool            flag,
	                              int             argument)
	    {
			uint             bytesReturned;
	        bool             success;
	        int              flagValue;
	        
	        if (flag)
	        {
	            flagValue = 1;
	        } else
	        {
	            flagValue = 0;
	        }
	        
	        Marshal.WriteInt32(Platform.InputBuffer, 0, (int)CmdAccessValue);
	        Marshal.WriteInt32(Platform.InputBuffer, 4, (int)address);
	        Marshal.WriteInt32(Platform.InputBuffer, 8, flagValue);
	        Marshal.WriteInt32(Platform.InputBuffer, 12, argument);
	            
	        bytesReturned = 0;
	        success = Interop.Kernel32.DeviceIoControl(DeviceControl.DeviceHandle, DeviceControl.IoctlAux0, Platform.InputBuffer, 16u,
	                              Platform.OutputBuffer, 8u,
	                              ref bytesReturned, IntPtr.Zero);
	            
	        if (success)
	        {
	            if (Marshal.ReadInt32(Platform.OutputBuffer, 0) != 0)
	                success = false;
	            else
	                value = Marshal.ReadInt32(Platform.OutputBuffer, 4);
	        }
	            
	        return success;
	    }
	
	    public static int      Execute(uint[]        data,
	                              int             mode,
	                              int             argument1,
	                              int             argument2,
	                              int             argument3,
	                              ref int         result,
	                              uint            target,
	                              uint            argument4,
	                              uint            argument5)
	    {
	        uint             requestSize = (uint)(40 + data.Length * 4);
	
	        int              index;
	        uint             bytesReturned;
	        bool             success;
	        int              status;
	
	        if (requestSize > MaxRequestSize)
	        {
	            return 65534;
	        }
	
	        Marshal.WriteInt32(Platform.InputBuffer, 0, (int)CmdExecute);
	        Marshal.WriteInt32(Platform.InputBuffer, 4, (int)target);
	        
	        Marshal.WriteInt32(Platform.InputBuffer, 8, (int)argument4);
	        Marshal.WriteInt32(Platform.InputBuffer, 12, (int)argument5);
	
	        Marshal.WriteInt32(Platform.InputBuffer, 16, mode);
	        Marshal.WriteInt32(Platform.InputBuffer, 20, argument1);
	
	        Marshal.WriteInt32(Platform.InputBuffer, 24, argument2);
	        Marshal.WriteInt32(Platform.InputBuffer, 28, argument3);
	        
	        Marshal.WriteInt32(Platform.InputBuffer, 32, result);
	        Marshal.WriteInt32(Platform.InputBuffer, 36, data.Length);
	        for (index = 0; index < data.Length; index++)
	        {
	            Marshal.WriteInt32(Platform.InputBuffer, 40 + index * 4, (int)data[index]);
	        }
	        
	        bytesReturned = 0;
	        success = Interop.Kernel32.DeviceIoControl(DeviceControl.DeviceHandle, DeviceControl.IoctlAux0, Platform.InputBuffer, requestSize,
	                              Platform.OutputBuffer, 8u,
	                              ref bytesReturned, IntPtr.Zero);
				    
	        if (!success)
	        {
	            return 65535;
	        }
	
	        status = Marshal.ReadInt32(Platform.OutputBuffer, 0);
	        if (status == 0 && mode == 1)
	        {
	            result = Marshal.ReadInt32(Platform.OutputBuffer, 4);
	        }
	                
	        return status;
	    }
	
	    public static int      CallWithResult(uint            target,
	                              uint            function,
	                              ref int         result,
	                              int             mode,
	                              int             argument,
	                              uint[]          data)
	    {
	
	        uint              requestSize = 0;
	        int               status;
	        int               index;
	        uint              bytesReturned;
	        bool              success;
	
	        Marshal.WriteInt32(Platform.InputBuffer, 0, (int)CmdCall);
	        Marshal.WriteInt32(Platform.InputBuffer, 4, (int)target);
			
	        Marshal.WriteInt32(Platform.InputBuffer, 8, (int)function);
	        Marshal.WriteInt32(Platform.InputBuffer, 12, mode);
	        Marshal.WriteInt32(Platform.InputBuffer, 16, 0);
	        Marshal.WriteInt32(Platform.InputBuffer, 20, 0);
	        Marshal.WriteInt32(Platform.InputBuffer, 24, argument);
	            
	        if (mode == 2)
	        {
	            requestSize = (uint)(32 + data.Length * 4);
	            if (requestSize > MaxRequestSize)
	            {
	                return 65535;
	            }
	            
	            Marshal.WriteInt32(Platform.InputBuffer, 28, data.Length);
	            for (index = 0; index < data.Length; index++)
	                Marshal.WriteInt32(Platform.InputBuffer, 32 + index * 4, (int)data[index]);
	        }
	        else
	        {
	            requestSize = 36;
	            Marshal.WriteInt32(Platform.InputBuffer, 28, 0);
	            Marshal.WriteInt32(Platform.InputBuffer, 32, 0);
	        }
	            
	        bytesReturned = 0;
	        success = Interop.Kernel32.DeviceIoControl(DeviceControl.DeviceHandle, DeviceControl.IoctlAux0, Platform.InputBuffer, requestSize, 
	                               Platform.OutputBuffer, 8u,
	                               ref bytesReturned, IntPtr.Zero);
	            
	        if (!success)
	        {
	            return 65535;
	        }
			
	        status = Marshal.ReadInt32(Platform.OutputBuffer, 0);
	        if (status == 0)
	        {
	            result = Marshal.ReadInt32(Platform.OutputBuffer, 4);
	        }
	            
	        return status;
	    }
	
	    public static int      Call(uint            target,
	                              uint            function,
	                              int             value,
	                              int             mode,
	                              int             argument,
	                              uint[]          data)
	    {

	        uint              requestSize = 0;
	        int               status;
	        int               index;
	        uint              bytesReturned;
	        bool              success;
			
	        Marshal.WriteInt32(Platform.InputBuffer, 0, (int)CmdCall);
	        Marshal.WriteInt32(Platform.InputBuffer, 4, (int)target);
	            
	        Marshal.WriteInt32(Platform.InputBuffer, 8, (int)function);
	        Marshal.WriteInt32(Platform.InputBuffer, 12, mode);
	        Marshal.WriteInt32(Platform.InputBuffer, 16, 1);
	        Marshal.WriteInt32(Platform.InputBuffer, 20, value);
	        Marshal.WriteInt32(Platform.InputBuffer, 24, argument);
	            
	        if (mode == 2)
	        {
	            requestSize = (uint)(32 + data.Length * 4);
	            if (requestSize > MaxRequestSize)
	            {
	                return 65535;
	            }
	            
	            Marshal.WriteInt32(Platform.InputBuffer, 28, data.Length);
	            for (index = 0; index < data.Length; index++)
	                Marshal.WriteInt32(Platform.InputBuffer, 32 + index * 4, (int)data[index]);
	        }
	        else
	        {
	            requestSize = 36;
	            Marshal.WriteInt32(Platform.InputBuffer, 28, 0);
	            Marshal.WriteInt32(Platform.InputBuffer, 32, 0);
	        }
	            
	        bytesReturned = 0;
	        success = Interop.Kernel32.DeviceIoControl(DeviceControl.DeviceHandle, DeviceControl.IoctlAux0, Platform.InputBuffer, requestSize, 
	                              Platform.OutputBuffer, 8u,
	                              ref bytesReturned, IntPtr.Zero);
	            
	        if (!success)
	        {
	            return 65535;
	        }

	        status = Marshal.ReadInt32(Platform.OutputBuffer, 0);
	        return status;
	    }
	    
	    private static int ReadBlock(uint            id,
	                            ref int         offset,
	                            ref int         length,
	                            ref byte[]      buffer)
	    {
	        uint              bytesReturned;
	        uint              requestSize;
	        uint              responseSize;
	        bool              success;
	        int               status;
	
	        if (buffer.Length < length)
	        {
	            return 6;
	        }
	        
	        if (length > MaxBlockLength)
	        {
	            return 4;
	        }
	        
	        requestSize = 20;
	        responseSize = (uint)(12 + length);
	        
	        Marshal.WriteInt32(Platform.InputBuffer, 0, (int)CmdBlock);
	        Marshal.WriteInt32(Platform.InputBuffer, 4, (int)id);
	        Marshal.WriteInt32(Platform.InputBuffer, 8, 0);
	        Marshal.WriteInt32(Platform.InputBuffer, 12, offset);
	        Marshal.WriteInt32(Platform.InputBuffer, 16, length);
	        Marshal.WriteByte(Platform.InputBuffer, 20, 0);
	            
	        bytesReturned = 0;
	        success = Interop.Kernel32.DeviceIoControl(DeviceControl.DeviceHandle, DeviceControl.IoctlAux0, Platform.InputBuffer, requestSize,
	                              Platform.OutputBuffer, responseSize,
	                              ref bytesReturned, IntPtr.Zero);
			if (!success)
	        {
	            return 65535;
	        }
	                
	        status = Marshal.ReadInt32(Platform.OutputBuffer, 0);
	        if (status != 0)
	        {
	            return status;
	        }
	        
	        offset = Marshal.ReadInt32(Platform.OutputBuffer, 4);
	        length = Marshal.ReadInt32(Platform.OutputBuffer, 8);
	        for (int index = 0; index < length; index++)
	        {
	            buffer[index] = Marshal.ReadByte(Platform.OutputBuffer, 12 + index);
	        }
	                
	        return status;
	    }
	
	    public static byte[]   ReadAll(uint            id,
	                             ref int         status)
	    {
	        byte[]           data = new byte[MaxBlockLength];
	        int              length = data.Length;
	        int              offset = 16;
	        
	        status = ReadBlock(id, ref offset, ref length, ref data);
	        if (status != 0)
	        {
	            return null;
	        }
	        
	        if (offset == 0)
	        {
	            if (length < data.Length)
	            {
	                byte[] trimmed = new byte[length];
	                for (int index = 0; index < length; index++)
	                    trimmed[index] = data[index];
	                return trimmed;
	            }
	            
	            return data;
	        }
	        
	        while (offset != 0)
	        {
	            byte[] chunk = new byte[MaxBlockLength];
	            int chunkLength = chunk.Length;
	            status = ReadBlock(id, ref offset, ref chunkLength, ref chunk);
	            if (status != 0)
	            {
	                return null;
	            }
	            
	            byte[] combined = new byte[data.Length + chunkLength];
	            for (int index = 0; index < data.Length; index++)
	                combined[index] = data[index];
	            for (int index = 0; index < chunkLength; index++)
	                combined[data.Length + index] = chunk[index];
	            
	            data = combined;
	        }
	        
	        return data;
	    }

	    public static int      WriteBlock(uint            id,
	                              int             offset,
	                              int             length,
	                              byte[]          data)
	    {
	        uint              requestSize;
	        uint              responseSize;
	        uint              bytesReturned;
	        bool              success;
	        
	        if (data.Length < length)
	        {
	            return 6;
	        }
	    
	        if (length > MaxBlockLength)
	        {
	            return 4;
	        }
	        
	        offset += 16;
	        requestSize = (uint)(20 + length);
	        responseSize = 12;
	        
	        Marshal.WriteInt32(Platform.InputBuffer, 0, (int)CmdBlock);
	        Marshal.WriteInt32(Platform.InputBuffer, 4, (int)id);
	        Marshal.WriteInt32(Platform.InputBuffer, 8, 1);
	        Marshal.WriteInt32(Platform.InputBuffer, 12, offset);
	        Marshal.WriteInt32(Platform.InputBuffer, 16, length);
	        for (int index = 0; index < length; index++)
	        {
	            Marshal.WriteByte(Platform.InputBuffer, 20 + index, data[index]);
	        }
	        
	        bytesReturned = 0;
	        success = Interop.Kernel32.DeviceIoControl(DeviceControl.DeviceHandle, DeviceControl.IoctlAux0, Platform.InputBuffer, requestSize,
	                              Platform.OutputBuffer, responseSize,
	                              ref bytesReturned, IntPtr.Zero);
	
	        if (!success)
	        {
	            return 65535;
	        }
	        
	        return Marshal.ReadInt32(Platform.OutputBuffer, 0);
	    }
	    
	    public static DeviceInfo[] GetDeviceInfo(uint            id)
	    {
	        uint             bytesReturned;
			bool             success;
			DeviceInfo[]     info;
			
	        Marshal.WriteInt32(Platform.InputBuffer, 0, (int)CmdDeviceInfo);
	        Marshal.WriteInt32(Platform.InputBuffer, 4, (int)id);
	        
	        bytesReturned = 0;
	        success = Interop.Kernel32.DeviceIoControl(DeviceControl.DeviceHandle, DeviceControl.IoctlAux0, Platform.InputBuffer, 8u,
	                              Platform.OutputBuffer, 76u,
	                              ref bytesReturned, IntPtr.Zero);
	        if (!success)
	        {
	            return null;
	        }
	        
	        info = new DeviceInfo[1];
	        info[0].Value00 = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 0);
	        info[0].Value01 = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 4);
	        info[0].Value02 = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 8);
	        info[0].Value03 = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 12);
	        info[0].Value04 = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 16);
	        info[0].Value05 = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 20);
	        info[0].Value06 = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 24);
	        
	        if (driverMode == DriverMode.Legacy)
	        {
	            info[0].Value07 = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 28);
	            info[0].Value08 = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 32);
	            info[0].Value09 = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 36);
	            info[0].Value10 = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 40);
	            info[0].Value11 = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 44);
	            info[0].Value12 = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 48);
	            info[0].Value13 = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 52);
	            info[0].Value14 = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 56);
	            info[0].Value15 = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 60);
	            info[0].Value16 = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 64);
	        }
	        else
	        {
	            info[0].Value07 = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 32);
	            info[0].Value08 = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 36);
	            info[0].Value09 = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 40);
	            info[0].Value10 = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 48);
	            info[0].Value11 = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 52);
	            info[0].Value12 = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 56);
	            info[0].Value13 = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 60);
	            info[0].Value14 = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 64);
	            info[0].Value15 = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 68);
	            info[0].Value16 = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 72);
	        }
	        
	        return info;
	    }
	    
		public static Entry[]  GetEntries(uint            handle,
	                              uint            cursor,
	                              bool            allowEmpty,
	                              uint            filter,
	                              int             depth)
	    {
	        Entry[]          entries;
	        Entry[]          more;
	        Entry[]          combined;
			uint             bytesReturned;
			bool             success;
			uint             count;
			uint             nextHandle;
			int              index;
			
	        Marshal.WriteInt32(Platform.InputBuffer, 0, (int)CmdEntries);
	        Marshal.WriteInt32(Platform.InputBuffer, 4, (int)handle);
	        Marshal.WriteInt32(Platform.InputBuffer, 8, (int)cursor);
	        Marshal.WriteInt32(Platform.InputBuffer, 12, allowEmpty ? 1 : 0);
	        Marshal.WriteInt32(Platform.InputBuffer, 16, (int)filter);
	        
	        bytesReturned = 0;
	        success = Interop.Kernel32.DeviceIoControl(DeviceControl.DeviceHandle, DeviceControl.IoctlAux0, Platform.InputBuffer, 20u,
	                              Platform.OutputBuffer, 1012u,
	                              ref bytesReturned, IntPtr.Zero);
			if (!success)
	            return null;
	            
			count = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 0);
			nextHandle = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 4);
			cursor = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 8);
			
			if (count == 0 && !allowEmpty)
			    return null;
	            
			entries = new Entry[count];
			for (index = 0; index < count; index++)
	        {
	            entries[index].Key = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 12 + index * 8);
	            entries[index].Value = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 16 + index * 8);
	        }
	        
	        if (nextHandle == 0 || depth > MaxBlockLength)
	            return entries;
	        
	        depth++;
	        more = GetEntries(nextHandle, cursor, allowEmpty, filter, depth);
	        if (more == null)
	            return null;
	        
	        combined = new Entry[entries.Length + more.Length];
	        for (index = 0; index < entries.Length; index++)
	            combined[index] = entries[index];
	        for (index = 0; index < more.Length; index++)
	            combined[entries.Length + index] = more[index];
	        
	        return combined;
	    }
	
	    public static bool     TryReadFlag(uint            id,
	                               uint            index,
	                               ref int         value)
	    {
	        return Exchange(id, index, true, ref value, false, 0);
	    }
	
	    public static bool     SendFlag(uint            id,
	                              uint            index)
	    {
	        int              value = 0;
	        return Exchange(id, index, false, ref value, false, 0);
	    }

	    public static bool     SendFlagValue(uint            id,
	                              uint            index,
	                              int             argument)
	    {
	        int              value = 0;
	        return Exchange(id, index, false, ref value, true, argument);
	    }

	    public static bool     TryReadFlagValue(uint            id,
	                              uint            index,
	                              int             argument,
	                              ref int         value)
	    {
	        return Exchange(id, index, true, ref value, true, argument);
	    }
	
		private static bool    Exchange(uint            id,
	                                 uint            index,
	                                 bool            readResult,
	                                 ref int         value,
	                                 bool            hasArgument,
	                                 int             argument)
	    {
	        uint             bytesReturned;
	        bool             success;
	        uint             status;
	        uint             signature;
	        
	        if (hasArgument)
	        {
	            Marshal.WriteInt32(Platform.InputBuffer, 0, (int)CmdFlagWithArgument);
	            Marshal.WriteInt32(Platform.InputBuffer, 12, argument);
	        }
	        else
	        {
	            Marshal.WriteInt32(Platform.InputBuffer, 0, (int)CmdFlag);
	            Marshal.WriteInt32(Platform.InputBuffer, 12, 0);
	        }
	        
	        Marshal.WriteInt32(Platform.InputBuffer, 4, (int)id);
	        Marshal.WriteInt32(Platform.InputBuffer, 8, (int)index);
	        
	        bytesReturned = 0;
	        success = Interop.Kernel32.DeviceIoControl(DeviceControl.DeviceHandle, DeviceControl.IoctlAux1, Platform.InputBuffer, 16u,
	                              Platform.OutputBuffer, 28u,
	                              ref bytesReturned, IntPtr.Zero);
	        if (!success)
	        {
	            return false;
	        }
	        
	        status = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 0);
	        if (readResult)
	        {
	            signature = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 4);
	            value = Marshal.ReadInt32(Platform.OutputBuffer, 24);
	            if (signature != ResponseSignature)
	            {
	                success = false;
	            }
	        }
	        
	        if (status != 0)
	        {
	            success = false;
	        }
	        
	        return success;
		}
	
	    public static bool     Transfer(uint            id,
	                              uint            index,
	                              int[]           input,
	                              int             inputCount,
	                              ref int[]       output,
	                              int             outputCount)
	    {
	        uint             requestSize;
	        uint             responseSize;
	        uint             bytesReturned;
	        bool             success;
	        uint             status;
	        uint             signature;
	        uint             count;
	        int              position;
	        
	        if (inputCount > MaxTransferCount || outputCount > MaxTransferCount)
	        {
	            return false;
	        }
	        
	        if (inputCount > 0 && (input == null || input.Length < inputCount))
	        {
	            return false;
	        }
	        
	        if (outputCount > 0 && (output == null || output.Length < outputCount))
	        {
	            return false;
	        }
	        
	        requestSize = (uint)(20 + inputCount * 4);
	        responseSize = (uint)(16 + outputCount * 4);
	        if (responseSize < 28)
	        {
	            responseSize = 28;
	        }
	        
	        Marshal.WriteInt32(Platform.InputBuffer, 0, (int)CmdTransfer);
	        Marshal.WriteInt32(Platform.InputBuffer, 4, (int)id);
	        Marshal.WriteInt32(Platform.InputBuffer, 8, (int)index);
	        Marshal.WriteInt32(Platform.InputBuffer, 12, inputCount);
	        Marshal.WriteInt32(Platform.InputBuffer, 16, outputCount);
	        for (position = 0; position < inputCount; position++)
	        {
	            Marshal.WriteInt32(Platform.InputBuffer, 20 + position * 4, input[position]);
	        }
	        
	        bytesReturned = 0;
	        success = Interop.Kernel32.DeviceIoControl(DeviceControl.DeviceHandle, DeviceControl.IoctlAux1, Platform.InputBuffer, requestSize,
	                              Platform.OutputBuffer, responseSize,
	                              ref bytesReturned, IntPtr.Zero);
	        if (!success)
	        {
	            return success;
	        }
	        
	        status = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 0);
	        signature = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 4);
	        count = (uint)Marshal.ReadInt32(Platform.OutputBuffer, 12);
	        
	        if (status != 0 || signature != ResponseSignature || count < outputCount)
	        {
	            return false;
	        }
	        
	        for (position = 0; position < outputCount; position++)
	        {
	            output[position] = Marshal.ReadInt32(Platform.OutputBuffer, 16 + position * 4);
	        }
	        
	        return success;
	    }
	}
}
