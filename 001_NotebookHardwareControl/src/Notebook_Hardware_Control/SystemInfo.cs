using System;
using System.Text;

namespace Notebook_Hardware_Control
{
    /// <summary>
    /// The processor as CPUID tells it, read through the driver. RegisterAccessor runs one CPUID
    /// leaf; HardwareInfo holds what Read() decodes from leaves 0, 1, 4 and 0x80000001-4.
    /// </summary>
    public static class SystemInfo
    {
        public class CpuId
        {
            /// <summary>1: GenuineIntel, 2: AuthenticAMD, 0: other.</summary>
            public uint VendorId;
            public uint Family;
            public uint Model;
            public uint Stepping;
            public int Cores = 1;
            public bool HyperThreading;
            public bool Em64t;
            /// <summary>Enhanced SpeedStep (leaf 1, ECX bit 7).</summary>
            public bool Eist;
            public string BrandString = "";
        }

        public class CpuIdRegisters
        {
            public uint RegisterValue;
            public uint Ebx;
            public uint Ecx;
            public uint Edx;

            /// <summary>Runs CPUID with EAX = leaf; false when the driver does not answer.</summary>
            public bool WriteRegister(uint leaf)
            {
                RegisterValue = 0;
                Ebx = 0;
                Ecx = 0;
                Edx = 0;
                return DeviceControl.ReadCpuId(leaf, ref RegisterValue, ref Ebx, ref Ecx, ref Edx, DeviceControl.DeviceHandle);
            }
        }

        public static CpuId HardwareInfo = new CpuId();
        public static CpuIdRegisters RegisterAccessor = new CpuIdRegisters();

        public static void Read()
        {
            CpuId cpu = new CpuId();
            CpuIdRegisters r = RegisterAccessor;
            if (!r.WriteRegister(0))
            {
                HardwareInfo = cpu;
                return;
            }
            uint maxLeaf = r.RegisterValue;
            string vendor = Text(r.Ebx) + Text(r.Edx) + Text(r.Ecx);
            if (vendor == "GenuineIntel")
                cpu.VendorId = 1;
            else if (vendor == "AuthenticAMD")
                cpu.VendorId = 2;
            if (maxLeaf >= 1 && r.WriteRegister(1))
            {
                uint eax = r.RegisterValue;
                cpu.Stepping = eax & 0xF;
                cpu.Model = (eax >> 4) & 0xF;
                cpu.Family = (eax >> 8) & 0xF;
                if (cpu.Family == 0xF)
                    cpu.Family += (eax >> 20) & 0xFF;
                if (cpu.Family == 6 || cpu.Family >= 0xF)
                    cpu.Model += ((eax >> 16) & 0xF) << 4;
                cpu.Eist = (r.Ecx & 0x80) != 0;
                cpu.HyperThreading = (r.Edx & 0x10000000) != 0;
                // Software controlled clock modulation, MSR 0x19A (EDX bit 22, ACPI)
                PerfStateHelper.ServiceEnabled = (r.Edx & 0x400000) != 0;
            }
            if (maxLeaf >= 4 && r.WriteRegister(4))
                cpu.Cores = (int)(r.RegisterValue >> 26) + 1;
            if (r.WriteRegister(0x80000000) && r.RegisterValue >= 0x80000004)
            {
                if (r.WriteRegister(0x80000001))
                    cpu.Em64t = (r.Edx & 0x20000000) != 0;
                StringBuilder brand = new StringBuilder();
                for (uint leaf = 0x80000002; leaf <= 0x80000004; leaf++)
                {
                    r.WriteRegister(leaf);
                    brand.Append(Text(r.RegisterValue)).Append(Text(r.Ebx)).Append(Text(r.Ecx)).Append(Text(r.Edx));
                }
                cpu.BrandString = brand.ToString().TrimEnd('\0').Trim();
            }
            HardwareInfo = cpu;
        }

        private static string Text(uint register)
        {
            return Encoding.ASCII.GetString(BitConverter.GetBytes(register));
        }
    }
}
