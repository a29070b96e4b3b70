using Gardalor;
using Gardalor.ClientServer.LicenseInstall;
using System;
using System.Collections.Generic;
using System.Linq;

internal class LicenseKeyReader
{
  /// <summary>
  /// Lists default sign keys first, then communication-server keys; an empty list means no key was
  /// read or every read failed.
  /// </summary>
  public static List<LicenseKeyInfo> GetLicenseKeys()
  {
    List<LicenseKeyInfo> licenseKeys = new List<LicenseKeyInfo>();
    List<uint> defaultSignKeys = GetDefaultSignKeys();
    if (Enumerable.Any<uint>((IEnumerable<uint>) defaultSignKeys))
    {
      // Read once and only when keys exist. A stopped server gives 0, so no key is marked as in
      // use.
      uint dogSn = GetDogSn();
      List<uint>.Enumerator enumerator = defaultSignKeys.GetEnumerator();
      try
      {
        while (enumerator.MoveNext())
        {
          uint current = enumerator.Current;
          // Sign keys carry no secret, so the last field is an empty string.
          licenseKeys.Add(new LicenseKeyInfo(LicenseKeyTypes.SN, current.ToString(), dogSn == current, string.Empty));
        }
      }
      finally
      {
        enumerator.Dispose();
      }
    }
    List<HaspDongle.DeviceCredentials> mcoKeyNumsList = GetMcoKeyNums();
    if (Enumerable.Any<HaspDongle.DeviceCredentials>((IEnumerable<HaspDongle.DeviceCredentials>) mcoKeyNumsList))
    {
      // Compared against DeviceId to mark the dongle in use; 0 on a stopped server or a failed
      // read.
      ulong dogMcoSn = GetDogMcoSn();
      List<HaspDongle.DeviceCredentials>.Enumerator enumerator = mcoKeyNumsList.GetEnumerator();
      try
      {
        while (enumerator.MoveNext())
        {
          HaspDongle.DeviceCredentials current = enumerator.Current;
          licenseKeys.Add(new LicenseKeyInfo(LicenseKeyTypes.ComServer, current.DeviceId.ToString(), dogMcoSn == current.DeviceId, current.SecretKey.ToString()));
        }
      }
      finally
      {
        enumerator.Dispose();
      }
    }
    return licenseKeys;
  }

  /// <summary>
  /// Errors are logged and swallowed, so the caller gets an empty list instead of an exception.
  /// </summary>
  private static List<uint> GetDefaultSignKeys()
  {
    List<uint> uintList = new List<uint>();
    try
    {
      List<uint> collection = LicenseGuard.EnumerateDeviceSerials();
      if (collection != null)
        uintList.AddRange((IEnumerable<uint>) collection);
    }
    catch (Exception ex)
    {
      ErrorLogger.LogException(ex, "GetDefaultSignKeys");
    }
    return uintList;
  }

  private static List<HaspDongle.DeviceCredentials> GetMcoKeyNums()
  {
    List<HaspDongle.DeviceCredentials> l = new List<HaspDongle.DeviceCredentials>();
    try
    {
      HaspDongle.DeviceCredentials keyNums = HaspDongle.TryGetDeviceCredentials();
      // A DeviceId of 0 is taken as no dongle found, so at most one entry is returned.
      if (keyNums.DeviceId != 0UL)
        l.Add(keyNums);
    }
    catch (Exception ex)
    {
      ErrorLogger.LogException(ex, "GetMcoKeyNums");
    }
    return l;
  }

  private static uint GetDogSn()
  {
    uint num;
    try
    {
      if (ServerStateProvider.GetState() != ServerStates.Stopped)
        num = LicenseGuard.ReadFileVersion();
      else
        num = 0U;
    }
    catch (Exception ex)
    {
      ErrorLogger.LogException(ex, "GetDogSn");
      num = 0U;
    }
    return num;
  }

  private static ulong GetDogMcoSn()
  {
    ulong num;
    try
    {
      if (ServerStateProvider.GetState() != ServerStates.Stopped)
        num = HaspDongle.ReadEmbeddedValue();
      else
        num = 0UL;
    }
    catch (Exception ex)
    {
      ErrorLogger.LogException(ex, "GetDogMcoSn");
      num = 0UL;
    }
    return num;
  }
}
