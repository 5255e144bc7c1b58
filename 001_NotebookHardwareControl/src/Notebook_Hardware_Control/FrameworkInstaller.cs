/*
 * Runs two tools from the installed .NET Framework folder, passing each an install or uninstall
 * argument and a path in the application directory. The folder is the InstallRoot registry value
 * plus "v" and the running runtime's major, minor and build numbers. Each tool starts hidden and
 * is awaited. Any non-zero exit code or any exception makes the method return false.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;


namespace Notebook_Hardware_Control
{
	/// <summary>
	/// Uses the .NET Framework tools to install and uninstall
	/// the service executable on the machine.
	/// </summary>
	public class FrameworkInstaller
	{        
		public static bool RunFrameworkSetup(bool install)
		{
			
			try
			{
				
				String NETFXInstallRoot = null;
				String path = null;

				if (install)
				{
					path = "install";
				}
				else
				{
					path = "uninstall";
				}

				// If the key or the InstallRoot value is missing, the resulting null dereference
				// is caught below and the method returns false.
				RegistryKey frameworkKey = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\.NetFramework");
				NETFXInstallRoot = frameworkKey.GetValue("InstallRoot").ToString();

				if (!NETFXInstallRoot.EndsWith(Literals.StringUnpacker.Unpack("", 522170769)))
				{
					NETFXInstallRoot += Literals.StringUnpacker.Unpack("", 837405601);
				}

				NETFXInstallRoot = String.Concat(new object[] { NETFXInstallRoot, "v", Environment.Version.Major, ".", Environment.Version.Minor, ".", Environment.Version.Build });

				//execute .NET Framework tool to register service
				System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo(NETFXInstallRoot + Literals.StringUnpacker.Unpack("", 1517816811), " " + path + " \"" + MainForm.AppDirectory + Literals.StringUnpacker.Unpack("", 796164497));

				info.UseShellExecute = true;
				info.WindowStyle = ProcessWindowStyle.Hidden ;

				System.Diagnostics.Process setup = System.Diagnostics.Process.Start(info);
				setup.WaitForExit();
				if (setup.ExitCode != 0)
				{
					return false;
				}

				// The second tool is skipped only when installing and the checked file is absent;
				// on uninstall it always runs.
				if (File.Exists(MainForm.AppDirectory + Literals.StringUnpacker.Unpack("", 1130447343)) || !install)
				{
					System.Diagnostics.ProcessStartInfo infoo = new System.Diagnostics.ProcessStartInfo(NETFXInstallRoot  + Literals.StringUnpacker.Unpack("", 1476598292),  " " +  path  + " \"" + MainForm.AppDirectory + Literals.StringUnpacker.Unpack("", 1396734939));

					infoo.UseShellExecute = true;
					infoo.WindowStyle = ProcessWindowStyle.Hidden ;

					System.Diagnostics.Process registration = System.Diagnostics.Process.Start(infoo);
					registration.WaitForExit();
					if (registration.ExitCode != 0)
					{
						return false;
					}
				}

				return true ;
			}
			catch
			{
				return false;
			}

		}
	}
}
