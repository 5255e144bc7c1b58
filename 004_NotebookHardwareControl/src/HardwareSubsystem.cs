namespace Notebook_Hardware_Control
{
    using System;

    /// <summary>
    /// The service's hardware access subsystem: the buffers of the driver's requests (Interop), the
    /// driver (DriverInstaller) and its device (DeviceControl).
    /// </summary>
    public class HardwareSubsystem
    {
        // True once the subsystem is loaded and the driver's device is open.
        private static bool ӹ = false;

        /// <summary>
        /// Loads the subsystem, if available.
        /// </summary>
        public static void Ӱ()
        {
            try
            {
                Interop.Initialize();
                new DriverInstaller();
                ӹ = DeviceControl.DeviceHandle != -1;
            }
            catch
            {
                ӹ = false;
            }
        }

        /// <summary>
        /// The work of the service's 1-second timer: loads the subsystem while it is not available.
        /// </summary>
        public static void Ӳ()
        {
            if (!ӹ)
            {
                Ӱ();
            }
        }

        /// <summary>
        /// Unloads the subsystem, as the program does when it ends.
        /// </summary>
        public static void ӷ()
        {
            Interop.Shutdown();
            MsrAccess.RestoreAffinity();
            ӹ = false;
        }
    }
}
