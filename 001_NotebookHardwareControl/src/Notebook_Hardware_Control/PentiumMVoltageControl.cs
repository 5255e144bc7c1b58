/*
 * Chooses one CPU performance controller for the detected processor family and implements one
 * controller that reads and writes voltage and multiplier codes through model-specific registers.
 * The abstract base keeps no CPU state of its own: its protected properties forward to the static
 * CpuControl fields, so every controller shares one set of values. GetInstance picks a subclass
 * from CpuControl.Family. The subclass constructor reads MSR 0x198 once to fill the current,
 * minimum and maximum codes, the clocks and the name. Afterwards getCurrentPerformanceState
 * refreshes the current codes, and setTargetPerformanceState writes a packed pair to MSR 0x199.
 */
using System;
using Literals;
namespace Notebook_Hardware_Control
{
    public abstract class CpuPerformanceControl
{
	/// <summary>
	/// Cached controller; it is created on the first GetInstance call and returned unchanged
	/// afterwards, even if CpuControl.Family changes later.
	/// </summary>
	private static CpuPerformanceControl _instance;
	
	public abstract void getCurrentPerformanceState();
	
	public abstract void setTargetPerformanceState(byte Voltage, byte Multiplier);
	
	public abstract string convertNumberVoltage(byte number);
	
	public abstract float convertNumberVoltageFloat(byte number);
	
	public abstract string[] VoltageTable
	{
		get;
	}
	
	public abstract void getCurrentPerformanceStateVista();
	
	public abstract void setTargetPerformanceStateVista(byte[] Voltage, byte[] Multiplier);
	
	// The CPU state of CpuControl under the names ProcessorVoltageControl reads as base.X.
	protected byte CurrentVoltage { get { return CpuControl.CurrentVoltage; } set { CpuControl.CurrentVoltage = value; } }
	protected byte CurrentMultiplier { get { return CpuControl.CurrentMultiplier; } set { CpuControl.CurrentMultiplier = value; } }
	protected byte MinMultiplier { get { return CpuControl.MinMultiplier; } set { CpuControl.MinMultiplier = value; } }
	protected byte MaxMultiplier { get { return CpuControl.MaxMultiplier; } set { CpuControl.MaxMultiplier = value; } }
	protected byte MinVoltage { get { return CpuControl.MinVoltage; } set { CpuControl.MinVoltage = value; } }
	protected byte MaxVoltage { get { return CpuControl.MaxVoltage; } set { CpuControl.MaxVoltage = value; } }
	protected uint BaseFrequency { get { return CpuControl.BaseFrequency; } set { CpuControl.BaseFrequency = value; } }
	protected uint BusClock { get { return CpuControl.BusClock; } set { CpuControl.BusClock = value; } }
	protected uint FsbClock { get { return CpuControl.FsbClock; } set { CpuControl.FsbClock = value; } }
	protected uint MaxFrequency { get { return CpuControl.MaxFrequency; } }
	protected string ProcessorName { get { return CpuControl.ProcessorName; } set { CpuControl.ProcessorName = value; } }
	protected CpuControl.CpuFamily Family { get { return CpuControl.Family; } }
	protected SystemInfo.CpuId Cpu { get { return SystemInfo.HardwareInfo; } }
	protected byte[] CoreVoltages { get { return CpuControl.CoreVoltages; } }
	protected byte[] CoreMultipliers { get { return CpuControl.CoreMultipliers; } }
	/// <summary>
	/// These return a reference to the CpuControl array field itself, so a subclass can replace the
	/// whole array and not only its elements.
	/// </summary>
	protected ref uint[] _registerLow { get { return ref CpuControl.RegisterLow; } }
	protected ref uint[] _registerHigh { get { return ref CpuControl.RegisterHigh; } }
	protected void InitializeStates() { CpuControl.InitializeStates(); }
	
	/// <summary>
	/// Each family maps to exactly one subclass. Any family not listed throws
	/// NotSupportedException, and no instance is cached, so the next call tries again.
	/// </summary>
	public static CpuPerformanceControl GetInstance()
	{
		if (null == _instance)
		{
			switch (CpuControl.Family)
			{
			case CpuControl.CpuFamily.CoreDuo:
			case CpuControl.CpuFamily.Core2:
				_instance = new ProcessorVoltageControl();
				break;
			case CpuControl.CpuFamily.Banias:
			case CpuControl.CpuFamily.Dothan:
			case CpuControl.CpuFamily.Sonoma:
				_instance = new PentiumMVoltageControl();
				break;
			case CpuControl.CpuFamily.Pentium4:
				_instance = new IntelCpuVoltageControl();
				break;
			case CpuControl.CpuFamily.MobilePentium4:
				_instance = new Pentium4VoltageControl();
				break;
			default:
				throw new System.NotSupportedException();
			}
		}
		return _instance;
	}
}

internal sealed class PentiumMVoltageControl : CpuPerformanceControl
{
	#region Konstanten
	private const string BaniasName = "Intel Pentium M Banias";
	private const string DothanName = "Intel Pentium M Dothan";
	private const string SonomaName = "Intel Pentium M Sonoma";
	#endregion
	
	#region Felder
	/// <summary>
	/// Captured once per instance and used only to report MSR failures and call Shutdown.
	/// </summary>
	private MainForm _application = MainForm.Instance;
	// Die Tabelle
	private string[] _voltageTable = new string[] { "0.700V", "0.716V", "0.732V", "0.748V", "0.764V", "0.780V", "0.796V", "0.812V", "0.828V", "0.844V", "0.860V", "0.876V", "0.892V", "0.908V", "0.924V", "0.940V", "0.956V", "0.972V", "0.988V", "1.004V", "1.020V", "1.036V", "1.052V", "1.068V", "1.084V", "1.100V", "1.116V", "1.132V", "1.148V", "1.164V", "1.180V", "1.196V", "1.212V", "1.228V", "1.244V", "1.260V", "1.276V", "1.292V", "1.308V", "1.324V", "1.340V", "1.356V", "1.372V", "1.388V", "1.404V", "1.420V", "1.436V", "1.452V", "1.468V", "1.484V", "1.500V", "1.516V", "1.532V", "1.548V", "1.564V", "1.580V", "1.596V", "1.612V", "1.628V", "1.644V", "1.660V", "1.676V", "1.692V", "1.708V" };
	
	// Parallele Tabelle, float-Version
	private float[] _voltageTableFloat = new float[] { 0.7f, 0.716f, 0.732f, 0.748f, 0.764f, 0.780f, 0.796f, 0.812f, 0.828f, 0.844f, 0.860f, 0.876f, 0.892f, 0.908f, 0.924f, 0.940f, 0.956f, 0.972f, 0.988f, 1.004f, 1.020f, 1.036f, 1.052f, 1.068f, 1.084f, 1.100f, 1.116f, 1.132f, 1.148f, 1.164f, 1.180f, 1.196f, 1.212f, 1.228f, 1.244f, 1.260f, 1.276f, 1.292f, 1.308f, 1.324f, 1.340f, 1.356f, 1.372f, 1.388f, 1.404f, 1.420f, 1.436f, 1.452f, 1.468f, 1.484f, 1.500f, 1.516f, 1.532f, 1.548f, 1.564f, 1.580f, 1.596f, 1.612f, 1.628f, 1.644f, 1.660f, 1.676f, 1.692f, 1.708f };
	#endregion
	
	/// <summary>
	/// Index n of the returned array is the text of 0.700 + 0.016·n volts, across 64 entries: for
	/// example, 5 gives "0.780V" and 63 gives "1.708V".
	/// </summary>
	public override string[] VoltageTable
	{
		get
		{ return _voltageTable; }
	}
	
	public PentiumMVoltageControl()
	{
		// Both registers start at zero and are filled by reference from the read of MSR 0x198.
		uint eax = 0, edx = 0;
		if (!MsrAccess.TryGetResult(0x198, ref eax, ref edx))
		{
			_application.ShowError(string.Intern(StringUnpacker.Unpack("", 357198764)));
			_application.Shutdown();
		}
		// The low byte of eax holds the current voltage code and the next byte holds the current
		// multiplier, so eax 0x0C14 gives voltage 20 and multiplier 12.
		CpuControl.CurrentVoltage = (byte) eax;
		CpuControl.CurrentMultiplier = (byte) (eax >> 8);
		// Each byte of edx holds one limit. For example, edx 0x06140C29 gives min multiplier 6,
		// min voltage 20, max multiplier 12 and max voltage 41.
		CpuControl.MinMultiplier = (byte) (edx >> 24);
		CpuControl.MaxMultiplier = (byte) (edx >> 8);
		CpuControl.MinVoltage = (byte) (edx >> 16);
		CpuControl.MaxVoltage = (byte) edx;
		// Runs after all six codes are stored, so it sees the values just read.
		CpuControl.InitializeStates();
		
		switch (CpuControl.Family)
		{
		case CpuControl.CpuFamily.Banias:
		case CpuControl.CpuFamily.Dothan:
			CpuControl.BaseFrequency = 600;
			CpuControl.BusClock = 100;
			CpuControl.FsbClock = 400;
			break;
		case CpuControl.CpuFamily.Sonoma:
			// The maximum voltage code decides the clock set: with the 41 from the example above,
			// 41 ≥ 35 selects 800/133/533, while 34 would select 600/100/400.
			if (CpuControl.MaxVoltage >= 35)
			{
				CpuControl.BaseFrequency = 800;
				CpuControl.BusClock = 133;
				CpuControl.FsbClock = 533;
			}
			else
			{
				CpuControl.BaseFrequency = 600;
				CpuControl.BusClock = 100;
				CpuControl.FsbClock = 400;
			}
			break;
		}
		
		switch (CpuControl.Family)
		{
		case CpuControl.CpuFamily.Banias:
			CpuControl.ProcessorName = BaniasName;
			break;
		case CpuControl.CpuFamily.Dothan:
			CpuControl.ProcessorName = DothanName;
			break;
		case CpuControl.CpuFamily.Sonoma:
			CpuControl.ProcessorName = SonomaName;
			break;
		}
		// Runs after the clock fields are set and appends a line to the family name, giving
		// "<name>\n<MaxFrequency>MHz (<FsbClock>MHz FSB)".
		CpuControl.ProcessorName = string.Concat(CpuControl.ProcessorName, "\n", CpuControl.MaxFrequency, "MHz (", CpuControl.FsbClock, "MHz FSB)");
	}
	
	/// <summary>
	/// Updates only the current voltage and multiplier, using the same byte layout as the
	/// constructor; the limits and clocks stay unchanged.
	/// </summary>
	public override void getCurrentPerformanceState()
	{
		uint eax = 0, edx = 0;
		if (!MsrAccess.TryGetResult(0x198, ref eax, ref edx))
		{
			_application.ShowError(string.Intern("Read MSR 0x198 "));
			_application.Shutdown();
		}
		CpuControl.CurrentVoltage = (byte) eax;
		CpuControl.CurrentMultiplier = (byte) (eax >> 8);
	}
	
	public override void setTargetPerformanceState(byte Voltage, byte Multiplier)
	{
		// Packs the pair the same way it is read: voltage 20 and multiplier 12 give 20 | 3072 =
		// 3092.
		uint fValue = (uint) Voltage | ((uint) Multiplier << 8);
		
		// Passed as the high half of the write, so the upper 32 bits of MSR 0x199 are written as
		// zero.
		uint FID = 0;
		
		if (!MsrAccess.TryPublish(0x199, fValue, FID))
		{
			_application.ShowError(string.Intern("Write MSR 0x199 "));
			_application.Shutdown();
		}
	}
	
	public override string convertNumberVoltage(byte number)
	{
		// Codes past the table return the last entry: 200 gives "1.708V".
		if (number >= this._voltageTable.Length)
			return this._voltageTable[this.VoltageTable.Length - 1];
		return this._voltageTable[number];
	}
	
	public override float convertNumberVoltageFloat(byte number)
	{
		// Codes from 63 upward return the last float entry, 1.708.
		if (number >= this._voltageTableFloat.Length - 1)
		{
			return this._voltageTableFloat[this._voltageTableFloat.Length - 1];
		}
		return this._voltageTableFloat[number];
	}
	
	/// <summary>
	/// Fills only slot 0 of the per-core arrays, with the refreshed shared current values.
	/// </summary>
	public override void getCurrentPerformanceStateVista()
	{
		getCurrentPerformanceState();
		CpuControl.CoreVoltages[0] = CpuControl.CurrentVoltage;
		CpuControl.CoreMultipliers[0] = CpuControl.CurrentMultiplier;
	}
	
	/// <summary>
	/// Uses only element 0 of each array; an empty array throws IndexOutOfRangeException before any
	/// write.
	/// </summary>
	public override void setTargetPerformanceStateVista(byte[] Voltage, byte[] Multiplier)
	{
		setTargetPerformanceState(Voltage[0], Multiplier[0]);
	}
}
}
