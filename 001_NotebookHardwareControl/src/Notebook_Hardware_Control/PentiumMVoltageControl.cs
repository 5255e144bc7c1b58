using System;
using Literals;
namespace Notebook_Hardware_Control
{
    public abstract class CpuPerformanceControl
{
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
	
	// The CPU state of ᆭ under the names ProcessorVoltageControl reads as base.X.
	protected byte CurrentVoltage { get { return ᆭ.ᆽ; } set { ᆭ.ᆽ = value; } }
	protected byte CurrentMultiplier { get { return ᆭ.ᆾ; } set { ᆭ.ᆾ = value; } }
	protected byte MinMultiplier { get { return ᆭ.ᆹ; } set { ᆭ.ᆹ = value; } }
	protected byte MaxMultiplier { get { return ᆭ.ᆺ; } set { ᆭ.ᆺ = value; } }
	protected byte MinVoltage { get { return ᆭ.ᆻ; } set { ᆭ.ᆻ = value; } }
	protected byte MaxVoltage { get { return ᆭ.ᆼ; } set { ᆭ.ᆼ = value; } }
	protected uint BaseFrequency { get { return ᆭ.ᇅ; } set { ᆭ.ᇅ = value; } }
	protected uint BusClock { get { return ᆭ.ᇆ; } set { ᆭ.ᇆ = value; } }
	protected uint FsbClock { get { return ᆭ.ᇇ; } set { ᆭ.ᇇ = value; } }
	protected uint MaxFrequency { get { return ᆭ.ᆱ; } }
	protected string ProcessorName { get { return ᆭ.ᆳ; } set { ᆭ.ᆳ = value; } }
	protected ᆭ.ᇠ Family { get { return ᆭ.ᇌ; } }
	protected SystemInfo.CpuId Cpu { get { return SystemInfo.HardwareInfo; } }
	protected byte[] CoreVoltages { get { return ᆭ.ᆿ; } }
	protected byte[] CoreMultipliers { get { return ᆭ.ᇀ; } }
	protected ref uint[] _registerLow { get { return ref ᆭ.ᇁ; } }
	protected ref uint[] _registerHigh { get { return ref ᆭ.ᇂ; } }
	protected void InitializeStates() { ᆭ._ᇓ(); }
	
	public static CpuPerformanceControl GetInstance()
	{
		if (null == _instance)
		{
			switch (ᆭ.ᇌ)
			{
			case ᆭ.ᇠ.ᇤ:
			case ᆭ.ᇠ.ᇥ:
				_instance = new ProcessorVoltageControl();
				break;
			case ᆭ.ᇠ.ᇡ:
			case ᆭ.ᇠ.ᇢ:
			case ᆭ.ᇠ.ᇣ:
				_instance = new PentiumMVoltageControl();
				break;
			case ᆭ.ᇠ.ᇦ:
				_instance = new IntelCpuVoltageControl();
				break;
			case ᆭ.ᇠ.ᇧ:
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
	private Ӗ _application = Ӗ.Instance;
	// Die Tabelle
	private string[] _voltageTable = new string[] { "0.700V", "0.716V", "0.732V", "0.748V", "0.764V", "0.780V", "0.796V", "0.812V", "0.828V", "0.844V", "0.860V", "0.876V", "0.892V", "0.908V", "0.924V", "0.940V", "0.956V", "0.972V", "0.988V", "1.004V", "1.020V", "1.036V", "1.052V", "1.068V", "1.084V", "1.100V", "1.116V", "1.132V", "1.148V", "1.164V", "1.180V", "1.196V", "1.212V", "1.228V", "1.244V", "1.260V", "1.276V", "1.292V", "1.308V", "1.324V", "1.340V", "1.356V", "1.372V", "1.388V", "1.404V", "1.420V", "1.436V", "1.452V", "1.468V", "1.484V", "1.500V", "1.516V", "1.532V", "1.548V", "1.564V", "1.580V", "1.596V", "1.612V", "1.628V", "1.644V", "1.660V", "1.676V", "1.692V", "1.708V" };
	
	// Parallele Tabelle, float-Version
	private float[] _voltageTableFloat = new float[] { 0.7f, 0.716f, 0.732f, 0.748f, 0.764f, 0.780f, 0.796f, 0.812f, 0.828f, 0.844f, 0.860f, 0.876f, 0.892f, 0.908f, 0.924f, 0.940f, 0.956f, 0.972f, 0.988f, 1.004f, 1.020f, 1.036f, 1.052f, 1.068f, 1.084f, 1.100f, 1.116f, 1.132f, 1.148f, 1.164f, 1.180f, 1.196f, 1.212f, 1.228f, 1.244f, 1.260f, 1.276f, 1.292f, 1.308f, 1.324f, 1.340f, 1.356f, 1.372f, 1.388f, 1.404f, 1.420f, 1.436f, 1.452f, 1.468f, 1.484f, 1.500f, 1.516f, 1.532f, 1.548f, 1.564f, 1.580f, 1.596f, 1.612f, 1.628f, 1.644f, 1.660f, 1.676f, 1.692f, 1.708f };
	#endregion
	
	public override string[] VoltageTable
	{
		get
		{ return _voltageTable; }
	}
	
	public PentiumMVoltageControl()
	{
		uint eax = 0, edx = 0;
		if (!MsrAccess.TryGetResult(0x198, ref eax, ref edx))
		{
			_application.ShowError(string.Intern(StringUnpacker.Unpack("", 357198764)));
			_application.Shutdown();
		}
		ᆭ.ᆽ = (byte) eax;
		ᆭ.ᆾ = (byte) (eax >> 8);
		ᆭ.ᆹ = (byte) (edx >> 24);
		ᆭ.ᆺ = (byte) (edx >> 8);
		ᆭ.ᆻ = (byte) (edx >> 16);
		ᆭ.ᆼ = (byte) edx;
		ᆭ._ᇓ();
		
		switch (ᆭ.ᇌ)
		{
		case ᆭ.ᇠ.ᇡ:
		case ᆭ.ᇠ.ᇢ:
			ᆭ.ᇅ = 600;
			ᆭ.ᇆ = 100;
			ᆭ.ᇇ = 400;
			break;
		case ᆭ.ᇠ.ᇣ:
			if (ᆭ.ᆼ >= 35)
			{
				ᆭ.ᇅ = 800;
				ᆭ.ᇆ = 133;
				ᆭ.ᇇ = 533;
			}
			else
			{
				ᆭ.ᇅ = 600;
				ᆭ.ᇆ = 100;
				ᆭ.ᇇ = 400;
			}
			break;
		}
		
		switch (ᆭ.ᇌ)
		{
		case ᆭ.ᇠ.ᇡ:
			ᆭ.ᆳ = BaniasName;
			break;
		case ᆭ.ᇠ.ᇢ:
			ᆭ.ᆳ = DothanName;
			break;
		case ᆭ.ᇠ.ᇣ:
			ᆭ.ᆳ = SonomaName;
			break;
		}
		ᆭ.ᆳ = string.Concat(ᆭ.ᆳ, "\n", ᆭ.ᆱ, "MHz (", ᆭ.ᇇ, "MHz FSB)");
	}
	
	public override void getCurrentPerformanceState()
	{
		uint eax = 0, edx = 0;
		if (!MsrAccess.TryGetResult(0x198, ref eax, ref edx))
		{
			_application.ShowError(string.Intern("Read MSR 0x198 "));
			_application.Shutdown();
		}
		ᆭ.ᆽ = (byte) eax;
		ᆭ.ᆾ = (byte) (eax >> 8);
	}
	
	public override void setTargetPerformanceState(byte Voltage, byte Multiplier)
	{
		uint fValue = (uint) Voltage | ((uint) Multiplier << 8);
		
		uint FID = 0;
		
		if (!MsrAccess.TryPublish(0x199, fValue, FID))
		{
			_application.ShowError(string.Intern("Write MSR 0x199 "));
			_application.Shutdown();
		}
	}
	
	public override string convertNumberVoltage(byte number)
	{
		if (number >= this._voltageTable.Length)
			return this._voltageTable[this.VoltageTable.Length - 1];
		return this._voltageTable[number];
	}
	
	public override float convertNumberVoltageFloat(byte number)
	{
		if (number >= this._voltageTableFloat.Length - 1)
		{
			return this._voltageTableFloat[this._voltageTableFloat.Length - 1];
		}
		return this._voltageTableFloat[number];
	}
	
	public override void getCurrentPerformanceStateVista()
	{
		getCurrentPerformanceState();
		ᆭ.ᆿ[0] = ᆭ.ᆽ;
		ᆭ.ᇀ[0] = ᆭ.ᆾ;
	}
	
	public override void setTargetPerformanceStateVista(byte[] Voltage, byte[] Multiplier)
	{
		setTargetPerformanceState(Voltage[0], Multiplier[0]);
	}
}
}
