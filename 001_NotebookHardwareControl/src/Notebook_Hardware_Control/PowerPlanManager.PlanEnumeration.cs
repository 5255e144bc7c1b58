/*
 * Enumerates the system's power plans through the native power API. For each plan it keeps the
 * GUID, the friendly name, the GUIDs of two processor settings treated as minimum and maximum
 * state, and their current and default AC/DC values, all in parallel static lists indexed by plan
 * position. GetPowerPlanes rebuilds those lists. ReadActiveScheme maps the system's active scheme
 * to an index into them, re-enumerating once if it is missing. UpdateStoredStates then classifies
 * the current plan's values into AC and DC policy modes and persists the remembered min/max pairs.
 * StateGUIDsSetup runs these three in that order, since each step needs the previous one's result.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Interop;

namespace Notebook_Hardware_Control
{
	public partial class PowerPlanManager
	{
		/// <summary>
		/// Set true by GetPowerPlanes when at least one plan is enumerated; cleared when none are
		/// found or when the active scheme still cannot be matched after a re-enumeration.
		/// </summary>
		public static Boolean PolicyAvailable = false;
		/// <summary>
		/// Index of the plan matched as active; every access to the per-plan lists in this class
		/// uses it.
		/// </summary>
		public static Int32 CurrentPowerPlane = 0;
		public static Int32 LastSavedPowerPlane = 0;
		/// <summary>
		/// Reset at the start of ReadActiveScheme and set only when the matched index differs from
		/// the previous one or after the lists were reloaded.
		/// </summary>
		public static Boolean SchemeFound = false;
		public static List<String> PlanNames = null;
		public static List<PlanSettings> PlanSettingsList = null;
		public static Int32 PlanCount = 0;
		/// <summary>
		/// When true, TryApplyPlan switches back to the previously selected plan instead of
		/// accepting a newly active one.
		/// </summary>
		public static Boolean ApplyPending = false;
		/// <summary>
		/// Raw 16-byte plan GUIDs in enumeration order; the other per-plan lists are appended in
		/// the same loop, so one index refers to one plan in all of them.
		/// </summary>
		private static List<Byte[]> PowerPlaneGUIDs = null;
		/// <summary>
		/// Holds null for a plan whose processor settings could not be enumerated, as does
		/// MaxStateGUIDs.
		/// </summary>
		private static List<Byte[]> MinStateGUIDs = null;
		private static List<Byte[]> MaxStateGUIDs = null;
		private static IntPtr PowerSettingNotifyHandle = IntPtr.Zero;
		/// <summary>
		/// Passed to RegisterPowerSettingNotification so the registered window is notified when
		/// this setting changes.
		/// </summary>
		private static Guid GUID_POWERSCHEME_PERSONALITY = new Guid(0x245D8541, 0x3943, 0x4422, 0xB0, 0x25, 0x13, 0xA7, 0x84, 0xF6, 0x79, 0xB7);
		private static Guid GUID_PROCESSOR_SETTINGS_SUBGROUP = new Guid(0x54533251, 0x82be, 0x4824, 0x96, 0xc1, 0x47, 0xb6, 0x0b, 0x74, 0x0d, 0x00);
		/// <summary>
		/// Cached as bytes because the native calls here take GUIDs as 16-byte arrays.
		/// </summary>
		private static Byte[] GUID_PROCESSOR_SETTINGS_SUBGROUP_BYTEARRAY = GUID_PROCESSOR_SETTINGS_SUBGROUP.ToByteArray();
		/// <summary>
		/// Remembered min/max pairs per power source for mode 1 (BatOpt) and mode 3 (DynSwi);
		/// RegisterPowerNotifications replaces these initial values from SettingsStore, and
		/// UpdateStoredStates keeps them in step with the plan.
		/// </summary>
		private static Byte LastMinStateBatOptDC = 5;
		private static Byte LastMinStateBatOptAC = 5;
		private static Byte LastMaxStateBatOptDC = 50;
		private static Byte LastMaxStateBatOptAC = 50;
		private static Byte LastMinStateDynSwiDC = 5;
		private static Byte LastMinStateDynSwiAC = 5;
		private static Byte LastMaxStateDynSwiDC = 100;
		private static Byte LastMaxStateDynSwiAC = 100;

		private static void SelectActivePowerPlan()
		{
			LastSavedPowerPlane = CurrentPowerPlane;
			SettingsStore.SetInt("ProcessorPolicy", "CurrentPowerPlane", CurrentPowerPlane);
		}

		/// <summary>
		/// Enumeration must come first because ReadActiveScheme searches the lists and
		/// UpdateStoredStates indexes them with CurrentPowerPlane; with no plans the lists are
		/// null, so the rest is skipped.
		/// </summary>
		private static void StateGUIDsSetup()
		{
			GetPowerPlanes();
			if(PolicyAvailable == false) { return; }

			ReadActiveScheme();
			UpdateStoredStates();
		}

		/// <summary>
		/// Runs at most two passes and returns PolicyAvailable; the second pass runs only after
		/// GetPowerPlanes rebuilt the lists because the active GUID was not among them, and a
		/// second miss disables the policy.
		/// </summary>
		private static Boolean ReadActiveScheme()
		{
			Boolean Reloaded = false;
			SchemeFound = false;

			for( ; ; )
			{
				Boolean NotFound = false;
				IntPtr ActivePowerPlaneStructPointer = IntPtr.Zero;
				UInt32 Result;

				// The API allocates the GUID buffer; it is copied into managed bytes and released
				// with LocalFree before comparing.
				Result = NativePowerApi.PowerGetActiveScheme(IntPtr.Zero, ref ActivePowerPlaneStructPointer);

				if(Result != 0 || ActivePowerPlaneStructPointer == IntPtr.Zero) { NotFound = true; }
				else
				{
					Byte[] ActivePowerPlaneBytes = new Byte[16];
					Marshal.Copy(ActivePowerPlaneStructPointer, ActivePowerPlaneBytes, 0, 16);
					Kernel32.LocalFree(ActivePowerPlaneStructPointer);

					for(int p = 0; p < PowerPlaneGUIDs.Count; p++)
					{
						Boolean AreEqual = true;
						// Byte-wise GUID comparison; setting i to 16 ends the inner loop at the
						// first mismatch.
						for(int i = 0; i < 16; i++)
						{
							if(ActivePowerPlaneBytes[i] != PowerPlaneGUIDs[p][i])
							{
								AreEqual = false;
								i = 16;
							}
						}
						if(AreEqual == true)
						{
							NotFound = false;
							// SchemeFound reports a change, so it stays false when the matched
							// plan is the one already selected.
							if(CurrentPowerPlane != p)
							{
								CurrentPowerPlane = p;
								SchemeFound = true;
							}
							break;
						}
						// Set after each mismatch; a later match clears it again before breaking.
						NotFound = true;
					}
				}

				if(NotFound == false) { return PolicyAvailable; }
				if(Reloaded == true)
				{
					PolicyAvailable = false;
					return PolicyAvailable;
				}
				Reloaded = true;
				GetPowerPlanes();
				// After a reload, indices may have shifted, so the result counts as a change even
				// if the same index matches.
				SchemeFound = true;
			}
		}

		/// <summary>
		/// Maps the current plan's min/max pair, separately for AC and DC, to a policy value:
		/// 100/100 gives 0, 0/0 gives 2, both below 51 gives 1, anything else gives 3. For 1 and 3
		/// the pair is remembered, and a value is written to SettingsStore only when it differs.
		/// Example: 5/50 gives 1, 5/100 gives 3, and min 100 with max 50 also gives 3.
		/// </summary>
		private static void UpdateStoredStates()
		{
			// Guards an index past the end, for example after a re-enumeration returned fewer
			// plans.
			if(PlanSettingsList.Count <= CurrentPowerPlane) { return; }

			PlanSettings Current = PlanSettingsList[CurrentPowerPlane];

			if(Current.MaxDynamicAc == 100 && Current.MinDynamicAc == 100)
			{
				PowerPolicy.AcPolicyValue = 0;
			}
			else if(Current.MaxDynamicAc == 0 && Current.MinDynamicAc == 0)
			{
				PowerPolicy.AcPolicyValue = 2;
			}
			else if(Current.MaxDynamicAc < 51 && Current.MinDynamicAc < 51)
			{
				if(LastMinStateBatOptAC != Current.MinDynamicAc)
				{
					LastMinStateBatOptAC = Current.MinDynamicAc;
					SettingsStore.SetByte("ProcessorPolicy", "LastMinStateBatOptAC", LastMinStateBatOptAC);
				}
				if(LastMaxStateBatOptAC != Current.MaxDynamicAc)
				{
					LastMaxStateBatOptAC = Current.MaxDynamicAc;
					SettingsStore.SetByte("ProcessorPolicy", "LastMaxStateBatOptAC", LastMaxStateBatOptAC);
				}
				PowerPolicy.AcPolicyValue = 1;
			}
			else
			{
				if(LastMinStateDynSwiAC != Current.MinDynamicAc)
				{
					LastMinStateDynSwiAC = Current.MinDynamicAc;
					SettingsStore.SetByte("ProcessorPolicy", "LastMinStateDynSwiAC", LastMinStateDynSwiAC);
				}
				if(LastMaxStateDynSwiAC != Current.MaxDynamicAc)
				{
					LastMaxStateDynSwiAC = Current.MaxDynamicAc;
					SettingsStore.SetByte("ProcessorPolicy", "LastMaxStateDynSwiAC", LastMaxStateDynSwiAC);
				}
				PowerPolicy.AcPolicyValue = 3;
			}

			// Same classification for DC, independent of the AC result.
			if(Current.MaxDynamicDc == 100 && Current.MinDynamicDc == 100)
			{
				PowerPolicy.DcPolicyValue = 0;
			}
			else if(Current.MaxDynamicDc == 0 && Current.MinDynamicDc == 0)
			{
				PowerPolicy.DcPolicyValue = 2;
			}
			else if(Current.MaxDynamicDc < 51 && Current.MinDynamicDc < 51)
			{
				if(LastMinStateBatOptDC != Current.MinDynamicDc)
				{
					LastMinStateBatOptDC = Current.MinDynamicDc;
					SettingsStore.SetByte("ProcessorPolicy", "LastMinStateBatOptDC", LastMinStateBatOptDC);
				}
				if(LastMaxStateBatOptDC != Current.MaxDynamicDc)
				{
					LastMaxStateBatOptDC = Current.MaxDynamicDc;
					SettingsStore.SetByte("ProcessorPolicy", "LastMaxStateBatOptDC", LastMaxStateBatOptDC);
				}
				PowerPolicy.DcPolicyValue = 1;
			}
			else
			{
				if(LastMinStateDynSwiDC != Current.MinDynamicDc)
				{
					LastMinStateDynSwiDC = Current.MinDynamicDc;
					SettingsStore.SetByte("ProcessorPolicy", "LastMinStateDynSwiDC", LastMinStateDynSwiDC);
				}
				if(LastMaxStateDynSwiDC != Current.MaxDynamicDc)
				{
					LastMaxStateDynSwiDC = Current.MaxDynamicDc;
					SettingsStore.SetByte("ProcessorPolicy", "LastMaxStateDynSwiDC", LastMaxStateDynSwiDC);
				}
				PowerPolicy.DcPolicyValue = 3;
			}
		}

		/// <summary>
		/// Rebuilds every per-plan list from scratch, enumerating plan GUIDs at increasing indices
		/// until the API returns nonzero; GetState and the name lookup each append one entry per
		/// plan, so the lists stay aligned.
		/// </summary>
		private static void GetPowerPlanes()
		{
			PowerPlaneGUIDs = new List<Byte[]>(0);
			PlanNames = new List<String>(0);
			PlanSettingsList = new List<PlanSettings>(0);
			MinStateGUIDs = new List<Byte[]>(0);
			MaxStateGUIDs = new List<Byte[]>(0);
			PlanCount = 0;

			Int32 Size;
			UInt32 Res;
			Byte[] ByteValue;

			for( ; ; )
			{
				// A fresh array each pass, because the list keeps the reference.
				ByteValue = new Byte[16];
				Size = 16;
				Res = NativePowerApi.PowerEnumerate(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 16, PlanCount, ByteValue, ref Size);
				if(Res != 0) { break; }

				PlanCount++;
				PowerPlaneGUIDs.Add(ByteValue);
				Boolean Valid = false;
				GetState(ByteValue, ref Valid);

				Boolean NameRead = false;
				// The first call passes a null buffer to learn the byte size; the second fills a
				// buffer of that size.
				Size = 0;
				Res = NativePowerApi.PowerReadFriendlyName(IntPtr.Zero, ByteValue, IntPtr.Zero, IntPtr.Zero, null, ref Size);
				if(Res == 0 && Size != 0)
				{
					Byte[] NameBytes = new Byte[Size];
					Res = NativePowerApi.PowerReadFriendlyName(IntPtr.Zero, ByteValue, IntPtr.Zero, IntPtr.Zero, NameBytes, ref Size);
					if(Res == 0 && Size != 0)
					{
						// The name is decoded as UTF-16 and trailing NUL characters are trimmed.
						PlanNames.Add(System.Text.Encoding.Unicode.GetString(NameBytes).Trim(new Char[1] { '\0' }));
						NameRead = true;
					}
				}
				// The placeholder keeps PlanNames aligned with the GUID list when no name can be
				// read.
				if(NameRead == false) { PlanNames.Add("Unknown Power Plan"); }
			}

			// With no plans, the GUID and name lists become null and both policy values reset to
			// 0; StateGUIDsSetup, SetActivePlan and RestorePlanSettings check PolicyAvailable
			// before indexing.
			if(PlanCount == 0)
			{
				PlanCount = 0;
				PowerPlaneGUIDs = null;
				PlanNames = null;
				PolicyAvailable = false;
				PowerPolicy.AcPolicyValue = 0;
				PowerPolicy.DcPolicyValue = 0;
				return;
			}
			PolicyAvailable = true;
		}

		/// <summary>
		/// Appends one min GUID, one max GUID and one PlanSettings for the given plan. The settings
		/// at enumeration positions 1 and 3 of the processor subgroup are taken as min and max. If
		/// either cannot be enumerated, null GUIDs and an invalid entry are added, so the indices
		/// still line up.
		/// </summary>
		private static void GetState(Byte[] PowerPlaneGUID, ref Boolean Valid)
		{
			Boolean Found = false;
			Byte[] MinGUID = new Byte[16];
			Byte[] MaxGUID = new Byte[16];
			Int32 Size = 16;
			UInt32 Result, DefaultResult;

			// Size must come back as 16 for a whole GUID; it is reset before the second call
			// because each call overwrites it.
			Result = NativePowerApi.PowerEnumerate(IntPtr.Zero, PowerPlaneGUID, GUID_PROCESSOR_SETTINGS_SUBGROUP_BYTEARRAY, 18, 1, MinGUID, ref Size);
			if(Result == 0 && Size == 16)
			{
				Size = 16;
				Result = NativePowerApi.PowerEnumerate(IntPtr.Zero, PowerPlaneGUID, GUID_PROCESSOR_SETTINGS_SUBGROUP_BYTEARRAY, 18, 3, MaxGUID, ref Size);
				if(Result == 0 && Size == 16) { Found = true; }
			}

			if(Found == true)
			{
				MinStateGUIDs.Add(MinGUID);
				MaxStateGUIDs.Add(MaxGUID);
			}
			else
			{
				MinStateGUIDs.Add(null);
				MaxStateGUIDs.Add(null);
			}

			Int32 MinAC = 0, MaxAC = 0, MinDC = 0, MaxDC = 0;
			Int32 MinACDefault = 0, MaxACDefault = 0, MinDCDefault = 0, MaxDCDefault = 0;

			if(Found == true)
			{
				// Found is reused, so Valid ends true only if all eight reads succeed (current and
				// default, AC and DC, min and max); the chain stops at the first failure.
				Found = false;
				Result = NativePowerApi.PowerReadACValueIndex(IntPtr.Zero, PowerPlaneGUID, GUID_PROCESSOR_SETTINGS_SUBGROUP_BYTEARRAY, MinGUID, ref MinAC);
				DefaultResult = NativePowerApi.PowerReadACDefaultIndex(IntPtr.Zero, PowerPlaneGUID, GUID_PROCESSOR_SETTINGS_SUBGROUP_BYTEARRAY, MinGUID, ref MinACDefault);
				if(Result == 0 && DefaultResult == 0)
				{
					Result = NativePowerApi.PowerReadACValueIndex(IntPtr.Zero, PowerPlaneGUID, GUID_PROCESSOR_SETTINGS_SUBGROUP_BYTEARRAY, MaxGUID, ref MaxAC);
					DefaultResult = NativePowerApi.PowerReadACDefaultIndex(IntPtr.Zero, PowerPlaneGUID, GUID_PROCESSOR_SETTINGS_SUBGROUP_BYTEARRAY, MaxGUID, ref MaxACDefault);
					if(Result == 0 && DefaultResult == 0)
					{
						Result = NativePowerApi.PowerReadDCValueIndex(IntPtr.Zero, PowerPlaneGUID, GUID_PROCESSOR_SETTINGS_SUBGROUP_BYTEARRAY, MinGUID, ref MinDC);
						DefaultResult = NativePowerApi.PowerReadDCDefaultIndex(IntPtr.Zero, PowerPlaneGUID, GUID_PROCESSOR_SETTINGS_SUBGROUP_BYTEARRAY, MinGUID, ref MinDCDefault);
						if(Result == 0 && DefaultResult == 0)
						{
							Result = NativePowerApi.PowerReadDCValueIndex(IntPtr.Zero, PowerPlaneGUID, GUID_PROCESSOR_SETTINGS_SUBGROUP_BYTEARRAY, MaxGUID, ref MaxDC);
							DefaultResult = NativePowerApi.PowerReadDCDefaultIndex(IntPtr.Zero, PowerPlaneGUID, GUID_PROCESSOR_SETTINGS_SUBGROUP_BYTEARRAY, MaxGUID, ref MaxDCDefault);
							if(Result == 0 && DefaultResult == 0) { Found = true; }
						}
					}
				}
			}

			PlanSettings EditingState = new PlanSettings();
			EditingState.Valid = Found;
			if(Found == true)
			{
				// Each value is cast to Byte, keeping only its low byte.
				EditingState.MinDynamicAc = (Byte)MinAC;
				EditingState.MaxDynamicAc = (Byte)MaxAC;
				EditingState.MinDynamicDc = (Byte)MinDC;
				EditingState.MaxDynamicDc = (Byte)MaxDC;
				// AcValue/AcDefault and DcValue/DcDefault receive the default min and max for each
				// source; the default branch of WritePlanValues writes them back as min and max.
				EditingState.AcValue = (Byte)MinACDefault;
				EditingState.AcDefault = (Byte)MaxACDefault;
				EditingState.DcValue = (Byte)MinDCDefault;
				EditingState.DcDefault = (Byte)MaxDCDefault;
			}
			// Added even when invalid, to keep the list aligned with PowerPlaneGUIDs.
			PlanSettingsList.Add(EditingState);
		}

		/// <summary>
		/// Re-reads the four current values of the active plan. Returns false on any read failure
		/// or when nothing changed; otherwise it replaces the cached entry, keeping its stored
		/// defaults, and returns true.
		/// </summary>
		private static Boolean RefreshPlanSettings()
		{
			Int32 MinAC = 0, MaxAC = 0, MinDC = 0, MaxDC = 0;

			if(NativePowerApi.PowerReadACValueIndex(IntPtr.Zero, PowerPlaneGUIDs[CurrentPowerPlane], GUID_PROCESSOR_SETTINGS_SUBGROUP_BYTEARRAY, MinStateGUIDs[CurrentPowerPlane], ref MinAC) != 0) { return false; }
			if(NativePowerApi.PowerReadACValueIndex(IntPtr.Zero, PowerPlaneGUIDs[CurrentPowerPlane], GUID_PROCESSOR_SETTINGS_SUBGROUP_BYTEARRAY, MaxStateGUIDs[CurrentPowerPlane], ref MaxAC) != 0) { return false; }
			if(NativePowerApi.PowerReadDCValueIndex(IntPtr.Zero, PowerPlaneGUIDs[CurrentPowerPlane], GUID_PROCESSOR_SETTINGS_SUBGROUP_BYTEARRAY, MinStateGUIDs[CurrentPowerPlane], ref MinDC) != 0) { return false; }
			if(NativePowerApi.PowerReadDCValueIndex(IntPtr.Zero, PowerPlaneGUIDs[CurrentPowerPlane], GUID_PROCESSOR_SETTINGS_SUBGROUP_BYTEARRAY, MaxStateGUIDs[CurrentPowerPlane], ref MaxDC) != 0) { return false; }

			PlanSettings Current = PlanSettingsList[CurrentPowerPlane];
			if(Current.MinDynamicAc == (Byte)MinAC && Current.MaxDynamicAc == (Byte)MaxAC && Current.MinDynamicDc == (Byte)MinDC && Current.MaxDynamicDc == (Byte)MaxDC) { return false; }

			PlanSettings EditingState = new PlanSettings();
			EditingState.Valid = true;
			EditingState.MinDynamicAc = (Byte)MinAC;
			EditingState.MaxDynamicAc = (Byte)MaxAC;
			EditingState.MinDynamicDc = (Byte)MinDC;
			EditingState.MaxDynamicDc = (Byte)MaxDC;
			EditingState.AcValue = Current.AcValue;
			EditingState.AcDefault = Current.AcDefault;
			EditingState.DcValue = Current.DcValue;
			EditingState.DcDefault = Current.DcDefault;
			// PlanSettings is a struct, so the new value must be stored back into the list.
			PlanSettingsList[CurrentPowerPlane] = EditingState;
			return true;
		}

		/// <summary>
		/// Reads the active scheme and sets it active again, returning true only if both calls
		/// succeed; the write methods call this after writing, so the active scheme is re-applied
		/// with the new values.
		/// </summary>
		private static Boolean IsPowerCfgActive()
		{
			IntPtr PublicValueIntPtr = IntPtr.Zero;
			UInt32 Result;
			Byte[] ByteResult;
			Result = NativePowerApi.PowerGetActiveScheme(IntPtr.Zero, ref PublicValueIntPtr);
			if(Result == 0)
			{
				ByteResult = new Byte[16];
				Marshal.Copy(PublicValueIntPtr, ByteResult, 0, 16);
				Kernel32.LocalFree(PublicValueIntPtr);
				Result = NativePowerApi.PowerSetActiveScheme(IntPtr.Zero, ByteResult);
			}
			else { return false; }
			if(Result == 0) { return true; }
			return false;
		}
	}
}
