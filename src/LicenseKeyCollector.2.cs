/*
 * Builds one list describing HASP and Guardant license keys. For each kind it first enumerates
 * keys and, only if any were found, reads which key is connected and flags the matching entry.
 * Each helper catches and logs its own exceptions and then returns an empty list or zero, so a
 * failing source adds no entries and doesn't stop the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gardalor.ClientServer.LicenseInstall;
using Gardalor.ClientServer.Model.Interface;

internal class LicenseKeyCollector
{
	public static List<LicenseKeyInfo> CollectLicenseKeys()
	{
		List<LicenseKeyInfo> list = new List<LicenseKeyInfo>();
		List<uint> source = GetHaspSerials();
		if (source.Any())
		{
			uint connectedHaspSerial = GetConnectedHaspSerial();
			foreach (uint current in source)
			{
				// The connected flag is set by comparing the serial with the one read above. HASP
				// entries leave the fourth field empty.
				list.Add(new LicenseKeyInfo(LicenseKeyTypes.HASP, current.ToString(), connectedHaspSerial == current, string.Empty));
			}
		}
		List<LicenseManager.LicenseIdentity> identities = GetGuardantIdentities();
		if (identities.Any())
		{
			ulong connectedGuardantId = GetConnectedGuardantId();
			foreach (LicenseManager.LicenseIdentity identity in identities)
			{
				// The key text is the product id, and the identity's serial goes into the fourth
				// field.
				list.Add(new LicenseKeyInfo(LicenseKeyTypes.Guardant, identity.ProductId.ToString(), connectedGuardantId == identity.ProductId, identity.Serial.ToString()));
			}
		}
		return list;
	}

	private static List<uint> GetHaspSerials()
	{
		List<uint> list = new List<uint>();
		try
		{
			List<uint> ids = DongleLicenseManager.EnumerateDongleIds();
			if (ids != null)
			{
				list.AddRange(ids);
			}
		}
		catch (Exception ex)
		{
			ErrorLogger.LogError(ex, "HaspService.GetSerialNumbers error");
		}
		return list;
	}

	private static List<LicenseManager.LicenseIdentity> GetGuardantIdentities()
	{
		List<LicenseManager.LicenseIdentity> list = new List<LicenseManager.LicenseIdentity>();
		try
		{
			LicenseManager.LicenseIdentity identity = LicenseManager.GetLicenseIdentitySafe();
			// A product id of zero counts as no key, so this list holds zero or one identity.
			if (identity.ProductId != 0UL)
			{
				list.Add(identity);
			}
		}
		catch (Exception ex)
		{
			ErrorLogger.LogError(ex, "GuardantService.GetSerialNumbers error");
		}
		return list;
	}

	private static uint GetConnectedHaspSerial()
	{
		try
		{
			// While the server is connecting, no read is made, so no nonzero serial is flagged
			// connected.
			if (ServerContext.GetServerState() == Gardalor.ServerStates.Connecting)
			{
				return 0u;
			}
			return DongleLicenseManager.ReadEmbeddedHeaderUInt();
		}
		catch (Exception ex)
		{
			ErrorLogger.LogError(ex, "HaspService.ConnectedSerialNumber error");
		}
		return 0u;
	}

	private static ulong GetConnectedGuardantId()
	{
		try
		{
			// Same rule as for HASP: returns 0 while connecting.
			if (ServerContext.GetServerState() == Gardalor.ServerStates.Connecting)
			{
				return 0ul;
			}
			return LicenseManager.ReadStoredValue();
		}
		catch (Exception ex)
		{
			ErrorLogger.LogError(ex, "GuardantService.ConnectedSerialNumber error");
		}
		return 0ul;
	}
}
