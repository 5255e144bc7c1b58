namespace Notebook_Hardware_Control
{
    /// <summary>
    /// What the files shared with the program read from its main window (MainForm, garvetra): the
    /// program's directory, which FrameworkInstaller takes; for the service it is its own.
    /// </summary>
    internal class MainForm
    {
        public static string AppDirectory = HardwareControlService.ApplicationPath;
    }
}
