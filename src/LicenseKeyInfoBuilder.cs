/*
 * Builds one list of license key entries from two sources, hardware dongle IDs and a Guardant
 * license record, and flags the entry that is currently selected. Each source and each selection
 * is read by a helper that logs any exception and falls back to an empty list or zero, so a
 * failing source adds nothing rather than aborting the call. Selected IDs are read only when the
 * server is not in the Backup state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gardalor;
using Gardalor.ClientServer.LicenseInstall;

internal class LicenseKeyInfoBuilder
{
    public static List<LicenseKeyInfo> GetLicenseKeyInfos()
    {
        var licenseKeyInfo = new List<LicenseKeyInfo>();
        List<uint> keys = GetDongleKeys();
        uint selectedKey = GetSelectedDongleKey();
        if (keys.Any())
            foreach (var key in keys)
                licenseKeyInfo.Add(new LicenseKeyInfo(LicenseKeyTypes.HardLock, key.ToString(), selectedKey == key, string.Empty));

        List<LicenseGuard.LicenseIds> licensesData = GetGuardantLicenses();
        // With no Guardant license, the selected Guardant ID is never read.
        if (!licensesData.Any())
            return licenseKeyInfo;
        var id = GetSelectedGuardantId();
        foreach (var licData in licensesData)
            licenseKeyInfo.Add(new LicenseKeyInfo(LicenseKeyTypes.GuardantCloud,
                licData.Id.ToString(),
                id == licData.Id,
                licData.SecondaryId.ToString()));
        return licenseKeyInfo;
    }

    static List<uint> GetDongleKeys()
    {
        var keys = new List<uint>();
        try
        {
            var dongleKeys = DongleLicenseChecker.EnumerateDongleIds();
            if (dongleKeys != null)
                keys.AddRange(dongleKeys);
        }
        catch (Exception ex)
        {
            ErrorLogger.Log(ex, "Ошибка получения ключей HL");
        }
        return keys;
    }

    static List<LicenseGuard.LicenseIds> GetGuardantLicenses()
    {
        var result = new List<LicenseGuard.LicenseIds>();

        try
        {
            var lkdata = LicenseGuard.TryLoadLicenseIds();
            // An Id of zero is taken to mean no license, which leaves the list empty.
            if (lkdata.Id != 0uL)
                result.Add(lkdata);
        }
        catch (Exception exception)
        {
            ErrorLogger.Log(exception, "Ошибка получения списка лицензишек Guardant");
        }

        return result;
    }

    static uint GetSelectedDongleKey()
    {
        try
        {
            if (ServerHost.GetServerState() != ServerStates.Backup)
                return DongleLicenseChecker.ReadHeaderWord();
        }
        catch (Exception ex)
        {
            ErrorLogger.Log(ex, "Ошибка получения выранного ключа HL");
        }

        // Zero is returned both in the Backup state and after a failure.
        return 0;
    }

    static ulong GetSelectedGuardantId()
    {
        ulong selectedKey = 0;
        try
        {
            // Without this branch the result stays zero.
            if (ServerHost.GetServerState() != ServerStates.Backup)
                selectedKey = LicenseGuard.ReadStoredValue();
        }
        catch (Exception exception)
        {
            ErrorLogger.Log(exception, "Ошибка получения выранного ключа из Guardant");
            selectedKey = 0uL;
        }
        return selectedKey;
    }
}
