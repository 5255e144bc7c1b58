/*
 * Measures CPU load as the share of non-idle time between two readings of the system's idle,
 * kernel and user time counters. CpuLoadMonitor.GetInstance builds one shared monitor on its first
 * call, choosing CpuLoadByTimes (GetSystemTimes) or CpuLoadByNtQuery (NtQuerySystemInformation) by
 * Windows version, and returns that same object afterwards. Each monitor takes a baseline reading
 * in its constructor. The parameterless getCpuLoad measures from that baseline and moves it
 * forward, while getCpuLoad(int) takes two fresh readings around a sleep and leaves the baseline
 * alone. Both overloads store the last deltas and load, which the properties return.
 */
using System;
using System.Runtime.InteropServices;

namespace Notebook_Hardware_Control
{
    /// <summary>
    ///     CpuLoadMonitor is the abstract base class
    ///     extend CpuLoadMonitor for any particular get method
    /// </summary>
    public abstract class CpuLoadMonitor
    {
        #region static function to instantiate the class

        /// <summary>
        /// Created once by GetInstance and never replaced, so the implementation chosen on the
        /// first call stays in use from then on.
        /// </summary>
        private static CpuLoadMonitor instance;

        /// <summary>
        /// valid is written only when the instance is created; later calls leave the caller's
        /// variable as it was, so CpuLoadValid is the way to check a monitor obtained later.
        /// </summary>
        public static CpuLoadMonitor GetInstance(ref bool valid)
        {
            if (instance == null)
            {
                bool useSystemTimes = false;
                // GetSystemTimes is chosen for any version after XP, and for XP only when a
                // service pack is reported. Plain XP and anything older uses
                // NtQuerySystemInformation.
                if (OsDetector.IsAtLeast(OsDetector.WindowsVersion.WindowsXp))
                {
                    if (OsDetector.CurrentOsVersion == OsDetector.WindowsVersion.WindowsXp)
                    {
                        if (System.Environment.OSVersion.ServicePack != "")
                        {
                            useSystemTimes = true;
                        }
                    }
                    else
                    {
                        useSystemTimes = true;
                    }
                }

                if (useSystemTimes)
                {
                    instance = new CpuLoadByTimes(ref valid);
                }
                else
                {
                    instance = new CpuLoadByNtQuery(ref valid);
                }
            }

            return instance;
        }
        #endregion

        /// <summary>
        ///     Get the current CPU load in percent from the oldest CPU load data
        ///     obtained and calculate the percentage of working to sleeping time
        /// </summary>
        public abstract byte getCpuLoad();

        /// <summary>
        ///		Same as above just query over a specified sample period  .. 
        /// </summary>
        /// <param name="SampleTime">Sample time in milliseconds</param>
        public abstract byte getCpuLoad(int SampleTime);

        #region Properties
        public abstract bool CpuLoadValid { get; }

        public abstract byte Current_CPU_load { get; }

        /// <summary>
        /// The three time properties return the deltas of the latest sample from either getCpuLoad
        /// overload, not running totals.
        /// </summary>
        public abstract ulong CurrentIdleTime { get; }

        public abstract ulong CurrentKernelTime { get; }

        public abstract ulong CurrentUserTime { get; }
        #endregion
    }

    /// <summary>
    ///     CpuLoadByNtQuery contain 2 methods to compute the cpu load in percentage
    ///     QueryProcessorTimes uses the 'NtQuerySystemInformation' API, this method is the same
    ///     used for the windows xp CPU activity monitor or taskManager
    /// </summary>
    internal sealed class CpuLoadByNtQuery : CpuLoadMonitor
    {
        private const int SystemProcessorPerformanceInformation = 8;

        /// <summary>
        /// The _last fields hold the baseline for the parameterless getCpuLoad. The delta fields
        /// and _load hold the result of whichever overload ran last.
        /// </summary>
        private bool _valid;
        private byte _load;
        private ulong _idleDelta;
        private ulong _kernelDelta;
        private ulong _userDelta;
        private ulong _lastIdle;
        private ulong _lastKernel;
        private ulong _lastUser;

        #region Methods

        /// <param name="valid"></param>
        public CpuLoadByNtQuery(ref bool valid)
        {
            // _info and _infoSize must be set before the first query because QueryProcessorTimes
            // passes them straight to the native call. Any exception while sizing or querying
            // marks the monitor invalid instead of leaving the constructor.
            _info = default(Interop.NativeQuery.ProcessorPerfInfo);
            try
            {
                _infoSize = (uint)Marshal.SizeOf(_info);

                // This reading is the baseline, so the first parameterless getCpuLoad measures the
                // time since construction.
                if (QueryProcessorTimes(ref _lastIdle, ref _lastKernel, ref _lastUser))
                    _valid = true;
                else
                    _valid = false;
            }
            catch
            {
                _valid = false;
            }
            valid = CpuLoadValid;
        }

        #endregion

        #region NtQuerySystemInformation method implementation
        /// <summary>
        /// A single buffer the size of one ProcessorPerfInfo, overwritten by every query.
        /// </summary>
        private Interop.NativeQuery.ProcessorPerfInfo _info;
        private uint _infoSize;

        private bool QueryProcessorTimes(ref ulong _idleTime, ref ulong _kernelTime, ref ulong _userTime)
        {
            uint _returnLength = 0;
            int _status;

            _status = Interop.NativeQuery.NtQuerySystemInformation(
                  SystemProcessorPerformanceInformation,
                  ref _info,
                  _infoSize,
                  ref _returnLength
                 );

            // Any nonzero status counts as failure and leaves the three output values untouched.
            if (_status != 0)
            {
                return false;
            }
            _idleTime = _info.IdleTime;
            _kernelTime = _info.KernelTime;
            _userTime = _info.UserTime;
            return true;
        }

        public override byte getCpuLoad(int SampleTime)
        {
            ulong _idleTime1 = 0;
            ulong _kernelTime1 = 0;
            ulong _userTime1 = 0;
            ulong _idleTime2 = 0;
            ulong _kernelTime2 = 0;
            ulong _userTime2 = 0;
            ulong _tsys;

            // Return values are not checked, so a failed query leaves its three outputs at zero.
            QueryProcessorTimes(ref _idleTime1, ref _kernelTime1, ref _userTime1);
            // Blocks the calling thread for SampleTime milliseconds. The _last baseline is not
            // touched, so this overload does not shift the interval measured by the parameterless
            // one.
            System.Threading.Thread.Sleep(SampleTime);
            QueryProcessorTimes(ref _idleTime2, ref _kernelTime2, ref _userTime2);

            _idleDelta = _idleTime2 - _idleTime1;
            _kernelDelta = _kernelTime2 - _kernelTime1;
            _userDelta = _userTime2 - _userTime1;

            // The formula treats idle time as contained in kernel time. Kernel delta 600, user
            // delta 400 and idle delta 700 give tsys 1000 and (1000 - 700) * 100 / 1000 = 30
            // percent. A zero total yields 0 instead of a division by zero.
            _tsys = _kernelDelta + _userDelta;
            if (_tsys != 0)
                _load = (byte)((_tsys - _idleDelta) * 100 / _tsys);
            else
                _load = 0;

            return _load;
        }

        #endregion

        //This is the most important method, must code a low latency access
        #region getCpuLoad()
        public override byte getCpuLoad()
        {
            ulong _idleTime = 0;
            ulong _kernelTime = 0;
            ulong _userTime = 0;
            ulong _tsys;

            QueryProcessorTimes(ref _idleTime, ref _kernelTime, ref _userTime);

            // Deltas run from the previous call, or from construction on the first call. The
            // baseline then moves to this reading, so the interval is whatever time passed between
            // calls.
            _idleDelta = _idleTime - _lastIdle;
            _kernelDelta = _kernelTime - _lastKernel;
            _userDelta = _userTime - _lastUser;

            _lastIdle = _idleTime;
            _lastKernel = _kernelTime;
            _lastUser = _userTime;

            _tsys = _kernelDelta + _userDelta;
            // Same busy-over-total formula and zero guard as the sampled overload.
            if (_tsys != 0)
                _load = (byte)((_tsys - _idleDelta) * 100 / _tsys);
            else
                _load = 0;

            return _load;
        }
        #endregion

        #region Properties
        public override bool CpuLoadValid
        {
            get { return _valid; }
        }

        public override byte Current_CPU_load
        {
            get { return _load; }
        }

        public override ulong CurrentIdleTime
        {
            get { return _idleDelta; }
        }

        public override ulong CurrentKernelTime
        {
            get { return _kernelDelta; }
        }
        public override ulong CurrentUserTime
        {
            get { return _userDelta; }
        }
        #endregion
    }

    /// <summary>
    ///		Computes the CPU load (in percentage) with the 'GetSystemTimes' API
    /// </summary>
    internal sealed class CpuLoadByTimes : CpuLoadMonitor
    {
        #region method contain the 'GetSystemTimes' API

        private bool _valid;
        private byte _load;
        private ulong _idleDelta;
        private ulong _kernelDelta;
        private ulong _userDelta;
        private ulong _lastIdle;
        private ulong _lastKernel;
        private ulong _lastUser;
        public CpuLoadByTimes(ref bool valid)
        {
            try
            {
                // Reads the baseline for the parameterless getCpuLoad; a false return or an
                // exception leaves the monitor invalid.
                if (Interop.Kernel32.GetSystemTimes(ref _lastIdle, ref _lastKernel, ref _lastUser))
                    _valid = true;
                else
                    _valid = false;
            }
            catch
            {
                _valid = false;
            }
            valid = CpuLoadValid;
        }

        public override byte getCpuLoad(int SampleTime)
        {
            ulong _idleTime1 = 0;
            ulong _kernelTime1 = 0;
            ulong _userTime1 = 0;
            ulong _idleTime2 = 0;
            ulong _kernelTime2 = 0;
            ulong _userTime2 = 0;
            ulong _tsys;

            // The Boolean result is ignored here, unlike in the constructor.
            Interop.Kernel32.GetSystemTimes(ref _idleTime1,
                                            ref _kernelTime1,
                                            ref _userTime1);

            // Sleeps between the two readings without moving the _last baseline.
            System.Threading.Thread.Sleep(SampleTime);

            Interop.Kernel32.GetSystemTimes(ref _idleTime2,
                                            ref _kernelTime2,
                                            ref _userTime2);

            _idleDelta = _idleTime2 - _idleTime1;
            _kernelDelta = _kernelTime2 - _kernelTime1;
            _userDelta = _userTime2 - _userTime1;

            _tsys = _kernelDelta + _userDelta;

            if (_tsys != 0)
                _load = (byte)((_tsys - _idleDelta) * 100 / _tsys);
            else
                _load = 0;

            return _load;
        }
        #endregion

        //This is the most important method, must code a low latency access
        #region getCpuLoad()
        public override byte getCpuLoad()
        {
            ulong _idleTime = 0;
            ulong _kernelTime = 0;
            ulong _userTime = 0;
            ulong _tsys;

            Interop.Kernel32.GetSystemTimes(ref _idleTime,
                                            ref _kernelTime,
                                            ref _userTime);

            // Measured from the previous call or from construction, after which the baseline moves
            // to this reading.
            _idleDelta = _idleTime - _lastIdle;
            _kernelDelta = _kernelTime - _lastKernel;
            _userDelta = _userTime - _lastUser;

            _lastIdle = _idleTime;
            _lastKernel = _kernelTime;
            _lastUser = _userTime;

            // Same formula as CpuLoadByNtQuery, with 0 returned when no kernel or user time has
            // elapsed.
            _tsys = _kernelDelta + _userDelta;

            if (_tsys != 0)
                _load = (byte)((_tsys - _idleDelta) * 100 / _tsys);
            else
                _load = 0;

            return _load;
        }
        #endregion

        #region CpuLongPeriod Properties
        public override bool CpuLoadValid
        {
            get
            {
                return _valid;
            }
        }

        public override byte Current_CPU_load
        {
            get
            {
                return _load;
            }
        }

        /// <summary>
        /// Returns the idle delta of the latest sample, not the cumulative counter.
        /// </summary>
        public override ulong CurrentIdleTime
        {
            get
            {
                return _idleDelta;
            }
        }

        public override ulong CurrentKernelTime
        {
            get
            {
                return _kernelDelta;
            }
        }
        public override ulong CurrentUserTime
        {
            get
            {
                return _userDelta;
            }
        }
        #endregion
    }
}
