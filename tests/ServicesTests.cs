using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.CSharp;
using Notebook_Hardware_Control;
using Xunit;

namespace Tests
{
	public class ServicesTests
	{
		// A second start as Form1.Main makes it: the instance mutex, then WM_SHOWAPP to every window.
		const string SecondStart = @"
using System;
using System.Runtime.InteropServices;
using Notebook_Hardware_Control;
static class SecondStart
{
	[DllImport(""user32.dll"")]
	static extern bool PostMessage(IntPtr hWnd, uint msg, uint wParam, uint lParam);
	static int Main(string[] args)
	{
		bool createdNew = false;
		AlertHelper.CreateMutex(args[0], ref createdNew);
		if (createdNew)
			return 1;
		return WindowMessages.Register() && PostMessage((IntPtr)0xFFFF, WindowMessages.MessageId, 0xFFFF0000u, 1u) ? 0 : 2;
	}
}";

		internal static string CompileInBin(string name, string source, params string[] references)
		{
			string exe = Path.Combine(NhcmsgTests.Bin, name);
			var options = new CompilerParameters(references) { GenerateExecutable = true, OutputAssembly = exe };
			CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(options, source);
			Assert.False(results.Errors.HasErrors, results.Errors.Count > 0 ? results.Errors[0].ToString() : "");
			File.Copy(Path.Combine(NhcmsgTests.Bin, "tests.dll.config"), exe + ".config", true);
			return exe;
		}

		[Fact]
		public void SecondStartFindsTheFirstAndShowsIt()
		{
			string name = "Tests.SecondStart." + Process.GetCurrentProcess().Id;
			bool createdNew = false;
			AlertHelper.CreateMutex(name, ref createdNew);
			Assert.True(createdNew);
			Assert.True(WindowMessages.Register());
			string exe = CompileInBin("secondstart.exe", SecondStart, Path.Combine(NhcmsgTests.Bin, "garvetra.exe"));
			var window = MessageWindow.Open();
			try
			{
				Assert.Equal(0, NhcmsgTests.RunMono("secondstart.exe", name));
				Message? m = window.WaitFor((int)WindowMessages.MessageId, 10000);
				Assert.True(m.HasValue, "WM_SHOWAPP did not arrive");
				Assert.Equal(0xFFFF0000L, m.Value.WParam.ToInt64() & 0xFFFFFFFFL);
				Assert.Equal(1, m.Value.LParam.ToInt64());
			}
			finally
			{
				window.CloseWindow();
				File.Delete(exe);
				File.Delete(exe + ".config");
			}
		}
	}
}
