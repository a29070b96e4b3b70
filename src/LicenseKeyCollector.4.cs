/*
 * Builds a list of license key descriptions from two hardware sources: each enumerated dongle id
 * becomes a standard software key, and one HASP key pair becomes a HyperLock key. Each key's flag
 * is set by comparing the key with a number read from the device. That number is read only when at
 * least one key of that kind was found, and only while the server is not started. Device reads
 * that throw are logged and replaced by an empty list or zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gardalor.ClientServer;

internal class LicenseKeyCollector
{
	public static List<LicenseInstall.LicenseKeyInfo> CollectLicenseKeys()
	{
		List<uint> dongleIds = GetDongleKeys();
		// With no dongles the customer number stays 0, so no dongle key is flagged.
		uint customerNumber = (dongleIds.Any() ? GetDongleCustomerNumber() : 0u);
		List<LicenseInstall.LicenseKeyInfo> keys = new List<LicenseInstall.LicenseKeyInfo>();
		foreach (uint dongleId in dongleIds)
		{
			// Ids are padded to seven digits, for example 42 becomes "0000042"; the flag is true
			// only when the id equals the customer number.
			keys.Add(new LicenseInstall.LicenseKeyInfo(LicenseInstall.LicenseKeyTypes.StandardSoftwareKey, dongleId.ToString(@"D7"), customerNumber == dongleId, string.Empty));
		}
		List<HaspLicense.KeyPair> haspKeys = GetHaspKeys();
		if (haspKeys.Any())
		{
			// A serial of 0 can never match, because GetHaspKeys drops pairs whose FirstPart is 0.
			ulong serialNumber = GetHaspSerialNumber();
			foreach (HaspLicense.KeyPair haspKey in haspKeys)
			{
				keys.Add(new LicenseInstall.LicenseKeyInfo(LicenseInstall.LicenseKeyTypes.HyperLockKey, haspKey.FirstPart.ToString(), serialNumber == haspKey.FirstPart, haspKey.SecondPart.ToString()));
			}
		}
		return keys;
	}

	private static List<uint> GetDongleKeys()
	{
		List<uint> result = new List<uint>();
		try
		{
			List<uint> ids = DongleLicense.EnumerateDongleIds();
			if (ids != null)
			{
				result.AddRange(ids);
			}
		}
		catch (Exception ex)
		{
			ErrorLogger.LogException(ex, @"Не удалось выполнить получение GUK-ключей");
		}
		return result;
	}

	private static List<HaspLicense.KeyPair> GetHaspKeys()
	{
		List<HaspLicense.KeyPair> result = new List<HaspLicense.KeyPair>();
		try
		{
			HaspLicense.KeyPair keyPair = HaspLicense.TryReadLicenseInfo();
			// A FirstPart of zero means no HASP key is present, so the list stays empty.
			if (keyPair.FirstPart != 0)
			{
				result.Add(keyPair);
			}
		}
		catch (Exception ex)
		{
			ErrorLogger.LogException(ex, @"Не удалось выполнить получение HL-ключей");
		}
		return result;
	}

	private static uint GetDongleCustomerNumber()
	{
		uint result;
		try
		{
			// While the server is started the dongle is not read and 0 is returned.
			result = ((ServerContext.GetServerState() != Gardalor.ServerStates.Started) ? DongleLicense.ReadCustomerNumber() : 0u);
		}
		catch (Exception ex)
		{
			ErrorLogger.LogException(ex, @"Не удалось выполнить получение номера заказчика для Guardant-ключей");
			result = 0u;
		}
		return result;
	}

	private static ulong GetHaspSerialNumber()
	{
		ulong result;
		try
		{
			result = ((ServerContext.GetServerState() == Gardalor.ServerStates.Started) ? 0 : HaspLicense.ReadStoredValue());
		}
		catch (Exception ex)
		{
			ErrorLogger.LogException(ex, @"Не удалось выполнить получение серийного номера для HL-ключа");
			result = 0uL;
		}
		return result;
	}
}
