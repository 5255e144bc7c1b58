namespace Notebook_Hardware_Control
{
    /// <summary>
    /// Checks the CPU temperature against the limits of CPUTemperature/CPUTempClockDown
    /// (ThermalController.ReservedFlagA) and CPUTempShutDown (ReservedFlagB): at the first it
    /// warns once and clocks the CPU down to its lowest state, at the second it shuts down.
    /// </summary>
    public static class CpuTemperatureMonitor
    {
        private static bool alertArmed = true;

        /// <summary>Lets the next pass over the clock-down limit warn again.</summary>
        public static void ArmAlert()
        {
            alertArmed = true;
        }

        public static void MonitorCpuTemperature(int temperature, MainForm form)
        {
            if (temperature >= ThermalController.ReservedFlagB)
            {
                new WarningNotifier().Show("WARNING! -> The CPU temperature reaches " + TrayIconOptions.FormatTemperature(ThermalController.ReservedFlagB), "\nTo avoid CPU overheating Windows ");
                return;
            }
            if (temperature < ThermalController.ReservedFlagA)
            {
                return;
            }
            if (alertArmed)
            {
                alertArmed = false;
                AlertService.ShowBalloon(form.Text, "WARNING! -> CPU temperature equal or higher than " + TrayIconOptions.FormatTemperature(ThermalController.ReservedFlagA), ShellMethods.BalloonIcon.Warning, uint.MaxValue);
            }
            if (CpuControl.Family != 0)
            {
                form.CpuMonitor.Driver.setTargetPerformanceState(CpuControl.MinVoltage, CpuControl.MinMultiplier);
            }
        }
    }
}
