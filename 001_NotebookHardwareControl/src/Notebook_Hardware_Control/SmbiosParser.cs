/*
 * Reads the raw SMBIOS structure table from firmware through a device driver and decodes five of
 * its structure types into static fields. FirmwareTableReader fetches the entry point until it
 * first succeeds, then pulls the table chunk by chunk over DeviceIoControl and joins the chunks
 * into one array. ParseSmbiosTables walks that array structure by structure, hands types 0 to 4 to
 * their parsers, and skips each structure's trailing string area. Each parser checks the declared
 * length and reads numeric fields at fixed offsets. It then collects the strings with ReadString,
 * resolves 1-based string numbers with GetString and finally sets a flag on its storage class.
 */
using System;
using System.Runtime.InteropServices;

namespace Notebook_Hardware_Control
{
    /// <summary>
    /// All state is static. Most result fields are only overwritten, never reset, so a value from
    /// an earlier run or an earlier structure survives when a later structure lacks it.
    /// </summary>
    public class SmbiosParser
    {
        // public static
        public static bool ParseSmbiosTables()
        {
            // Returns false only when no table bytes could be fetched. Once the walk starts, it
            // returns true on the end-of-table type or on reaching the buffer end, so true does
            // not mean that every parser stored its data.
            int arrayIndex = 0;
            Byte structType = 127; // 127 = End-of-Table type
            // Fetches the whole table through the driver; null means a driver request failed.
            byte[] byteBuffer = FirmwareTableReader.GetSmbiosTableBytes();
            #region validity checking
            // An empty array is rejected too, because the loop reads byte 0 without a check.
            if (byteBuffer == null)
                return false;
            else if (byteBuffer.Length < 1)
                return false;
            #endregion
            while (true)
            {
                // arrayIndex points at a structure header here: byte 0 is the type and byte 1 the
                // length of the formatted area, with the strings excluded.
                structType = byteBuffer[arrayIndex];

                // get the next structure data
                switch (structType)
                {
                    // Each parser gets the header position and checks its own lengths. None of
                    // them advances arrayIndex, so the walk below always moves on by the length
                    // byte.
                    case 0: _get0Info(arrayIndex, ref byteBuffer); break;
                    case 1: _get1Info(arrayIndex, ref byteBuffer); break;
                    case 2: _get2Info(arrayIndex, ref byteBuffer); break;
                    case 3: _get3Info(arrayIndex, ref byteBuffer); break;
                    case 4: _get4Info(arrayIndex, ref byteBuffer); break;
                    // Types other than 0 to 4 and 127 are not decoded, but they are still skipped
                    // by their length byte, so an unknown type does not stop the walk.
                    default:
                        if (structType == 127) return true;
                        break;
                }

                // Moves to the first byte of the string area. Example: a header at 100 with length
                // 24 puts arrayIndex at 124.
                arrayIndex += byteBuffer[arrayIndex + 1]; //skip header structure

                // skip past any unformatted area associated with the structure
                while (true)
                {
                    // The string area is a run of null-terminated strings closed by an extra null,
                    // so two zero bytes in a row end it. Example: bytes 'A',0,'B',0,0 from 124
                    // stop with arrayIndex on the second zero, at 128.
                    if (byteBuffer[arrayIndex] == 0)
                    {
                        arrayIndex++;
                        if (arrayIndex >= byteBuffer.Length)
                            return true;
                        // A single zero only ends one string; the loop goes on until a second zero
                        // follows directly.
                        if (byteBuffer[arrayIndex] == 0)
                            break;
                    }
                    else
                    {
                        arrayIndex++;
                        if (arrayIndex >= byteBuffer.Length)
                            return true;
                    }
                }
                // Steps over the closing zero to the next header (129 in the example above).
                // Running past the buffer end here counts as a normal finish.
                arrayIndex++;
                if (arrayIndex >= byteBuffer.Length)
                    return true;
            }
        }
        #region Parsers
        /// <summary>
        /// Decodes the type 0 structure into BootCapabilities. It needs a formatted area of at
        /// least 18 bytes and reads the optional bytes 18 to 23 only when the length covers them.
        /// If the string area runs off the buffer, the numeric fields and feature lists are already
        /// written but HasBiosFlag is left as it was.
        /// </summary>
        private static void _get0Info(int index, ref byte[] sd)
        {
            string[] arstrData;
            int structLength;
            int arrayIndex;
            byte extChar1;
            byte extChar2;
            // These guards keep the fixed reads and the start of the string area inside the
            // buffer. A structure that is too short is ignored without any error.
            if (index + 18 < sd.Length)
            {
                structLength = sd[index + 1];
                if (structLength < 18)
                    return;
                arrayIndex = index + structLength;
                if (arrayIndex >= sd.Length)
                    return;

                // Segment is little-endian from bytes 6 and 7: bytes 0x00,0xE0 give 0xE000.
                BootCapabilities.BiosSegment = (ushort)(sd[index + 6] | sd[index + 7] << 8);
                // The size byte counts 64 KB blocks minus one: a value of 15 gives 65536 × 16 =
                // 1,048,576 bytes. Even 255 (16,777,216) fits in the uint result.
                BootCapabilities.BiosSizeBytes = 65536u * (sd[index + 9] + 1u);
                // Only the low 32 bits of the characteristics field (bytes 10 to 13,
                // little-endian) are decoded; bytes 14 to 17 are not read.
                uint biosChar = (uint)sd[index + 10] | (uint)sd[index + 11] << 8 | (uint)sd[index + 12] << 16 | (uint)sd[index + 13] << 24;

                // Cleared before rebuilding, so a second type 0 structure replaces the list
                // instead of appending to it.
                BootCapabilities.SupportedFeatures = null;
                // for each bit
                for (int idx = 2; idx < 32; idx++)
                {
                    // Bits 0 and 1 are skipped; each set bit from 2 upward adds one line.
                    if ((biosChar & (1u << idx)) != 0)
                    {
                        // A newline goes before every entry except the first, which is detected by
                        // the field still being null. Example: biosChar 0x88 (bits 3 and 7) yields
                        // 'BIOS Characteristics Not Supported' and 'PCI is supported' on two
                        // lines.
                        if (BootCapabilities.SupportedFeatures != null) BootCapabilities.SupportedFeatures += "\n";
                        switch (idx)
                        {
                            case 2: BootCapabilities.SupportedFeatures += "Unknown"; break;
                            case 3: BootCapabilities.SupportedFeatures += "BIOS Characteristics Not Supported"; break;
                            case 4: BootCapabilities.SupportedFeatures += "ISA is supported"; break;
                            case 5: BootCapabilities.SupportedFeatures += "MCA is supported"; break;
                            case 6: BootCapabilities.SupportedFeatures += "EISA is supported"; break;
                            case 7: BootCapabilities.SupportedFeatures += "PCI is supported"; break;
                            case 8: BootCapabilities.SupportedFeatures += "PC Card (PCMCIA) is supported"; break;
                            case 9: BootCapabilities.SupportedFeatures += "Plug and Play is supported"; break;
                            case 10: BootCapabilities.SupportedFeatures += "APM is supported"; break;
                            case 11: BootCapabilities.SupportedFeatures += "BIOS is Upgradeable (Flash)"; break;
                            case 12: BootCapabilities.SupportedFeatures += "BIOS shadowing is allowed"; break;
                            case 13: BootCapabilities.SupportedFeatures += "VL-VESA is supported"; break;
                            case 14: BootCapabilities.SupportedFeatures += "ESCD support is available"; break;
                            case 15: BootCapabilities.SupportedFeatures += "Boot from CD is supported"; break;
                            case 16: BootCapabilities.SupportedFeatures += "Selectable Boot is supported"; break;
                            case 17: BootCapabilities.SupportedFeatures += "BIOS ROM is socketed"; break;
                            case 18: BootCapabilities.SupportedFeatures += "Boot From PC Card (PCMCIA) is supported"; break;
                            case 19: BootCapabilities.SupportedFeatures += "EDD (Enhanced Disk Drive) Specification is supported"; break;
                            case 20: BootCapabilities.SupportedFeatures += "Int 13h - Japanese Floppy for NEC 9800 1.2mb (3.5”, 1k Bytes/Sector, 360 RPM) is supported"; break;
                            case 21: BootCapabilities.SupportedFeatures += "Int 13h - Japanese Floppy for Toshiba 1.2mb (3.5”, 360 RPM) is supported"; break;
                            case 22: BootCapabilities.SupportedFeatures += "Int 13h - 5.25” / 360 KB Floppy Services are supported"; break;
                            case 23: BootCapabilities.SupportedFeatures += "Int 13h - 5.25” /1.2MB Floppy Services are supported"; break;
                            case 24: BootCapabilities.SupportedFeatures += "Int 13h - 3.5” / 720 KB Floppy Services are supported"; break;
                            case 25: BootCapabilities.SupportedFeatures += "Int 13h - 3.5” / 2.88 MB Floppy Services are supported"; break;
                            case 26: BootCapabilities.SupportedFeatures += "Int 5h, Print Screen Service is supported"; break;
                            case 27: BootCapabilities.SupportedFeatures += "Int 9h, 8042 Keyboard services are supported"; break;
                            case 28: BootCapabilities.SupportedFeatures += "Int 14h, Serial Services are supported"; break;
                            case 29: BootCapabilities.SupportedFeatures += "Int 17h, Printer Services are supported"; break;
                            case 30: BootCapabilities.SupportedFeatures += "Int 10h, CGA/Mono Video Services are supported"; break;
                            case 31: BootCapabilities.SupportedFeatures += "NEC PC-98"; break;
                        }
                    }
                }

                // Bytes 18 and 19 exist only in structures of 20 bytes or more. When they are
                // absent, AdditionalFeatures and BootFeatures keep whatever an earlier run stored.
                if (structLength >= 20)
                {
                    extChar1 = sd[index + 18];
                    BootCapabilities.AdditionalFeatures = null;
                    for (int idx = 0; idx < 8; idx++)
                    {
                        if ((extChar1 & (1 << idx)) != 0)
                        {
                            if (BootCapabilities.AdditionalFeatures != null) BootCapabilities.AdditionalFeatures += "\n";
                            switch (idx)
                            {
                                case 0: BootCapabilities.AdditionalFeatures += "ACPI supported"; break;
                                case 1: BootCapabilities.AdditionalFeatures += "USB Legacy is supported"; break;
                                case 2: BootCapabilities.AdditionalFeatures += "AGP is supported"; break;
                                case 3: BootCapabilities.AdditionalFeatures += "I2O boot is supported"; break;
                                case 4: BootCapabilities.AdditionalFeatures += "LS-120 boot is supported"; break;
                                case 5: BootCapabilities.AdditionalFeatures += "ATAPI ZIP Drive boot is supported"; break;
                                case 6: BootCapabilities.AdditionalFeatures += "1394 boot is supported"; break;
                                case 7: BootCapabilities.AdditionalFeatures += "Smart Battery supported"; break;
                            }
                        }
                    }

                    // Only bits 0 to 2 of the second extension byte are decoded; higher bits are
                    // ignored.
                    extChar2 = sd[index + 19];
                    BootCapabilities.BootFeatures = null;
                    for (int idx = 0; idx < 3; idx++)
                    {
                        if ((extChar2 & (1 << idx)) != 0)
                        {
                            if (BootCapabilities.BootFeatures != null) BootCapabilities.BootFeatures += "\n";
                            switch (idx)
                            {
                                case 0: BootCapabilities.BootFeatures += "BIOS Boot Specification supported"; break;
                                case 1: BootCapabilities.BootFeatures += "Function key-initiated Network Service boot supported."; break;
                                case 2: BootCapabilities.BootFeatures += "Enable Targeted Content Distribution."; break;
                            }
                        }
                    }
                }

                // Each version is 'major.minor' from two bytes, so bytes holding 2 and 15 give
                // '2.15'. The controller version comes from the later pair, 22 and 23.
                if (structLength >= 24)
                {
                    BootCapabilities.EmbeddedControllerVersion = sd[index + 22] + "." + sd[index + 23];
                    BootCapabilities.ExtendedBiosVersion = sd[index + 20] + "." + sd[index + 21];
                }

                // Reads exactly three strings in order from the string area. If the buffer ends
                // first, the method returns without setting HasBiosFlag.
                arstrData = new string[3];
                for (int idx = 0; idx < 3; idx++)
                {
                    if (!ReadString(ref arrayIndex, ref sd, ref arstrData[idx]))
                        return;
                }

                // Offsets 4, 5 and 8 hold 1-based string numbers, not text. A number of 0 means no
                // string, and GetString turns it into null.
                BootCapabilities.BiosVendorText = GetString(sd[index + 4], ref arstrData);
                BootCapabilities.BiosVersionText = GetString(sd[index + 5], ref arstrData);
                BootCapabilities.BiosReleaseDateText = GetString(sd[index + 8], ref arstrData);
                BootCapabilities.HasBiosFlag = true;
            }
        }
        /// <summary>
        /// Decodes type 1 into SlotInfo. It formats the 16 bytes at offset 8 as a GUID-style
        /// identifier, then takes four or six strings by the string numbers at offsets 4 to 7 and
        /// 25 to 26. IsValid is set only after every string was read, but the identifier may
        /// already have been replaced by then.
        /// </summary>
        private static void _get1Info(int index, ref byte[] sd)
        {
            string[] arrayStrings;
            int structLength;
            int arrayIndex;
            int stringCount;
            if (index + 8 >= sd.Length)
                return;
            structLength = sd[index + 1];
            if (structLength < 8)
                return;
            arrayIndex = index + structLength;
            if (arrayIndex >= sd.Length)
                return;

            // The identifier is read whenever the formatted area is longer than 8 bytes.
            if (structLength > 8)
            {
                int uuidIndex = index + 8;
                uint part1 = (uint)sd[uuidIndex] | (uint)sd[uuidIndex + 1] << 8 | (uint)sd[uuidIndex + 2] << 16 | (uint)sd[uuidIndex + 3] << 24;
                ushort part2 = (ushort)(sd[uuidIndex + 4] | sd[uuidIndex + 5] << 8);
                ushort part3 = (ushort)(sd[uuidIndex + 6] | sd[uuidIndex + 7] << 8);
                // The first three groups are little-endian and the last groups keep byte order.
                // Bytes 00 11 22 33 44 55 66 77 88 99 AA BB CC DD EE FF therefore print as
                // 33221100-5544-7766-8899-AABBCCDDEEFF.
                ushort part4 = (ushort)(sd[uuidIndex + 9] | sd[uuidIndex + 8] << 8);
                uint part5 = (uint)sd[uuidIndex + 13] | (uint)sd[uuidIndex + 12] << 8 | (uint)sd[uuidIndex + 11] << 16 | (uint)sd[uuidIndex + 10] << 24;
                ushort part6 = (ushort)(sd[uuidIndex + 15] | sd[uuidIndex + 14] << 8);
                // Ten pieces: six hex groups and four dashes. Parts 5 and 6 are joined without a
                // dash, so the last group shows 12 hex digits.
                string[] uuidParts = new string[10];
                uuidParts[0] = string.Format("{0:X8}", part1);
                uuidParts[1] = "-";
                uuidParts[2] = string.Format("{0:X4}", part2);
                uuidParts[3] = "-";
                uuidParts[4] = string.Format("{0:X4}", part3);
                uuidParts[5] = "-";
                uuidParts[6] = string.Format("{0:X4}", part4);
                uuidParts[7] = "-";
                uuidParts[8] = string.Format("{0:X8}", part5);
                uuidParts[9] = string.Format("{0:X4}", part6);
                SlotInfo.SlotIdentifierText = string.Concat(uuidParts);
            }

            // Structures of 27 bytes or more carry two more string numbers, at offsets 25 and 26,
            // so two more strings are read.
            stringCount = (structLength >= 27) ? 6 : 4;
            arrayStrings = new string[stringCount];
            for (int idx = 0; idx < stringCount; idx++)
            {
                if (!ReadString(ref arrayIndex, ref sd, ref arrayStrings[idx]))
                    return;
            }

            SlotInfo.Designation = GetString(sd[index + 4], ref arrayStrings);
            SlotInfo.SlotTypeText = GetString(sd[index + 5], ref arrayStrings);
            SlotInfo.VersionText = GetString(sd[index + 6], ref arrayStrings);
            SlotInfo.SlotUsageText = GetString(sd[index + 7], ref arrayStrings);
            if (stringCount > 4)
            {
                SlotInfo.SlotLengthText = GetString(sd[index + 25], ref arrayStrings);
                SlotInfo.SlotCharacteristicsText = GetString(sd[index + 26], ref arrayStrings);
            }
            SlotInfo.IsValid = true;
        }
        /// <summary>
        /// Decodes type 2 into PortInfo. Structures under 13 bytes give four strings only; longer
        /// ones also supply the codes at offsets 9 and 13 and six strings. PortInfo persists across
        /// structures, so the filter below decides which of several type 2 records ends up stored.
        /// </summary>
        private static void _get2Info(int index, ref byte[] sd)
        {
            string[] arrayStrings;
            int structLength;
            int arrayIndex;
            int stringCount;
            if (index + 8 >= sd.Length)
                return;
            structLength = sd[index + 1];
            if (structLength < 8)
                return;
            arrayIndex = index + structLength;
            if (arrayIndex >= sd.Length)
                return;

            // A record shorter than 13 bytes has no byte at offset 13, so it bypasses the filter
            // and always overwrites the strings.
            if (structLength < 13)
            {
                stringCount = 4;
            }
            else
            {
                // a board that is not the motherboard is only taken while no hosting board was found
                if (sd[index + 13] != 10)
                {
                    // A record whose code is not 10 is dropped once a code-10 record has been
                    // stored. A code-10 record itself always passes and overwrites.
                    if (PortInfo.PortStatusCode == 10)
                        return;
                    // A record is also dropped when the stored flag byte from offset 9 has bit 0
                    // set; only a code-10 record replaces such an entry.
                    if ((PortInfo.PortTypeCode & 1) != 0)
                        return;
                }
                // The codes are stored before the strings are read, so they can change even when a
                // string read fails and IsPresent stays unchanged.
                PortInfo.PortStatusCode = sd[index + 13];
                PortInfo.PortTypeCode = sd[index + 9];
                stringCount = 6;
            }

            arrayStrings = new string[stringCount];
            for (int idx = 0; idx < stringCount; idx++)
            {
                if (!ReadString(ref arrayIndex, ref sd, ref arrayStrings[idx]))
                    return;
            }

            PortInfo.PortDesignation = GetString(sd[index + 4], ref arrayStrings);
            PortInfo.InternalConnectorText = GetString(sd[index + 5], ref arrayStrings);
            PortInfo.PortVersionText = GetString(sd[index + 6], ref arrayStrings);
            PortInfo.PortTypeText = GetString(sd[index + 7], ref arrayStrings);
            if (stringCount > 4)
            {
                // Offsets 8 and 10 are string numbers; offset 9 between them is the flag byte
                // stored above.
                PortInfo.PortFunctionText = GetString(sd[index + 8], ref arrayStrings);
                PortInfo.PortLocationText = GetString(sd[index + 10], ref arrayStrings);
            }
            PortInfo.IsPresent = true;
        }
        /// <summary>
        /// Decodes type 3 into ChassisInfo. It needs at least 9 bytes, reads the state bytes only
        /// from 13 bytes on and the element counts only from 19 bytes on. Lock and type text are
        /// written before the strings, so they can change even when HasChassisInfo is not set.
        /// </summary>
        private static void _get3Info(int index, ref byte[] sd)
        {
            string[] arrayStrings;
            int structLength;
            int arrayIndex;
            byte chassisType;
            if (index + 9 >= sd.Length)
                return;
            structLength = sd[index + 1];
            if (structLength < 9)
                return;
            arrayIndex = index + structLength;
            if (arrayIndex >= sd.Length)
                return;

            // Bit 7 of byte 5 is the lock flag and the low seven bits are the type: 0x8A gives a
            // lock and type 10, 'Notebook'.
            chassisType = sd[index + 5];
            if ((chassisType & 128) != 0)
                ChassisInfo.ChassisLockText = "Chassis lock present";
            else
                ChassisInfo.ChassisLockText = "Lock is not present or it is unknownt";
            chassisType &= 127;

            // Type values outside 1 to 27, including 0, leave ChassisTypeText at its previous
            // value.
            switch (chassisType)
            {
                case 1: ChassisInfo.ChassisTypeText = "Other"; break;
                case 2: ChassisInfo.ChassisTypeText = "Unknown"; break;
                case 3: ChassisInfo.ChassisTypeText = "Desktop"; break;
                case 4: ChassisInfo.ChassisTypeText = "Low Profile Desktop"; break;
                case 5: ChassisInfo.ChassisTypeText = "Pizza Box"; break;
                case 6: ChassisInfo.ChassisTypeText = "Mini Tower"; break;
                case 7: ChassisInfo.ChassisTypeText = "Tower"; break;
                case 8: ChassisInfo.ChassisTypeText = "Portable"; break;
                case 9: ChassisInfo.ChassisTypeText = "LapTop"; break;
                case 10: ChassisInfo.ChassisTypeText = "Notebook"; break;
                case 11: ChassisInfo.ChassisTypeText = "Hand Held"; break;
                case 12: ChassisInfo.ChassisTypeText = "Docking Station"; break;
                case 13: ChassisInfo.ChassisTypeText = "All in One"; break;
                case 14: ChassisInfo.ChassisTypeText = "Sub Notebook"; break;
                case 15: ChassisInfo.ChassisTypeText = "Space-saving"; break;
                case 16: ChassisInfo.ChassisTypeText = "Lunch Box"; break;
                case 17: ChassisInfo.ChassisTypeText = "Main Server Chassis"; break;
                case 18: ChassisInfo.ChassisTypeText = "Expansion Chassis"; break;
                case 19: ChassisInfo.ChassisTypeText = "SubChassis"; break;
                case 20: ChassisInfo.ChassisTypeText = "Bus Expansion Chassis"; break;
                case 21: ChassisInfo.ChassisTypeText = "Peripheral Chassis"; break;
                case 22: ChassisInfo.ChassisTypeText = "RAID Chassis"; break;
                case 23: ChassisInfo.ChassisTypeText = "Rack Mount Chassis"; break;
                case 24: ChassisInfo.ChassisTypeText = "Sealed-case PC"; break;
                case 25: ChassisInfo.ChassisTypeText = "Multi-system chassis."; break;
                case 26: ChassisInfo.ChassisTypeText = "CompactPCI"; break;
                case 27: ChassisInfo.ChassisTypeText = "AdvancedTCA"; break;
            }

            // Four strings are read whatever the length. Manufacturer, version, serial and asset
            // tag use the string numbers at offsets 4, 6, 7 and 8.
            arrayStrings = new string[4];
            for (int idx = 0; idx < 4; idx++)
            {
                if (!ReadString(ref arrayIndex, ref sd, ref arrayStrings[idx]))
                    return;
            }

            ChassisInfo.ChassisManufacturer = GetString(sd[index + 4], ref arrayStrings);
            ChassisInfo.ChassisVersionText = GetString(sd[index + 6], ref arrayStrings);
            ChassisInfo.ChassisSerialText = GetString(sd[index + 7], ref arrayStrings);
            ChassisInfo.ChassisAssetTagText = GetString(sd[index + 8], ref arrayStrings);

            // Bytes 9 to 11 share one state table. An unlisted value yields null, which replaces
            // any earlier text.
            if (structLength >= 13)
            {
                ChassisInfo.PowerState = GetChassisStateText(sd[index + 9]);
                ChassisInfo.ThermalState = GetChassisStateText(sd[index + 10]);
                ChassisInfo.CoolingState = GetChassisStateText(sd[index + 11]);
                ChassisInfo.SecurityStatusText = GetSecurityStatusText(sd[index + 12]);
            }
            // Only the count and the per-element length are stored; the element records themselves
            // are not decoded.
            if (structLength >= 19)
            {
                ChassisInfo.ContainedElementCount = sd[index + 17];
                ChassisInfo.ContainedElementLength = sd[index + 18];
            }
            ChassisInfo.HasChassisInfo = true;
        }
        /// <summary>
        /// Maps a state byte to text; 0 and anything above 6 give null.
        /// </summary>
        private static string GetChassisStateText(byte a)
        {
            switch (a)
            {
                case 1: return "Other";
                case 2: return "Unknown";
                case 3: return "Safe";
                case 4: return "Warning";
                case 5: return "Critical";
                case 6: return "Non-recoverable";
            }
            return null;
        }
        /// <summary>
        /// Maps the security byte in the same way, for values 1 to 5; other values give null.
        /// </summary>
        private static string GetSecurityStatusText(byte a)
        {
            switch (a)
            {
                case 1: return "Other";
                case 2: return "Unknown";
                case 3: return "None";
                case 4: return "External interface locked out";
                case 5: return "External interface enabled";
            }
            return null;
        }
        /// <summary>
        /// Decodes type 4 into ProcessorInfo, taking only records whose byte 5 is 3. Each accepted
        /// record overwrites the previous one, so with several records the last one remains. It
        /// needs at least 26 bytes; the string count and the core fields grow with the declared
        /// length.
        /// </summary>
        private static void _get4Info(int index, ref byte[] sd)
        {
            string[] arrayStrings;
            int structLength;
            int arrayIndex;
            int stringCount;
            byte voltage;
            if (index + 26 >= sd.Length)
                return;
            structLength = sd[index + 1];
            if (structLength < 26)
                return;
            arrayIndex = index + structLength;
            if (arrayIndex >= sd.Length)
                return;
            // Records with any other value at offset 5 are ignored before any field is touched.
            if (sd[index + 5] != 3)
                return;

            ProcessorInfo.ProcessorKindText = "Central Processor";
            ProcessorInfo.ProcessorFamilyText = GetProcessorFamilyText(sd[index + 6]);
            // The 8-byte ID is two little-endian dwords, printed high first. Bytes 01 02 03 04 05
            // 06 07 08 give idLow 0x04030201, idHigh 0x08070605 and the text '0807060504030201'.
            uint idLow = (uint)sd[index + 8] | (uint)sd[index + 9] << 8 | (uint)sd[index + 10] << 16 | (uint)sd[index + 11] << 24;
            uint idHigh = (uint)sd[index + 12] | (uint)sd[index + 13] << 8 | (uint)sd[index + 14] << 16 | (uint)sd[index + 15] << 24;
            ProcessorInfo.ProcessorIdText = string.Format("{0:X8}", idHigh) + string.Format("{0:X8}", idLow);

            // The text is built as a comma-separated list. Bits 0 to 2 add 5V, 3.3V and 2.9V, and
            // bit 7 sets the legacy part, which is always appended. Byte 0x03 gives '5V, 3.3V,
            // Legacy Mode: Yes', and byte 0x80 gives 'Legacy Mode: No'.
            ProcessorInfo.SupportedVoltagesText = null;
            voltage = sd[index + 17];
            if ((voltage & 1) != 0)
                ProcessorInfo.SupportedVoltagesText = "5V";
            if ((voltage & 2) != 0)
            {
                if (ProcessorInfo.SupportedVoltagesText != null) ProcessorInfo.SupportedVoltagesText += ", ";
                ProcessorInfo.SupportedVoltagesText += "3.3V";
            }
            if ((voltage & 4) != 0)
            {
                if (ProcessorInfo.SupportedVoltagesText != null) ProcessorInfo.SupportedVoltagesText += ", ";
                ProcessorInfo.SupportedVoltagesText += "2.9V";
            }
            if (ProcessorInfo.SupportedVoltagesText != null) ProcessorInfo.SupportedVoltagesText += ", ";
            ProcessorInfo.SupportedVoltagesText += "Legacy Mode: ";
            ProcessorInfo.SupportedVoltagesText += ((voltage & 128) != 0) ? "No" : "Yes";

            // Three little-endian 16-bit MHz values: bytes 0x64,0x00 give 100.
            ProcessorInfo.ExternalClockMhz = (ushort)(sd[index + 18] | sd[index + 19] << 8);
            ProcessorInfo.MaxSpeedMhz = (ushort)(sd[index + 20] | sd[index + 21] << 8);
            ProcessorInfo.CurrentSpeedMhz = (ushort)(sd[index + 22] | sd[index + 23] << 8);

            // Bit 6 of byte 24 is the populated flag and bits 0 to 2 are the status. Status values
            // 5 and 6 match no case below and leave StatusText unchanged.
            if ((sd[index + 24] & 64) != 0)
                ProcessorInfo.SocketStatusText = "CPU Socket Populated";
            else
                ProcessorInfo.SocketStatusText = "CPU Socket Unpopulated";

            switch (sd[index + 24] & 7)
            {
                case 0: ProcessorInfo.StatusText = "Unknown"; break;
                case 1: ProcessorInfo.StatusText = "CPU Enabled"; break;
                case 2: ProcessorInfo.StatusText = "CPU Disabled by User via BIOS Setup"; break;
                case 3: ProcessorInfo.StatusText = "CPU Disabled By BIOS (POST Error)"; break;
                case 4: ProcessorInfo.StatusText = "CPU is Idle, waiting to be enabled."; break;
                case 7: ProcessorInfo.StatusText = "Other"; break;
            }

            // Looks up the byte at offset 25; an unlisted value stores null.
            ProcessorInfo.SocketText = GetSocketText(sd[index + 25]);

            // The string count follows the string numbers the declared length covers. Up to 32
            // bytes gives 3; 33 or 34 gives 4 (serial at offset 32); 35 or more gives 6 (asset tag
            // and part number at 33 and 34).
            stringCount = 3;
            if (structLength > 32)
                stringCount++;
            if (structLength > 34)
                stringCount += 2;

            arrayStrings = new string[stringCount];
            for (int idx = 0; idx < stringCount; idx++)
            {
                if (!ReadString(ref arrayIndex, ref sd, ref arrayStrings[idx]))
                    return;
            }

            ProcessorInfo.SocketDesignationText = GetString(sd[index + 4], ref arrayStrings);
            ProcessorInfo.ProcessorVersionText = GetString(sd[index + 7], ref arrayStrings);
            ProcessorInfo.VoltageText = HardwareInfo.CleanProcessorName(GetString(sd[index + 16], ref arrayStrings));
            if (stringCount > 3)
            {
                ProcessorInfo.SerialNumberText = GetString(sd[index + 32], ref arrayStrings);
            }
            if (stringCount > 4)
            {
                ProcessorInfo.AssetTagText = GetString(sd[index + 33], ref arrayStrings);
                ProcessorInfo.PartNumberText = GetString(sd[index + 34], ref arrayStrings);
            }
            // The counts at offsets 35 to 37 and the byte at 38 need a length above 38.
            // CapabilitiesText is only ever set, never cleared, so it keeps an earlier value when
            // bit 2 is off.
            if (structLength > 38)
            {
                ProcessorInfo.CoreCountText = sd[index + 35].ToString();
                ProcessorInfo.CoreEnabledText = sd[index + 36].ToString();
                ProcessorInfo.ThreadCountText = sd[index + 37].ToString();
                if ((sd[index + 38] & 4) != 0)
                    ProcessorInfo.CapabilitiesText = "64-bit Capable";
            }
            ProcessorInfo.HasProcessorInfo = true;
        }
        /// <summary>
        /// Looks up the family byte; codes that are not listed, such as the gap from 20 to 23,
        /// return null.
        /// </summary>
        private static string GetProcessorFamilyText(byte a)
        {
            switch (a)
            {
                case 1: return "Other";
                case 2: return "Unknown";
                case 3: return "8086";
                case 4: return "80286";
                case 5: return "Intel386(TM) processor";
                case 6: return "Intel486(TM) processor";
                case 7: return "8087";
                case 8: return "80287";
                case 9: return "80387";
                case 10: return "80487";
                case 11: return "Pentium(R) processor Family";
                case 12: return "Pentium(R) Pro processor";
                case 13: return "Pentium(R) II processor";
                case 14: return "Pentium(R) processor with MMX(TM) technology";
                case 15: return "Celeron(TM) processor";
                case 16: return "Pentium(R) II Xeon(TM) processor";
                case 17: return "Pentium(R) III processor";
                case 18: return "M1 Family";
                case 19: return "M2 Family";
                case 24: return "AMD Duron(TM) Processor Family";
                case 25: return "K5 Family";
                case 26: return "K6 Family";
                case 27: return "K6-2";
                case 28: return "K6-3";
                case 29: return "AMD Athlon(TM) Processor Family";
                case 30: return "AMD2900 Family";
                case 31: return "K6-2+";
                case 32: return "Power PC Family";
                case 33: return "Power PC 601";
                case 34: return "Power PC 603";
                case 35: return "Power PC 603+";
                case 36: return "Power PC 604";
                case 37: return "Power PC 620";
                case 38: return "Power PC x704";
                case 39: return "Power PC 750";
                case 48: return "Alpha Family3";
                case 49: return "Alpha 21064";
                case 50: return "Alpha 21066";
                case 51: return "Alpha 21164";
                case 52: return "Alpha 21164PC";
                case 53: return "Alpha 21164a";
                case 54: return "Alpha 21264";
                case 55: return "Alpha 21364";
                case 64: return "MIPS Family";
                case 65: return "MIPS R4000";
                case 66: return "MIPS R4200";
                case 67: return "MIPS R4400";
                case 68: return "MIPS R4600";
                case 69: return "MIPS R10000";
                case 80: return "SPARC Family";
                case 81: return "SuperSPARC";
                case 82: return "microSPARC II";
                case 83: return "microSPARC IIep";
                case 84: return "UltraSPARC";
                case 85: return "UltraSPARC II";
                case 86: return "UltraSPARC IIi";
                case 87: return "UltraSPARC III";
                case 88: return "UltraSPARC IIIi";
                case 96: return "68040 Family";
                case 97: return "68xxx";
                case 98: return "68000";
                case 99: return "68010";
                case 100: return "68020";
                case 101: return "68030";
                case 112: return "Hobbit Family";
                case 120: return "Crusoe(TM) TM5000 Family";
                case 121: return "Crusoe(TM) TM3000 Family";
                case 122: return "Efficeon(TM) TM8000 Family";
                case 128: return "Weitek";
                case 130: return "Itanium(TM) processor";
                case 131: return "AMD Athlon(TM) 64 Processor Family";
                case 132: return "AMD Opteron(TM) Processor Family";
                case 133: return "AMD Sempron(TM) Processor Family";
                case 134: return "AMD Turion(TM) 64 Mobile Technology";
                case 135: return "Dual-Core AMD Opteron(TM) Processor Family";
                case 136: return "AMD Athlon(TM) 64 X2 Dual-Core Processor Family";
                case 144: return "PA-RISC Family";
                case 145: return "PA-RISC 8500";
                case 146: return "PA-RISC 8000";
                case 147: return "PA-RISC 7300LC";
                case 148: return "PA-RISC 7200";
                case 149: return "PA-RISC 7100LC";
                case 150: return "PA-RISC 7100";
                case 160: return "V30 Family";
                case 176: return "Pentium(R) III Xeon(TM) processor";
                case 177: return "Pentium(R) III Processor with Intel (R) SpeedStep(TM) Technology";
                case 178: return "Pentium(R) 4 Processor";
                case 179: return "Intel(R) Xeon(TM)";
                case 180: return "AS400 Family";
                case 181: return "Intel(R) Xeon(TM) processor MP";
                case 182: return "AMD Athlon(TM) XP Processor Family";
                case 183: return "AMD Athlon(TM) MP Processor Family";
                case 184: return "Intel® Itanium® 2 processor";
                case 185: return "Intel® Pentium® M processor";
                case 186: return "Intel® Celeron® D processor";
                case 187: return "Intel® Pentium® D processor";
                case 188: return "Intel® Pentium® Processor Extreme Edition";
                case 200: return "IBM390 Family";
                case 201: return "G4";
                case 202: return "G5";
                case 250: return "i860";
                case 251: return "i960";
            }
            return null;
        }
        /// <summary>
        /// Looks up the byte at offset 25 for values 1 to 21; other values return null.
        /// </summary>
        private static string GetSocketText(byte a)
        {
            switch (a)
            {
                case 21: return "Socket LGA775";
                case 19: return "Socket mPGA604";
                case 20: return "Socket LGA771";
                case 16: return "Socket 754";
                case 17: return "Socket 940";
                case 18: return "Socket 939";
                case 15: return "Socket 478";
                case 14: return "Socket A (Socket 462)";
                case 12: return "Slot M";
                case 13: return "Socket 423";
                case 11: return "Slot A";
                case 10: return "370-pin socket";
                case 9: return "Slot 2";
                case 8: return "Slot 1";
                case 5: return "Replaceable Piggy";
                case 6: return "None";
                case 7: return "LIF Socket";
                case 3: return "Daughter Board";
                case 4: return "ZIF Socket";
                case 2: return "Unknown";
                case 1: return "Other";
            }

            return null;
        }
        #endregion
        #region Extractor
        /// <summary>
        /// Appends bytes to newValue one at a time, each becoming the char with the same code, so
        /// 0xE9 becomes 'é'. It stops at a zero byte and leaves arrayIndex just past it, at the
        /// start of the next string. Returns false only when the buffer ends before it stops.
        /// </summary>
        private static bool ReadString(ref int arrayIndex, ref byte[] sd, ref string newValue)
        {
            int idx = 0;
            while (arrayIndex < sd.Length)
            {
                // After 64 characters it returns true without looking for the zero, so longer
                // strings are cut to 64 characters.
                if (sd[arrayIndex] == 0 || idx >= 64)
                {
                    arrayIndex++;
                    return true;
                }
                // newValue starts as null in the callers' arrays. Null plus a char yields a
                // one-character string, so a zero-length string leaves the entry null.
                newValue += (char)sd[arrayIndex];
                idx++;
                arrayIndex++;
            }
            // Only reached when the buffer ran out; callers then return without setting their
            // flag.
            return false;
        }
        #region Parsing Module
        #region Extractor string Array into string
        /// <summary>
        /// Extracts Data from string Array and convert it to string.
        /// </summary>
        /// <param name="a">String number (1-based)</param>
        /// <param name="the_Strings">string Array of information</param>
        /// <returns>string</returns>
        private static string GetString(byte a, ref string[] the_Strings)
        {
            // Converts the 1-based number to an index in byte arithmetic. 0 wraps to 255, which is
            // past any array here, so 0 returns null; 2 gives index 1.
            byte index = (byte)(a - 1);
            // Works as an if, because the body returns on the first pass.
            while (index >= (byte)the_Strings.Length)
            {
                return null;
            }

            // Removes surrounding whitespace from the stored string.
            return the_Strings[index].Trim();
        }
        #endregion
        #endregion
        #endregion
        #region Api Module
        /// <summary>
        /// Talks to the driver through DeviceIoControl using the Interop input and output buffers.
        /// Every request writes a command code at input offset 0 and reads a status dword at output
        /// offset 0, and only zero counts as success. Both methods overwrite the same buffers, so
        /// each reads its result out before the next request is sent.
        /// </summary>
        public static class FirmwareTableReader
        {
            /// <summary>
            /// Data capacity of one chunk reply. The output buffer is offered 12 + 1000 bytes; the
            /// extra 12 cover the status, next-position and length dwords.
            /// </summary>
            private const uint ChunkSize = 1000u;

            public static byte[] GetSmbiosTableBytes()
            {
                uint byteLength = 0;

                // The entry point is requested only until one call succeeds; later calls go
                // straight to the table.
                if (!FirmwareTableCache.IsTableLoaded && !LoadEntryPoint())
                    return null;

                // The first request sends byteLength 0. Each reply sets byteLength to the value
                // the next request must send, and zero ends the loop. Any failed chunk makes the
                // whole read return null instead of a partial table.
                byte[] byteBuffer = ReadTableChunk(ref byteLength);
                if (byteBuffer == null)
                    return null;

                while (byteLength != 0)
                {
                    byte[] buffer = ReadTableChunk(ref byteLength);

                    if (buffer == null)
                        return null;

                    // Joins by copying the accumulated bytes and the new chunk into a fresh array.
                    // Chunks of 1000, 1000 and 400 bytes end as one 2400-byte array, with 1000 and
                    // then 2000 bytes copied again along the way.
                    byte[] data = new byte[byteBuffer.Length + buffer.Length];
                    for (int i = 0; i < byteBuffer.Length; i++)
                        data[i] = byteBuffer[i];
                    for (int i = byteBuffer.Length, j = 0; i < data.Length; ++i, ++j)
                        data[i] = buffer[j];
                    byteBuffer = data;
                }
                return byteBuffer;
            }

            /// <summary>
            /// Sends the entry-point command with a 4-byte input. The reply carries the status at
            /// offset 0, the table size at 4 and the raw entry point at 8. The output length
            /// requested is 8 + 32 = 40 bytes, since the struct marshals to 32 bytes.
            /// </summary>
            private static bool LoadEntryPoint()
            {
                uint status = 0;
                uint bytesReturned = 0;
                bool retVal;
                Marshal.WriteInt32(Interop.InputBuffer, 0, (int)EntryPointCommand);

                retVal = Interop.Kernel32.DeviceIoControl(DeviceControl.DeviceHandle, DeviceControl.IoctlAux2, Interop.InputBuffer, 4, Interop.OutputBuffer, (uint)(8 + Marshal.SizeOf(typeof(FirmwareTableCache.RawSmbiosEntryPoint))), ref bytesReturned, IntPtr.Zero);
                if (!retVal)
                    return false;

                // A nonzero status fails without setting IsTableLoaded, so the next
                // GetSmbiosTableBytes call tries again.
                status = (uint)Marshal.ReadInt32(Interop.OutputBuffer, 0);
                if (status != 0)
                    return false;

                FirmwareTableCache.TableSize = (uint)Marshal.ReadInt32(Interop.OutputBuffer, 4);
                var structureOffset = new IntPtr(Interop.OutputBuffer.ToInt64() + 8);
                // Copies the bytes at output offset 8 into the managed struct. IsTableLoaded is
                // set only after both TableSize and EntryPoint are stored.
                FirmwareTableCache.EntryPoint = (FirmwareTableCache.RawSmbiosEntryPoint)Marshal.PtrToStructure(structureOffset, typeof(FirmwareTableCache.RawSmbiosEntryPoint));
                FirmwareTableCache.IsTableLoaded = true;
                return retVal;
            }

            /// <summary>
            /// Sends the chunk command plus the caller's position value, 8 input bytes in all. The
            /// reply holds the status, the next position, the data length and then the data from
            /// offset 12.
            /// </summary>
            private static byte[] ReadTableChunk(ref uint byteLength)
            {
                Marshal.WriteInt32(Interop.InputBuffer, 0, (int)TableChunkCommand);
                Marshal.WriteInt32(Interop.InputBuffer, 4, (int)byteLength);

                uint outputBytes = 0;
                var retVal = Interop.Kernel32.DeviceIoControl(DeviceControl.DeviceHandle, DeviceControl.IoctlAux2, Interop.InputBuffer, 8, Interop.OutputBuffer, 12 + ChunkSize, ref outputBytes, IntPtr.Zero);
                if (!retVal)
                    return null;

                var returnCode = Marshal.ReadInt32(Interop.OutputBuffer, 0);
                if (returnCode != 0)
                    return null;

                // Written back through ref before the data is copied, so the caller's loop sees
                // the new position while the return value carries the chunk.
                byteLength = (uint)Marshal.ReadInt32(Interop.OutputBuffer, 4);
                int length = Marshal.ReadInt32(Interop.OutputBuffer, 8);
                // A zero-length chunk counts as failure, so GetSmbiosTableBytes returns null
                // rather than ending the loop normally.
                if (length == 0)
                    return null;

                var data = new byte[length];
                var dataOffset = new IntPtr(Interop.OutputBuffer.ToInt64() + 12);
                Marshal.Copy(dataOffset, data, 0, length);
                return data;
            }
            /// <summary>
            /// Command codes written at input offset 0, by LoadEntryPoint and ReadTableChunk
            /// respectively.
            /// </summary>
            private static readonly uint EntryPointCommand = 2322871100u;
            private static readonly uint TableChunkCommand = 2319919386u;

            /// <summary>
            /// Process-wide result of the entry-point request. IsTableLoaded gates LoadEntryPoint,
            /// so that request repeats until it first succeeds.
            /// </summary>
            public static class FirmwareTableCache
            {
                public static bool IsTableLoaded = false;
                public static uint TableSize = 0;
                public static RawSmbiosEntryPoint EntryPoint;
                /// <summary>
                /// Field order and sizes follow the 32-byte SMBIOS 2.x entry point. Each field sits
                /// on its natural alignment, so sequential marshalling adds no padding and
                /// Marshal.SizeOf yields 32. Reordering or resizing a field changes both the layout
                /// and the output size that LoadEntryPoint requests.
                /// </summary>
                public struct RawSmbiosEntryPoint
                {
                    private uint Anchor;
                    private byte Checksum;
                    private byte Length;
                    private byte MajorVersion;
                    private byte MinorVersion;
                    private ushort MaxStructureSize;
                    private byte Revision;
                    private byte FormattedArea0;
                    private byte FormattedArea1;
                    private byte FormattedArea2;
                    private byte FormattedArea3;
                    private byte FormattedArea4;
                    private byte IntermediateAnchor0;
                    private byte IntermediateAnchor1;
                    private byte IntermediateAnchor2;
                    private byte IntermediateAnchor3;
                    private byte IntermediateAnchor4;
                    private byte IntermediateChecksum;
                    private ushort TableLength;
                    private uint TableAddress;
                    private ushort StructureCount;
                    private byte BcdRevision;
                    private byte Reserved;
                }
            }
        }
        #endregion
        #region Storage Modules
        /// <summary>
        /// Filled by _get0Info. The feature fields are newline-separated lists and are null when no
        /// bit was set.
        /// </summary>
        public static class BootCapabilities
        {
            public static bool HasBiosFlag;
            public static string BiosVendorText;
            public static string BiosVersionText;
            public static ushort BiosSegment;
            public static string BiosReleaseDateText;
            public static uint BiosSizeBytes;
            public static string SupportedFeatures;
            public static string AdditionalFeatures;
            public static string BootFeatures;
            public static string EmbeddedControllerVersion;
            public static string ExtendedBiosVersion;
        }
        /// <summary>
        /// Filled by _get1Info; IsValid is set only after all strings were read.
        /// </summary>
        public static class SlotInfo
        {
            public static bool IsValid;
            public static string Designation;
            public static string SlotTypeText;
            public static string VersionText;
            public static string SlotUsageText;
            public static string SlotIdentifierText;
            public static string BusAddressText;
            public static string SlotLengthText;
            public static string SlotCharacteristicsText;
        }
        /// <summary>
        /// Filled by _get2Info; the filter there decides which record's values remain.
        /// </summary>
        public static class PortInfo
        {
            public static bool IsPresent;
            public static string PortDesignation;
            public static string InternalConnectorText;
            public static string PortVersionText;
            public static string PortTypeText;
            public static string PortFunctionText;
            public static string PortLocationText;
            /// <summary>
            /// These hold byte 13 and byte 9 of the stored record. Both stay 0 until a record of 13
            /// bytes or more passes the filter, which is what lets the first such record in.
            /// </summary>
            public static byte PortStatusCode;
            public static byte PortTypeCode;
        }
        /// <summary>
        /// Filled by _get3Info; the state and security fields are null for unlisted codes.
        /// </summary>
        public static class ChassisInfo
        {
            public static bool HasChassisInfo;
            public static string ChassisManufacturer;
            public static string ChassisTypeText;
            public static string ChassisLockText;
            public static string ChassisVersionText;
            public static string ChassisSerialText;
            public static string ChassisAssetTagText;
            public static string PowerState;
            public static string ThermalState;
            public static string CoolingState;
            public static string SecurityStatusText;
            public static byte ContainedElementCount;
            public static byte ContainedElementLength;
        }
        /// <summary>
        /// Filled by _get4Info; the speed fields are in MHz and the count fields are decimal
        /// strings.
        /// </summary>
        public static class ProcessorInfo
        {
            public static bool HasProcessorInfo;
            public static string SocketDesignationText;
            public static string ProcessorKindText;
            public static string ProcessorFamilyText;
            public static string ProcessorVersionText;
            public static string ProcessorIdText;
            public static string VoltageText;
            public static string SupportedVoltagesText;
            public static ushort ExternalClockMhz;
            public static ushort MaxSpeedMhz;
            public static ushort CurrentSpeedMhz;
            public static string SocketStatusText;
            public static string StatusText;
            public static string SocketText;
            public static string SerialNumberText;
            public static string AssetTagText;
            public static string PartNumberText;
            public static string CoreCountText;
            public static string CoreEnabledText;
            public static string ThreadCountText;
            public static string CapabilitiesText;
        }
        #endregion
    }
}
