/*
 * Builds one list of license key entries from two sources, built-in dongle ids and a HASP license,
 * and marks which entry is current. Each helper catches and logs its own exceptions and falls back
 * to an empty list or zero, so LoadLicenseKeys gets no exception from them. When the server state
 * is SERVER_STATE_SLAVEING, both current-id helpers return zero, so an entry is marked current
 * only if its own id is zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gardalor.ClientServer.LicenseInstall;

internal class LicenseKeyCollector
{
	public static List<LicenseKeyInfo> LoadLicenseKeys()
	{
		List<LicenseKeyInfo> keys = new List<LicenseKeyInfo>();

		List<uint> builtinKeyIds = GetBuiltinKeyIds();
		if (builtinKeyIds.Any<uint>())
		{
			// The current id is read only when at least one built-in id exists.
			uint currentId = GetCurrentBuiltinKeyId();
			foreach (uint keyId in builtinKeyIds)
			{
				keys.Add(new LicenseKeyInfo(LicenseKeyTypes.KEY_TYPE_BUILTIN, keyId.ToString(Module.u<string>(1925078139u)), currentId == keyId, string.Empty));
			}
		}

		List<HaspLicense.LicenseInfo> haspLicenses = GetHaspLicenses();
		if (haspLicenses.Any<HaspLicense.LicenseInfo>())
		{
			ulong currentHaspId = GetCurrentHaspKeyId();
			foreach (HaspLicense.LicenseInfo license in haspLicenses)
			{
				// The HASP id is written in decimal here.
				keys.Add(new LicenseKeyInfo(LicenseKeyTypes.KEY_TYPE_DIGIT, license.KeyId.ToString(), currentHaspId == license.KeyId, license.SecondaryId.ToString()));
			}
		}

		return keys;
	}

	private static List<uint> GetBuiltinKeyIds()
	{
		List<uint> list = new List<uint>();
		try
		{
			List<uint> ids = DongleLicenseManager.GetDongleIds();
			if (ids != null)
			{
				list.AddRange(ids);
			}
		}
		catch (Exception ex)
		{
			ErrorLogger.Log(ex, Module.v<string>(1768776156u));
		}
		return list;
	}

	private static List<HaspLicense.LicenseInfo> GetHaspLicenses()
	{
		List<HaspLicense.LicenseInfo> list = new List<HaspLicense.LicenseInfo>();
		try
		{
			HaspLicense.LicenseInfo item = HaspLicense.ReadLicenseSafe();
			// A KeyId of zero counts as no license, so this list holds at most one entry.
			if (item.KeyId != 0UL)
			{
				list.Add(item);
			}
		}
		catch (Exception ex)
		{
			ErrorLogger.Log(ex, Module.r<string>(2007785522u));
		}
		return list;
	}

	private static uint GetCurrentBuiltinKeyId()
	{
		uint result;
		try
		{
			// Zero stands for no current dongle, here and after an error.
			if (ServerProvider.GetServerState() == Gardalor.ServerStates.SERVER_STATE_SLAVEING)
			{
				result = 0u;
			}
			else
			{
				result = DongleLicenseManager.GetCurrentDongleId();
			}
		}
		catch (Exception ex)
		{
			ErrorLogger.Log(ex, Module.v<string>(1819372381u));
			result = 0u;
		}
		return result;
	}

	private static ulong GetCurrentHaspKeyId()
	{
		ulong result;
		try
		{
			if (ServerProvider.GetServerState() == Gardalor.ServerStates.SERVER_STATE_SLAVEING)
			{
				result = 0uL;
			}
			else
			{
				// LoadLicenseKeys compares this stored value with each HASP KeyId to mark the
				// current entry.
				result = HaspLicense.ReadStoredCounter();
			}
		}
		catch (Exception ex)
		{
			ErrorLogger.Log(ex, Module.u<string>(2487344640u));
			result = 0uL;
		}
		return result;
	}
}
