// The machine profile of the device stand-in's notebook (stubs/kernel32/device.c): its embedded
// controller's fan method and its display's brightness, as ProfileLoader (ACPI.cs) reads a profile.
public class Stand_in
{
    public class Notebook
    {
        public class Fan
        {
            public static string description = "Fan of the embedded controller";
            public static int icon = 2;
            public static bool default_enable = true;
            public static bool enable = false;
            public static int speed = 0;

            public static bool init()
            {
                return ACPI.METHOD.GetValue("\\_SB_.PCI0.LPCB.EC0_.FANS", ref speed);
            }

            public static bool refresh()
            {
                return ACPI.METHOD.GetValue("\\_SB_.PCI0.LPCB.EC0_.FANS", ref speed);
            }

            public static bool close()
            {
                return true;
            }
        }

        public class LCD
        {
            public static string description = "Display brightness";
            public static int minimum_brightness_level = 0;
            public static int maximum_brightness_level = 100;

            public static bool get_brightness(ref int level)
            {
                return ACPI.METHOD.GetValue("\\_SB_.PCI0.GFX0.LCD0._BQC", ref level);
            }

            public static bool set_brightness(int level)
            {
                return ACPI.METHOD.SetValue("\\_SB_.PCI0.GFX0.LCD0._BCM", level);
            }
        }
    }
}
