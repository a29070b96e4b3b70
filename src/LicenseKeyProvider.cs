using System;
using System.Collections.Generic;
using System.Linq;
using Gardalor;
using Gardalor.ClientServer.LicenseInstall;

internal class LicenseKeyProvider
{
	public static List<LicenseKeyInfo> GetLicenseKeys()
	{
		List<LicenseKeyInfo> list2 = new List<LicenseKeyInfo>();
		List<uint> list = GetNetDongleIds();
		// The selected ID is 0 on a client installation or when the read fails, so no net dongle
		// is marked as selected in those cases.
		uint num = GetSelectedNetDongleId();
		if (list.Any())
		{
			foreach (uint item in list)
			{
				list2.Add(new LicenseKeyInfo(LicenseKeyTypes.DotNetNet, item.ToString(), num == item, string.Empty));
			}
		}
		// At most one entry comes back here, because the local key is read as a single record.
		List<LicenseDongle.LicenseInfo> list3 = GetDotNetLicenses();
		if (list3.Any())
		{
			// This is read only when a local license exists, which avoids a stored-key read that
			// no entry would use.
			ulong num8 = GetSelectedDotNetSerial();
			foreach (LicenseDongle.LicenseInfo current in list3)
			{
				list2.Add(new LicenseKeyInfo(LicenseKeyTypes.DotNet, current.SerialNumber.ToString(), num8 == current.SerialNumber, current.AccessCode.ToString()));
			}
		}
		return list2;
	}

	private static List<uint> GetNetDongleIds()
	{
		List<uint> list = new List<uint>();
		try
		{
			List<uint> list2 = LicenseGuard.EnumerateDongleIds();
			if (list2 != null)
			{
				list.AddRange(list2);
			}
		}
		catch (Exception ex)
		{
			ErrorLogger._CaYNDj2DnbYMDMmEOxx6ht3VKyN(ex, "Ошибка в запросе лицензий Rus.Net");
		}
		return list;
	}

	private static List<LicenseDongle.LicenseInfo> GetDotNetLicenses()
	{
		List<LicenseDongle.LicenseInfo> list = new List<LicenseDongle.LicenseInfo>();
		try
		{
			LicenseDongle.LicenseInfo item = LicenseDongle._Is7mPJAyUxnNA5LZjasorPOtf9A();
			// A serial of 0 is treated as "no local key", so nothing is listed for it.
			if (item.SerialNumber != 0)
			{
				list.Add(item);
			}
		}
		catch (Exception ex)
		{
			ErrorLogger._CaYNDj2DnbYMDMmEOxx6ht3VKyN(ex, "Ошибка в запросе лицензий Rus.DotNet");
		}
		return list;
	}

	private static uint GetSelectedNetDongleId()
	{
		uint num = default(uint);
		try
		{
			if (_XsM5yUzolhOSgoi8tmominuThGH._DJQig3sWc2RCzXrkLTJXzxIz12g() == ServerStates.Client)
			{
				num = 0u;
			}
			else
			{
				num = LicenseGuard.ReadEmbeddedSignature();
			}
		}
		catch (Exception ex)
		{
			ErrorLogger._CaYNDj2DnbYMDMmEOxx6ht3VKyN(ex, "Ошибка в запросе лицензий Rus.Net");
			// On failure this resets to 0 so that a partial read cannot mark a dongle as selected.
			num = 0u;
		}
		return num;
	}

	private static ulong GetSelectedDotNetSerial()
	{
		ulong result = default(ulong);
		try
		{
			if (_XsM5yUzolhOSgoi8tmominuThGH._DJQig3sWc2RCzXrkLTJXzxIz12g() == ServerStates.Client)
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
			ErrorLogger._CaYNDj2DnbYMDMmEOxx6ht3VKyN(ex, "Ошибка в запросе лицензий Rus.DotNet");
			result = 0uL;
		}
		return result;
	}
}
