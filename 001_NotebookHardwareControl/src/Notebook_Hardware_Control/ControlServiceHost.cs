/*
 * Holds static state for the hardware control service, shared across the program: three native
 * handles starting at IntPtr.Zero, status and progress counters starting at zero, a worker thread
 * reference, and fixed message strings.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace Notebook_Hardware_Control
{
public class ControlServiceHost  
{
    private const string ServiceName = "Notebook Hardware Control Service";

    internal const string SemaphoreReleaseError = "ERROR -> Service can't release Semaphore Program!";

    public static IntPtr FirstHandle = IntPtr.Zero;
    public static IntPtr SecondHandle = IntPtr.Zero;
    public static IntPtr ThirdHandle = IntPtr.Zero;

    private static uint currentStatus = 0;
    public static uint StatusValue = 0;

    private static uint checkPoint = 0;
    private static uint waitHint = 0;
    internal static Thread workerThread;

}

}
