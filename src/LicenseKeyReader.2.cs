/*
 * Builds a list of license key entries from two sources of device identifiers and flags any entry
 * that matches the value read while the server is not stopped. Each helper catches and logs its
 * own exceptions and falls back to an empty list or zero, so a failing source only leaves entries
 * out or unflagged.
 */
using Gardalor;
using Gardalor.ClientServer.LicenseInstall;
using System;
using System.Collections.Generic;
using System.Linq;

internal class LicenseKeyReader
{
  public static List<LicenseKeyInfo> GetLicenseKeys()
  {
    List<LicenseKeyInfo> licenseKeys = new List<LicenseKeyInfo>();
    List<uint> defaultSignKeys = GetDefaultSignKeys();
    // The current serial is read only when at least one serial exists.
    if (Enumerable.Any<uint>(defaultSignKeys))
    {
      uint dogSn = GetDogSn();
      foreach (uint current in defaultSignKeys)
      {
        // Because GetDogSn yields 0 when stopped or failing, no entry is flagged then, unless a
        // listed serial is itself 0.
        licenseKeys.Add(new LicenseKeyInfo(LicenseKeyTypes.SN, current.ToString(), dogSn == current, string.Empty));
      }
    }
    List<HaspDongle.DeviceCredentials> mcoKeyNumsList = GetMcoKeyNums();
    if (Enumerable.Any<HaspDongle.DeviceCredentials>(mcoKeyNumsList))
    {
      ulong dogMcoSn = GetDogMcoSn();
      foreach (HaspDongle.DeviceCredentials current in mcoKeyNumsList)
      {
        // Only ComServer entries carry the secret key as text; SN entries pass an empty string.
        licenseKeys.Add(new LicenseKeyInfo(LicenseKeyTypes.ComServer, current.DeviceId.ToString(), dogMcoSn == current.DeviceId, current.SecretKey.ToString()));
      }
    }
    return licenseKeys;
  }

  private static List<uint> GetDefaultSignKeys()
  {
    List<uint> serials = new List<uint>();
    try
    {
      List<uint> collection = LicenseGuard.EnumerateDeviceSerials();
      if (collection != null)
        serials.AddRange(collection);
    }
    catch (Exception ex)
    {
      ErrorLogger.LogException(ex, "GetDefaultSignKeys");
    }
    return serials;
  }

  private static List<HaspDongle.DeviceCredentials> GetMcoKeyNums()
  {
    List<HaspDongle.DeviceCredentials> credentials = new List<HaspDongle.DeviceCredentials>();
    try
    {
      HaspDongle.DeviceCredentials keyNums = HaspDongle.TryGetDeviceCredentials();
      // A DeviceId of zero counts as no device, so this list holds at most one entry.
      if (keyNums.DeviceId != 0UL)
        credentials.Add(keyNums);
    }
    catch (Exception ex)
    {
      ErrorLogger.LogException(ex, "GetMcoKeyNums");
    }
    return credentials;
  }

  private static uint GetDogSn()
  {
    uint dogSn;
    try
    {
      // The read is skipped while stopped; 0 is also the fallback on any exception.
      if (ServerStateProvider.GetState() != ServerStates.Stopped)
        dogSn = LicenseGuard.ReadFileVersion();
      else
        dogSn = 0U;
    }
    catch (Exception ex)
    {
      ErrorLogger.LogException(ex, "GetDogSn");
      dogSn = 0U;
    }
    return dogSn;
  }

  private static ulong GetDogMcoSn()
  {
    ulong dogMcoSn;
    try
    {
      if (ServerStateProvider.GetState() != ServerStates.Stopped)
        dogMcoSn = HaspDongle.ReadEmbeddedValue();
      else
        dogMcoSn = 0UL;
    }
    catch (Exception ex)
    {
      ErrorLogger.LogException(ex, "GetDogMcoSn");
      dogMcoSn = 0UL;
    }
    return dogMcoSn;
  }
}
