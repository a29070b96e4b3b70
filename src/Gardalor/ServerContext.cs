using System;
using System.Collections.Generic;
using System.Threading;
using Gardalor;
using Gardalor.RealTimeFrameProviders;
using Gardalor.RealTimeFrameProviding;
using Gardalor.ServerCore;

/// <summary>
/// The running server's state, shared by the request processors.
/// </summary>
public static class ServerContext
{
    private static ServerStates _state = ServerStates.Licensing;
    private static object _hasp;
    private static object _guardantHandle;
    private static readonly SemaphoreSlim _dongleLock = new SemaphoreSlim(1, 1);
    private static readonly Dictionary<Guid, RealTimeCameraChannel> _cameraChannels = new Dictionary<Guid, RealTimeCameraChannel>();
    private static byte[] _pendingKeyData;
    private static int _licenseState;

    public static readonly RealTimeSystemEventsChannel ServerRealTimeSystemEventsChannel = new RealTimeSystemEventsChannel();

    /// <summary>
    /// What the licence allows.
    /// </summary>
    public static LicenseParameters LicenseParameters = new LicenseParameters();

    public static GardalorSettings ServerSettings { get; private set; }

    public static void Configure(GardalorSettings settings)
    {
        ServerSettings = settings;
        lock (_cameraChannels)
        {
            _cameraChannels.Clear();
            foreach (Guid channelId in settings.CameraChannels)
            {
                _cameraChannels[channelId] = new RealTimeCameraChannel(channelId);
            }
        }
    }

    public static string GetServerName()
    {
        return ServerSettings.ServerName;
    }

    public static RealTimeCameraChannel GetServerRealTimeCameraChannel(Guid channelId)
    {
        lock (_cameraChannels)
        {
            RealTimeCameraChannel channel;
            return _cameraChannels.TryGetValue(channelId, out channel) ? channel : null;
        }
    }

    /// <summary>
    /// The camera channel, for a first attach with the slot duration that the licence gives.
    /// </summary>
    public static RealTimeCameraChannel GetServerRealTimeCameraChannel(Guid channelId, int slotDuration)
    {
        return GetServerRealTimeCameraChannel(channelId);
    }

    /// <summary>
    /// Key data from the licence, waiting to be written into the key image.
    /// </summary>
    public static byte[] GetPendingKeyData()
    {
        return _pendingKeyData;
    }

    public static void SetPendingKeyData(byte[] data)
    {
        _pendingKeyData = data;
    }

    /// <summary>
    /// The items that the licence covers.
    /// </summary>
    public static object GetLicensedItems()
    {
        return new List<object>();
    }

    public static void SetLicenseState(int state)
    {
        _licenseState = state;
    }

    /// <summary>
    /// Takes the licence key for one read-modify-write of the licence data, if no one holds it.
    /// </summary>
    public static bool TryLockDongle()
    {
        return _dongleLock.Wait(0);
    }

    public static void UnlockDongle()
    {
        _dongleLock.Release();
    }

    public static ServerStates GetState()
    {
        return _state;
    }

    public static void SetState(ServerStates state)
    {
        _state = state;
    }

    /// <summary>
    /// The server holds a licence while it holds a session on a HASP or Guardant key.
    /// </summary>
    public static bool IsLicensed()
    {
        return _hasp != null || _guardantHandle != null;
    }

    public static object GetHasp()
    {
        return _hasp;
    }

    public static void SetHasp(object hasp)
    {
        _hasp = hasp;
    }

    public static object GetGuardantHandle()
    {
        return _guardantHandle;
    }

    public static void SetGuardantHandle(object handle)
    {
        _guardantHandle = handle;
    }
}

public class LicenseParameters
{
    public int MaxClients { get; set; }
}
