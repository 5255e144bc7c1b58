/*
 * Lists service states with explicit values; Stopped and Failed are negative.
 */
namespace Notebook_Hardware_Control
{
    public enum ServiceState
    {
        Idle = 0,
        Active = 8,
        Paused = 2,
        Started = 1,
        Stopped = -1,
        Failed = -2
    }
}
