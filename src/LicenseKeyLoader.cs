/*
 * Builds one list of license keys from two sources, attached dongle IDs and a stored license
 * record, and flags the active one in each. Each source's reader logs and swallows its own
 * exceptions, so a failing source adds nothing. The active IDs are read only when their source
 * returned entries and the server state is not Didnt. Otherwise they stay zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal class LicenseKeyLoader
{
	public static List<Gardalor.ClientServer.LicenseInstall.LicenseKeyInfo> BuildLicenseKeys()
	{
		List<uint> dongleIds = null;
		uint activeDongleId = 0u;
		ulong activeLicenseId = 0uL;
		List<Gardalor.ClientServer.LicenseInstall.LicenseKeyInfo> keys = new List<Gardalor.ClientServer.LicenseInstall.LicenseKeyInfo>();
		dongleIds = GetDongleIds();
		if (Enumerable.Any(dongleIds))
		{
			activeDongleId = ReadDongleId();
			foreach (uint current in dongleIds)
			{
				// An entry is active when its ID equals the dongle header value: IDs [5, 7] with
				// header 7 flag only 7.
				keys.Add(new Gardalor.ClientServer.LicenseInstall.LicenseKeyInfo(Gardalor.ClientServer.LicenseInstall.LicenseKeyTypes.Dongle, current.ToString(), activeDongleId == current, string.Empty));
			}
		}
		List<HaspLicenseManager.LicenseRecord> records = GetLicenseRecords();
		if (Enumerable.Any(records))
		{
			activeLicenseId = ReadActiveLicenseId();
			foreach (HaspLicenseManager.LicenseRecord record in records)
			{
				// Unlike dongle entries, these carry the record's activation code instead of an
				// empty string.
				keys.Add(new Gardalor.ClientServer.LicenseInstall.LicenseKeyInfo(Gardalor.ClientServer.LicenseInstall.LicenseKeyTypes.Guardant, record.LicenseId.ToString(), activeLicenseId == record.LicenseId, record.ActivationCode.ToString()));
			}
		}
		return keys;
	}

	private static List<uint> GetDongleIds()
	{
		List<uint> result = new List<uint>();
		try
		{
			List<uint> ids = DongleReader.ReadKeyIds();
			if (ids != null)
			{
				result.AddRange(ids);
			}
		}
		catch (Exception ex)
		{
			ErrorLogger.Log(ex, nameof(GetDongleIds));
		}
		return result;
	}

	private static List<HaspLicenseManager.LicenseRecord> GetLicenseRecords()
	{
		List<HaspLicenseManager.LicenseRecord> result = new List<HaspLicenseManager.LicenseRecord>();
		try
		{
			HaspLicenseManager.LicenseRecord record = HaspLicenseManager.ReadLicenseRecord();
			// A zero LicenseId counts as no license, so this returns at most one record.
			if (record.LicenseId != 0uL)
			{
				result.Add(record);
			}
		}
		catch (Exception ex)
		{
			ErrorLogger.Log(ex, nameof(GetLicenseRecords));
		}
		return result;
	}

	private static uint ReadDongleId()
	{
		uint result = 0u;
		try
		{
			if (ServerContext.GetServerState() != Gardalor.ServerStates.Didnt)
			{
				result = DongleReader.ReadEmbeddedHeader();
			}
			else
			{
				result = 0u;
			}
		}
		catch (Exception ex)
		{
			ErrorLogger.Log(ex, nameof(ReadDongleId));
			result = 0u;
		}
		return result;
	}

	private static ulong ReadActiveLicenseId()
	{
		ulong result = 0uL;
		try
		{
			if (ServerContext.GetServerState() != Gardalor.ServerStates.Didnt)
			{
				result = HaspLicenseManager.ReadStoredCounter();
			}
			else
			{
				result = 0uL;
			}
		}
		catch (Exception ex)
		{
			ErrorLogger.Log(ex, nameof(ReadActiveLicenseId));
			// Zero can never match a listed record, because records with a zero ID were filtered
			// out.
			result = 0uL;
		}
		return result;
	}
}
