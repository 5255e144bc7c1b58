using System;

namespace Notebook_Hardware_Control
{
    /// <summary>
    /// Model specific registers through the driver (DeviceControl). TryGetResult/TryPublish read
    /// and write on the processor the thread runs on; TryCopyState/TryStoreState do it on every
    /// processor in turn, the thread bound to each one.
    /// </summary>
    public static class MsrAccess
    {
        // Mono difference: Environment.ProcessorCount counts the processors that the calling thread
        // may run on, which binding it changes; Windows gives the machine's. It is taken before any binding.
        private static readonly int processorCount = Environment.ProcessorCount;

        public static int ProcessorCount
        {
            get { return processorCount; }
        }

        public static int CoreCount
        {
            get { return processorCount; }
        }

        public static bool TryGetResult(uint msr, ref uint low, ref uint high)
        {
            return DeviceControl.ReadMemoryPair(msr, ref low, ref high, DeviceControl.DeviceHandle);
        }

        public static bool TryPublish(uint msr, uint low, uint high)
        {
            return DeviceControl.WriteMemoryPair(msr, low, high, DeviceControl.DeviceHandle);
        }

        /// <summary>Writes only the bits of the masks; the others keep their value.</summary>
        public static bool TryWriteBits(uint msr, uint low, uint high, uint lowMask, uint highMask)
        {
            uint oldLow = 0, oldHigh = 0;
            if (!TryGetResult(msr, ref oldLow, ref oldHigh))
                return false;
            return TryPublish(msr, (oldLow & ~lowMask) | (low & lowMask), (oldHigh & ~highMask) | (high & highMask));
        }

        /// <summary>Reads the register of every processor; the arrays get one entry each.</summary>
        public static bool TryCopyState(uint msr, ref uint[] low, ref uint[] high)
        {
            int count = ProcessorCount;
            if (low == null || low.Length != count)
                low = new uint[count];
            if (high == null || high.Length != count)
                high = new uint[count];
            for (int i = 0; i < count; i++)
            {
                if (!BindToProcessor(i) || !TryGetResult(msr, ref low[i], ref high[i]))
                {
                    RestoreAffinity();
                    return false;
                }
            }
            RestoreAffinity();
            return true;
        }

        /// <summary>Writes entry i of the arrays to processor i.</summary>
        public static bool TryStoreState(uint msr, uint[] low, uint[] high)
        {
            int count = Math.Min(ProcessorCount, low.Length);
            for (int i = 0; i < count; i++)
            {
                if (!BindToProcessor(i) || !TryPublish(msr, low[i], high[i]))
                {
                    RestoreAffinity();
                    return false;
                }
            }
            RestoreAffinity();
            return true;
        }

        private static bool BindToProcessor(int index)
        {
            return Kernel32.SetThreadAffinityMask(Kernel32.GetCurrentThread(), (UIntPtr)(1UL << index)) != UIntPtr.Zero;
        }

        /// <summary>Lets the thread run on every processor again.</summary>
        public static void RestoreAffinity()
        {
            ulong all = ProcessorCount >= 64 ? ulong.MaxValue : (1UL << ProcessorCount) - 1;
            Kernel32.SetThreadAffinityMask(Kernel32.GetCurrentThread(), (UIntPtr)all);
        }
    }
}
