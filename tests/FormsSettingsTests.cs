using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Notebook_Hardware_Control;
using Xunit;

namespace Tests
{
	// The settings forms on the settings file: TrayIconOptions, Options3Ddetection.
	public class FormsSettingsTests
	{
		static void LoadSettings() => SettingsStore.Load(Path.Combine(Path.GetTempPath(), "forms-settings-" + Guid.NewGuid() + ".xml"), 0);

		[Fact]
		public void TrayIconOptionsTemperatureUnitFollowsSetting()
		{
			LoadSettings();
			SettingsStore.SetBool("UserInterface", "Fahrenheit", true);
			using (var form = new TrayIconOptions())
			{
				form.Show();
				Assert.Equal("122°F", TrayIconOptions.FormatTemperature(50));
				Assert.Equal(51, TrayIconOptions.FromDisplayUnit(TrayIconOptions.ToDisplayUnit(51)));
				form.Controls.OfType<GroupBox>().SelectMany(g => g.Controls.OfType<RadioButton>()).First(r => r.Text == "°C").Checked = true;
				// closed as a user closes it: an open form's flag would stay set for the tests after
				form.Close();
			}
			Assert.False(TrayIconOptions.useFahrenheit);
			Assert.False(SettingsStore.GetBool("UserInterface", "Fahrenheit", true));
			Assert.Equal("50°C", TrayIconOptions.FormatTemperature(50));
		}

		// An emptied (hidden) section or element name makes no step: the value sits in the node above it,
		// and removing by an emptied name never removes the profile node or the section.
		[Fact]
		public void EmptiedNamesMakeNoStepInTheSettingsFile()
		{
			string file = Path.Combine(Path.GetTempPath(), "forms-settings-" + Guid.NewGuid() + ".xml");
			SettingsStore.Load(file, 0);
			SettingsStore.SetString("", "Name0", "Default Profile");
			SettingsStore.SetString("Battery", "", "7");
			SettingsStore.SetString("", "ProcessorPolicy", "", "", "Level", "2");
			Assert.Contains("<settings><Name0 value=\"Default Profile\" /><Battery value=\"7\" /><ProcessorPolicy><Level value=\"2\" />", File.ReadAllText(file).Replace("\r", "").Replace("\n", "").Replace("  ", ""));
			Assert.Equal("2", SettingsStore.GetString("ProcessorPolicy", "Level", null));
			SettingsStore.RemoveKey("");
			SettingsStore.RemoveSubKey("Battery", "", false);
			Assert.Equal("Default Profile", SettingsStore.GetString("", "Name0", null));
			Assert.Equal("7", SettingsStore.GetString("Battery", "", null));
			SettingsStore.RemoveSubKey("", "Name0", false);
			Assert.Null(SettingsStore.GetString("", "Name0", null));
		}

		// The process filter written by RefreshProcessList(true) is what LoadSettings reads back.
		[Fact]
		public void ProcessFilterIsSavedAndLoaded()
		{
			LoadSettings();
			Options3Ddetection.processNames.Clear(); Options3Ddetection.processDescriptions.Clear();
			Options3Ddetection.processCompanies.Clear(); Options3Ddetection.processFilePaths.Clear();
			using (var form = new Options3Ddetection())
			{
				Options3Ddetection.processNames.Add("game.exe");
				Options3Ddetection.processDescriptions.Add("Game");
				Options3Ddetection.processCompanies.Add("Maker");
				Options3Ddetection.processFilePaths.Add("/opt/game.exe");
				form.RefreshProcessList(true);
			}
			Options3Ddetection.processNames.Clear();
			Options3Ddetection.LoadSettings();
			Assert.True(Options3Ddetection.processListChanged);
			Assert.Equal(new[] { "game.exe" }, Options3Ddetection.processNames);
			Assert.Equal(new[] { "/opt/game.exe" }, Options3Ddetection.processFilePaths);
		}
	}
}
