/*
 * Checks for administrator rights and then either applies saved settings without a window or opens
 * the main form. A non-admin launch hands off to MainForm.RestartElevated and exits. An elevated
 * launch whose first argument contains "start" only applies settings. Any other launch loads the
 * settings file before running MainForm.Instance.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Notebook_Hardware_Control;

namespace TalteTec
{
    static class Program
    {
        /// <summary>
        ///  The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            bool isAdmin = IsAdministrator();

            if(!isAdmin)
            {
                MainForm.RestartElevated("Retrying with admin privilege.");
                return;
            }
            else if (args.Length > 0)
            {
                // This is a case-sensitive substring test, so "start" and "/startup" both take the
                // windowless path.
                if(args[0].IndexOf("start", 0) != -1)
                {
                    ApplyStartupSettings();
                    return;
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm.LoadSettingsFile(MainForm.SettingsFile);
            Application.Run(MainForm.Instance);
        }

        private static bool IsAdministrator()
        {
            bool isAdmin;
            try
            {
                // The policy is set before Thread.CurrentPrincipal is read so that the principal
                // can be cast to WindowsPrincipal.
                AppDomain.CurrentDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);
                var principal = (WindowsPrincipal)Thread.CurrentPrincipal;
                isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                // Any failure during the check counts as elevated, so the program continues
                // instead of relaunching.
                isAdmin = true;
            }
            return isAdmin;
        }

        private static void ApplyStartupSettings()
        {
            string lastSetting = MainForm.LastSetting;
            string defaultSetting = MainForm.DefaultSetting;
            // SettingsFile is applied only when LastSetting or DefaultSetting is non-null, and
            // both branches apply the same file.
            if( lastSetting != null )
            { 
                // The break makes this loop run at most once, so it only acts as an existence
                // check.
                while (File.Exists(MainForm.SettingsFile))
                {
                    MainForm.ApplySettings(MainForm.SettingsFile, null, false);
                    break;
                }
            }
            else if(defaultSetting != null )
            {
                while ( File.Exists(MainForm.SettingsFile) )
                {
                    MainForm.ApplySettings(MainForm.SettingsFile, null, false);
                    break;
                }                
            }
        }
    }
}
