/*
 * Lists the license keys found on this machine, net dongle IDs first and then the dongle license,
 * marking each one that matches the selection read for its type. Each lookup catches and logs its
 * own exceptions and returns an empty list or zero, so a failing source only drops its own keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gardalor;
using Gardalor.ClientServer.LicenseInstall;

internal class LicenseKeyProvider
{
	public static List<LicenseKeyInfo> GetLicenseKeys()
	{
		List<LicenseKeyInfo> keys = new List<LicenseKeyInfo>();
		List<uint> netDongleIds = GetNetDongleIds();
		uint selectedNetDongleId = GetSelectedNetDongleId();
		if (netDongleIds.Any())
		{
			foreach (uint item in netDongleIds)
			{
				// Net entries carry an empty access code, and one is marked selected only when its
				// ID equals the selected ID.
				keys.Add(new LicenseKeyInfo(LicenseKeyTypes.DotNetNet, item.ToString(), selectedNetDongleId == item, string.Empty));
			}
		}
		List<LicenseDongle.LicenseInfo> dotNetLicenses = GetDotNetLicenses();
		if (dotNetLicenses.Any())
		{
			// The selected serial is read only when a license was found.
			ulong selectedDotNetSerial = GetSelectedDotNetSerial();
			foreach (LicenseDongle.LicenseInfo current in dotNetLicenses)
			{
				keys.Add(new LicenseKeyInfo(LicenseKeyTypes.DotNet, current.SerialNumber.ToString(), selectedDotNetSerial == current.SerialNumber, current.AccessCode.ToString()));
			}
		}
		return keys;
	}

	private static List<uint> GetNetDongleIds()
	{
		List<uint> list = new List<uint>();
		try
		{
			List<uint> ids = LicenseGuard.EnumerateDongleIds();
			if (ids != null)
			{
				list.AddRange(ids);
			}
		}
		catch (Exception ex)
		{
			ErrorLogger.LogException(ex, "Ошибка в запросе лицензий Rus.Net");
		}
		return list;
	}

	private static List<LicenseDongle.LicenseInfo> GetDotNetLicenses()
	{
		List<LicenseDongle.LicenseInfo> list = new List<LicenseDongle.LicenseInfo>();
		try
		{
			LicenseDongle.LicenseInfo item = LicenseDongle.ReadLicenseInfo();
			// A serial of 0 counts as no license, so this list holds at most one entry.
			if (item.SerialNumber != 0)
			{
				list.Add(item);
			}
		}
		catch (Exception ex)
		{
			ErrorLogger.LogException(ex, "Ошибка в запросе лицензий Rus.DotNet");
		}
		return list;
	}

	private static uint GetSelectedNetDongleId()
	{
		uint dongleId = default(uint);
		try
		{
			// The client state reads no selection and returns 0, the same value used after a
			// failure.
			if (ServerContext.GetState() == ServerStates.Client)
			{
				dongleId = 0u;
			}
			else
			{
				dongleId = LicenseGuard.ReadEmbeddedSignature();
			}
		}
		catch (Exception ex)
		{
			ErrorLogger.LogException(ex, "Ошибка в запросе лицензий Rus.Net");
			dongleId = 0u;
		}
		return dongleId;
	}

	private static ulong GetSelectedDotNetSerial()
	{
		ulong result = default(ulong);
		try
		{
			if (ServerContext.GetState() == ServerStates.Client)
			{
				result = 0uL;
			}
			else
			{
				result = LicenseDongle.ReadStoredUInt64();
			}
		}
		catch (Exception ex)
		{
			ErrorLogger.LogException(ex, "Ошибка в запросе лицензий Rus.DotNet");
			result = 0uL;
		}
		return result;
	}
}
