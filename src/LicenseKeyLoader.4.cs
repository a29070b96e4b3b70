using System;
using System.Collections.Generic;
using System.Linq;
using Gardalor;
using Gardalor.ClientServer.LicenseInstall;


internal class LicenseKeyLoader
{
	public static List<LicenseKeyInfo> LoadLicenseKeys()
	{
		uint num0 = 0u;
		ulong num2 = 0uL;
		List<LicenseKeyInfo> list = new List<LicenseKeyInfo>();
		List<uint> list2 = GetDongleAddresses();
		if (list2.Any())
		{
			// The active address is read only when at least one dongle is listed; otherwise no key
			// needs marking.
			num0 = GetActiveDongleAddress();
			foreach (uint current in list2)
			{
				// A key is flagged active when its address equals the active one, which is 0 while
				// stopped or after a failure.
				list.Add(new LicenseKeyInfo(LicenseKeyTypes.Guardant, current.ToString(Module.s<string>(4199690459u)), num0 == current, string.Empty));
			}
		}
		List<LicenseDongle.LicenseIds> list3 = GetLicenseIds();
		if (list3.Any())
		{
			num2 = GetActiveFeatureId();
			foreach (LicenseDongle.LicenseIds current2 in list3)
			{
				// Only HASP entries carry a key id; Guardant entries get an empty string.
				list.Add(new LicenseKeyInfo(LicenseKeyTypes.Hasp, current2.FeatureId.ToString(), num2 == current2.FeatureId, current2.KeyId.ToString()));
			}
		}
		return list;
	}
	private static List<uint> GetDongleAddresses()
	{
		List<uint> list = new List<uint>();
		try
		{
			List<uint> list2 = DongleLicense.EnumerateDongleAddresses();
			// A null enumeration is treated as no dongles rather than an error.
			if (list2 != null)
			{
				list.AddRange(list2);
			}
		}
		catch (Exception e)
		{
			// On failure the empty list is returned, so loading continues with HASP keys.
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
			// A zero feature id means nothing was read, so the list stays empty.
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
		uint num0 = 0u;
		try
		{
			// While stopped the active key is not read and 0 is returned.
			if (ServerStateProvider.GetState() == ServerStates.Stopped)
			{
				num0 = 0u;
			}
			else
			{
				num0 = DongleLicense.ReadEmbeddedVersion();
			}
		}
		catch (Exception e)
		{
			ErrorLogger.Log(e, Module.s<string>(279389419u));
			num0 = 0u;
		}
		return num0;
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
