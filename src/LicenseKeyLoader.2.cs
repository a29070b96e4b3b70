/// <summary>
/// Builds the list of installed license keys to show or report: trial key IDs from the device
/// license come first, then at most one stored license identity. Each entry is flagged active when
/// its ID equals the currently active trial or product ID. Every helper catches its own exceptions,
/// logs them and falls back to an empty list or zero, so a failing source drops only its own
/// entries. When the server state is NoLicense, both active IDs are forced to zero.
/// </summary>
internal class LicenseKeyLoader
{
    public static System.Collections.Generic.List<Gardalor.ClientServer.LicenseInstall.LicenseKeyInfo> GetLicenseKeys()
    {
        System.Collections.Generic.List<Gardalor.ClientServer.LicenseInstall.LicenseKeyInfo> keys = new System.Collections.Generic.List<Gardalor.ClientServer.LicenseInstall.LicenseKeyInfo>();

        System.Collections.Generic.List<uint> trialIds = GetTrialIds();
        if (System.Linq.Enumerable.Any<uint>(trialIds))
        {
            // The active ID is only read when there is at least one trial to compare against; zero
            // means no entry is marked active unless a trial ID is itself zero.
            uint activeTrialId = GetActiveTrialId();
            foreach (uint trialId in trialIds)
            {
                keys.Add(new Gardalor.ClientServer.LicenseInstall.LicenseKeyInfo(Gardalor.ClientServer.LicenseInstall.LicenseKeyTypes.eTrial, trialId.ToString(Module.r<string>(1913414914u)), activeTrialId == trialId, string.Empty));
            }
        }

        System.Collections.Generic.List<LicenseStorage.LicenseIdentity> identities = GetLicenseIdentities();
        if (System.Linq.Enumerable.Any<LicenseStorage.LicenseIdentity>(identities))
        {
            ulong activeProductId = GetActiveProductId();
            foreach (LicenseStorage.LicenseIdentity identity in identities)
            {
                // Only license entries carry a hardware ID; trial entries get an empty string
                // instead.
                keys.Add(new Gardalor.ClientServer.LicenseInstall.LicenseKeyInfo(Gardalor.ClientServer.LicenseInstall.LicenseKeyTypes.eLicense, identity.ProductId.ToString(), activeProductId == identity.ProductId, identity.HardwareId.ToString()));
            }
        }

        return keys;
    }

    private static System.Collections.Generic.List<uint> GetTrialIds()
    {
        System.Collections.Generic.List<uint> result = new System.Collections.Generic.List<uint>();
        try
        {
            System.Collections.Generic.List<uint> ids = DeviceLicense.GetTrialKeyIds();
            // A null result is treated the same as no trial keys.
            if (ids != null)
            {
                result.AddRange(ids);
            }
        }
        catch (System.Exception ex)
        {
            ExceptionLogger.Log(ex, Module.v<string>(839724117u));
        }
        return result;
    }

    private static System.Collections.Generic.List<LicenseStorage.LicenseIdentity> GetLicenseIdentities()
    {
        System.Collections.Generic.List<LicenseStorage.LicenseIdentity> result = new System.Collections.Generic.List<LicenseStorage.LicenseIdentity>();
        try
        {
            LicenseStorage.LicenseIdentity identity = LicenseStorage.GetLicenseIdentity();
            // A product ID of zero means nothing is stored, so this list holds either zero or one
            // identity.
            if (identity.ProductId != 0ul)
            {
                result.Add(identity);
            }
        }
        catch (System.Exception ex)
        {
            ExceptionLogger.Log(ex, Module.u<string>(4005120315u));
        }
        return result;
    }

    private static uint GetActiveTrialId()
    {
        uint result;
        try
        {
            // With no license state the stored trial is not considered active, even if one exists.
            if (ServerStateMonitor.GetState() == Gardalor.ServerStates.NoLicense)
            {
                result = 0u;
            }
            else
            {
                result = DeviceLicense.GetActiveTrialKeyId();
            }
        }
        catch (System.Exception ex)
        {
            ExceptionLogger.Log(ex, Module.r<string>(3314960786u));
            result = 0u;
        }
        return result;
    }

    private static ulong GetActiveProductId()
    {
        ulong result;
        try
        {
            if (ServerStateMonitor.GetState() == Gardalor.ServerStates.NoLicense)
            {
                result = 0ul;
            }
            else
            {
                // The stored ID is compared with each identity's ProductId to set the active flag.
                result = LicenseStorage.ReadStoredId();
            }
        }
        catch (System.Exception ex)
        {
            ExceptionLogger.Log(ex, Module.v<string>(1082988217u));
            result = 0ul;
        }
        return result;
    }
}
