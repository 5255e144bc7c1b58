/*
 * Gathers hardware and system descriptions from WMI queries and stores them in static fields and
 * nested static classes, mostly as display text. The constructor parses SMBIOS tables first, then
 * runs the basic passes of LoadSystemInfo and LoadDiskDrives. The basic system pass prefers or
 * falls back to SmbiosParser and AlertHelper values when WMI returns nothing. The detailed pass
 * (includeDetails true) reads fuller property sets for processor, memory modules, product,
 * baseboard, BIOS, activation, computer system and video controller. Private switch helpers turn
 * numeric WMI codes into text, and FormatSize turns byte counts into text. Each query sits in its
 * own try block, so a failing WMI class stops only that query and fields it had not yet assigned
 * keep their earlier values.
 */
using System;
using System.Management;

namespace Notebook_Hardware_Control
{
	/// <summary>
	/// All collected data lives in static members, so every instance and every loader call writes
	/// the same shared state. A later call overwrites what an earlier one set.
	/// </summary>
	public class HardwareInfo
	{
		/// <summary>
		/// Collects the basic system and storage device information
		/// </summary>
		public HardwareInfo()
		{
			// SMBIOS parsing has to run before LoadSystemInfo, because the basic pass reads
			// SmbiosParser.ProcessorInfo, PortInfo and SlotInfo as fallbacks, and as preferred
			// sources for the baseboard and product names.
			SmbiosParser.ParseSmbiosTables();
			// Both loaders run in basic mode here. Callers that need geometry, memory modules,
			// BIOS or video details must call them again with true.
			LoadSystemInfo(false);
			LoadDiskDrives(false);
		}

		/// <summary>
		/// Number of drive rows actually visited by the last LoadDiskDrives call. It can be smaller
		/// than Disks.Length, for example 0 when WMI returns no drives while Disks still holds one
		/// empty slot.
		/// </summary>
		public static int DiskCount;
		/// <summary>
		/// Array of value-type entries. Code writes Disks[i].Field directly, so the element inside
		/// the array is changed rather than a copy of it.
		/// </summary>
		public static HardwareInfo.DiskInfo[] Disks;
		/// <summary>
		/// Filled only by the detailed pass of LoadSystemInfo, so it stays null after the
		/// constructor alone.
		/// </summary>
		public static HardwareInfo.MemoryModuleInfo[] MemoryModules;

		/// <summary>
		/// Within this method we collect parameters about Storage devices
		/// </summary>
		/// <param name="includeDetails">Set true to also read the geometry and media parameters of each drive</param>
		public static void LoadDiskDrives(bool includeDetails)
		{
			ManagementObjectSearcher managementObjectSearcher = null;
			int num = 0;
			try
			{
				ObjectQuery query = new ObjectQuery("select Name, DeviceID, Model, Caption, Size from Win32_DiskDrive");
				managementObjectSearcher = new ManagementObjectSearcher(query);
				// Count enumerates the query once, and Get() is called again below, so WMI is
				// queried twice for the same rows.
				DiskCount = managementObjectSearcher.Get().Count;
				// At least one slot is allocated so Disks[0] exists even with zero drives.
				// DiskCount is corrected to the real number of visited rows after the loop.
				if (DiskCount > 1)
				{
					Disks = new HardwareInfo.DiskInfo[DiskCount];
				}
				else
				{
					Disks = new HardwareInfo.DiskInfo[1];
					DiskCount = 1;
				}
				num = 0;
				// The loop stops at DiskCount, so if the second enumeration yields more rows than
				// were counted, the array is not overrun.
				foreach (ManagementObject managementObject in managementObjectSearcher.Get())
				{
					try
					{
						// Name is tried first, and DeviceID is used only when Name converts to
						// null.
						Disks[num].DeviceId = Convert.ToString(managementObject["Name"]);
						if (Disks[num].DeviceId == null)
						{
							Disks[num].DeviceId = Convert.ToString(managementObject["DeviceID"]);
						}
						if (Disks[num].DeviceId != null)
						{
							try
							{
								// Keeps only the last character of the device id and parses it as
								// a number, so an id ending in "PHYSICALDRIVE1" leaves "1" and
								// gives 1. A non-digit last character makes ToByte throw. An empty
								// id makes the checked length -1, so Remove throws. Both
								// exceptions are swallowed and DriveIndex stays 0.
								Disks[num].DriveIndex = Convert.ToByte(Disks[num].DeviceId.Remove(0, checked(Disks[num].DeviceId.Length - 1)));
							}
							catch (Exception)
							{
							}
						}
						Disks[num].Model = Convert.ToString(managementObject["Model"]);
						if (Disks[num].Model == null)
						{
							Disks[num].Model = Convert.ToString(managementObject["Caption"]);
						}
						// Only the formatted text is kept, not the raw byte count. A null Size
						// converts to 0, which FormatSize turns into an empty string.
						Disks[num].SizeText = FormatSize(Convert.ToUInt64(managementObject["Size"]));
					}
					catch (Exception)
					{
					}
					// The slot counter advances even when reading this row threw, so a bad row
					// leaves a partly filled slot instead of shifting later drives into it.
					num++;
					if (num >= DiskCount)
					{
						break;
					}
				}
				DiskCount = num;
			}
			catch
			{
				// If the query itself fails, an array left by an earlier call is kept as it is.
				// Otherwise one empty slot is created so callers can still read Disks[0].
				if (Disks == null)
				{
					Disks = new HardwareInfo.DiskInfo[1];
					DiskCount = 1;
				}
			}
			if (!includeDetails)
			{
				return;
			}
			try
			{
				// This separate query's rows are matched to the earlier slots purely by
				// enumeration position; the code does not compare ids between the two queries.
				ObjectQuery query = new ObjectQuery("select BytesPerSector, InterfaceType, MediaType, Partitions, SectorsPerTrack, TotalCylinders, TotalHeads, TotalSectors, TotalTracks, TracksPerCylinder from Win32_DiskDrive");
				managementObjectSearcher = new ManagementObjectSearcher(query);
				int index = 0;
				foreach (ManagementObject managementObject in managementObjectSearcher.Get())
				{
					try
					{
						Disks[index].BytesPerSector = Convert.ToUInt32(managementObject["BytesPerSector"]);
						Disks[index].InterfaceType = Convert.ToString(managementObject["InterfaceType"]);
						Disks[index].MediaType = Convert.ToString(managementObject["MediaType"]);
						Disks[index].Partitions = Convert.ToUInt32(managementObject["Partitions"]);
						Disks[index].SectorsPerTrack = Convert.ToUInt32(managementObject["SectorsPerTrack"]);
						Disks[index].TotalCylinders = Convert.ToUInt64(managementObject["TotalCylinders"]);
						Disks[index].TotalHeads = Convert.ToUInt32(managementObject["TotalHeads"]);
						Disks[index].TotalSectors = Convert.ToUInt64(managementObject["TotalSectors"]);
						Disks[index].TotalTracks = Convert.ToUInt64(managementObject["TotalTracks"]);
						Disks[index].TracksPerCylinder = Convert.ToUInt32(managementObject["TracksPerCylinder"]);
						// index moves on only after every property has converted. A row that
						// throws is therefore not counted, and the next row writes into the same
						// slot.
						index++;
					}
					catch
					{
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Within this method we collect parameters about processor,
		/// motherboard, BIOS, computer system, memory modules,
		/// product activation and video controller
		/// </summary>
		/// <param name="includeDetails">Set true to read the full set of parameters instead of the basic ones</param>
		public static void LoadSystemInfo(bool includeDetails)
		{
			ObjectQuery query;
			ManagementObjectSearcher managementObjectSearcher = null;
			// Sum of module capacities in bytes, used only on the detailed path.
			ulong totalMemory = 0uL;
			if (includeDetails)
			{
				try
				{
					query = new ObjectQuery("select Description, ExtClock, Manufacturer, MaxClockSpeed, Name, ProcessorId, ProcessorType from Win32_Processor");
					managementObjectSearcher = new ManagementObjectSearcher(query);
					foreach (ManagementObject managementObject in managementObjectSearcher.Get())
					{
						ushort processorType = Convert.ToUInt16(managementObject["ProcessorType"]);
						// Only a row whose ProcessorType is 3, which GetProcessorTypeText names
						// Central Processor, is read, and the loop stops at the first such row.
						if (processorType == 3)
						{
							HardwareInfo.ProcessorInfo.Description = Convert.ToString(managementObject["Description"]).Trim();
							HardwareInfo.ProcessorInfo.ExtClock = Convert.ToUInt32(managementObject["ExtClock"]);
							HardwareInfo.ProcessorInfo.Manufacturer = Convert.ToString(managementObject["Manufacturer"]).Trim();
							HardwareInfo.ProcessorInfo.MaxClockSpeed = Convert.ToUInt32(managementObject["MaxClockSpeed"]);
							// CleanProcessorName trims the name and collapses runs of spaces in
							// it.
							HardwareInfo.ProcessorInfo.Name = CleanProcessorName(Convert.ToString(managementObject["Name"]));
							HardwareInfo.ProcessorInfo.ProcessorId = Convert.ToString(managementObject["ProcessorId"]).Trim();
							HardwareInfo.ProcessorInfo.ProcessorTypeText = GetProcessorTypeText(processorType);
							break;
						}
					}
				}
				catch
				{
				}
			}
			else
			{
				try
				{
					query = new ObjectQuery("select Name, ProcessorType from Win32_Processor");
					managementObjectSearcher = new ManagementObjectSearcher(query);
					foreach (ManagementObject managementObject2 in managementObjectSearcher.Get())
					{
						ushort processorType = Convert.ToUInt16(managementObject2["ProcessorType"]);
						if (processorType == 3)
						{
							HardwareInfo.ProcessorInfo.Name = CleanProcessorName(Convert.ToString(managementObject2["Name"]));
							break;
						}
					}
				}
				catch
				{
				}
				// When WMI gave no central processor name, the SmbiosParser value is used instead.
				// That value may also be null.
				if (HardwareInfo.ProcessorInfo.Name == null)
				{
					HardwareInfo.ProcessorInfo.Name = SmbiosParser.ProcessorInfo.VoltageText;
				}
			}

			// The basic path ends with a return below, so none of the detailed queries further
			// down run when includeDetails is false.
			if (!includeDetails)
			{
				// SMBIOS values win over WMI for the baseboard, but only when both are present.
				// Otherwise WMI is queried, and each field still null afterwards falls back to its
				// SMBIOS value separately.
				if (SmbiosParser.PortInfo.InternalConnectorText != null && SmbiosParser.PortInfo.PortDesignation != null)
				{
					HardwareInfo.BaseBoardInfo.Product = SmbiosParser.PortInfo.InternalConnectorText;
					HardwareInfo.BaseBoardInfo.Manufacturer = SmbiosParser.PortInfo.PortDesignation;
				}
				else
				{
					try
					{
						query = new ObjectQuery("select Manufacturer, Product from Win32_BaseBoard");
						managementObjectSearcher = new ManagementObjectSearcher(query);
						foreach (ManagementObject managementObject5 in managementObjectSearcher.Get())
						{
							HardwareInfo.BaseBoardInfo.Manufacturer = Convert.ToString(managementObject5["Manufacturer"]).Trim();
							HardwareInfo.BaseBoardInfo.Product = Convert.ToString(managementObject5["Product"]).Trim();
							// Only the first baseboard row is read.
							break;
						}
					}
					catch
					{
					}
					if (HardwareInfo.BaseBoardInfo.Product == null)
					{
						HardwareInfo.BaseBoardInfo.Product = SmbiosParser.PortInfo.InternalConnectorText;
					}
					if (HardwareInfo.BaseBoardInfo.Manufacturer == null)
					{
						HardwareInfo.BaseBoardInfo.Manufacturer = SmbiosParser.PortInfo.PortDesignation;
					}
				}

				try
				{
					query = new ObjectQuery("select Manufacturer, Model from Win32_ComputerSystem");
					managementObjectSearcher = new ManagementObjectSearcher(query);
					foreach (ManagementObject managementObject4 in managementObjectSearcher.Get())
					{
						HardwareInfo.ComputerSystemInfo.Manufacturer = Convert.ToString(managementObject4["Manufacturer"]).Trim();
						HardwareInfo.ComputerSystemInfo.Model = Convert.ToString(managementObject4["Model"]).Trim();
						break;
					}
				}
				catch
				{
				}
				// Each field falls back to SlotInfo on its own when WMI left it null, so
				// manufacturer and model can come from different sources.
				if (HardwareInfo.ComputerSystemInfo.Manufacturer == null)
				{
					HardwareInfo.ComputerSystemInfo.Manufacturer = SmbiosParser.SlotInfo.Designation;
				}
				if (HardwareInfo.ComputerSystemInfo.Model == null)
				{
					HardwareInfo.ComputerSystemInfo.Model = SmbiosParser.SlotInfo.SlotTypeText;
				}

				// Mirrors the baseboard rule: SlotInfo is preferred only when both of its values
				// exist, otherwise WMI is queried with per-field fallback.
				if (SmbiosParser.SlotInfo.SlotTypeText != null && SmbiosParser.SlotInfo.Designation != null)
				{
					HardwareInfo.ComputerSystemProductInfo.Name = SmbiosParser.SlotInfo.SlotTypeText;
					HardwareInfo.ComputerSystemProductInfo.Vendor = SmbiosParser.SlotInfo.Designation;
				}
				else
				{
					try
					{
						query = new ObjectQuery("select Name, Vendor from Win32_ComputerSystemProduct");
						managementObjectSearcher = new ManagementObjectSearcher(query);
						foreach (ManagementObject managementObject3 in managementObjectSearcher.Get())
						{
							HardwareInfo.ComputerSystemProductInfo.Name = Convert.ToString(managementObject3["Name"]).Trim();
							HardwareInfo.ComputerSystemProductInfo.Vendor = Convert.ToString(managementObject3["Vendor"]).Trim();
							break;
						}
					}
					catch
					{
					}
					if (HardwareInfo.ComputerSystemProductInfo.Name == null)
					{
						HardwareInfo.ComputerSystemProductInfo.Name = SmbiosParser.SlotInfo.SlotTypeText;
					}
					if (HardwareInfo.ComputerSystemProductInfo.Vendor == null)
					{
						HardwareInfo.ComputerSystemProductInfo.Vendor = SmbiosParser.SlotInfo.Designation;
					}
				}

				// On the basic path, total memory comes from AlertHelper rather than from summing
				// modules. UpdateMemoryStatus runs first so that MemoryStatus holds current
				// figures.
				AlertHelper.UpdateMemoryStatus();
				ulong mz = AlertHelper.MemoryStatus.TotalPhysical;
				HardwareInfo.OperatingSystemInfo.TotalMemory = FormatSize(mz);
				return;
			}

			try
			{
				query = new ObjectQuery("select BankLabel, Capacity, FormFactor, MemoryType, Name, TypeDetail from Win32_PhysicalMemory");
				managementObjectSearcher = new ManagementObjectSearcher(query);
				// As with disks, the array gets at least one slot, and the loop stops at the
				// counted number so a longer second enumeration cannot overrun it.
				int moduleCount = managementObjectSearcher.Get().Count;
				if (moduleCount > 1)
				{
					MemoryModules = new HardwareInfo.MemoryModuleInfo[moduleCount];
				}
				else
				{
					MemoryModules = new HardwareInfo.MemoryModuleInfo[1];
				}
				int num5 = 0;
				// There is no per-row catch here. A throw on any module ends the loop, and the
				// catch below leaves earlier modules and the partial totalMemory in place.
				foreach (ManagementObject managementObject11 in managementObjectSearcher.Get())
				{
					MemoryModules[num5].BankLabel = Convert.ToString(managementObject11["BankLabel"]);
					ulong capacity = Convert.ToUInt64(managementObject11["Capacity"]);
					// Capacities are summed before formatting, so the total keeps the exact byte
					// count.
					totalMemory += capacity;
					MemoryModules[num5].CapacityText = FormatSize(capacity);
					MemoryModules[num5].FormFactor = GetFormFactorText(Convert.ToUInt16(managementObject11["FormFactor"]));
					MemoryModules[num5].MemoryType = GetMemoryTypeText(Convert.ToUInt16(managementObject11["MemoryType"]));
					MemoryModules[num5].Name = Convert.ToString(managementObject11["Name"]).Trim();
					MemoryModules[num5].TypeDetail = GetTypeDetailText(Convert.ToUInt16(managementObject11["TypeDetail"]));
					num5++;
					if (num5 >= moduleCount)
					{
						break;
					}
				}
			}
			catch (Exception)
			{
				// The body runs at most once. It creates a single empty slot only when no array
				// existed, so readers can still index MemoryModules[0].
				while (MemoryModules == null)
				{
					MemoryModules = new HardwareInfo.MemoryModuleInfo[1];
					break;
				}
			}
			// 1048576 bytes is 1 MiB. A sum below that, such as 0 when no Capacity could be read,
			// is replaced by the physical total from AlertHelper.
			if (totalMemory < 1048576uL)
			{
				AlertHelper.UpdateMemoryStatus();
				totalMemory = AlertHelper.MemoryStatus.TotalPhysical;
			}
			HardwareInfo.OperatingSystemInfo.TotalMemory = FormatSize(totalMemory);

			try
			{
				// On the detailed path SMBIOS values are not consulted. These WMI values overwrite
				// whatever the basic pass set before.
				query = new ObjectQuery("select IdentifyingNumber, Name, UUID, Vendor, Version from Win32_ComputerSystemProduct");
				managementObjectSearcher = new ManagementObjectSearcher(query);
				foreach (ManagementObject managementObject6 in managementObjectSearcher.Get())
				{
					HardwareInfo.ComputerSystemProductInfo.IdentifyingNumber = Convert.ToString(managementObject6["IdentifyingNumber"]).Trim();
					HardwareInfo.ComputerSystemProductInfo.Name = Convert.ToString(managementObject6["Name"]).Trim();
					HardwareInfo.ComputerSystemProductInfo.Uuid = Convert.ToString(managementObject6[string.Intern(Literals.StringUnpacker.Unpack("", 474219247))]).Trim();
					HardwareInfo.ComputerSystemProductInfo.Vendor = Convert.ToString(managementObject6["Vendor"]).Trim();
					HardwareInfo.ComputerSystemProductInfo.Version = Convert.ToString(managementObject6[string.Intern(Literals.StringUnpacker.Unpack("", 1237344531))]).Trim();
					break;
				}
			}
			catch
			{
			}

			try
			{
				// Replaces the baseboard manufacturer and product chosen by the basic pass with
				// the WMI values, and adds serial number and version.
				query = new ObjectQuery("select Manufacturer, Product, SerialNumber, Version from Win32_BaseBoard");
				managementObjectSearcher = new ManagementObjectSearcher(query);
				foreach (ManagementObject managementObject7 in managementObjectSearcher.Get())
				{
					HardwareInfo.BaseBoardInfo.Manufacturer = Convert.ToString(managementObject7["Manufacturer"]).Trim();
					HardwareInfo.BaseBoardInfo.Product = Convert.ToString(managementObject7["Product"]).Trim();
					HardwareInfo.BaseBoardInfo.SerialNumber = Convert.ToString(managementObject7[string.Intern(Literals.StringUnpacker.Unpack("", 1953416758))]).Trim();
					HardwareInfo.BaseBoardInfo.Version = Convert.ToString(managementObject7[string.Intern(Literals.StringUnpacker.Unpack("", 1113213709))]).Trim();
					break;
				}
			}
			catch
			{
			}

			try
			{
				query = new ObjectQuery("select Manufacturer, Name, ReleaseDate, SerialNumber, SMBIOSBIOSVersion, Version from Win32_BIOS");
				managementObjectSearcher = new ManagementObjectSearcher(query);
				foreach (ManagementObject managementObject8 in managementObjectSearcher.Get())
				{
					HardwareInfo.BiosInfo.Manufacturer = Convert.ToString(managementObject8["Manufacturer"]).Trim();
					HardwareInfo.BiosInfo.Name = Convert.ToString(managementObject8["Name"]).Trim();
					HardwareInfo.BiosInfo.ReleaseDate = Convert.ToString(managementObject8[string.Intern(Literals.StringUnpacker.Unpack("", 509819501))]).Trim();
					HardwareInfo.BiosInfo.SmbiosBiosVersion = Convert.ToString(managementObject8["SMBIOSBIOSVersion"]).Trim();
					HardwareInfo.BiosInfo.Version = Convert.ToString(managementObject8[string.Intern(Literals.StringUnpacker.Unpack("", 1891135797))]).Trim();
					break;
				}
			}
			catch
			{
			}

			try
			{
				// If this WMI class is absent, the exception is swallowed and ProductId keeps its
				// previous value.
				query = new ObjectQuery("select ProductID from Win32_WindowsProductActivation");
				managementObjectSearcher = new ManagementObjectSearcher(query);
				foreach (ManagementObject managementObject9 in managementObjectSearcher.Get())
				{
					HardwareInfo.OperatingSystemInfo.ProductId = Convert.ToString(managementObject9[string.Intern(Literals.StringUnpacker.Unpack("", 947117777))]).Trim();
					break;
				}
			}
			catch
			{
			}

			try
			{
				query = new ObjectQuery("select AdminPasswordStatus, BootupState, Description, Domain, DomainRole, InfraredSupported, Manufacturer, Model, Name, NumberOfProcessors, PartOfDomain, PowerOnPasswordStatus, PowerState, PowerSupplyState, SystemType, ThermalState, TotalPhysicalMemory, UserName, WakeUpType, Workgroup from Win32_ComputerSystem");
				managementObjectSearcher = new ManagementObjectSearcher(query);
				foreach (ManagementObject managementObject10 in managementObjectSearcher.Get())
				{
					HardwareInfo.ComputerSystemInfo.AdminPasswordStatus = GetPasswordStatusText(Convert.ToUInt16(managementObject10[string.Intern(Literals.StringUnpacker.Unpack("", 1875035788))]));
					HardwareInfo.ComputerSystemInfo.BootupState = Convert.ToString(managementObject10["BootupState"]).Trim();
					HardwareInfo.ComputerSystemInfo.Description = Convert.ToString(managementObject10["Description"]).Trim();
					HardwareInfo.ComputerSystemInfo.Domain = Convert.ToString(managementObject10[string.Intern(Literals.StringUnpacker.Unpack("", 329564723))]).Trim();
					HardwareInfo.ComputerSystemInfo.DomainRole = GetDomainRoleText(Convert.ToUInt16(managementObject10[string.Intern(Literals.StringUnpacker.Unpack("", 1326190928))]));
					// Booleans are stored as the text from bool.ToString, which is "True" or
					// "False".
					bool infraredSupported = Convert.ToBoolean(managementObject10["InfraredSupported"]);
					HardwareInfo.ComputerSystemInfo.InfraredSupported = infraredSupported.ToString();
					HardwareInfo.ComputerSystemInfo.Manufacturer = Convert.ToString(managementObject10["Manufacturer"]).Trim();
					HardwareInfo.ComputerSystemInfo.Model = Convert.ToString(managementObject10["Model"]).Trim();
					HardwareInfo.ComputerSystemInfo.Name = Convert.ToString(managementObject10["Name"]).Trim();
					HardwareInfo.ComputerSystemInfo.NumberOfProcessors = Convert.ToUInt32(managementObject10["NumberOfProcessors"]);
					bool partOfDomain = Convert.ToBoolean(managementObject10["PartOfDomain"]);
					HardwareInfo.ComputerSystemInfo.PartOfDomain = partOfDomain.ToString();
					HardwareInfo.ComputerSystemInfo.PowerOnPasswordStatus = GetPowerOnPasswordStatusText(Convert.ToUInt16(managementObject10["PowerOnPasswordStatus"]));
					HardwareInfo.ComputerSystemInfo.PowerState = GetPowerStateText(Convert.ToUInt16(managementObject10["PowerState"]));
					HardwareInfo.ComputerSystemInfo.PowerSupplyState = GetPowerSupplyStateText(Convert.ToUInt16(managementObject10["PowerSupplyState"]));
					HardwareInfo.ComputerSystemInfo.SystemType = Convert.ToString(managementObject10["SystemType"]).Trim();
					HardwareInfo.ComputerSystemInfo.ThermalState = GetThermalStateText(Convert.ToUInt16(managementObject10["ThermalState"]));
					// This total is kept as separate text and does not replace
					// OperatingSystemInfo.TotalMemory.
					HardwareInfo.ComputerSystemInfo.TotalPhysicalMemory = FormatSize(Convert.ToUInt64(managementObject10["TotalPhysicalMemory"]));
					HardwareInfo.ComputerSystemInfo.Workgroup = Convert.ToString(managementObject10[string.Intern(Literals.StringUnpacker.Unpack("", 1124511964))]).Trim();
					HardwareInfo.ComputerSystemInfo.WakeUpType = GetWakeUpTypeText(Convert.ToUInt16(managementObject10["WakeUpType"]));
					break;
				}
			}
			catch
			{
			}

			try
			{
				query = new ObjectQuery("select AdapterCompatibility, AdapterDACType, AdapterRAM, Availability, CurrentBitsPerPixel, CurrentHorizontalResolution, CurrentNumberOfColors, CurrentRefreshRate, CurrentVerticalResolution, DriverVersion, InfFilename, InfSection, InstalledDisplayDrivers, Name, VideoMemoryType, VideoArchitecture, VideoModeDescription, VideoProcessor from Win32_VideoController");
				managementObjectSearcher = new ManagementObjectSearcher(query);
				// Only the first video controller row is stored; the break skips any further
				// adapters.
				foreach (ManagementObject managementObject12 in managementObjectSearcher.Get())
				{
					HardwareInfo.VideoControllerInfo.AdapterCompatibility = Convert.ToString(managementObject12["AdapterCompatibility"]).Trim();
					HardwareInfo.VideoControllerInfo.AdapterDacType = Convert.ToString(managementObject12["AdapterDACType"]).Trim();
					// AdapterRAM is converted to a 32-bit value before formatting. For example,
					// 2147483648 bytes becomes "2.00GB".
					HardwareInfo.VideoControllerInfo.AdapterRamText = FormatSize(Convert.ToUInt32(managementObject12["AdapterRAM"]));
					HardwareInfo.VideoControllerInfo.Availability = GetAvailabilityText(Convert.ToUInt16(managementObject12["Availability"]));
					HardwareInfo.VideoControllerInfo.CurrentBitsPerPixel = Convert.ToUInt32(managementObject12["CurrentBitsPerPixel"]);
					HardwareInfo.VideoControllerInfo.CurrentHorizontalResolution = Convert.ToUInt32(managementObject12["CurrentHorizontalResolution"]);
					HardwareInfo.VideoControllerInfo.CurrentNumberOfColors = Convert.ToUInt64(managementObject12["CurrentNumberOfColors"]);
					HardwareInfo.VideoControllerInfo.CurrentRefreshRate = Convert.ToUInt32(managementObject12["CurrentRefreshRate"]);
					HardwareInfo.VideoControllerInfo.CurrentVerticalResolution = Convert.ToUInt32(managementObject12["CurrentVerticalResolution"]);
					HardwareInfo.VideoControllerInfo.DriverVersion = Convert.ToString(managementObject12["DriverVersion"]).Trim();
					HardwareInfo.VideoControllerInfo.InfFilename = Convert.ToString(managementObject12["InfFilename"]).Trim();
					HardwareInfo.VideoControllerInfo.InfSection = Convert.ToString(managementObject12["InfSection"]).Trim();
					HardwareInfo.VideoControllerInfo.InstalledDisplayDrivers = Convert.ToString(managementObject12["InstalledDisplayDrivers"]).Trim();
					HardwareInfo.VideoControllerInfo.Name = Convert.ToString(managementObject12["Name"]).Trim();
					HardwareInfo.VideoControllerInfo.VideoArchitectureText = GetVideoArchitectureText(Convert.ToUInt16(managementObject12["VideoArchitecture"]));
					HardwareInfo.VideoControllerInfo.VideoMemoryTypeText = GetVideoMemoryTypeText(Convert.ToUInt16(managementObject12["VideoMemoryType"]));
					HardwareInfo.VideoControllerInfo.VideoModeDescription = Convert.ToString(managementObject12["VideoModeDescription"]).Trim();
					HardwareInfo.VideoControllerInfo.VideoProcessor = Convert.ToString(managementObject12["VideoProcessor"]).Trim();
					break;
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Any code other than 1 to 3 gives "Unknown". The admin and power-on password fields both
		/// use this table.
		/// </summary>
		private static string GetPasswordStatusText(ushort A_0)
		{
			switch (A_0)
			{
			case 1:
				return "Disabled";
			case 2:
				return "Enabled";
			case 3:
				return "Not Implemented";
			default:
				return "Unknown";
			}
		}
		/// <summary>
		/// The default branch covers 0 as well as every unlisted code, so this method never returns
		/// "Unknown".
		/// </summary>
		private static string GetDomainRoleText(ushort A_0)
		{
			switch (A_0)
			{
			case 1:
				return "Member Workstation";
			case 2:
				return "Standalone Server";
			case 3:
				return "Member Server";
			case 4:
				return "Backup Domain Controller";
			case 5:
				return "Primary Domain Controller";
			default:
				return "Standalone Workstation";
			}
		}
		/// <summary>
		/// Uses the same code table as the admin password status.
		/// </summary>
		private static string GetPowerOnPasswordStatusText(ushort A_0)
		{
			return GetPasswordStatusText(A_0);
		}
		private static string GetPowerStateText(ushort A_0)
		{
			switch (A_0)
			{
			case 1:
				return "Full Power";
			case 2:
				return "Power Save - Low Power Mode";
			case 3:
				return "Power Save - Standby";
			case 4:
				return "Power Save - Unknown";
			case 5:
				return "Power Cycle";
			case 6:
				return "Power Off";
			case 7:
				return "Power Save - Warning";
			default:
				return "Unknown";
			}
		}
		/// <summary>
		/// Code 2 has no case, so it falls to "Unknown", as do 0 and every code above 6.
		/// </summary>
		private static string GetPowerSupplyStateText(ushort A_0)
		{
			switch (A_0)
			{
			case 1:
				return "Other";
			case 3:
				return "Safe";
			case 4:
				return "Warning";
			case 5:
				return "Critical";
			case 6:
				return "Non-recoverable";
			default:
				return "Unknown";
			}
		}
		/// <summary>
		/// Reads thermal codes through the power supply table unchanged.
		/// </summary>
		private static string GetThermalStateText(ushort A_0)
		{
			return GetPowerSupplyStateText(A_0);
		}
		private static string GetWakeUpTypeText(ushort A_0)
		{
			switch (A_0)
			{
			case 0:
				return "Reserved";
			case 1:
				return "Other";
			case 3:
				return string.Intern(Literals.StringUnpacker.Unpack("", 1204142664));
			case 4:
				return "Modem Ring";
			case 5:
				return "LAN Remote";
			case 6:
				return "Power Switch";
			case 7:
				return "PCI PME#";
			case 8:
				return "AC Power Restored";
			default:
				return "Unknown";
			}
		}
		/// <summary>
		/// Called only on the detailed path, after the row was filtered for type 3, so there it
		/// returns "Central Processor".
		/// </summary>
		private static string GetProcessorTypeText(ushort A_0)
		{
			switch (A_0)
			{
			case 1:
				return "Other";
			case 3:
				return "Central Processor";
			case 4:
				return "Math Processor";
			case 5:
				return "DSP Processor";
			case 6:
				return "Video Processor";
			default:
				return "Unknown";
			}
		}
		/// <summary>
		/// Covers codes 1 to 23; 0 and anything higher give "Unknown".
		/// </summary>
		private static string GetFormFactorText(ushort A_0)
		{
			switch (A_0)
			{
			case 1:
				return "Other";
			case 2:
				return "SIP";
			case 3:
				return "DIP";
			case 4:
				return "ZIP";
			case 5:
				return "SOJ";
			case 6:
				return "Proprietary";
			case 7:
				return "SIMM";
			case 8:
				return "DIMM";
			case 9:
				return "TSOP";
			case 10:
				return "PGA";
			case 11:
				return "RIMM";
			case 12:
				return "SODIMM";
			case 13:
				return "SRIMM";
			case 14:
				return "SMD";
			case 15:
				return "SSMP";
			case 16:
				return "QFP";
			case 17:
				return "TQFP";
			case 18:
				return "SOIC";
			case 19:
				return "LCC";
			case 20:
				return "PLCC";
			case 21:
				return "BGA";
			case 22:
				return "FPBGA";
			case 23:
				return "LGA";
			default:
				return "Unknown";
			}
		}
		private static string GetMemoryTypeText(ushort A_0)
		{
			switch (A_0)
			{
			case 1:
				return "Other";
			case 2:
				return "DRAM";
			case 3:
				return "Synchronous DRAM";
			case 4:
				return "Cache DRAM";
			case 5:
				return "EDO";
			case 6:
				return "EDRAM";
			case 7:
				return "VRAM";
			case 8:
				return "SRAM";
			case 9:
				return "RAM";
			case 10:
				return "ROM";
			case 11:
				return "Flash";
			case 12:
				return "EEPROM";
			case 13:
				return "FEPROM";
			case 14:
				return "EPROM";
			case 15:
				return "CDRAM";
			case 16:
				return "3DRAM";
			case 17:
				return "SDRAM";
			case 18:
				return "SGRAM";
			case 19:
				return "RDRAM";
			case 20:
				return "DDR";
			default:
				return "Unknown";
			}
		}
		/// <summary>
		/// Matches single exact values only. A code with several bits set, such as 128 plus 256 =
		/// 384, has no case and gives "Unknown".
		/// </summary>
		private static string GetTypeDetailText(ushort A_0)
		{
			switch (A_0)
			{
			case 1:
				return "Reserved";
			case 2:
				return "Other";
			case 8:
				return "Fast-paged";
			case 16:
				return "Static column";
			case 32:
				return "Pseudo-static";
			case 64:
				return "RAMBUS";
			case 128:
				return "Synchronous";
			case 256:
				return "CMOS";
			case 512:
				return "EDO";
			case 1024:
				return "Window DRAM";
			case 2048:
				return "Cache DRAM";
			case 4096:
				return "Non-volatile";
			default:
				return "Unknown";
			}
		}
		private static string GetAvailabilityText(ushort A_0)
		{
			switch (A_0)
			{
			case 1:
				return "Other";
			case 3:
				return string.Intern(Literals.StringUnpacker.Unpack("", 1643020688));
			case 4:
				return "Warning";
			case 5:
				return "In Test";
			case 6:
				return "Not Applicable";
			case 7:
				return "Power Off";
			case 8:
				return "Off Line";
			case 9:
				return "Off Duty";
			case 10:
				return "Degraded";
			case 11:
				return "Not Installed";
			case 12:
				return "Install Error";
			case 13:
				return "Power Save - Unknown";
			case 14:
				return "Power Save - Low Power Mode";
			case 15:
				return "Power Save - Standby";
			case 16:
				return "Power Cycle";
			case 17:
				return "Power Save - Warning";
			case 18:
				return "Paused";
			case 19:
				return "Not Ready";
			case 20:
				return "Not Configured";
			case 21:
				return "Quiesced";
			default:
				return "Unknown";
			}
		}
		private static string GetVideoArchitectureText(ushort A_0)
		{
			switch (A_0)
			{
			case 1:
				return "Other";
			case 3:
				return "CGA";
			case 4:
				return "EGA";
			case 5:
				return "VGA";
			case 6:
				return "SVGA";
			case 7:
				return "MDA";
			case 8:
				return "HGC";
			case 9:
				return "MCGA";
			case 10:
				return "8514A";
			case 11:
				return "XGA";
			case 12:
				return "Linear Frame Buffer";
			case 160:
				return "PC-98";
			default:
				return "Unknown";
			}
		}
		/// <summary>
		/// Code 2 and every unlisted code both return "Unknown".
		/// </summary>
		private static string GetVideoMemoryTypeText(ushort A_0)
		{
			switch (A_0)
			{
			case 1:
				return "Other";
			case 2:
				return "Unknown";
			case 3:
				return "VRAM";
			case 4:
				return "DRAM";
			case 5:
				return "SRAM";
			case 6:
				return "WRAM";
			case 7:
				return "EDO RAM";
			case 8:
				return "Burst Synchronous DRAM";
			case 9:
				return "Pipelined Burst SRAM";
			case 10:
				return "CDRAM";
			case 11:
				return "3DRAM";
			case 12:
				return "SDRAM";
			case 13:
				return "SGRAM";
			default:
				return "Unknown";
			}
		}
		/// <summary>
		/// Convert bytes to convenient string
		/// </summary>
		/// <param name="Sr_0">Size in bytes</param>
		/// <returns>Size text, empty for zero</returns>
		public static string FormatSize(ulong Sr_0)
		{
			// Zero leaves the empty string, so a zero or null size shows as blank text.
			string text = "";
			if (Sr_0 != 0uL)
			{
				if (Sr_0 < 1024uL)
				{
					text = Sr_0.ToString() + "Byte";
				}
				else
				{
					// Each step divides by 1024 in float and uses the first unit below 1024. For
					// example, 1536 becomes 1.5 and gives "1.50KB", and 5368709120 becomes
					// 5242880, then 5120, then 5, giving "5.00GB". GB is the largest unit, so 2
					// TiB gives "2048.00GB".
					float num = (float)Sr_0;
					num /= 1024f;
					if (num < 1024f)
					{
						text = string.Format("{0:F2}", num) + "KB";
					}
					else
					{
						num /= 1024f;
						if (num < 1024f)
						{
							text = string.Format("{0:F2}", num) + "MB";
						}
						else
						{
							num /= 1024f;
							text = string.Format("{0:F2}", num) + "GB";
						}
					}
				}
			}
			// F2 formatting follows the current culture, which may use a decimal comma. Replacing
			// it keeps output uniform, so "1,50KB" becomes "1.50KB".
			text = text.Replace(",", ".");
			return text;
		}
		/// <summary>
		/// Remove double whitespaces within string
		/// </summary>
		/// <param name="Str">String to trim</param>
		public static string CleanProcessorName(string Str)
		{
			// Each pass halves runs of spaces until the length stops changing. For example, four
			// spaces become two after pass one and one after pass two, and pass three changes
			// nothing, which ends the loop.
			Str = Str.Trim();
			int num = 0;
			while (num != Str.Length)
			{
				num = Str.Length;
				Str = Str.Replace("  ", " ");
			}
			return Str;
		}
		/// <summary>
		/// These fields stay null until LoadSystemInfo runs. TotalMemory is set on both paths and
		/// ProductId only on the detailed path.
		/// </summary>
		public static class OperatingSystemInfo
		{
			public static string TotalMemory;
			public static string ProductId;
		}

		/// <summary>
		/// Name and Vendor are set on both paths; the other fields are set only by the detailed
		/// pass.
		/// </summary>
		public static class ComputerSystemProductInfo
		{
			public static string IdentifyingNumber;
			public static string Name;
			public static string Uuid;
			public static string Vendor;
			public static string Version;
		}

		public static class BaseBoardInfo
		{
			public static string Manufacturer;
			public static string Product;
			public static string SerialNumber;
			public static string Version;
		}

		public static class BiosInfo
		{
			public static string Manufacturer;
			public static string Name;
			public static string ReleaseDate;
			public static string Version;
			public static string SmbiosBiosVersion;
		}

		/// <summary>
		/// Code-valued properties are stored as text produced by the private Get*Text helpers, not
		/// as the raw WMI numbers.
		/// </summary>
		public static class ComputerSystemInfo
		{
			public static string AdminPasswordStatus;
			public static string BootupState;
			public static string Description;
			public static string Domain;
			public static string DomainRole;
			public static string InfraredSupported;
			public static string Manufacturer;
			public static string Model;
			public static string Name;
			public static uint NumberOfProcessors;
			public static string PartOfDomain;
			public static string PowerOnPasswordStatus;
			public static string PowerState;
			public static string PowerSupplyState;
			public static string SystemType;
			public static string ThermalState;
			public static string TotalPhysicalMemory;
			public static string Workgroup;
			public static string WakeUpType;
			public static string UserName;
		}

		public static class VideoControllerInfo
		{
			public static string AdapterCompatibility;
			public static string AdapterDacType;
			public static string AdapterRamText;
			public static string Availability;
			public static uint CurrentBitsPerPixel;
			public static uint CurrentHorizontalResolution;
			public static ulong CurrentNumberOfColors;
			public static uint CurrentRefreshRate;
			public static uint CurrentVerticalResolution;
			public static string DriverVersion;
			public static string InfFilename;
			public static string InfSection;
			public static string InstalledDisplayDrivers;
			public static string Name;
			public static string VideoMemoryTypeText;
			public static string VideoArchitectureText;
			public static string VideoModeDescription;
			public static string VideoProcessor;
		}

		/// <summary>
		/// BytesPerSector through TracksPerCylinder stay zero or null unless LoadDiskDrives ran
		/// with includeDetails true.
		/// </summary>
		public struct DiskInfo
		{
			public byte DriveIndex;
			public string DeviceId;
			public string Model;
			public string SizeText;
			public uint BytesPerSector;
			public string InterfaceType;
			public string MediaType;
			public uint Partitions;
			public uint SectorsPerTrack;
			public ulong TotalCylinders;
			public uint TotalHeads;
			public ulong TotalSectors;
			public ulong TotalTracks;
			public uint TracksPerCylinder;
		}

		/// <summary>
		/// Every field holds text. Capacity is preformatted by FormatSize, and the code fields are
		/// already mapped by the helper switches.
		/// </summary>
		public struct MemoryModuleInfo
		{
			public string BankLabel;
			public string CapacityText;
			public string FormFactor;
			public string MemoryType;
			public string Name;
			public string TypeDetail;
		}

		/// <summary>
		/// Description, clocks, id and type text are set only on the detailed path; the basic path
		/// sets just Name.
		/// </summary>
		public static class ProcessorInfo
		{
			public static string Description;
			public static uint ExtClock;
			public static string Manufacturer;
			public static uint MaxClockSpeed;
			public static string Name;
			public static string ProcessorId;
			public static string ProcessorTypeText;
		}
	}
}
