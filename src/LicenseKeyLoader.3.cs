/*
 * Builds one list of license dongle entries from Guardant and HASP devices and marks the entry
 * whose id matches the key currently stored. GetLicenseKeys calls each enumerator, and calls the
 * matching current-key reader only when that enumerator found something. Every helper logs and
 * swallows exceptions, so a failing device query gives an empty list or a zero current id instead
 * of an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gardalor;
using Gardalor.ClientServer.LicenseInstall;

internal class LicenseKeyLoader
{
    /// <summary>
    /// Guardant entries always come before HASP entries in the result.
    /// </summary>
    public static List<LicenseKeyInfo> GetLicenseKeys()
    {
        List<LicenseKeyInfo> result = new List<LicenseKeyInfo>();
        List<uint> guardantIds = GetGuardantKeyIds();
        if (guardantIds.Any())
        {
            uint currentGuardantId = GetCurrentGuardantKey();
            // Ids are zero-padded to ten digits, so 42 becomes "0000000042". Guardant entries
            // carry an empty secondary id.
            foreach (uint id in guardantIds)
                result.Add(new LicenseKeyInfo(LicenseKeyTypes.Guardant, id.ToString("D10"), currentGuardantId == id, string.Empty));
        }
        List<HaspDongle.LicenseIds> list = GetHaspLicenseIds();
        if (list.Any())
        {
            // HASP contributes at most one entry, and its secondary id goes in the last field.
            ulong currentHaspId = GetCurrentHaspKey();
            foreach (HaspDongle.LicenseIds licenseIds in list)
                result.Add(new LicenseKeyInfo(LicenseKeyTypes.Hasp, licenseIds.PrimaryId.ToString(), currentHaspId == licenseIds.PrimaryId, licenseIds.SecondaryId.ToString()));
        }
        return result;
    }

    private static List<uint> GetGuardantKeyIds()
    {
        List<uint> result = new List<uint>();
        try
        {
            List<uint> list = LicenseDongle.EnumerateDeviceIds();
            if (list != null)
                result.AddRange(list);
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex, "Произошла ошибка при получения списка ключей Guardant.");
        }
        return result;
    }

    private static List<HaspDongle.LicenseIds> GetHaspLicenseIds()
    {
        List<HaspDongle.LicenseIds> result = new List<HaspDongle.LicenseIds>();
        try
        {
            HaspDongle.LicenseIds licenseIds = HaspDongle.GetLicenseIdsSafe();
            // A zero primary id is treated as no dongle present. As a result, a zero current id
            // can never match a HASP entry.
            if (licenseIds.PrimaryId != 0UL)
                result.Add(licenseIds);
            return result;
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex, "Произошла ошибка при получения списка ключей Hasp.");
        }
        return result;
    }

    private static uint GetCurrentGuardantKey()
    {
        uint result;
        try
        {
            // While the server is running, the stored key is not read and 0 is returned instead.
            if (ServerContext.GetServerState() == ServerStates.Running)
                result = 0U;
            else
                result = LicenseDongle.LoadHeaderValue();
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex, "Произошла ошибка получения текущего ключа Guardant.");
            result = 0U;
        }
        return result;
    }

    private static ulong GetCurrentHaspKey()
    {
        ulong result;
        try
        {
            if (ServerContext.GetServerState() == ServerStates.Running)
                result = 0UL;
            else
                result = HaspDongle.ReadStoredUInt64();
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex, "Произошла ошибка получения текущего ключа Hasp.");
            result = 0UL;
        }
        return result;
    }
}
