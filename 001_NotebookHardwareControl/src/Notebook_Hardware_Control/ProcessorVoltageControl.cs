/*
 * Reads and writes processor voltage and multiplier through model-specific register access, and
 * maps raw voltage codes to labelled voltages. The constructor reads register 408 once to capture
 * the current, minimum and maximum voltage codes and multipliers. It then rebases voltage so that
 * the lowest code becomes index 0, trims both lookup tables to match, and picks clock values and a
 * display name. Later reads subtract the stored offset and writes to register 409 add it back, so
 * callers work in rebased indices. The Vista variants do the same per core, using the base class's
 * register arrays.
 */
namespace Notebook_Hardware_Control
{
	internal sealed class ProcessorVoltageControl : CpuPerformanceControl
	{
		private const string CoreSoloName = "Intel Core Solo Processor";
		private const string CoreDuoName = "Intel Core Duo Processor";
		private const string Core2DuoName = "Intel Core 2 Duo Processor";
		public override string[] VoltageTable
		{
			get
			{
				return this._voltageNames;
			}
		}
		private MainForm bns = MainForm.Instance;
		/// <summary>
		/// Entries step by 0.0125 V, so untrimmed index n is 0.7125 + 0.0125 n; for example, index
		/// 8 is "0.8125V".
		/// </summary>
		private string[] _voltageNames = new string[]
		{
			"0.7125V",
			"0.7250V",
			"0.7375V",
			"0.7500V",
			"0.7625V",
			"0.7750V",
			"0.7875V",
			"0.8000V",
			"0.8125V",
			"0.8250V",
			"0.8375V",
			"0.8500V",
			"0.8625V",
			"0.8750V",
			"0.8875V",
			"0.9000V",
			"0.9125V",
			"0.9250V",
			"0.9375V",
			"0.9500V",
			"0.9625V",
			"0.9750V",
			"0.9875V",
			"1.0000V",
			"1.0125V",
			"1.0250V",
			"1.0375V",
			"1.0500V",
			"1.0625V",
			"1.0750V",
			"1.0875V",
			"1.1000V",
			"1.1125V",
			"1.1250V",
			"1.1375V",
			"1.1500V",
			"1.1625V",
			"1.1750V",
			"1.1875V",
			"1.2000V",
			"1.2125V",
			"1.2250V",
			"1.2375V",
			"1.2500V",
			"1.2625V",
			"1.2750V",
			"1.2875V",
			"1.3000V",
			"1.3125V",
			"1.3250V",
			"1.3375V",
			"1.3500V",
			"1.3625V",
			"1.3750V",
			"1.3875V",
			"1.4000V",
			"1.4125V",
			"1.4250V",
			"1.4375V",
			"1.4500V",
			"1.4625V",
			"1.4750V",
			"1.4875V",
			"1.5000V"
		};
		/// <summary>
		/// Parallel numeric table, which must keep the same length and order as _voltageNames
		/// because the constructor trims both with the same offset.
		/// </summary>
		private float[] _voltageValues = new float[]
		{
			0.7125f,
			0.725f,
			0.7375f,
			0.75f,
			0.7625f,
			0.775f,
			0.7875f,
			0.8f,
			0.8125f,
			0.825f,
			0.8375f,
			0.85f,
			0.8625f,
			0.875f,
			0.8875f,
			0.9f,
			0.9125f,
			0.925f,
			0.9375f,
			0.95f,
			0.9625f,
			0.975f,
			0.9875f,
			1f,
			1.0125f,
			1.025f,
			1.0375f,
			1.05f,
			1.0625f,
			1.075f,
			1.0875f,
			1.1f,
			1.1125f,
			1.125f,
			1.1375f,
			1.15f,
			1.1625f,
			1.175f,
			1.1875f,
			1.2f,
			1.2125f,
			1.225f,
			1.2375f,
			1.25f,
			1.2625f,
			1.275f,
			1.2875f,
			1.3f,
			1.3125f,
			1.325f,
			1.3375f,
			1.35f,
			1.3625f,
			1.375f,
			1.3875f,
			1.4f,
			1.4125f,
			1.425f,
			1.4375f,
			1.45f,
			1.4625f,
			1.475f,
			1.4875f,
			1.5f
		};
		/// <summary>
		/// Raw code of the lowest supported voltage, subtracted on every read and added back on
		/// every write.
		/// </summary>
		private int voltageOffset;
		public ProcessorVoltageControl()
		{
			uint low = 0u;
			uint high = 0u;
			if (!MsrAccess.TryGetResult(408u, ref low, ref high))
			{
				this.bns.ShowError(string.Intern(Literals.StringUnpacker.Unpack("", 1839630124)));
				this.bns.Shutdown();
			}
			// The low word holds the current voltage code in bits 0–7 and the current multiplier
			// in bits 8–15. The high word holds the maximum voltage in bits 0–7, the maximum
			// multiplier in bits 8–15, the minimum voltage in bits 16–23 and the minimum
			// multiplier in bits 24–31.
			base.CurrentVoltage = (byte)low;
			base.CurrentMultiplier = (byte)(low >> 8);
			base.MinMultiplier = (byte)(high >> 24);
			base.MaxMultiplier = (byte)(high >> 8);
			base.MinVoltage = (byte)(high >> 16);
			base.MaxVoltage = (byte)high;
			// Runs before rebasing, so it sees the raw voltage codes.
			base.InitializeStates();
			// For example, if MinVoltage is 12, a MaxVoltage of 40 becomes 28 and the tables keep
			// the 52 entries from index 12 on, so rebased index 0 is "0.8625V".
			this.voltageOffset = base.MinVoltage;
			base.MinVoltage = 0;
			base.MaxVoltage -= (byte)this.voltageOffset;
			int count = this._voltageNames.Length - this.voltageOffset;
			string[] names = new string[count];
			float[] values = new float[count];
			for (int i = 0; i < count; i++)
			{
				names[i] = this._voltageNames[i + this.voltageOffset];
				values[i] = this._voltageValues[i + this.voltageOffset];
			}
			this._voltageNames = names;
			this._voltageValues = values;
			// A maximum multiplier above 8 selects a 1000 base, a 166 bus and a 666 FSB; otherwise
			// the values are 800, 133 and 533.
			if (base.MaxMultiplier > 8)
			{
				base.BaseFrequency = 1000u;
				base.BusClock = 166u;
				base.FsbClock = 666u;
			}
			else
			{
				base.BaseFrequency = 800u;
				base.BusClock = 133u;
				base.FsbClock = 533u;
			}
			// The name is Solo only when the CPU reports one core and one processor is seen;
			// otherwise the family decides between Duo and Core 2 Duo.
			if (base.Cpu.Cores <= 1 && MsrAccess.ProcessorCount <= 1)
			{
				base.ProcessorName = CoreSoloName + " " + base.MaxFrequency + "MHz (" + base.FsbClock + "MHz FSB)";
			}
			else if (base.Family != CpuControl.CpuFamily.Core2)
			{
				base.ProcessorName = CoreDuoName + " " + base.MaxFrequency + "MHz (" + base.FsbClock + "MHz FSB)";
			}
			else
			{
				base.ProcessorName = Core2DuoName + " " + base.MaxFrequency + "MHz (" + base.FsbClock + "MHz FSB)";
			}
		}
		public override void getCurrentPerformanceState()
		{
			uint num = 0u;
			uint high = 0u;
			if (!MsrAccess.TryGetResult(408u, ref num, ref high))
			{
				this.bns.ShowError("Operating Voltage: ");
				this.bns.Shutdown();
			}
			base.CurrentVoltage = (byte)num;
			// Converts the raw code to a rebased table index.
			base.CurrentVoltage -= (byte)this.voltageOffset;
			base.CurrentMultiplier = (byte)(num >> 8);
		}
		public override void setTargetPerformanceState(byte Voltage, byte Multiplier)
		{
			// Restores the raw voltage code in bits 0–7 and puts the multiplier in bits 8–15;
			// voltage 5, offset 12 and multiplier 9 give 17 | 0x900 = 0x911.
			uint num = (uint)(Voltage + (byte)this.voltageOffset | (int)Multiplier << 8);
			if (!MsrAccess.TryPublish(409u, num, 0u))
			{
				this.bns.ShowError("Target Voltage: ");
				this.bns.Shutdown();
			}
		}
		public override string convertNumberVoltage(byte number)
		{
			// Indices past the end clamp to the highest voltage label.
			if ((int)number < this._voltageNames.Length)
			{
				return this._voltageNames[(int)number];
			}
			return this._voltageNames[this.VoltageTable.Length - 1];
		}
		public override float convertNumberVoltageFloat(byte number)
		{
			if ((int)number < this._voltageValues.Length - 1)
			{
				return this._voltageValues[(int)number];
			}
			return this._voltageValues[this._voltageValues.Length - 1];
		}
		public override void getCurrentPerformanceStateVista()
		{
			int i;
			if (!MsrAccess.TryCopyState(408u, ref base._registerLow, ref base._registerHigh))
			{
				this.bns.ShowError(string.Intern(Literals.StringUnpacker.Unpack("", 47345600)));
				this.bns.Shutdown();
			}
			// Reset so the loop keeps the core with the highest multiplier and reports that core's
			// voltage as current; if no core exceeds zero, CurrentVoltage keeps its old value.
			base.CurrentMultiplier = 0;
			for (i = 0; i < base._registerLow.Length; i++)
			{
				base.CoreVoltages[i] = (byte)base._registerLow[i];
				base.CoreVoltages[i] -= (byte)this.voltageOffset;
				base.CoreMultipliers[i] = (byte)(base._registerLow[i] >> 8);
				if (base.CurrentMultiplier < base.CoreMultipliers[i])
				{
					base.CurrentMultiplier = base.CoreMultipliers[i];
					base.CurrentVoltage = base.CoreVoltages[i];
				}
			}
		}
		public override void setTargetPerformanceStateVista(byte[] Voltage, byte[] Multiplier)
		{
			// The loop count comes from Multiplier, so Voltage and both register arrays must be at
			// least as long; the high words are sent as zero.
			for (int i = 0; i < Multiplier.Length; i++)
			{
				base._registerLow[i] = (uint)((int)Voltage[i] + this.voltageOffset | (int)Multiplier[i] << 8);
				base._registerHigh[i] = 0u;
			}
			if (!MsrAccess.TryStoreState(409u, base._registerLow, base._registerHigh))
			{
				this.bns.ShowError("Target Voltage: ");
				this.bns.Shutdown();
			}
		}
	}
}
