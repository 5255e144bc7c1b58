using System.Runtime.InteropServices;

namespace Notebook_Hardware_Control
{
    /// <summary>
    /// The last step of an overheating part: tells why, then shuts Windows down.
    /// </summary>
    public class WarningNotifier
    {
        private const uint EWX_SHUTDOWN = 0x1;
        private const uint EWX_POWEROFF = 0x8;
        private const uint EWX_FORCEIFHUNG = 0x10;
        // SHTDN_REASON_MAJOR_HARDWARE | SHTDN_REASON_MINOR_ENVIRONMENT
        private const uint ShutdownReason = 0x1000C;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ExitWindowsEx(uint uFlags, uint dwReason);

        /// <summary>The reason ends in "... Windows ", which this completes.</summary>
        public void Show(string message, string reason)
        {
            AlertService.ShowBalloon(message, message + reason + "will be shut down.", ShellMethods.BalloonIcon.Error, uint.MaxValue);
            ExitWindowsEx(EWX_SHUTDOWN | EWX_POWEROFF | EWX_FORCEIFHUNG, ShutdownReason);
        }
    }
}
