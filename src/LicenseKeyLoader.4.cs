/*
 * Builds one list of the license keys found on the machine: an entry per Guardant dongle address,
 * then at most one Hasp license. Each helper catches and logs its own exceptions and falls back to
 * an empty list or zero, so a failing driver only leaves its entries out. An entry is flagged
 * active when its value equals the active value read from the running server; a stopped server
 * yields zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gardalor;
using Gardalor.ClientServer.LicenseInstall;


internal class LicenseKeyLoader
{
	public static List<LicenseKeyInfo> LoadLicenseKeys()
	{
		uint activeAddress = 0u;
		ulong activeFeatureId = 0uL;
		List<LicenseKeyInfo> list = new List<LicenseKeyInfo>();
		List<uint> dongleAddresses = GetDongleAddresses();
		if (dongleAddresses.Any())
		{
			// The active address is read only when dongles exist, so no server query runs
			// otherwise.
			activeAddress = GetActiveDongleAddress();
			foreach (uint current in dongleAddresses)
			{
				list.Add(new LicenseKeyInfo(LicenseKeyTypes.Guardant, current.ToString(Module.s<string>(4199690459u)), activeAddress == current, string.Empty));
			}
		}
		List<LicenseDongle.LicenseIds> licenseIds = GetLicenseIds();
		if (licenseIds.Any())
		{
			activeFeatureId = GetActiveFeatureId();
			foreach (LicenseDongle.LicenseIds ids in licenseIds)
			{
				// Hasp entries carry the key ID as the fourth argument, which Guardant entries
				// leave empty.
				list.Add(new LicenseKeyInfo(LicenseKeyTypes.Hasp, ids.FeatureId.ToString(), activeFeatureId == ids.FeatureId, ids.KeyId.ToString()));
			}
		}
		return list;
	}
	private static List<uint> GetDongleAddresses()
	{
		List<uint> list = new List<uint>();
		try
		{
			List<uint> addresses = DongleLicense.EnumerateDongleAddresses();
			if (addresses != null)
			{
				list.AddRange(addresses);
			}
		}
		catch (Exception e)
		{
			ErrorLogger.Log(e, Module.v<string>(2287041189u));
		}
		return list;
	}
	private static List<LicenseDongle.LicenseIds> GetLicenseIds()
	{
		List<LicenseDongle.LicenseIds> list = new List<LicenseDongle.LicenseIds>();
		try
		{
			LicenseDongle.LicenseIds current = LicenseDongle.TryReadLicenseIds();
			// A zero feature ID counts as no license found, so the list has one entry or none.
			if (current.FeatureId != 0uL)
			{
				list.Add(current);
			}
		}
		catch (Exception e)
		{
			ErrorLogger.Log(e, Module.t<string>(2658495268u));
		}
		return list;
	}
	private static uint GetActiveDongleAddress()
	{
		uint address = 0u;
		try
		{
			// A stopped server and a failed read both give zero, so callers cannot tell them
			// apart.
			if (ServerStateProvider.GetState() == ServerStates.Stopped)
			{
				address = 0u;
			}
			else
			{
				address = DongleLicense.ReadEmbeddedVersion();
			}
		}
		catch (Exception e)
		{
			ErrorLogger.Log(e, Module.s<string>(279389419u));
			address = 0u;
		}
		return address;
	}
	private static ulong GetActiveFeatureId()
	{
		ulong result = 0uL;
		try
		{
			if (ServerStateProvider.GetState() == ServerStates.Stopped)
			{
				result = 0uL;
			}
			else
			{
				// The active feature ID is the stored 64-bit value, compared against each
				// license's FeatureId.
				result = LicenseDongle.ReadStoredUInt64();
			}
		}
		catch (Exception e)
		{
			ErrorLogger.Log(e, Module.v<string>(2970557161u));
			result = 0uL;
		}
		return result;
	}
}
