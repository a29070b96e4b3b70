/*
 * Builds one list of license key entries from two sources, the dongle IDs reported by DongleGuard
 * and the single key read by HaspLicenseManager, and flags the entry that matches the locally
 * stored current value. Each reader helper catches and logs its own exceptions and falls back to
 * an empty list or zero, so a failing source just adds no entries.
 */
using Gardalor;
using Gardalor.ClientServer.LicenseInstall;
using System;
using System.Collections.Generic;
using System.Linq;

internal class LicenseKeyReader {
    public static List<LicenseKeyInfo> GetLicenseKeyInfos() {
        List<LicenseKeyInfo> result = new List<LicenseKeyInfo>();
        List<uint> dongleIds = GetDongleIdsSafe();
        // The stored version is read only when dongles exist, and a dongle entry is flagged
        // current when its ID equals that version.
        if (dongleIds.Any<uint>()) {
            uint currentVersion = GetCurrentDongleVersion();
            foreach (uint dongleId in dongleIds) {
                result.Add(new LicenseKeyInfo(LicenseKeyTypes.keylock, dongleId.ToString(Module.v<string>(1738996275u)), currentVersion == dongleId, string.Empty));
            }
        }
        List<HaspLicenseManager.LicenseKey> licenseKeys = GetLicenseKeys();
        // Returning early keeps any dongle entries already added and skips reading the counter.
        if (!licenseKeys.Any<HaspLicenseManager.LicenseKey>()) {
            return result;
        }
        ulong currentCounter = GetCurrentCounter();
        foreach (HaspLicenseManager.LicenseKey key in licenseKeys) {
            result.Add(new LicenseKeyInfo(LicenseKeyTypes.guardant, key.FirstPart.ToString(), currentCounter == key.FirstPart, key.SecondPart.ToString()));
        }
        return result;
    }

    private static List<uint> GetDongleIdsSafe() {
        List<uint> collection = new List<uint>();
        try {
            List<uint> dongleIds = DongleGuard.GetDongleIds();
            if (dongleIds != null) {
                collection.AddRange(dongleIds);
            }
        } catch (Exception exception) {
            ErrorLogger.Log(exception, Module.r<string>(1185069607u));
        }
        return collection;
    }

    private static List<HaspLicenseManager.LicenseKey> GetLicenseKeys() {
        List<HaspLicenseManager.LicenseKey> list = new List<HaspLicenseManager.LicenseKey>();
        try {
            HaspLicenseManager.LicenseKey item = HaspLicenseManager.ReadLicenseSafe();
            // A first part of zero means no key, so this list holds at most one entry.
            if (item.FirstPart != 0UL) {
                list.Add(item);
            }
        } catch (Exception exception) {
            ErrorLogger.Log(exception, Module.u<string>(3573963932u));
        }
        return list;
    }

    private static uint GetCurrentDongleVersion() {
        uint version;
        try {
            // While the server connection is in the connected state, 0 is returned instead of the
            // stored version, so no nonzero dongle ID is flagged current.
            if (ServerConnection.GetState() == ServerStates.ssConnected) {
                return 0;
            }
            version = DongleGuard.ReadStoredVersion();
        } catch (Exception exception) {
            ErrorLogger.Log(exception, Module.u<string>(3437084292u));
            version = 0;
        }
        return version;
    }

    private static ulong GetCurrentCounter() {
        ulong counter;
        try {
            // As with the dongle version, a connected server or a read failure yields 0 here.
            if (ServerConnection.GetState() == ServerStates.ssConnected) {
                return 0L;
            }
            counter = HaspLicenseManager.ReadStoredCounter();
        } catch (Exception exception) {
            ErrorLogger.Log(exception, Module.u<string>(396969893u));
            counter = 0L;
        }
        return counter;
    }
}
