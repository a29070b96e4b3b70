using Gardalor;
using Gardalor.ServerCore;

/// <summary>
/// The running server's state, shared by the request processors.
/// </summary>
public static class ServerContext
{
    private static ServerStates _state = ServerStates.Licensing;
    private static object _hasp;
    private static object _guardantHandle;

    public static GardalorSettings ServerSettings { get; private set; }

    public static void Configure(GardalorSettings settings)
    {
        ServerSettings = settings;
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
