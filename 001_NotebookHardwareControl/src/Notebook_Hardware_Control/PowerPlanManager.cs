/*
 * Public entry points that change or follow the processor min/max state of the active power plan,
 * built on the enumeration and classification in the other half of this class.
 * RegisterPowerNotifications loads the remembered min/max pairs and builds the plan lists that the
 * other members index. Writes go through the native write calls, then update the cached
 * PlanSettings, reclassify with UpdateStoredStates and re-apply the active scheme. TryApplyPlan
 * handles a plan or values changed from outside.
 */
using System;
using Interop;

namespace Notebook_Hardware_Control
{
	public partial class PowerPlanManager
	{
		/// <summary>
		/// Message and event codes a window procedure can compare against to recognise the
		/// notification registered in RegisterPowerNotifications.
		/// </summary>
		public const Int32 WmPowerBroadcast = 0x218;
		public const Int32 PowerSettingChange = 0x8013;
		/// <summary>
		/// Remembered pairs are loaded first, with the current field values as fallbacks, because
		/// UpdateStoredStates compares against them and persists only values that differ. The
		/// handle check limits registration to the first call; later calls only re-enumerate.
		/// </summary>
		public static void RegisterPowerNotifications(IntPtr hwnd)
		{
			LastMinStateBatOptAC = SettingsStore.GetByte("ProcessorPolicy", "LastMinStateBatOptAC", LastMinStateBatOptAC);
			LastMaxStateBatOptAC = SettingsStore.GetByte("ProcessorPolicy", "LastMaxStateBatOptAC", LastMaxStateBatOptAC);
			LastMinStateBatOptDC = SettingsStore.GetByte("ProcessorPolicy", "LastMinStateBatOptDC", LastMinStateBatOptDC);
			LastMaxStateBatOptDC = SettingsStore.GetByte("ProcessorPolicy", "LastMaxStateBatOptDC", LastMaxStateBatOptDC);
			LastMinStateDynSwiAC = SettingsStore.GetByte("ProcessorPolicy", "LastMinStateDynSwiAC", LastMinStateDynSwiAC);
			LastMaxStateDynSwiAC = SettingsStore.GetByte("ProcessorPolicy", "LastMaxStateDynSwiAC", LastMaxStateDynSwiAC);
			LastMinStateDynSwiDC = SettingsStore.GetByte("ProcessorPolicy", "LastMinStateDynSwiDC", LastMinStateDynSwiDC);
			LastMaxStateDynSwiDC = SettingsStore.GetByte("ProcessorPolicy", "LastMaxStateDynSwiDC", LastMaxStateDynSwiDC);

			StateGUIDsSetup();

			if(PowerSettingNotifyHandle != IntPtr.Zero) { return; }
			// hwnd receives a notification when the setting identified by
			// GUID_POWERSCHEME_PERSONALITY changes.
			PowerSettingNotifyHandle = NativeMethods.RegisterPowerSettingNotification(hwnd, ref GUID_POWERSCHEME_PERSONALITY, 0);
		}

		public static void RemovePowerNotification()
		{
			if(PowerSettingNotifyHandle != IntPtr.Zero)
			{
				NativeMethods.UnregisterPowerSettingNotification(PowerSettingNotifyHandle);
			}
		}

		/// <summary>
		/// Makes the plan at index active, then re-reads the active scheme so that
		/// CurrentPowerPlane follows it, reclassifies and persists the choice. Returns false with
		/// no plans, an out-of-range index or a failed call.
		/// </summary>
		public static Boolean SetActivePlan(Int32 index)
		{
			if(PolicyAvailable == false) { return false; }
			if(index < 0) { return false; }
			if(index >= PowerPlaneGUIDs.Count) { return false; }

			UInt32 Result;

			Result = NativePowerApi.PowerSetActiveScheme(IntPtr.Zero, PowerPlaneGUIDs[index]);
			if(Result != 0) { return false; }
			if(ReadActiveScheme() == false) { return false; }

			UpdateStoredStates();
			SelectActivePowerPlan();
			return true;
		}

		/// <summary>
		/// Mode matches what UpdateStoredStates maps back: 0 writes 100/100, 2 writes 0/0, 1 and 3
		/// write the remembered pair for the chosen power source, and any other value writes the
		/// plan's default min and max. Example: mode 1 on battery with the initial pair 5/50 writes
		/// min 5 and max 50, which reclassifies DC as 1.
		/// </summary>
		public static Boolean WritePlanValues(Boolean On_AC, Byte Mode)
		{
			Boolean Result = true;
			Byte MinState, MaxState;

			switch(Mode)
			{
				case 0:
					MinState = 100;
					MaxState = 100;
					break;
				case 1:
					if(On_AC == true)
					{
						MinState = LastMinStateBatOptAC;
						MaxState = LastMaxStateBatOptAC;
					}
					else
					{
						MinState = LastMinStateBatOptDC;
						MaxState = LastMaxStateBatOptDC;
					}
					break;
				case 2:
					MinState = 0;
					MaxState = 0;
					break;
				case 3:
					if(On_AC == true)
					{
						MinState = LastMinStateDynSwiAC;
						MaxState = LastMaxStateDynSwiAC;
					}
					else
					{
						MinState = LastMinStateDynSwiDC;
						MaxState = LastMaxStateDynSwiDC;
					}
					break;
				default:
					if(On_AC == true)
					{
						MinState = PlanSettingsList[CurrentPowerPlane].AcValue;
						MaxState = PlanSettingsList[CurrentPowerPlane].AcDefault;
					}
					else
					{
						MinState = PlanSettingsList[CurrentPowerPlane].DcValue;
						MaxState = PlanSettingsList[CurrentPowerPlane].DcDefault;
					}
					break;
			}

			// A copy of the struct; it is stored back only when both writes succeed, so a partial
			// failure leaves the cache unchanged even if the first write took effect.
			PlanSettings EditingState = PlanSettingsList[CurrentPowerPlane];
			UInt32 FirstRes, SecondRes;
			if(On_AC == true)
			{
				FirstRes = NativePowerApi.PowerWriteACValueIndex(IntPtr.Zero, PowerPlaneGUIDs[CurrentPowerPlane], GUID_PROCESSOR_SETTINGS_SUBGROUP_BYTEARRAY, MinStateGUIDs[CurrentPowerPlane], MinState);
				SecondRes = NativePowerApi.PowerWriteACValueIndex(IntPtr.Zero, PowerPlaneGUIDs[CurrentPowerPlane], GUID_PROCESSOR_SETTINGS_SUBGROUP_BYTEARRAY, MaxStateGUIDs[CurrentPowerPlane], MaxState);

				if(FirstRes != 0 || SecondRes != 0) { Result = false; }
				else
				{
					EditingState.MinDynamicAc = MinState;
					EditingState.MaxDynamicAc = MaxState;
					PlanSettingsList[CurrentPowerPlane] = EditingState;
				}
			}
			else
			{
				FirstRes = NativePowerApi.PowerWriteDCValueIndex(IntPtr.Zero, PowerPlaneGUIDs[CurrentPowerPlane], GUID_PROCESSOR_SETTINGS_SUBGROUP_BYTEARRAY, MinStateGUIDs[CurrentPowerPlane], MinState);
				SecondRes = NativePowerApi.PowerWriteDCValueIndex(IntPtr.Zero, PowerPlaneGUIDs[CurrentPowerPlane], GUID_PROCESSOR_SETTINGS_SUBGROUP_BYTEARRAY, MaxStateGUIDs[CurrentPowerPlane], MaxState);

				if(FirstRes != 0 || SecondRes != 0) { Result = false; }
				else
				{
					EditingState.MinDynamicDc = MinState;
					EditingState.MaxDynamicDc = MaxState;
					PlanSettingsList[CurrentPowerPlane] = EditingState;
				}
			}

			// Reclassification and re-applying run even after a failed write; a failure in either
			// part makes the result false.
			UpdateStoredStates();
			if(IsPowerCfgActive() == false) { Result = false; }
			return Result;
		}

		/// <summary>
		/// Setting 0 and 1 write the AC min and max, and 2 and 3 write the DC min and max. Any
		/// other Setting writes nothing but still reclassifies and re-applies the scheme.
		/// </summary>
		public static Boolean WritePlanSetting(Byte Setting, Byte Value)
		{
			Boolean Result = true;
			UInt32 Res;
			PlanSettings EditingState = PlanSettingsList[CurrentPowerPlane];

			switch(Setting)
			{
				case 0:
					Res = NativePowerApi.PowerWriteACValueIndex(IntPtr.Zero, PowerPlaneGUIDs[CurrentPowerPlane], GUID_PROCESSOR_SETTINGS_SUBGROUP_BYTEARRAY, MinStateGUIDs[CurrentPowerPlane], Value);
					if(Res != 0) { Result = false; }
					else
					{
						EditingState.MinDynamicAc = Value;
						PlanSettingsList[CurrentPowerPlane] = EditingState;
					}
					break;
				case 1:
					Res = NativePowerApi.PowerWriteACValueIndex(IntPtr.Zero, PowerPlaneGUIDs[CurrentPowerPlane], GUID_PROCESSOR_SETTINGS_SUBGROUP_BYTEARRAY, MaxStateGUIDs[CurrentPowerPlane], Value);
					if(Res != 0) { Result = false; }
					else
					{
						EditingState.MaxDynamicAc = Value;
						PlanSettingsList[CurrentPowerPlane] = EditingState;
					}
					break;
				case 2:
					Res = NativePowerApi.PowerWriteDCValueIndex(IntPtr.Zero, PowerPlaneGUIDs[CurrentPowerPlane], GUID_PROCESSOR_SETTINGS_SUBGROUP_BYTEARRAY, MinStateGUIDs[CurrentPowerPlane], Value);
					if(Res != 0) { Result = false; }
					else
					{
						EditingState.MinDynamicDc = Value;
						PlanSettingsList[CurrentPowerPlane] = EditingState;
					}
					break;
				case 3:
					Res = NativePowerApi.PowerWriteDCValueIndex(IntPtr.Zero, PowerPlaneGUIDs[CurrentPowerPlane], GUID_PROCESSOR_SETTINGS_SUBGROUP_BYTEARRAY, MaxStateGUIDs[CurrentPowerPlane], Value);
					if(Res != 0) { Result = false; }
					else
					{
						EditingState.MaxDynamicDc = Value;
						PlanSettingsList[CurrentPowerPlane] = EditingState;
					}
					break;
			}

			UpdateStoredStates();
			if(IsPowerCfgActive() == false) { Result = false; }
			return Result;
		}

		/// <summary>
		/// When the active plan has changed, it either accepts and persists the new plan or, with
		/// ApplyPending set, switches back to the previous plan if its index is still below
		/// PlanCount; the result of SetActivePlan is not used. Returns true if the plan or the
		/// current values changed.
		/// </summary>
		public static Boolean TryApplyPlan()
		{
			Int32 OldSelectedPP = CurrentPowerPlane;
			Boolean Result = false;

			if(ReadActiveScheme() == false) { return false; }

			if(SchemeFound == true)
			{
				Result = true;
				if(ApplyPending == false)
				{
					SelectActivePowerPlan();
				}
				else if(OldSelectedPP != CurrentPowerPlane && OldSelectedPP < PlanCount)
				{
					SetActivePlan(OldSelectedPP);
				}
			}
			// Runs even when the plan did not change, so values edited elsewhere are picked up
			// into the cache.
			if(RefreshPlanSettings() == true) { Result = true; }

			UpdateStoredStates();
			return Result;
		}

		/// <summary>
		/// For the current power source, writes min 5 and max 100 and re-applies the scheme, then
		/// writes back the cached min and max and re-applies again; the result of every call is
		/// ignored.
		/// </summary>
		public static void RestorePlanSettings()
		{
			if(PolicyAvailable == false) { return; }

			if(BatteryMonitor.OnAcPower == false)
			{
				NativePowerApi.PowerWriteDCValueIndex(IntPtr.Zero, PowerPlaneGUIDs[CurrentPowerPlane], GUID_PROCESSOR_SETTINGS_SUBGROUP_BYTEARRAY, MinStateGUIDs[CurrentPowerPlane], 5);
				NativePowerApi.PowerWriteDCValueIndex(IntPtr.Zero, PowerPlaneGUIDs[CurrentPowerPlane], GUID_PROCESSOR_SETTINGS_SUBGROUP_BYTEARRAY, MaxStateGUIDs[CurrentPowerPlane], 100);
				IsPowerCfgActive();
				NativePowerApi.PowerWriteDCValueIndex(IntPtr.Zero, PowerPlaneGUIDs[CurrentPowerPlane], GUID_PROCESSOR_SETTINGS_SUBGROUP_BYTEARRAY, MinStateGUIDs[CurrentPowerPlane], PlanSettingsList[CurrentPowerPlane].MinDynamicDc);
				NativePowerApi.PowerWriteDCValueIndex(IntPtr.Zero, PowerPlaneGUIDs[CurrentPowerPlane], GUID_PROCESSOR_SETTINGS_SUBGROUP_BYTEARRAY, MaxStateGUIDs[CurrentPowerPlane], PlanSettingsList[CurrentPowerPlane].MaxDynamicDc);
				IsPowerCfgActive();
			}
			else
			{
				NativePowerApi.PowerWriteACValueIndex(IntPtr.Zero, PowerPlaneGUIDs[CurrentPowerPlane], GUID_PROCESSOR_SETTINGS_SUBGROUP_BYTEARRAY, MinStateGUIDs[CurrentPowerPlane], 5);
				NativePowerApi.PowerWriteACValueIndex(IntPtr.Zero, PowerPlaneGUIDs[CurrentPowerPlane], GUID_PROCESSOR_SETTINGS_SUBGROUP_BYTEARRAY, MaxStateGUIDs[CurrentPowerPlane], 100);
				IsPowerCfgActive();
				NativePowerApi.PowerWriteACValueIndex(IntPtr.Zero, PowerPlaneGUIDs[CurrentPowerPlane], GUID_PROCESSOR_SETTINGS_SUBGROUP_BYTEARRAY, MinStateGUIDs[CurrentPowerPlane], PlanSettingsList[CurrentPowerPlane].MinDynamicAc);
				NativePowerApi.PowerWriteACValueIndex(IntPtr.Zero, PowerPlaneGUIDs[CurrentPowerPlane], GUID_PROCESSOR_SETTINGS_SUBGROUP_BYTEARRAY, MaxStateGUIDs[CurrentPowerPlane], PlanSettingsList[CurrentPowerPlane].MaxDynamicAc);
				IsPowerCfgActive();
			}
		}

		/// <summary>
		/// Cached values of one plan; because this is a value type, each change must be assigned
		/// back into PlanSettingsList.
		/// </summary>
		public struct PlanSettings
		{
			/// <summary>
			/// True only when GetState read all eight values, or when RefreshPlanSettings stored
			/// new values.
			/// </summary>
			public Boolean Valid;
			public Byte MinDynamicAc;
			public Byte MaxDynamicAc;
			public Byte MinDynamicDc;
			public Byte MaxDynamicDc;
			/// <summary>
			/// GetState fills these with the default min (AcValue) and default max (AcDefault) for
			/// AC, and DcValue and DcDefault likewise for DC.
			/// </summary>
			public Byte AcValue;
			public Byte AcDefault;
			public Byte DcValue;
			public Byte DcDefault;
		}
	}
}
