/*
 * Gathers the hardware license keys visible to this machine into one list, first every Sentinel
 * dongle id and then at most one Guardant license. Each entry is marked active when its id equals
 * the stored id, which is read only when the server is not in the Licensing state. Every reader
 * logs and swallows its own exceptions, so a failing source just adds no entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gardalor.ClientServer.LicenseInstall;

internal class LicenseKeyCollector
{
	public static List<LicenseKeyInfo> BuildLicenseKeyInfos()
	{
		List<LicenseKeyInfo> list = new List<LicenseKeyInfo>();
		List<uint> sentinelIds = GetSentinelKeyIds();
		if (sentinelIds.Any())
		{
			uint activeSentinelId = GetActiveSentinelId();
			foreach (uint item in sentinelIds)
			{
				// Sentinel entries have no secondary id, so an empty string is passed.
				list.Add(new LicenseKeyInfo(LicenseKeyTypes.SentinelHaspSL, item.ToString(McObfuscation.s("\u0732c3ac3a2"), null), activeSentinelId == item, string.Empty));
			}
		}
		List<HaspLicense.LicenseInfo> guardantLicenses = GetGuardantLicenses();
		if (guardantLicenses.Any())
		{
			ulong activeGuardantId = GetActiveGuardantId();
			foreach (HaspLicense.LicenseInfo license in guardantLicenses)
			{
				// Guardant entries carry the secondary id as text.
				list.Add(new LicenseKeyInfo(LicenseKeyTypes.GuardantOneBase, license.PrimaryId.ToString(), activeGuardantId == license.PrimaryId, license.SecondaryId.ToString()));
			}
		}
		return list;
	}

	private static List<uint> GetSentinelKeyIds()
	{
		List<uint> list = new List<uint>();
		try
		{
			List<uint> ids = DongleGuard.GetDongleIds();
			// A null result from the dongle query leaves the list empty.
			if (ids != null)
			{
				list.AddRange(ids);
			}
		}
		catch (Exception ex)
		{
			LoggerFactory.LogException(ex, McObfuscation.t("\u074c3e5e3f9"));
		}
		return list;
	}

	private static List<HaspLicense.LicenseInfo> GetGuardantLicenses()
	{
		List<HaspLicense.LicenseInfo> list = new List<HaspLicense.LicenseInfo>();
		try
		{
			HaspLicense.LicenseInfo license = HaspLicense.ReadLicenseInfo();
			// A primary id of zero means no license and is skipped.
			if (license.PrimaryId != 0L)
			{
				list.Add(license);
			}
		}
		catch (Exception ex)
		{
			LoggerFactory.LogException(ex, McObfuscation.t("\u0752f303e2364"));
		}
		return list;
	}

	private static uint GetActiveSentinelId()
	{
		uint activeId;
		try
		{
			// During Licensing, zero is used instead of the stored id, so no entry counts as
			// active unless its id is zero.
			activeId = ((ServerContext.GetState() != Gardalor.ServerStates.Licensing) ? DongleGuard.ReadStoredVersion() : 0u);
		}
		catch (Exception ex)
		{
			LoggerFactory.LogException(ex, McObfuscation.t("\u0754b3a4b290e"));
			activeId = 0u;
		}
		return activeId;
	}

	private static ulong GetActiveGuardantId()
	{
		ulong activeId;
		try
		{
			// The Guardant branch follows the same Licensing rule as the Sentinel lookup.
			activeId = ((ServerContext.GetState() != Gardalor.ServerStates.Licensing) ? HaspLicense.ReadStoredId() : 0u);
		}
		catch (Exception ex)
		{
			LoggerFactory.LogException(ex, McObfuscation.s("\u0752736297486\u0341"));
			activeId = 0uL;
		}
		return activeId;
	}
}
