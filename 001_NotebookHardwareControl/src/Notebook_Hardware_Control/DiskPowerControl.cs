/*
 * Reads identity, SMART thresholds, SMART attributes and temperature from ATA disks, and sets
 * their idle timer, APM and acoustic levels through Windows device I/O controls. ScanDrives must
 * run first: it picks the two marshaling buffers, builds Drives from HardwareInfo, probes each
 * disk with IDENTIFY and drops the disks that fail. Each command takes the same path: a request
 * struct is filled, marshaled into sendBuffer, a reply header is marshaled into receiveBuffer, and
 * then one drive handle is opened, used and closed. With admin rights the Win32 calls are made
 * directly. Otherwise OpenDrive, IssueDeviceControl and CloseDrive forward them through the
 * ServiceChannel shared view, holding its semaphore from open to close.
 */
namespace Notebook_Hardware_Control
{
    public class DiskPowerControl
    {
        /// <summary>
        /// Marshaling buffers assigned by ScanDrives. IssueDeviceControl recognises them by
        /// address, so in non-admin mode only these two pointers can carry data.
        /// </summary>
        private static nint sendBuffer = System.IntPtr.Zero;
        private static nint receiveBuffer = System.IntPtr.Zero;

        /// <summary>
        /// These values match the defaults written in InitializeDrives and the levels tested in
        /// ApplyPowerLevel.
        /// </summary>
        public const byte PowerModeOff = 0;
        public const byte PowerModeSaving = 241;
        public const byte PowerModeStandby = 128;
        public const byte PowerModePerformance = 254;
        /// <summary>
        /// SMART attribute id whose entry supplies the drive temperature in MonitorTemperature.
        /// </summary>
        private const byte TemperatureAttributeId = 194;

        public static bool IsAvailable = false;
        public DiskPowerControl.TaskFile DefaultTaskFile;
        /// <summary>
        /// After ScanDrives this holds only the disks that answered IDENTIFY, or null when none
        /// did. The per-drive methods index it directly, so a drive index is valid only for the
        /// array as last compacted.
        /// </summary>
        public static DiskPowerControl.DriveEntry[] Drives;
        public static bool VerboseLogging = false;
        /// <summary>
        /// Static, and set as soon as any drive reports the capability bit. ScanDrives allocates
        /// SmartAttributes only when it is set.
        /// </summary>
        public static bool SmartSupported = false;
        public static bool PowerManagementEnabled = false;
        public static bool IsMonitoring = false;
        public DiskPowerControl.RegisterBlock RegisterSet;
        public static bool AlertsEnabled = false;
        public static byte WarningTemperature;
        public static byte CriticalTemperature;
        /// <summary>
        /// Thirty slots per drive: drive d owns indexes d*30 through d*30+29, matching the thirty
        /// 12-byte entries parsed from each SMART sector.
        /// </summary>
        public static DiskPowerControl.SmartAttribute[] SmartAttributes;
        /// <summary>
        /// Request, Header, SmartBlock and ControlBlock are shared by every command and overwritten
        /// by each one, so only one command may be in progress at a time.
        /// </summary>
        public DiskPowerControl.AtaRequest Request;
        public DiskPowerControl.SectorHeader Header;
        public DiskPowerControl.SmartSector SmartBlock;
        public DiskPowerControl.DeviceControlBlock ControlBlock;

        private MainForm mainForm = MainForm.Instance;
        /// <summary>
        /// Each control code is computed once per instance from device type, function, transfer
        /// method and access.
        /// </summary>
        private uint RescanBusCode = Interop.IoControl.CtlCode(4u, 1031u, 0u, 0u);
        private uint AtaPassThroughCode = Interop.IoControl.CtlCode(4u, 1035u, 0u, 3u);
        private uint AtaPassThroughDirectCode = Interop.IoControl.CtlCode(4u, 1036u, 0u, 3u);
        private uint SmartGetVersionCode = Interop.IoControl.CtlCode(7u, 32u, 0u, 1u);
        private uint SmartSendDriveCommandCode = Interop.IoControl.CtlCode(7u, 33u, 0u, 3u);
        private uint SmartReceiveDriveDataCode = Interop.IoControl.CtlCode(7u, 34u, 0u, 3u);
        /// <summary>
        /// Holds the 512-byte data sector copied out by the last successful ReceiveDriveData.
        /// ParseIdentify and the SMART parsers read it right after that call.
        /// </summary>
        private byte[] buffer = new byte[512];
        /// <summary>
        /// The single open drive handle. OpenDriveHandle sets it and CloseDriveHandle closes it, so
        /// commands cannot overlap.
        /// </summary>
        private static int driveHandle;

        public DiskPowerControl()
        {
        }

        private void InitializeDrives()
        {
            bool found = false;
            // Uses the HardwareInfo list when it has more than one disk, or one disk with a
            // DeviceId. Otherwise a single fallback entry with drive number 0 is created.
            if (HardwareInfo.DiskCount != 0)
            {
                if (HardwareInfo.Disks.Length != 1)
                    found = true;
                else if (HardwareInfo.Disks[0].DeviceId != null)
                    found = true;
            }

            if (found)
            {
                Drives = new DiskPowerControl.DriveEntry[HardwareInfo.DiskCount];
                for (int i = 0; i < Drives.Length; i++)
                {
                    // AlternatePath takes the disk's SizeText as it stands.
                    Drives[i].Number = HardwareInfo.Disks[i].DriveIndex;
                    Drives[i].DevicePath = HardwareInfo.Disks[i].DeviceId;
                    Drives[i].AlternatePath = HardwareInfo.Disks[i].SizeText;
                }
            }
            else
            {
                Drives = new DiskPowerControl.DriveEntry[1];
                Drives[0].Number = 0;
                Drives[0].DevicePath = string.Intern(Literals.StringUnpacker.Unpack("", 15231429));
            }

            // Defaults are set for every entry before probing. ParseIdentify may overwrite
            // StandbyTime, AcousticLevel, PowerCode and PowerState, and PowerState 255 remains for
            // drives without the acoustic bit.
            for (int i = 0; i < Drives.Length; i++)
            {
                Drives[i].StandbyLevel = 0;
                Drives[i].IdleLevel = 241;
                Drives[i].DefaultIdleTime = 128;
                Drives[i].StandbyTime = 128;
                Drives[i].PowerState = 255;
                Drives[i].PowerCode = 128;
                Drives[i].AcousticLevel = 128;
                Drives[i].AcousticDefault = 128;
            }
        }

        /// <summary>
        /// Resets Request to a one-sector request for the drive with all registers cleared; callers
        /// then set Command, Feature and the cylinder signature.
        /// </summary>
        private void PrepareRequest(int drive)
        {
            Request.ErrorCode = 0;
            Request.DriveNumber = (byte)Drives[drive].Number;
            Request.StartSector = 0;
            Request.SectorOffset = 0;
            Request.SectorLength = 0;
            // The 512 here is also passed as the input length of the device control.
            Request.BufferSize = 512u;
            Request.Parameter1 = 0u;
            Request.Parameter2 = 0u;
            Request.Parameter3 = 0u;
            Request.Parameter4 = 0u;
            Request.Registers.Feature = 0;
            Request.Registers.SectorCount = 1;
            Request.Registers.SectorNumber = 1;
            Request.Registers.CylinderLow = 0;
            Request.Registers.CylinderHigh = 0;
            // Bit 4 of the drive/head register comes from the low bit of the drive number: drive 0
            // gives 160, drive 3 gives 160 | 16 = 176.
            Request.Registers.DriveHead = (byte)(160 | (Drives[drive].Number & 1) << 4);
            Request.Registers.Command = 0;
            Request.Registers.Reserved = 0;
        }

        /// <summary>
        /// DataOffset is the packed header size plus the expected data size. The header is 17
        /// bytes, so 512 gives 529 and 0 gives 17, and callers pass this as the output buffer
        /// length.
        /// </summary>
        private void InitHeader(int dataSize)
        {
            uint size = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(DiskPowerControl.SectorHeader));
            Header.Reserved = 0;
            Header.DataOffset = (uint)((long)(ulong)size + dataSize);
            Header.Status.Active = 0;
            Header.Status.Flags1 = 0;
            Header.Status.Flags2 = 0;
            Header.Status.Flags3 = 0;
            Header.Status.Interval = 0u;
            Header.Status.Length = 0u;
        }

        /// <summary>
        /// The packed SmartSector is 25 bytes, so InitSmartSector(0) sets Size to 25, which
        /// ReadReturnStatus passes as the output length.
        /// </summary>
        private void InitSmartSector(int dataSize)
        {
            uint size = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(DiskPowerControl.SmartSector));
            SmartBlock.Reserved = 0;
            SmartBlock.Size = (uint)((long)(ulong)size + dataSize);
            SmartBlock.Status.Active = 0;
            SmartBlock.Status.Flags1 = 0;
            SmartBlock.Status.Flags2 = 0;
            SmartBlock.Status.Flags3 = 0;
            SmartBlock.Status.Interval = 0u;
            SmartBlock.Status.Length = 0u;
            SmartBlock.Task.Feature = 0;
            SmartBlock.Task.SectorCount = 0;
            SmartBlock.Task.SectorNumber = 0;
            SmartBlock.Task.CylinderLow = 0;
            SmartBlock.Task.CylinderHigh = 0;
            SmartBlock.Task.DriveHead = 0;
            SmartBlock.Task.Command = 0;
            SmartBlock.Task.Reserved = 0;
        }

        /// <summary>
        /// Clears the pass-through block before each command so that only the registers set
        /// afterwards reach the drive. BufferPointer stays zero, so no data buffer goes with the
        /// command.
        /// </summary>
        private void ResetControlBlock()
        {
            ControlBlock.Version = 0;
            ControlBlock.BufferPointer = System.IntPtr.Zero;
            ControlBlock.Delay = 0u;
            // StructSize is passed by SendPassThrough as both input and output length. The struct
            // has no Pack setting, so this size depends on pointer width.
            ControlBlock.StructSize = (ushort)System.Runtime.InteropServices.Marshal.SizeOf(typeof(DiskPowerControl.DeviceControlBlock));
            ControlBlock.Flags3 = 0;
            ControlBlock.Flags1 = 0;
            ControlBlock.Flags4 = 0;
            ControlBlock.Options = 0u;
            ControlBlock.Flags2 = 0;
            ControlBlock.Timeout = 10u;
            ControlBlock.WriteRegisters.Feature = 0;
            ControlBlock.WriteRegisters.SectorCount = 0;
            ControlBlock.WriteRegisters.SectorNumber = 0;
            ControlBlock.WriteRegisters.CylinderLow = 0;
            ControlBlock.WriteRegisters.CylinderHigh = 0;
            ControlBlock.WriteRegisters.DriveHead = 0;
            ControlBlock.WriteRegisters.Command = 0;
            ControlBlock.WriteRegisters.Reserved = 0;
            ControlBlock.ReadRegisters.Feature = 0;
            ControlBlock.ReadRegisters.SectorCount = 0;
            ControlBlock.ReadRegisters.SectorNumber = 0;
            ControlBlock.ReadRegisters.CylinderLow = 0;
            ControlBlock.ReadRegisters.CylinderHigh = 0;
            ControlBlock.ReadRegisters.DriveHead = 0;
            ControlBlock.ReadRegisters.Command = 0;
            ControlBlock.ReadRegisters.Reserved = 0;
        }

        /// <summary>
        /// Opens a device in the manner of CreateFile. Without admin rights it takes the
        /// ServiceChannel semaphore, writes the arguments into the view and sends command 512. On
        /// success the semaphore stays held until CloseDrive releases it, and on failure (-1) it is
        /// released here. securityAttributes and templateFile are not forwarded in that mode.
        /// </summary>
        public static int OpenDrive(string fileName, uint desiredAccess, uint shareMode, nint securityAttributes, uint creationDisposition, uint flagsAndAttributes, nint templateFile)
        {
            if (MainForm.IsAdmin)
                return Interop.Kernel32.CreateFile(fileName, desiredAccess, shareMode, securityAttributes, creationDisposition, flagsAndAttributes, templateFile);

            int handle = -1;
            int previousCount = 0;
            Interop.Kernel32.WaitForSingleObject(ServiceChannel.MemoryFreeSemaphore, uint.MaxValue);
            // Slot 3084 is cleared first and later read back as the returned handle.
            System.Runtime.InteropServices.Marshal.WriteInt32(ServiceChannel.View, 3084, 0);
            char[] name = fileName.ToCharArray();
            // The path is written as UTF-16 from offset 0 with a 4-byte zero after it. This stays
            // below the parameter slots only for paths of at most 1540 characters.
            int terminator = name.Length * 2;
            // The terminator is written before the copy, and the copy ends just before it, so it
            // survives.
            System.Runtime.InteropServices.Marshal.WriteInt32(ServiceChannel.View, terminator, 0);
            System.Runtime.InteropServices.Marshal.Copy(name, 0, ServiceChannel.View, name.Length);
            System.Runtime.InteropServices.Marshal.WriteInt32(ServiceChannel.View, 3088, (int)desiredAccess);
            System.Runtime.InteropServices.Marshal.WriteInt32(ServiceChannel.View, 3092, (int)shareMode);
            System.Runtime.InteropServices.Marshal.WriteInt32(ServiceChannel.View, 3100, (int)creationDisposition);
            System.Runtime.InteropServices.Marshal.WriteInt32(ServiceChannel.View, 3104, (int)flagsAndAttributes);
            if (ServiceChannel.SendCommand(512u))
                handle = System.Runtime.InteropServices.Marshal.ReadInt32(ServiceChannel.View, 3084);
            if (handle == -1)
                Interop.Kernel32.ReleaseSemaphore(ServiceChannel.MemoryFreeSemaphore, 1, out previousCount);
            return handle;
        }

        /// <summary>
        /// Without admin rights this sends command 514 and relies on the semaphore held since
        /// OpenDrive. Buffers are sent as kinds rather than addresses: 1 for sendBuffer, 2 for
        /// receiveBuffer and 0 for any other pointer, including zero. bytesReturned changes only
        /// when the call reports success.
        /// </summary>
        public static bool IssueDeviceControl(int handle, uint ioControlCode, nint inBuffer, uint inBufferSize, [System.Runtime.InteropServices.Out] nint outBuffer, uint outBufferSize, ref uint bytesReturned, nint overlapped)
        {
            if (MainForm.IsAdmin)
                return Interop.Kernel32.DeviceIoControl(handle, ioControlCode, inBuffer, inBufferSize, outBuffer, outBufferSize, ref bytesReturned, overlapped);

            System.Runtime.InteropServices.Marshal.WriteInt32(ServiceChannel.View, 3084, 0);
            System.Runtime.InteropServices.Marshal.WriteInt32(ServiceChannel.View, 3088, handle);
            System.Runtime.InteropServices.Marshal.WriteInt32(ServiceChannel.View, 3092, (int)ioControlCode);

            int inKind = 0;
            if (inBuffer == sendBuffer)
                inKind = 1;
            else if (inBuffer == receiveBuffer)
                inKind = 2;
            System.Runtime.InteropServices.Marshal.WriteInt32(ServiceChannel.View, 3096, inKind);
            System.Runtime.InteropServices.Marshal.WriteInt32(ServiceChannel.View, 3100, (int)inBufferSize);

            int outKind = 0;
            if (outBuffer == sendBuffer)
                outKind = 1;
            else if (outBuffer == receiveBuffer)
                outKind = 2;
            System.Runtime.InteropServices.Marshal.WriteInt32(ServiceChannel.View, 3104, outKind);
            System.Runtime.InteropServices.Marshal.WriteInt32(ServiceChannel.View, 3108, (int)outBufferSize);

            bool result = false;
            if (ServiceChannel.SendCommand(514u))
            {
                result = System.Convert.ToBoolean(System.Runtime.InteropServices.Marshal.ReadInt32(ServiceChannel.View, 3084));
                if (result)
                    bytesReturned = (uint)System.Runtime.InteropServices.Marshal.ReadInt32(ServiceChannel.View, 3112);
            }
            return result;
        }

        /// <summary>
        /// Without admin rights this sends command 513 and always releases the semaphore
        /// afterwards, even when the command fails. That ends the hold begun by a successful
        /// OpenDrive.
        /// </summary>
        public static bool CloseDrive(int handle)
        {
            if (MainForm.IsAdmin)
                return Interop.Kernel32.CloseHandle(handle);

            bool result = false;
            int previousCount = 0;
            System.Runtime.InteropServices.Marshal.WriteInt32(ServiceChannel.View, 3084, 0);
            System.Runtime.InteropServices.Marshal.WriteInt32(ServiceChannel.View, 3088, handle);
            if (ServiceChannel.SendCommand(513u))
                result = System.Convert.ToBoolean(System.Runtime.InteropServices.Marshal.ReadInt32(ServiceChannel.View, 3084));
            Interop.Kernel32.ReleaseSemaphore(ServiceChannel.MemoryFreeSemaphore, 1, out previousCount);
            return result;
        }

        private bool OpenDriveHandle(int drive)
        {
            // Uses the Win32 values GENERIC_READ | GENERIC_WRITE, read and write sharing, and
            // OPEN_EXISTING.
            driveHandle = OpenDrive(Drives[drive].DevicePath, 3221225472u, 3u, System.IntPtr.Zero, 3u, 0u, System.IntPtr.Zero);
            if (driveHandle == -1)
            {
                // The message shows Request.DriveNumber as left by the last PrepareRequest, not
                // the drive index.
                if (VerboseLogging)
                    mainForm.ShowError("S.M.A.R.T error for the disk" + Request.DriveNumber + "!\nThe Physical Drive is blocked by another application.");
                return false;
            }
            return true;
        }

        private static void CloseDriveHandle()
        {
            CloseDrive(driveHandle);
        }

        public void ScanDrives()
        {
            // Below Windows 2000 no drives are probed and IsAvailable ends false.
            if (!OsDetector.IsAtLeast(OsDetector.WindowsVersion.Windows2000))
            {
                Drives = null;
            }
            else
            {
                // The buffers must be the ones IssueDeviceControl can map in the current mode:
                // Interop buffers for direct calls, ServiceChannel buffers for forwarded calls.
                if (MainForm.IsAdmin)
                {
                    sendBuffer = Interop.InputBuffer;
                    receiveBuffer = Interop.OutputBuffer;
                }
                else
                {
                    sendBuffer = ServiceChannel.UserNameBuffer;
                    receiveBuffer = ServiceChannel.DomainNameBuffer;
                }

                InitializeDrives();

                int present = 0;
                for (int i = 0; i < Drives.Length; i++)
                {
                    // Probing uses indexes into the uncompacted array; compaction happens only
                    // after all probes.
                    Drives[i].IsPresent = ParseIdentify(i);
                    if (Drives[i].IsPresent)
                        present++;
                }

                if (present == 0)
                {
                    Drives = null;
                }
                else if (present < Drives.Length)
                {
                    DiskPowerControl.DriveEntry[] previous = new DiskPowerControl.DriveEntry[Drives.Length];
                    previous = Drives;
                    Drives = new DiskPowerControl.DriveEntry[present];
                    int target = 0;
                    for (int source = 0; source < previous.Length; source++)
                    {
                        if (previous[source].IsPresent)
                        {
                            Drives[target] = previous[source];
                            target++;
                        }
                    }
                }

                // Allocated after compaction, so drive d's attributes start at d*30 in the final
                // array.
                if (SmartSupported)
                    SmartAttributes = new DiskPowerControl.SmartAttribute[30 * Drives.Length];
            }

            IsAvailable = Drives != null;
        }

        /// <summary>
        /// Sends SMART command 176 with the 79/194 cylinder signature and feature 216, the ATA
        /// SMART ENABLE OPERATIONS subcommand, and records the result as SmartHealthy. Only then
        /// does it read the feature 209 sector, storing into Worst the byte after each 12-byte
        /// entry's first byte. The return value reflects only the enable step.
        /// </summary>
        public bool ReadSmartStatus(int drive)
        {
            PrepareRequest(drive);
            Request.Registers.Feature = 216;
            Request.Registers.CylinderLow = 79;
            Request.Registers.CylinderHigh = 194;
            Request.Registers.Command = 176;
            Drives[drive].SmartHealthy = SendSmartCommand(drive);

            if (Drives[drive].SmartHealthy)
            {
                PrepareRequest(drive);
                Request.Registers.Feature = 209;
                Request.Registers.CylinderLow = 79;
                Request.Registers.CylinderHigh = 194;
                Request.Registers.Command = 176;
                if (ReceiveDriveData(drive))
                {
                    // Offset 3 advancing by 12 reads bytes 3, 15, 27 and so on, up to 351 for the
                    // thirtieth entry.
                    int offset = 3;
                    int first = drive * 30;
                    for (int i = first; i < first + 30; i++)
                    {
                        SmartAttributes[i].Worst = buffer[offset];
                        offset += 12;
                    }
                }
            }
            return Drives[drive].SmartHealthy;
        }

        /// <summary>
        /// First runs the feature 218 status check through ReadReturnStatus to set
        /// TemperatureAlarm. Then it reads the feature 208 sector and parses 30 entries of 12 bytes
        /// from offset 2 into this drive's slice of SmartAttributes. It returns false when the
        /// sector cannot be read, and also when the status step gave -1, even though the attributes
        /// were parsed and the UI refreshed.
        /// </summary>
        public bool MonitorTemperature(int drive)
        {
            PrepareRequest(drive);
            Request.Registers.Feature = 218;
            Request.Registers.CylinderLow = 79;
            Request.Registers.CylinderHigh = 194;
            Request.Registers.Command = 176;
            int status = ReadReturnStatus(drive);

            // Status 1 means the drive returned cylinder registers other than the 79/194
            // signature.
            if (status == 1)
            {
                Drives[drive].TemperatureAlarm = true;
                if (AlertsEnabled)
                    AlertService.ShowBalloon(mainForm.Text, "WARNING! -> S.M.A.R.T reported problem on Hard Disk" + Drives[drive].Number, ShellMethods.BalloonIcon.Warning, uint.MaxValue);
            }
            else
            {
                Drives[drive].TemperatureAlarm = false;
            }

            PrepareRequest(drive);
            Request.Registers.Feature = 208;
            Request.Registers.CylinderLow = 79;
            Request.Registers.CylinderHigh = 194;
            Request.Registers.Command = 176;
            bool received = ReceiveDriveData(drive);
            if (!received)
                return false;

            int offset = 2;
            int first = drive * 30;
            for (int i = first; i < first + 30; i++)
            {
                SmartAttributes[i].AttributeId = buffer[offset];
                // Entries with id 0 update only the id; their other fields keep earlier values.
                if (buffer[offset] != 0)
                {
                    SmartAttributes[i].Flags = buffer[offset + 3];
                    SmartAttributes[i].Value = buffer[offset + 4];
                    // RawValue is little-endian over entry bytes 5 to 10. For bytes 40,0,0,0,0,0
                    // it is 40, and bytes 9 and 10 land in bits 32 to 47.
                    SmartAttributes[i].RawValue = buffer[offset + 5];
                    SmartAttributes[i].RawValue |= (uint)(buffer[offset + 6] << 8);
                    SmartAttributes[i].RawValue |= (uint)(buffer[offset + 7] << 16);
                    SmartAttributes[i].RawValue |= (uint)(buffer[offset + 8] << 24);
                    ulong high = buffer[offset + 9];
                    high |= (uint)(buffer[offset + 10] << 8);
                    high <<= 32;
                    SmartAttributes[i].RawValue |= high;

                    if (buffer[offset] == TemperatureAttributeId)
                    {
                        // Temperature takes only entry byte 5, the lowest raw byte.
                        Drives[drive].Temperature = buffer[offset + 5];
                        // The critical check wins over the warning check. The warning balloon is
                        // skipped when an alarm balloon was just shown with alerts enabled.
                        if (Drives[drive].Temperature >= CriticalTemperature)
                        {
                            WarningNotifier notifier = new WarningNotifier();
                            notifier.Show("WARNING! -> The Hard Disk temperature reaches " + TrayIconOptions.FormatTemperature(CriticalTemperature), "\nTo avoid Hard Disk overheating Windows ");
                        }
                        else if (Drives[drive].Temperature >= WarningTemperature && (!Drives[drive].TemperatureAlarm || !AlertsEnabled))
                        {
                            AlertService.ShowBalloon(mainForm.Text, "WARNING! -> Hard Disk " + Drives[drive].Number + " temperature equal or higher than " + TrayIconOptions.FormatTemperature(WarningTemperature), ShellMethods.BalloonIcon.Warning, uint.MaxValue);
                        }
                    }
                }
                offset += 12;
            }
            mainForm.RefreshTemperatures();

            if (status == -1)
                return false;
            return true;
        }

        /// <summary>
        /// Issues IDENTIFY (command 236) up to twice and stops at the first failure, so only the
        /// last result counts. On success it decodes the reply sector into the strings and
        /// capability fields of the entry.
        /// </summary>
        public bool ParseIdentify(int drive)
        {
            bool result = false;
            int attempt = 0;
            while (attempt < 2)
            {
                PrepareRequest(drive);
                Request.Registers.Command = 236;
                result = ReceiveDriveData(drive);
                if (!result)
                    break;
                attempt++;
            }
            if (!result)
                return false;

            byte[] model = new byte[40];
            // ATA strings keep two characters per 16-bit word with the first character in the high
            // byte, so each pair is swapped. For example, buffer[54]='B' and buffer[55]='A' yield
            // "AB". The model uses bytes 54 to 93, the serial 20 to 39 and the firmware 46 to 53.
            for (int i = 0; i < 40; i += 2)
            {
                model[i] = buffer[i + 55];
                model[i + 1] = buffer[i + 54];
            }
            Drives[drive].Model = System.Text.Encoding.ASCII.GetString(model, 0, 40).Trim();

            byte[] serial = new byte[20];
            for (int i = 0; i < 20; i += 2)
            {
                serial[i] = buffer[i + 21];
                serial[i + 1] = buffer[i + 20];
            }
            Drives[drive].SerialNumber = System.Text.Encoding.ASCII.GetString(serial, 0, 20).Trim();

            byte[] firmware = new byte[8];
            for (int i = 0; i < 8; i += 2)
            {
                firmware[i] = buffer[i + 47];
                firmware[i + 1] = buffer[i + 46];
            }
            Drives[drive].FirmwareRevision = System.Text.Encoding.ASCII.GetString(firmware, 0, 8).Trim();

            // Byte 164 bit 0 is bit 0 of IDENTIFY word 82. Both the static SmartSupported and this
            // drive's SupportsApm are set from it.
            if ((buffer[164] & 1) != 0)
            {
                SmartSupported = true;
                Drives[drive].SupportsApm = true;
            }

            // Byte 166 bit 3 is bit 3 of word 83. Byte 182, the low byte of word 91, becomes
            // StandbyTime, which SetPowerTimer later sends.
            if ((buffer[166] & 8) != 0)
            {
                Drives[drive].HasStandbyTimer = true;
                Drives[drive].StandbyTime = buffer[182];
            }

            // Byte 167 bit 1 is bit 9 of word 83. Bytes 188 and 189, the low and high bytes of
            // word 94, become AcousticLevel and PowerCode, and PowerState is then derived from
            // them.
            if ((buffer[167] & 2) != 0)
            {
                Drives[drive].AcousticLevel = buffer[188];
                Drives[drive].PowerCode = buffer[189];
                ApplyPowerLevel(Drives[drive].AcousticLevel, drive);
            }
            else
            {
                Drives[drive].PowerState = 255;
            }
            return true;
        }

        /// <summary>
        /// Maps a level to PowerState: 0 when it equals the drive's PowerCode, otherwise 1 for 128,
        /// 2 for 254 and 3 for anything else. The PowerCode test comes first, so with PowerCode 128
        /// a level of 128 gives 0, not 1.
        /// </summary>
        public void ApplyPowerLevel(byte level, int drive)
        {
            if (level == Drives[drive].PowerCode)
                Drives[drive].PowerState = 0;
            else if (level == 128)
                Drives[drive].PowerState = 1;
            else if (level == 254)
                Drives[drive].PowerState = 2;
            else
                Drives[drive].PowerState = 3;
        }

        /// <summary>
        /// Runs one SMART receive with data: it marshals Request and a 529-byte header, calls the
        /// receive control and, on success, copies the data sector into buffer.
        /// </summary>
        private bool ReceiveDriveData(int drive)
        {
            if (!OpenDriveHandle(drive))
                return false;

            uint bytesReturned;
            // An IDENTIFY request is preceded by a bus rescan whose result is ignored.
            if (Request.Registers.Command == 236)
            {
                bytesReturned = 0u;
                IssueDeviceControl(driveHandle, RescanBusCode, System.IntPtr.Zero, 0u, System.IntPtr.Zero, 0u, ref bytesReturned, System.IntPtr.Zero);
            }

            System.Runtime.InteropServices.Marshal.StructureToPtr(Request, sendBuffer, true);
            InitHeader(512);
            System.Runtime.InteropServices.Marshal.StructureToPtr(Header, receiveBuffer, true);
            bytesReturned = 0u;
            bool result = IssueDeviceControl(driveHandle, SmartReceiveDriveDataCode, sendBuffer, Request.BufferSize, receiveBuffer, Header.DataOffset, ref bytesReturned, System.IntPtr.Zero);
            if (result)
            {
                // Data starts DataOffset - 513 bytes into receiveBuffer: 529 - 513 = 16, right
                // after the 4-byte size and the 12-byte status. The header's last byte is
                // therefore the first data byte.
                System.Runtime.InteropServices.Marshal.Copy((nint)((long)receiveBuffer + (int)Header.DataOffset - 512 - 1), buffer, 0, 512);
                Header = (DiskPowerControl.SectorHeader)System.Runtime.InteropServices.Marshal.PtrToStructure(receiveBuffer, typeof(DiskPowerControl.SectorHeader));
                // A nonzero first status byte in the returned header turns a successful control
                // call into failure.
                if (Header.Status.Active != 0)
                    result = false;
            }
            // The handle is closed on every path after a successful open; in non-admin mode this
            // also releases the semaphore.
            CloseDriveHandle();
            return result;
        }

        /// <summary>
        /// Works like ReceiveDriveData without data: a 17-byte header, no rescan and nothing copied
        /// into buffer.
        /// </summary>
        private bool SendSmartCommand(int drive)
        {
            if (!OpenDriveHandle(drive))
                return false;

            System.Runtime.InteropServices.Marshal.StructureToPtr(Request, sendBuffer, true);
            InitHeader(0);
            System.Runtime.InteropServices.Marshal.StructureToPtr(Header, receiveBuffer, true);
            uint bytesReturned = 0u;
            bool result = IssueDeviceControl(driveHandle, SmartSendDriveCommandCode, sendBuffer, Request.BufferSize, receiveBuffer, Header.DataOffset, ref bytesReturned, System.IntPtr.Zero);
            if (result)
            {
                Header = (DiskPowerControl.SectorHeader)System.Runtime.InteropServices.Marshal.PtrToStructure(receiveBuffer, typeof(DiskPowerControl.SectorHeader));
                if (Header.Status.Active != 0)
                    result = false;
            }
            CloseDriveHandle();
            return result;
        }

        /// <summary>
        /// Returns -1 when the drive cannot be opened or the control call fails, 1 when the
        /// returned task registers no longer hold 79 and 194, and 0 otherwise.
        /// </summary>
        private int ReadReturnStatus(int drive)
        {
            int status = -1;
            if (!OpenDriveHandle(drive))
                return status;

            System.Runtime.InteropServices.Marshal.StructureToPtr(Request, sendBuffer, true);
            InitSmartSector(0);
            // The reply block is loaded with the signature before the call, so only a changed
            // register pair counts as status 1.
            SmartBlock.Task.CylinderLow = 79;
            SmartBlock.Task.CylinderHigh = 194;
            System.Runtime.InteropServices.Marshal.StructureToPtr(SmartBlock, receiveBuffer, true);
            uint bytesReturned = 0u;
            bool result = IssueDeviceControl(driveHandle, SmartSendDriveCommandCode, sendBuffer, Request.BufferSize, receiveBuffer, SmartBlock.Size, ref bytesReturned, System.IntPtr.Zero);
            if (result)
            {
                status = 0;
                SmartBlock = (DiskPowerControl.SmartSector)System.Runtime.InteropServices.Marshal.PtrToStructure(receiveBuffer, typeof(DiskPowerControl.SmartSector));
                if (SmartBlock.Task.CylinderLow != 79 || SmartBlock.Task.CylinderHigh != 194)
                    status = 1;
            }
            CloseDriveHandle();
            return status;
        }

        /// <summary>
        /// Sends ControlBlock with the direct ATA pass-through control, using sendBuffer for both
        /// input and output. The returned registers are not read back.
        /// </summary>
        private bool SendPassThrough(int drive)
        {
            if (!OpenDriveHandle(drive))
                return false;

            System.Runtime.InteropServices.Marshal.StructureToPtr(ControlBlock, sendBuffer, true);
            uint bytesReturned = 0u;
            bool result = IssueDeviceControl(driveHandle, AtaPassThroughDirectCode, sendBuffer, ControlBlock.StructSize, sendBuffer, ControlBlock.StructSize, ref bytesReturned, System.IntPtr.Zero);
            CloseDriveHandle();
            return result;
        }

        /// <summary>
        /// Sends the idle command 227 with the standby or idle level as sector count. For drives
        /// whose IDENTIFY set HasStandbyTimer, it then sends SET FEATURES (239) subcommand 5 with
        /// StandbyTime. Either failure makes the result false, and the second step still runs after
        /// the first fails.
        /// </summary>
        public bool SetPowerTimer(int drive, bool standby)
        {
            byte level;
            if (standby)
                level = Drives[drive].StandbyLevel;
            else
                level = Drives[drive].IdleLevel;

            ResetControlBlock();
            ControlBlock.WriteRegisters.SectorCount = level;
            ControlBlock.WriteRegisters.Command = 227;
            bool result = SendPassThrough(drive);
            if (!result && VerboseLogging)
                mainForm.ShowError("WARNING! -> Unable to set the Hard Disk" + Drives[drive].Number + " Standby Time registers!");

            if (!Drives[drive].HasStandbyTimer)
                return result;

            ResetControlBlock();
            ControlBlock.WriteRegisters.Feature = 5;
            ControlBlock.WriteRegisters.SectorCount = Drives[drive].StandbyTime;
            ControlBlock.WriteRegisters.Command = 239;
            if (!SendPassThrough(drive))
            {
                result = false;
                if (VerboseLogging)
                    mainForm.ShowError("WARNING! -> Unable to set the Hard Disk" + Drives[drive].Number + " Advanced Power Management registers!");
            }
            return result;
        }

        /// <summary>
        /// Sends SET FEATURES (239) subcommand 66 with the level, and updates AcousticLevel and
        /// PowerState only on success. Its error dialog is shown whatever VerboseLogging says.
        /// </summary>
        public bool SetAcousticLevel(byte level, int drive)
        {
            ResetControlBlock();
            ControlBlock.WriteRegisters.Feature = 66;
            ControlBlock.WriteRegisters.SectorCount = level;
            ControlBlock.WriteRegisters.Command = 239;
            bool result = SendPassThrough(drive);
            if (!result)
            {
                mainForm.ShowError("WARNING! -> Unable to set the Hard Disk" + Drives[drive].Number + " Acoustic Management registers!");
            }
            else
            {
                Drives[drive].AcousticLevel = level;
                ApplyPowerLevel(level, drive);
            }
            return result;
        }

        /// <summary>
        /// Eight bytes in ATA register order, shared by the SMART request, the SMART reply block
        /// and the pass-through block.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
        public struct TaskFile
        {
            public byte Feature;
            public byte SectorCount;
            public byte SectorNumber;
            public byte CylinderLow;
            public byte CylinderHigh;
            public byte DriveHead;
            public byte Command;
            public byte Reserved;
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
        public struct RegisterBlock
        {
            public DiskPowerControl.TaskFile Registers;
            public uint Timeout;
            public byte Direction;
            public byte Mode;
        }

        /// <summary>
        /// Not marshaled: MonitorTemperature and ReadSmartStatus fill it byte by byte from buffer.
        /// </summary>
        public struct SmartAttribute
        {
            public byte AttributeId;
            public byte Flags;
            public byte Value;
            public byte Worst;
            public ulong RawValue;
        }

        /// <summary>
        /// Packed layout marshaled into sendBuffer. The BufferSize field comes first, and its value
        /// also serves as the input length.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
        public struct AtaRequest
        {
            public uint BufferSize;
            public DiskPowerControl.TaskFile Registers;
            public byte DriveNumber;
            public byte StartSector;
            public byte SectorOffset;
            public byte SectorLength;
            public uint Parameter1;
            public uint Parameter2;
            public uint Parameter3;
            public uint Parameter4;
            public byte ErrorCode;
        }

        /// <summary>
        /// 17 bytes when packed: a 4-byte offset, 12 bytes of status and one byte that overlaps the
        /// first data byte.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
        public struct SectorHeader
        {
            public uint DataOffset;
            public DiskPowerControl.DriveStatus Status;
            public byte Reserved;
        }

        /// <summary>
        /// 12 bytes when packed; a nonzero Active byte is treated as failure by the command
        /// methods.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
        public struct DriveStatus
        {
            public byte Active;
            public byte Flags1;
            public byte Flags2;
            public byte Flags3;
            public uint Interval;
            public uint Length;
        }

        /// <summary>
        /// 25 bytes when packed. Task carries back the registers that ReadReturnStatus compares
        /// with the signature.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
        public struct SmartSector
        {
            public uint Size;
            public DiskPowerControl.DriveStatus Status;
            public DiskPowerControl.TaskFile Task;
            public byte Reserved;
        }

        /// <summary>
        /// Marshaled with default sequential layout, so its field order and sizes are exactly what
        /// the pass-through control receives.
        /// </summary>
        public struct DeviceControlBlock
        {
            public ushort StructSize;
            public ushort Version;
            public byte Flags1;
            public byte Flags2;
            public byte Flags3;
            public byte Flags4;
            public uint Delay;
            public uint Timeout;
            public uint Options;
            public nint BufferPointer;
            public DiskPowerControl.TaskFile ReadRegisters;
            public DiskPowerControl.TaskFile WriteRegisters;
        }

        /// <summary>
        /// Per-drive state filled by InitializeDrives and ParseIdentify. PowerState stays 255 until
        /// ApplyPowerLevel assigns one of 0 to 3.
        /// </summary>
        public struct DriveEntry
        {
            public bool IsPresent;
            public int Number;
            public string DevicePath;
            public string AlternatePath;
            public string Model;
            public string SerialNumber;
            public string FirmwareRevision;
            public byte StandbyLevel;
            public byte IdleLevel;
            public byte PowerCode;
            public byte AcousticLevel;
            public byte AcousticDefault;
            public byte PowerState;
            public bool HasStandbyTimer;
            public byte StandbyTime;
            public byte DefaultIdleTime;
            public bool SupportsApm;
            public bool SmartHealthy;
            public bool TemperatureAlarm;
            public byte Temperature;
            public uint ExtraFlags;
        }
    }
}
