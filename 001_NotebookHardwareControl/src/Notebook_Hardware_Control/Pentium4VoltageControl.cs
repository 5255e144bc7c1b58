/*
 * Reads and sets the processor's voltage and multiplier through register 0x198 (read) and 0x199
 * (write) via MsrAccess, translating between hardware voltage ids and indexes into the 23-entry
 * voltage tables used for display. In the low word, the low byte holds the voltage id and the next
 * byte the multiplier. Each read records in regulatorOff whether the id was above 30, and
 * convertNumberVoltage uses that flag to label the top index. Every failed register access shows
 * an error through MainForm.Instance and shuts the program down.
 */
using Literals;

namespace Notebook_Hardware_Control
{
internal sealed class Pentium4VoltageControl : CpuPerformanceControl
{
	private const string ProcessorFamily = "Mobile Intel Pentium 4";
	private bool regulatorOff;
	public override string[] VoltageTable
	{
		get { return VoltageStrings; }
	}

	/// <summary>
	/// Taken from MainForm.Instance when the object is built, so that instance must already exist
	/// before construction.
	/// </summary>
	private MainForm controller = MainForm.Instance;
	public string[] VoltageStrings = new string[] {"1.100V", "1.125V", "1.150V", "1.175V", "1.200V", "1.225V", "1.250V", "1.275V", "1.300V", "1.325V", "1.350V", "1.375V", "1.400V", "1.425V", "1.450V", "1.475V", "1.500V", "1.525V", "1.550V", "1.575V", "1.600V", "1.625V", "1.650V"};

	public float[] VoltageFloats = new float[] {1.100f, 1.125f, 1.150f, 1.175f, 1.200f, 1.225f, 1.250f, 1.275f, 1.300f, 1.325f, 1.350f, 1.375f, 1.400f, 1.425f, 1.450f, 1.475f, 1.500f, 1.525f, 1.550f, 1.575f, 1.600f, 1.625f, 1.650f};
	/// <summary>
	/// Index i holds voltage id 30 - i, so index 0 (1.100V) is id 30 and index 22 (1.650V) is id 8;
	/// a lower id means a higher voltage.
	/// </summary>
	private byte[] vidTable = new byte[] {30, 29, 28, 27, 26, 25, 24, 23, 22, 21, 20, 19, 18, 17, 16, 15, 14, 13, 12, 11, 10, 9, 8};
	// vidTable the other way round, for the ids 0 to 30: the ids of voltages above its top (0 to 7) take its top.
	private byte[] vidToIndex = new byte[] {22, 22, 22, 22, 22, 22, 22, 22, 22, 21, 20, 19, 18, 17, 16, 15, 14, 13, 12, 11, 10, 9, 8, 7, 6, 5, 4, 3, 2, 1, 0};

	public Pentium4VoltageControl()
	{
		// Runs first so that CurrentMultiplier, CurrentVoltage and regulatorOff are filled before
		// the limits are read.
		getCurrentPerformanceState();

		uint low = 0;
		uint high = 0;
		if (!MsrAccess.TryGetResult(0x198, ref low, ref high))
		{
			controller.ShowError(string.Intern(StringUnpacker.Unpack("Z!aUU!ؑ", 2107524681)));
			controller.Shutdown();
		}

		CpuControl.MinMultiplier = 12;
		// The limits are bytes of the high word, stored raw and not mapped through vidToIndex:
		// high = 0x001E0F10 gives MaxMultiplier 15, MinVoltage 30 and MaxVoltage 16.
		CpuControl.MaxMultiplier = (byte) (high >> 8);
		CpuControl.MinVoltage = (byte) (high >> 0x10);
		CpuControl.MaxVoltage = (byte) high;
		CpuControl.BaseFrequency = 0x640;
		CpuControl.BusClock = 133;
		CpuControl.FsbClock = 533;
		CpuControl.ProcessorName = "Mobile Intel Pentium 4 " + CpuControl.MaxFrequency + "MHz (" + CpuControl.FsbClock +
			"MHz FSB)";
	}

	public override void getCurrentPerformanceState()
	{
		uint low = 0;
		uint high = 0;
		if (!MsrAccess.TryGetResult(0x198, ref low, ref high))
		{
			controller.ShowError(string.Intern(StringUnpacker.Unpack("bUU!Z!ؑ", 1526223457)));
			controller.Shutdown();
		}

		byte vid = (byte) low;
		CpuControl.CurrentMultiplier = (byte) (low >> 8);
		// Ids above 30 fall outside vidToIndex, so they are shown as the top index with
		// regulatorOff set. Example: low = 0x0C1A gives multiplier 12 and id 26, which vidToIndex
		// turns into index 4, shown as 1.200V.
		if (vid > 30)
		{
			regulatorOff = true;
			CpuControl.CurrentVoltage = (byte) (VoltageStrings.Length - 1);
		}
		else
		{
			regulatorOff = false;
			CpuControl.CurrentVoltage = vidToIndex[vid];
		}
	}

	public override void setTargetPerformanceState(byte Voltage, byte Multiplier)
	{
		byte vid;
		if (Voltage >= vidTable.Length)
		{
			vid = vidTable[vidTable.Length - 1];
		}
		else
		{
			vid = vidTable[Voltage];
		}

		// Index 3 (id 27) with multiplier 14 packs to 27 | 14 << 8 = 0x0E1B, and the high word is
		// written as zero.
		uint low = vid | ((uint) Multiplier) << 8;
		uint high = 0;
		if (!MsrAccess.TryPublish(0x199, low, high))
		{
			controller.ShowError(string.Intern(StringUnpacker.Unpack("bUU!Y!ؑ", 50870231)));
			controller.Shutdown();
		}
	}

	public override string convertNumberVoltage(byte number)
	{
		// Index 22 and anything above it share one label, which becomes the off text when the last
		// read saw an id above 30.
		if (number >= VoltageStrings.Length - 1)
		{
			if (regulatorOff)
			{
				return "VR output off";
			}
			return VoltageStrings[VoltageStrings.Length - 1];
		}
		return VoltageStrings[number];
	}

	public override float convertNumberVoltageFloat(byte number)
	{
		if (number < VoltageFloats.Length - 1)
		{
			return VoltageFloats[number];
		}
		return VoltageFloats[VoltageFloats.Length - 1];
	}

	public override void getCurrentPerformanceStateVista()
	{
		if (!MsrAccess.TryCopyState(0x198, ref CpuControl.RegisterLow, ref CpuControl.RegisterHigh))
		{
			controller.ShowError(string.Intern(StringUnpacker.Unpack("bUU!k!ؑ", 1319496612)));
			controller.Shutdown();
		}

		// Reset so the loop keeps the highest multiplier across cores. The current voltage follows
		// the first core to reach that maximum, and regulatorOff ends up reflecting only the last
		// core read.
		CpuControl.CurrentMultiplier = 0;
		for (int i = 0; i < CpuControl.RegisterLow.Length; i++)
		{
			byte vid = (byte) CpuControl.RegisterLow[i];
			CpuControl.CoreMultipliers[i] = (byte) (CpuControl.RegisterLow[i] >> 8);
			if (vid > 30)
			{
				regulatorOff = true;
				CpuControl.CoreVoltages[i] = (byte) (VoltageStrings.Length - 1);
			}
			else
			{
				regulatorOff = false;
				CpuControl.CoreVoltages[i] = vidToIndex[vid];
			}

			if (CpuControl.CurrentMultiplier < CpuControl.CoreMultipliers[i])
			{
				CpuControl.CurrentMultiplier = CpuControl.CoreMultipliers[i];
				CpuControl.CurrentVoltage = CpuControl.CoreVoltages[i];
			}
		}
	}

	public override void setTargetPerformanceStateVista(byte[] Voltage, byte[] Multiplier)
	{
		// Multiplier sets the core count, so Voltage, RegisterLow and RegisterHigh need at least
		// as many entries. Each core is packed as in setTargetPerformanceState, and all cores are
		// written in one call.
		for (int i = 0; i < Multiplier.Length; i++)
		{
			byte vid;
			if (Voltage[i] < vidTable.Length)
			{
				vid = vidTable[Voltage[i]];
			}
			else
			{
				vid = vidTable[vidTable.Length - 1];
			}

			CpuControl.RegisterLow[i] = vid | ((uint) Multiplier[i]) << 8;
			CpuControl.RegisterHigh[i] = 0;
		}

		if (!MsrAccess.TryStoreState(0x199, CpuControl.RegisterLow, CpuControl.RegisterHigh))
		{
			controller.ShowError(string.Intern(StringUnpacker.Unpack("bUU%Z!ؑ", 1688506819)));
			controller.Shutdown();
		}
	}
}
}
