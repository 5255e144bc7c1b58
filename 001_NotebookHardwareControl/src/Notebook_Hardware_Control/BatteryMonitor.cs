/*
 * Finds battery devices through SetupAPI, opens each one by its interface path and queries it with
 * DeviceIoControl to build per-battery descriptions and a combined power status. Initialize fills
 * DevicePaths, sizes the parallel Batteries and BatteryInfos arrays, reads static details through
 * OpenDevice, then calls UpdatePowerStatus. UpdatePowerStatus merges GetSystemPowerStatus with
 * per-battery status from RefreshBattery and ReadStatus. When neither the system nor the device
 * supplies a time left, it falls back to a sampled estimate. Results live in static fields, so all
 * instances share one view, and the shared Interop buffers are reused by each query in turn.
 */
using System;
using System.Runtime.InteropServices;

namespace Notebook_Hardware_Control
{
  /// <summary>
  /// Provides information about batteries.
  /// </summary>
  public class BatteryMonitor
  {
    /// <summary>
    /// Runs a full discovery and first status read, so creating an instance resets the static state
    /// that all instances share.
    /// </summary>
    public BatteryMonitor()
    {
      Initialize();
    }

    #region Enums

    /// <summary>
    /// Values 0 to 8 follow declaration order and are written into QueryRequest.Command, so
    /// reordering members changes what each query asks the device for.
    /// </summary>
    public enum QueryCommand
    {
      None,
      Status,
      Temperature,
      Capacity,
      Rates,
      ManufactureDate,
      DeviceName,
      Manufacturer,
      SerialNumber
    }

    #endregion


    #region Structs

    /// <summary>
    /// Totals built by UpdatePowerStatus. DischargeRate is also used by RefreshBattery as a bit
    /// mask, with bit i set when battery i could not be refreshed.
    /// </summary>
    public struct BatteryStatus
    {
      public float Voltage;

      public byte Percent;

      /// <summary>
      /// uint.MaxValue marks an unknown time.
      /// </summary>
      public uint TimeRemaining;

      public uint Flags;

      public uint FullCapacity;

      public uint RemainingCapacity;

      public uint DischargeRate;
    }

    /// <summary>
    /// Per-battery data: display strings from OpenDevice and the time-left sampling state kept by
    /// EstimateTimeLeft.
    /// </summary>
    public struct BatteryEntry
    {
      /// <summary>
      /// uint.MaxValue marks an unknown time. Set by QueryEstimatedTime, ReadStatus or
      /// EstimateTimeLeft.
      /// </summary>
      public uint TimeLeft;

      /// <summary>
      /// Last estimate accepted by EstimateTimeLeft, reused between samples. uint.MaxValue when
      /// there is none.
      /// </summary>
      public uint CachedTimeLeft;

      /// <summary>
      /// Rate from the static block when not charging, otherwise 0. Summed into
      /// CurrentStatus.FullCapacity.
      /// </summary>
      public uint RateDelta;

      /// <summary>
      /// Capacity seen on the previous EstimateTimeLeft call. An unchanged reading means no new
      /// sample is taken. Zeroed by ResetBattery.
      /// </summary>
      public uint DesignCapacity;

      /// <summary>
      /// Capacity at the start of the current sampling window.
      /// </summary>
      public uint PreviousCapacity;

      /// <summary>
      /// Environment.TickCount in milliseconds at the start of the sampling window.
      /// </summary>
      public int SampleTime;

      /// <summary>
      /// Number of changed capacity readings in the current window. Reset to 0 by ResetBattery and
      /// after each estimate.
      /// </summary>
      public int StaleCount;

      public bool IsCharging;

      public string DeviceName;

      public string Manufacturer;

      public string SerialNumber;

      public string UniqueId;

      public string Temperature;

      public string ManufactureDateText;

      public string BatteryType;

      public string Chemistry;

      public string CapacityText;

      public string RateText;

      public string PercentText;
    }

    /// <summary>
    /// Read directly from the status query output, so field order, sizes and Pack = 1 must match
    /// the returned bytes. ReadStatus replaces sentinel values after reading.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto, Pack = 1)]
    public struct BatteryInfo
    {
      public uint Capabilities;

      public uint FullChargeCapacity;

      public uint Threshold;

      public int RateOffset;
    }

    /// <summary>
    /// Input to the status query. ReadStatus sets only the first two fields; the rest stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto, Pack = 1)]
    public struct BatteryTagQuery
    {
      public uint BatteryTag;

      public uint InformationLevel;

      public uint AtRate;

      public uint ReservedA;

      public uint ReservedB;
    }

    /// <summary>
    /// Input to each information query. Tag comes from QueryTag and Command selects the data
    /// returned.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto, Pack = 1)]
    public struct QueryRequest
    {
      public uint Tag;

      public QueryCommand Command;

      public int Length;
    }

    /// <summary>
    /// Read from the ManufactureDate query output and formatted as zero-padded day, month and
    /// four-digit year joined by dots.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto, Pack = 1)]
    public struct ManufactureDate
    {
      public byte Day;

      public byte Month;

      public ushort Year;
    }

    /// <summary>
    /// Layout of the block read by ReadInformation. The four Chemistry bytes are turned into
    /// characters by GetChemistryName.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto, Pack = 1)]
    public struct BatteryStaticData
    {
      public uint Flags;

      public byte RechargeableFlag;

      public byte ReservedA;

      public byte ReservedB;

      public byte ReservedC;

      public byte ChemistryA;

      public byte ChemistryB;

      public byte ChemistryC;

      public byte ChemistryD;

      public uint Capacity;

      public uint Rate;

      public uint DesignVoltage;

      public uint CriticalBias;

      public uint CycleCount;

      public uint Caps;
    }

    #endregion


    #region Fields

    /// <summary>
    /// Starts true and stays true when no battery is found.
    /// </summary>
    public static bool OnAcPower = true;

    /// <summary>
    /// Count of enumerated interfaces, and the length of DevicePaths, Batteries and BatteryInfos
    /// after Initialize.
    /// </summary>
    public static uint BatteryCount = 0u;

    /// <summary>
    /// When false, EstimateTimeLeft only reuses its cached value and never starts or finishes a
    /// sample.
    /// </summary>
    public static bool IsCollecting = false;

    public string Text = "";

    public const uint FlagBit3 = 8u;

    public const uint FlagBit2 = 4u;

    public const uint FlagBit1 = 2u;

    public const uint FlagBit0 = 1u;

    /// <summary>
    /// Control code for the status query issued by ReadStatus.
    /// </summary>
    private uint queryStatusCode = Interop.IoControl.CtlCode(41u, 19u, 0u, 1u);

    private const uint UnknownCapacity = uint.MaxValue;

    /// <summary>
    /// Control code for the information queries: strings, static block, temperature, date and time
    /// left.
    /// </summary>
    private uint queryInformationCode = Interop.IoControl.CtlCode(41u, 17u, 0u, 1u);

    /// <summary>
    /// Control code used by QueryTag.
    /// </summary>
    private uint queryTagCode = Interop.IoControl.CtlCode(41u, 16u, 0u, 1u);

    private const uint UnknownRate = uint.MaxValue;

    public const uint NoValue = uint.MaxValue;

    private const uint GenericRead = 0x80000000u;

    public const int InvalidHandle = -1;

    public const byte MaxByte = 0xFF;

    public const byte UnknownByte = 0xFF;

    private const byte NoSystemBattery = 0x80;

    /// <summary>
    /// Bit of BatteryStaticData.Flags that ReadInformation copies into IsCharging.
    /// </summary>
    private const uint CapacityRelative = 0x40000000u;

    public static BatteryMonitor.BatteryStatus CurrentStatus;

    /// <summary>
    /// Interface paths indexed like Batteries and BatteryInfos, so index i refers to the same
    /// device in all three arrays.
    /// </summary>
    public static string[] DevicePaths;

    public static BatteryMonitor.BatteryEntry[] Batteries;

    public static BatteryMonitor.BatteryInfo[] BatteryInfos;

    public static Interop.Kernel32.SYSTEM_POWER_STATUS SystemPower = default(Interop.Kernel32.SYSTEM_POWER_STATUS);

    /// <summary>
    /// Static, so each ReadStatus call overwrites the same request before marshaling it.
    /// </summary>
    private static BatteryMonitor.BatteryTagQuery waitStatus = default(BatteryMonitor.BatteryTagQuery);

    private BatteryMonitor.QueryRequest estimatedTimeRequest = default(BatteryMonitor.QueryRequest);

    #endregion


    #region Methods

    private void Initialize()
    {
      // Marks every system power field as unknown, so stale values from a previous run cannot leak
      // into UpdatePowerStatus.
      ResetPowerStatus();
      BatteryCount = 0u;
      EnumerateDevices();
      // With no batteries, the arrays are not reallocated and Flags bit 0 is set, matching the
      // no-battery branch of UpdatePowerStatus.
      if (BatteryCount == 0)
      {
        OnAcPower = true;
        CurrentStatus = default(BatteryMonitor.BatteryStatus);
        CurrentStatus.Flags = 1u;
        return;
      }
      CurrentStatus = default(BatteryMonitor.BatteryStatus);
      // Both arrays must exist before OpenDevice, which writes Batteries[i], and before
      // UpdatePowerStatus, which writes BatteryInfos[i].
      Batteries = new BatteryMonitor.BatteryEntry[BatteryCount];
      BatteryInfos = new BatteryMonitor.BatteryInfo[BatteryCount];
      for (int i = 0; i < BatteryCount; i++)
      {
        OpenDevice(i);
        CurrentStatus.FullCapacity += Batteries[i].RateDelta;
        // No estimate exists yet for a freshly opened battery.
        Batteries[i].CachedTimeLeft = uint.MaxValue;
      }
      UpdatePowerStatus();
    }

    /// <summary>
    /// Lists interfaces of the device class given by the GUID below. Each interface's path is
    /// appended to DevicePaths, and BatteryCount is used as the enumeration index.
    /// </summary>
    private void EnumerateDevices()
    {
      BatteryCount = 0u;
      DevicePaths = new string[1];
      Interop.SetupApi.GUID classGuid = default(Interop.SetupApi.GUID);
      classGuid = Interop.SetupApi.MakeGuid(classGuid, 1919098452u, 30884, 4560, 188, 247, 0, 170, 0, 183, 179, 42);
      Marshal.StructureToPtr(classGuid, Interop.QueryBuffer, fDeleteOld: true);
      int deviceInfo = Interop.SetupApi.SetupDiGetClassDevs(Interop.QueryBuffer, IntPtr.Zero, IntPtr.Zero, 18u);
      // An invalid list handle leaves BatteryCount at 0 and DevicePaths holding one null slot.
      if (deviceInfo == -1)
      {
        return;
      }
      Interop.SetupApi.SP_DEVICE_INTERFACE_DATA interfaceData = default(Interop.SetupApi.SP_DEVICE_INTERFACE_DATA);
      interfaceData.cbSize = (uint)Marshal.SizeOf(typeof(Interop.SetupApi.SP_DEVICE_INTERFACE_DATA));
      Marshal.StructureToPtr(interfaceData, Interop.InputBuffer, fDeleteOld: true);
      while (Interop.SetupApi.SetupDiEnumDeviceInterfaces(deviceInfo, IntPtr.Zero, Interop.QueryBuffer, BatteryCount, Interop.InputBuffer))
      {
        int requiredSize = 0;
        // This first call only reports the buffer size needed. A size of 0 ends enumeration.
        Interop.SetupApi.SetupDiGetDeviceInterfaceDetail(deviceInfo, Interop.InputBuffer, IntPtr.Zero, 0, out requiredSize, IntPtr.Zero);
        if (requiredSize == 0)
        {
          break;
        }
        Interop.SetupApi.SP_DEVICE_INTERFACE_DETAIL_DATA detail = default(Interop.SetupApi.SP_DEVICE_INTERFACE_DETAIL_DATA);
        detail.cbSize = (uint)Marshal.SizeOf(typeof(Interop.SetupApi.SP_DEVICE_INTERFACE_DETAIL_DATA));
        Marshal.StructureToPtr(detail, Interop.OutputBuffer, fDeleteOld: true);
        if (!Interop.SetupApi.SetupDiGetDeviceInterfaceDetail(deviceInfo, Interop.InputBuffer, Interop.OutputBuffer, requiredSize, out requiredSize, IntPtr.Zero))
        {
          break;
        }
        // Skips the leading 4-byte size field of the detail structure to reach the device path
        // string.
        IntPtr devicePath = (IntPtr)((long)Interop.OutputBuffer + 4);
        BatteryCount++;
        // The array grows by one slot per device. For example, on the second device the length-1
        // array is copied into a length-2 array and the path goes into index 1.
        if (DevicePaths.Length < BatteryCount)
        {
          string[] previous = new string[DevicePaths.Length];
          for (int j = 0; j < previous.Length; j++)
          {
            previous[j] = DevicePaths[j];
          }
          DevicePaths = new string[BatteryCount];
          for (int k = 0; k < previous.Length; k++)
          {
            DevicePaths[k] = previous[k];
          }
        }
        DevicePaths[DevicePaths.Length - 1] = Marshal.PtrToStringAuto(devicePath);
      }
      Interop.SetupApi.SetupDiDestroyDeviceInfoList(deviceInfo);
    }

    /// <summary>
    /// Counts the current interfaces the same way EnumerateDevices does. Any difference from
    /// BatteryCount triggers a full Initialize, and true is returned only in that case.
    /// </summary>
    public bool TryRefreshDevices()
    {
      uint count = 0u;
      Interop.SetupApi.GUID structure = default(Interop.SetupApi.GUID);
      structure = Interop.SetupApi.MakeGuid(structure, 1919098452u, 30884, 4560, 188, 247, 0, 170, 0, 183, 179, 42);
      Marshal.StructureToPtr(structure, Interop.QueryBuffer, fDeleteOld: true);
      int num = Interop.SetupApi.SetupDiGetClassDevs(Interop.QueryBuffer, IntPtr.Zero, IntPtr.Zero, 18u);
      if (num != -1)
      {
        Interop.SetupApi.SP_DEVICE_INTERFACE_DATA structure2 = default(Interop.SetupApi.SP_DEVICE_INTERFACE_DATA);
        structure2.cbSize = (uint)Marshal.SizeOf(typeof(Interop.SetupApi.SP_DEVICE_INTERFACE_DATA));
        Marshal.StructureToPtr(structure2, Interop.InputBuffer, fDeleteOld: true);
        while (Interop.SetupApi.SetupDiEnumDeviceInterfaces(num, IntPtr.Zero, Interop.QueryBuffer, count, Interop.InputBuffer))
        {
          count++;
        }
      }
      Interop.SetupApi.SetupDiDestroyDeviceInfoList(num);
      if (count != BatteryCount)
      {
        Initialize();
        return true;
      }
      return false;
    }

    /// <summary>
    /// Opens the device read-only and reads its static information. The handle is closed before
    /// returning, and false is returned when the device cannot be opened or tagged.
    /// </summary>
    public bool OpenDevice(int index)
    {
      bool flag = false;
      int num = Interop.Kernel32.CreateFile(DevicePaths[index], GenericRead, 1u, IntPtr.Zero, 3u, 0u, IntPtr.Zero);
      if (num == -1)
      {
        return false;
      }
      uint num2 = 0u;
      if (QueryTag(num, ref num2))
      {
        flag = true;
        ReadStaticInfo(index, num, num2);
      }
      // The entry is cleared only when the tag query fails; an open failure returns before this,
      // leaving the entry as it was.
      if (!flag)
      {
        ClearEntry(index);
      }
      Interop.Kernel32.CloseHandle(num);
      return flag;
    }

    /// <summary>
    /// Asks the device for its tag, which later queries need. A returned tag of 0 counts as failure
    /// even when the call succeeds.
    /// </summary>
    private bool QueryTag(int handle, ref uint tag)
    {
      Marshal.WriteInt32(Interop.InputBuffer, 10);
      uint lpBytesReturned = 0u;
      bool result = Interop.Kernel32.DeviceIoControl(handle, queryTagCode, Interop.InputBuffer, 4u, Interop.OutputBuffer, 4u, ref lpBytesReturned, IntPtr.Zero);
      tag = (uint)Marshal.ReadInt32(Interop.OutputBuffer);
      if (tag == 0)
      {
        return false;
      }
      return result;
    }

    /// <summary>
    /// Clears only the display fields. Time-left sampling fields and RateDelta keep their values.
    /// </summary>
    private void ClearEntry(int index)
    {
      Batteries[index].IsCharging = false;
      Batteries[index].DeviceName = null;
      Batteries[index].BatteryType = null;
      Batteries[index].Chemistry = null;
      Batteries[index].CapacityText = null;
      Batteries[index].RateText = null;
      Batteries[index].Temperature = null;
      Batteries[index].ManufactureDateText = null;
      Batteries[index].Manufacturer = null;
      Batteries[index].SerialNumber = null;
      Batteries[index].UniqueId = null;
      Batteries[index].PercentText = null;
    }

    /// <summary>
    /// Fills the display strings of one battery. The single request is reused, so only Tag persists
    /// and each helper overwrites Command before sending.
    /// </summary>
    private void ReadStaticInfo(int index, int handle, uint tag)
    {
      uint num = 0u;
      QueryRequest structure = default(BatteryMonitor.QueryRequest);
      structure.Tag = tag;
      // Clearing first means any query that fails leaves its field null instead of holding an old
      // value.
      ClearEntry(index);
      num = (uint)Marshal.SizeOf(typeof(BatteryMonitor.QueryRequest));
      Batteries[index].DeviceName = QueryString(handle, num, Interop.InputBuffer, Interop.OutputBuffer, ref structure, BatteryMonitor.QueryCommand.Rates);
      Batteries[index].Manufacturer = QueryString(handle, num, Interop.InputBuffer, Interop.OutputBuffer, ref structure, BatteryMonitor.QueryCommand.DeviceName);
      Batteries[index].UniqueId = QueryString(handle, num, Interop.InputBuffer, Interop.OutputBuffer, ref structure, BatteryMonitor.QueryCommand.Manufacturer);
      Batteries[index].SerialNumber = QueryString(handle, num, Interop.InputBuffer, Interop.OutputBuffer, ref structure, BatteryMonitor.QueryCommand.SerialNumber);
      ReadInformation(index, handle, num, Interop.InputBuffer, ref structure);
      if (QueryBuffer(handle, num, Interop.InputBuffer, ref structure, Interop.OutputBuffer, 4u, BatteryMonitor.QueryCommand.Temperature))
      {
        uint value = (uint)Marshal.ReadInt32(Interop.OutputBuffer);
        // Subtracts 2732 and divides by 10 in integer arithmetic; for example, a raw value of 2982
        // becomes 25.
        value = (value - 2732) / 10;
        Batteries[index].Temperature = TrayIconOptions.FormatTemperature((int)value);
      }
      uint num2 = (uint)Marshal.SizeOf(typeof(ManufactureDate));
      ManufactureDate structure2 = default(ManufactureDate);
      if (QueryBuffer(handle, num, Interop.InputBuffer, ref structure, Interop.OutputBuffer, num2, BatteryMonitor.QueryCommand.ManufactureDate))
      {
        structure2 = (ManufactureDate)Marshal.PtrToStructure(Interop.OutputBuffer, typeof(ManufactureDate));
        Batteries[index].ManufactureDateText = structure2.Day.ToString("00") + "." + structure2.Month.ToString("00") + "." + structure2.Year.ToString("0000");
      }
    }

    /// <summary>
    /// Sends one string query. It returns the text with trailing NUL characters removed, or null
    /// when the call fails or throws.
    /// </summary>
    private string QueryString(int handle, uint inSize, IntPtr inBuffer, IntPtr outBuffer, ref BatteryMonitor.QueryRequest request, BatteryMonitor.QueryCommand command)
    {
      uint lpBytesReturned = 0u;
      bool result = false;
      try
      {
        request.Command = command;
        Marshal.StructureToPtr(request, inBuffer, fDeleteOld: true);
        // Only the first 32 bytes are zeroed, although up to 128 bytes may be written.
        Interop.ZeroMemory(outBuffer, 32);
        result = Interop.Kernel32.DeviceIoControl(handle, queryInformationCode, inBuffer, inSize, outBuffer, 128u, ref lpBytesReturned, IntPtr.Zero);
      }
      catch
      {
      }
      if (result)
      {
        return Marshal.PtrToStringAuto(outBuffer, (int)lpBytesReturned).TrimEnd(new char[1]);
      }
      return null;
    }

    /// <summary>
    /// Sends one fixed-size query and leaves the result in outBuffer for the caller to read. It
    /// returns false when the call fails or throws.
    /// </summary>
    private bool QueryBuffer(int handle, uint inSize, IntPtr inBuffer, ref BatteryMonitor.QueryRequest request, IntPtr outBuffer, uint outSize, BatteryMonitor.QueryCommand command)
    {
      bool result = false;
      try
      {
        request.Command = command;
        Marshal.StructureToPtr(request, inBuffer, fDeleteOld: true);
        Interop.RtlZeroMemory(outBuffer, (int)outSize);
        uint lpBytesReturned = 0u;
        result = Interop.Kernel32.DeviceIoControl(handle, queryInformationCode, inBuffer, inSize, outBuffer, outSize, ref lpBytesReturned, IntPtr.Zero);
      }
      catch
      {
      }
      return result;
    }

    private void ReadInformation(int index, int handle, uint inSize, IntPtr inBuffer, ref BatteryMonitor.QueryRequest request)
    {
      // Command None (0) asks for the static information block, which is read into the query buffer
      // rather than the output buffer.
      request.Command = BatteryMonitor.QueryCommand.None;
      Marshal.StructureToPtr(request, inBuffer, fDeleteOld: true);
      uint size = (uint)Marshal.SizeOf(typeof(BatteryMonitor.BatteryStaticData));
      uint lpBytesReturned = 0u;
      if (!Interop.Kernel32.DeviceIoControl(handle, queryInformationCode, inBuffer, inSize, Interop.QueryBuffer, size, ref lpBytesReturned, IntPtr.Zero))
      {
        return;
      }
      // Everything below comes from this block; if the read fails, the fields keep the nulls set
      // by ClearEntry.
      BatteryMonitor.BatteryStaticData structure = (BatteryMonitor.BatteryStaticData)Marshal.PtrToStructure(Interop.QueryBuffer, typeof(BatteryMonitor.BatteryStaticData));
      Batteries[index].Chemistry = GetChemistryName(structure);
      // Values other than 0 or 1 leave BatteryType null.
      if (structure.RechargeableFlag == 0)
      {
        Batteries[index].BatteryType = "Nonrechargeable battery";
      }
      else if (structure.RechargeableFlag == 1)
      {
        Batteries[index].BatteryType = "Rechargeable battery";
      }
      Batteries[index].IsCharging = (structure.Flags & CapacityRelative) != 0;
      if (Batteries[index].IsCharging)
      {
        Batteries[index].RateDelta = 0u;
        Batteries[index].RateText = string.Concat(structure.Rate, " units per hour");
      }
      else
      {
        Batteries[index].RateDelta = structure.Rate;
        Batteries[index].RateText = string.Concat(structure.Rate, " mWh");
      }
      // When charging, CapacityText and PercentText stay null and no wear figure is computed.
      if (Batteries[index].IsCharging)
      {
        Batteries[index].PercentText = null;
        return;
      }
      Batteries[index].CapacityText = string.Concat(structure.Capacity, " mWh");
      bool known = false;
      ulong wear = 0uL;
      // Wear compares Rate with Capacity. For example, Rate 45000 and Capacity 50000 give 4500000
      // / 50000 = 90, remainder 0, so wear is 100 - 90 = 10 and the text is "10 %".
      ulong full = structure.Rate;
      ulong design = structure.Capacity;
      if (full != 0 && design != 0)
      {
        // A Rate at or above Capacity gives 0 wear.
        if (full >= design)
        {
          wear = 0uL;
          known = true;
        }
        else
        {
          full *= 100;
          wear = full / design;
          if (full % design >= 5)
          {
            wear++;
          }
          wear = 100 - wear;
          if (wear <= 100)
          {
            known = true;
          }
        }
      }
      // A zero Rate or zero Capacity shows ". . ." in place of a number.
      if (!known)
      {
        Batteries[index].PercentText = ". . .";
        return;
      }
      Batteries[index].PercentText = string.Concat(wear.ToString(), " %");
    }

    /// <summary>
    /// Joins the four chemistry bytes into a string and strips trailing NULs, so a three-letter
    /// code padded with a NUL matches "RAM". Unknown codes return null.
    /// </summary>
    private string GetChemistryName(BatteryStaticData data)
    {
      string key = (new string((char)data.ChemistryA, 1) + (char)data.ChemistryB + (char)data.ChemistryC + (char)data.ChemistryD).TrimEnd('\0');
      switch (key)
      {
        case "PbAc":
          return "Lead Acid";
        case "LION":
          return "Lithium Ion";
        case "Li-I":
          return "Lithium Ion";
        case "NiCd":
          return "Nickel Cadmium";
        case "NiMH":
          return "Nickel Metal Hydride";
        case "NiZn":
          return "Nickel Zinc";
        case "RAM":
          return "Rechargeable Alkaline-Manganese";
      }
      return null;
    }

    /// <summary>
    /// Retrieves the battery information.
    /// </summary>
    public void UpdatePowerStatus()
    {
      // Percent 255 and TimeRemaining uint.MaxValue mean unknown. They stay unknown unless a value
      // is found below.
      CurrentStatus.Flags = 0u;
      CurrentStatus.TimeRemaining = uint.MaxValue;
      int num = 0;
      CurrentStatus.RemainingCapacity = 0u;
      CurrentStatus.FullCapacity = 0u;
      CurrentStatus.Percent = 255;
      CurrentStatus.DischargeRate = 0u;
      // With the alternative setting checked, the system call is skipped and all system fields
      // read as unknown, so per-battery data is used.
      if (BatterySettingsForm.useAlternativeFunctionChecked)
      {
        ResetPowerStatus();
      }
      else if (!Interop.Kernel32.GetSystemPowerStatus(ref SystemPower))
      {
        ResetPowerStatus();
      }
      if (BatteryCount == 0)
      {
        // An unknown line status of 255 is non-zero and so counts as AC power.
        OnAcPower = SystemPower.ACLineStatus != 0;
        CurrentStatus.Flags = 1u;
        return;
      }
      int failed = 0;
      for (int i = 0; i < BatteryCount; i++)
      {
        if (!RefreshBattery(i))
        {
          failed++;
          continue;
        }
        CurrentStatus.Flags |= BatteryInfos[i].Capabilities;
        // Device times are summed only when the system gave no lifetime. The first known time
        // replaces the unknown marker before adding.
        if (SystemPower.BatteryLifeTime == -1 && Batteries[i].TimeLeft != uint.MaxValue)
        {
          if (CurrentStatus.TimeRemaining == uint.MaxValue)
          {
            CurrentStatus.TimeRemaining = 0u;
          }
          CurrentStatus.TimeRemaining += Batteries[i].TimeLeft;
        }
        // The sum of RateOffset values becomes Voltage after division by 1000; for example, 11100
        // gives 11.1.
        num += BatteryInfos[i].RateOffset;
        CurrentStatus.RemainingCapacity += BatteryInfos[i].FullChargeCapacity;
        CurrentStatus.FullCapacity += Batteries[i].RateDelta;
      }
      // The system's own value of 1 or 0 takes precedence. Otherwise, OnAcPower is true if
      // every battery failed, or if any battery reported capability bit 0.
      if (SystemPower.ACLineStatus == 1)
      {
        OnAcPower = true;
      }
      else if (SystemPower.ACLineStatus == 0)
      {
        OnAcPower = false;
      }
      else if (failed >= BatteryCount)
      {
        OnAcPower = true;
      }
      else
      {
        OnAcPower = (CurrentStatus.Flags & 1u) != 0;
      }
      // A known system lifetime replaces any summed device time.
      if (SystemPower.BatteryLifeTime != -1)
      {
        CurrentStatus.TimeRemaining = (uint)SystemPower.BatteryLifeTime;
      }
      CurrentStatus.Voltage = num;
      CurrentStatus.Voltage = CurrentStatus.Voltage / 1000f;
      // A known system percentage is used directly, capped at 100.
      if (SystemPower.BatteryLifePercent != byte.MaxValue)
      {
        CurrentStatus.Percent = SystemPower.BatteryLifePercent;
        if (CurrentStatus.Percent > 100)
        {
          CurrentStatus.Percent = 100;
        }
        return;
      }
      // Without any FullCapacity, Percent stays 255 to avoid dividing by zero.
      if (CurrentStatus.FullCapacity == 0)
      {
        return;
      }
      // Rounds half up. For example, 33000 / 45000 gives 73.33, stored as 73, and the remainder
      // 0.33 adds nothing; a remainder of 0.5 or more adds one.
      float ratio = (float)CurrentStatus.RemainingCapacity / (float)CurrentStatus.FullCapacity;
      ratio *= 100f;
      CurrentStatus.Percent = (byte)ratio;
      ratio -= CurrentStatus.Percent;
      if (!(ratio < 0.5))
      {
        CurrentStatus.Percent++;
      }
      if (CurrentStatus.Percent > 100)
      {
        CurrentStatus.Percent = 100;
      }
    }

    public void ResetAllBatteries()
    {
      for (int i = 0; i < BatteryCount; i++)
      {
        ResetBattery(i);
      }
    }

    /// <summary>
    /// Clears the battery status structures.
    /// </summary>
    public void ResetBattery(int index)
    {
      // Restarts time-left sampling for this battery and drops any cached estimate.
      Batteries[index].CachedTimeLeft = uint.MaxValue;
      Batteries[index].StaleCount = 0;
      Batteries[index].DesignCapacity = 0u;
    }

    private void ResetPowerStatus()
    {
      SystemPower.ACLineStatus = byte.MaxValue;
      SystemPower.BatteryFlag = byte.MaxValue;
      SystemPower.BatteryLifePercent = byte.MaxValue;
      SystemPower.BatteryLifeTime = -1;
      SystemPower.BatteryFullLifeTime = -1;
    }

    /// <summary>
    /// Reads current status for one battery. Success here means the tag was obtained. On failure,
    /// the battery's status is zeroed and its bit is set in CurrentStatus.DischargeRate.
    /// </summary>
    private bool RefreshBattery(int index)
    {
      bool flag = false;
      int num = Interop.Kernel32.CreateFile(DevicePaths[index], GenericRead, 1u, IntPtr.Zero, 3u, 0u, IntPtr.Zero);
      if (num == -1)
      {
        return false;
      }
      uint num2 = 0u;
      if (QueryTag(num, ref num2))
      {
        flag = true;
        ReadStatus(index, num, num2);
      }
      Interop.Kernel32.CloseHandle(num);
      if (!flag)
      {
        BatteryInfos[index].FullChargeCapacity = 0u;
        BatteryInfos[index].Capabilities = 0u;
        BatteryInfos[index].RateOffset = 0;
        BatteryInfos[index].Threshold = 0u;
        // Only the first 32 batteries fit in the bit mask.
        if (index < 32)
        {
          CurrentStatus.DischargeRate |= 1u << index;
        }
      }
      return flag;
    }

    /// <summary>
    /// Reads one status block into BatteryInfos[index], replaces sentinel values, then decides
    /// where TimeLeft comes from.
    /// </summary>
    private bool ReadStatus(int index, int handle, uint tag)
    {
      uint num = (uint)Marshal.SizeOf(typeof(BatteryMonitor.BatteryTagQuery));
      uint nOutBufferSize = (uint)Marshal.SizeOf(typeof(BatteryMonitor.BatteryInfo));
      waitStatus.BatteryTag = tag;
      waitStatus.InformationLevel = 0u;
      Marshal.StructureToPtr(waitStatus, Interop.InputBuffer, fDeleteOld: true);
      uint lpBytesReturned = 0u;
      bool num2 = Interop.Kernel32.DeviceIoControl(handle, queryStatusCode, Interop.InputBuffer, num, Interop.OutputBuffer, nOutBufferSize, ref lpBytesReturned, IntPtr.Zero);
      if (!num2)
      {
        return num2;
      }
      bool invalidCapacity = false;
      BatteryInfos[index] = (BatteryMonitor.BatteryInfo)Marshal.PtrToStructure(Interop.OutputBuffer, typeof(BatteryMonitor.BatteryInfo));
      // uint.MaxValue sentinels become 0 so the totals in UpdatePowerStatus stay meaningful. An
      // invalid capacity also blocks sampled estimates below.
      if (BatteryInfos[index].Threshold == uint.MaxValue)
      {
        BatteryInfos[index].Threshold = 0u;
      }
      if (BatteryInfos[index].FullChargeCapacity == uint.MaxValue)
      {
        BatteryInfos[index].FullChargeCapacity = 0u;
        invalidCapacity = true;
      }
      // A RateOffset of int.MinValue, or any battery marked charging, adds nothing to the voltage
      // sum.
      if (BatteryInfos[index].RateOffset == int.MinValue || Batteries[index].IsCharging)
      {
        BatteryInfos[index].RateOffset = 0;
      }
      // Capability bit 0 set, or a known system lifetime, means no device estimate is needed, so
      // the sampling state is reset.
      if ((BatteryInfos[index].Capabilities & 1) != 0)
      {
        Batteries[index].TimeLeft = uint.MaxValue;
        ResetBattery(index);
      }
      else if (SystemPower.BatteryLifeTime != -1)
      {
        ResetBattery(index);
      }
      else
      {
        QueryEstimatedTime(index, handle, tag);
        // Sampling runs only when the device gave no time and the capacity reading is valid;
        // otherwise the sampling state is cleared.
        if (Batteries[index].TimeLeft == uint.MaxValue && !invalidCapacity)
        {
          EstimateTimeLeft(index);
        }
        else
        {
          ResetBattery(index);
        }
      }
      return num2;
    }

    /// <summary>
    /// Estimates time left from how fast capacity falls. A new sample is counted only when capacity
    /// changed since the last call. After five such changes, elapsed time is scaled by the
    /// remaining capacity.
    /// </summary>
    private void EstimateTimeLeft(int index)
    {
      if (!IsCollecting || Batteries[index].DesignCapacity == BatteryInfos[index].FullChargeCapacity)
      {
        if (Batteries[index].CachedTimeLeft != uint.MaxValue)
        {
          Batteries[index].TimeLeft = Batteries[index].CachedTimeLeft;
        }
        return;
      }
      Batteries[index].DesignCapacity = BatteryInfos[index].FullChargeCapacity;
      if (Batteries[index].StaleCount == 0)
      {
        Batteries[index].PreviousCapacity = BatteryInfos[index].FullChargeCapacity;
        Batteries[index].SampleTime = Environment.TickCount;
      }
      Batteries[index].StaleCount++;
      if (Batteries[index].StaleCount <= 4)
      {
        if (Batteries[index].CachedTimeLeft != uint.MaxValue)
        {
          Batteries[index].TimeLeft = Batteries[index].CachedTimeLeft;
        }
        return;
      }
      Batteries[index].StaleCount = 0;
      // For example, 500 consumed over 300000 ms with 30000 left gives 300000 * 30000 / 500 / 1000
      // = 18000 seconds.
      int consumed = (int)(Batteries[index].PreviousCapacity - BatteryInfos[index].FullChargeCapacity);
      int elapsed = Environment.TickCount - Batteries[index].SampleTime;
      // A capacity that did not fall, or a tick count that did not advance, gives no estimate.
      // TimeLeft keeps its previous value.
      if (consumed <= 0 || elapsed <= 0)
      {
        return;
      }
      long seconds = elapsed;
      seconds *= BatteryInfos[index].FullChargeCapacity;
      seconds /= consumed;
      seconds /= 1000;
      // Estimates of 360000 seconds or more are discarded in favor of the cached value.
      if (seconds < 360000L)
      {
        Batteries[index].TimeLeft = (uint)seconds;
        Batteries[index].CachedTimeLeft = Batteries[index].TimeLeft;
      }
      else if (Batteries[index].CachedTimeLeft != uint.MaxValue)
      {
        Batteries[index].TimeLeft = Batteries[index].CachedTimeLeft;
      }
    }

    /// <summary>
    /// Asks the device for its own time left. On failure TimeLeft becomes uint.MaxValue, which lets
    /// ReadStatus fall back to sampling.
    /// </summary>
    private bool QueryEstimatedTime(int index, int handle, uint tag)
    {
      uint lpBytesReturned = 0u;
      estimatedTimeRequest.Tag = tag;
      estimatedTimeRequest.Command = BatteryMonitor.QueryCommand.Capacity;
      uint size = (uint)Marshal.SizeOf(typeof(BatteryMonitor.QueryRequest));
      Marshal.StructureToPtr(estimatedTimeRequest, Interop.InputBuffer, fDeleteOld: true);
      bool flag = Interop.Kernel32.DeviceIoControl(handle, queryInformationCode, Interop.InputBuffer, size, Interop.OutputBuffer, 4u, ref lpBytesReturned, IntPtr.Zero);
      if (flag)
      {
        Batteries[index].TimeLeft = (uint)Marshal.ReadInt32(Interop.OutputBuffer);
      }
      else
      {
        Batteries[index].TimeLeft = uint.MaxValue;
      }
      return flag;
    }

    #endregion
  }
}
