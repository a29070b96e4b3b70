/*
 * Serves one info-channel client. It records the incoming request, checks how many licensed
 * clients are connected, and keeps a per-request session in a map shared by every handler. It
 * attaches the client's event queue to real-time camera channels and to the system-events channel,
 * and sends keep-alive or client-limit events into that queue. HandleInfoRequest must run first:
 * it sets _requestId, subscribes to system events and signals _requestHandled, and
 * UpdateSubscriptions waits up to 10 s for that signal. While no session exists,
 * UpdateSubscriptions opens one by reading, dongle-decrypting and rewriting a license state file.
 * Once a session exists, it only diffs the requested subscriptions against the active ones.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Aladdin.HASP;
using Gardalor;
using Gardalor.ClientServer;
using Gardalor.Config;
using Gardalor.RealTimeFrameProviding;
using Guardant;

internal class ChannelInfoHandler
{
    /// <summary>
    /// Keep-alive period in ms, used instead of the 5000 ms default when this server's
    /// configuration has UseFastReservation set.
    /// </summary>
    private const int FastKeepAliveInterval = 1000;
    /// <summary>
    /// Milliseconds after HandleInfoRequest starts its license probe; if the probe has not
    /// succeeded by then, CheckClientActivity throws.
    /// </summary>
    private const long LicenseCheckTimeout = 10000L;
    /// <summary>
    /// Decoded byte by byte into characters in UpdateSubscriptions to form the license state file
    /// name inside the data folder.
    /// </summary>
    private const string StateFileNameBase64 = "UExBQ0VIT0xERVI=";

    /// <summary>
    /// Created with 500 and shared by three sources: system events from SendSystemEvent, keep-alive
    /// and limit events, and events from attached camera channels.
    /// </summary>
    internal readonly InfoChannelEventQueue eventQueue;

    /// <summary>
    /// Passed by reference to IntervalGate in CheckClientActivity, which decides from it when the
    /// next keep-alive is due.
    /// </summary>
    private int _lastRequestTick;
    /// <summary>
    /// Index into both TimingTable arrays, computed in UpdateSubscriptions as the decoded allowance
    /// plus the connected client count.
    /// </summary>
    private int _licenseIndex;
    private long _licenseCheckTick;
    public bool IsExternalClient;
    private readonly string _requestDescription;
    private static readonly EventLogger _infoLogger;
    public InfoChannelRequest CurrentRequest;
    private readonly IChannelsConfigReader _channelsConfigReader;
    private readonly RequestLogger _requestLogger;
    private readonly ManualResetEvent _requestHandled;
    private Guid _requestId;
    private static readonly object LicenseSync;
    private static readonly IMcLogger _licenseLogger;
    private static readonly IMcLogger _logger;
    /// <summary>
    /// Static, so shared by every handler: the UTC time last written into the license state file by
    /// this process. A stored time more than 30 s away from it makes UpdateSubscriptions refuse to
    /// open a session.
    /// </summary>
    private static DateTime _lastLicenseStateTime;
    /// <summary>
    /// Set when too many clients are counted or the license check times out; nothing in this class
    /// clears it, so limit events keep being queued.
    /// </summary>
    private bool _clientLimitExceeded;
    /// <summary>
    /// Keyed by request id. A default LastSeen marks a live session; DetachAllSubscriptions stamps
    /// the time, and the next HandleInfoRequest purges entries stamped more than a minute earlier.
    /// </summary>
    private static readonly Dictionary<Guid, ClientSession> _sessions;
    /// <summary>
    /// Once set by DetachAllSubscriptions, UpdateSubscriptions returns at once and attaches nothing
    /// more.
    /// </summary>
    private bool _detached;
    /// <summary>
    /// Key under which this handler's queue is attached to camera channels. It stays Empty until
    /// UpdateSubscriptions opens a session or HandleInfoRequest reuses a surviving one, and that
    /// choice selects the license branch or the diff branch.
    /// </summary>
    private Guid _sessionId = Guid.Empty;
    /// <summary>
    /// Replaced as a whole under lock(this) rather than edited, so readers holding the lock see one
    /// consistent list.
    /// </summary>
    private List<ChannelEventSubscription> _actualChannelSubscriptions = new List<ChannelEventSubscription>();
    /// <summary>
    /// Read by SendSystemEvent; starts from CreateNothing and is replaced on each
    /// UpdateSubscriptions call.
    /// </summary>
    private SelectedItems<Guid> _subscribedSystemEvents = SelectedItems<Guid>.CreateNothing();
    private readonly int _keepAliveInterval = 5000;
    /// <summary>
    /// Volatile because it is read by the polling CheckClientActivity and written by the request
    /// and subscription handlers.
    /// </summary>
    private volatile int _lastActivityTick = Environment.TickCount;
    /// <summary>
    /// Cleared only when the probe in HandleInfoRequest indexes within range.
    /// </summary>
    private bool _licensePending = true;
    private readonly DateTime _createdUtc = DateTime.UtcNow;
    private readonly EventLogger _debugLogger = new EventLogger("GardalorInfoServiceDebug", 120000, true);
    private Guid _lastSubscriptionRequestId = Guid.Empty;
    /// <summary>
    /// Fixed per instance so that DetachAllSubscriptions can remove exactly the subscription that
    /// HandleInfoRequest added.
    /// </summary>
    private readonly Guid _systemEventsSubscriberId = Guid.NewGuid();

    static ChannelInfoHandler()
    {
        // The license logger is created only when ActiveFlag is set; otherwise it stays null,
        // which is why every use of it is null-checked.
        _infoLogger = new EventLogger("GardalorInfoService", 10000, false);
        LicenseSync = new object();
        _lastLicenseStateTime = DateTime.MinValue;
        if (LicenseRuntime.ActiveFlag)
            _licenseLogger = McLogManager.GetLogger("InfoChannelLicense");
        _logger = McLogManager.GetLogger("InfoChannel");
        _sessions = new Dictionary<Guid, ClientSession>();
    }

    /// <summary>
    /// multiServerConfigReader is used only here. If the server is not found or the flag is null,
    /// the 5000 ms interval stays; a null clientData leaves _requestDescription null in log text.
    /// </summary>
    public ChannelInfoHandler(IChannelsConfigReader channelsConfigReader, IMultiServerConfigReader multiServerConfigReader, ClientDataInfo clientData, RequestLogger rpLogger)
    {
        eventQueue = new InfoChannelEventQueue(500);
        _channelsConfigReader = channelsConfigReader;
        _requestLogger = rpLogger;
        if (clientData != null)
            _requestDescription = String.Format("Request from {0}:{1}:{2}", clientData.Address, clientData.Port, clientData.ConnectionId);
        _requestHandled = new ManualResetEvent(false);
        if (multiServerConfigReader.FindServer(ServerContext.GetServerId())?.UseFastReservation ?? false)
            _keepAliveInterval = FastKeepAliveInterval;
    }

    /// <summary>
    /// Callback from the system-events channel. It copies the filter under lock because
    /// UpdateSubscriptions swaps it, then passes an event only if the filter accepts all or lists
    /// the CLR type GUID of the raw event.
    /// </summary>
    void SendSystemEvent(object sender, NewChannelEventEventArgs e)
    {
        SelectedItems<Guid> filter = default(SelectedItems<Guid>);
        lock (this) { filter = _subscribedSystemEvents; }

        if (!filter.All && !filter.Items.Contains(e.ChEvent.RawEvent.GetType().GUID)) return;

        eventQueue.Enqueue(e.ChEvent);
    }

    /// <summary>
    /// Handles the initial request. It refreshes the license cache, decodes the client allowance,
    /// probes it against the connected client count, reclaims a surviving session, and finally
    /// signals UpdateSubscriptions.
    /// </summary>
    public void HandleInfoRequest(InfoChannelRequest request)
    {
        CurrentRequest = request;
        IsExternalClient = CurrentRequest.ExternalClient;
        _lastRequestTick = Environment.TickCount;
        _requestId = ((ServerRequest)request).Id;

        // With protection enabled, each entry's 252-byte slice of the license blob goes to 24 +
        // entry * 312 + 60 in the state buffer; for entry 1 that is source offset 252 and
        // destination 396. The blob is loaded first if absent.
        if (ResourceTable.IsProtectionEnabled())
        {
            lock (ServerContext.ServerSettings)
            {
                byte[] stateBuffer = ResourceTable.CreateStateBuffer();
                if (ServerContext.GetLicenseBlob() == null)
                    ServerContext.LoadLicenseBlob(null);
                for (int entry = 0; entry < ResourceTable.GetEntryCount(); entry++)
                    Buffer.BlockCopy(ServerContext.GetLicenseBlob(), entry * 252, stateBuffer, 24 + entry * 312 + 60, 252);
                BlobStore.WriteFile(AppPaths.GetLicenseCachePath(), stateBuffer);
            }
        }

        // Reads 61 ints from K2CScb, each XORed with a key derived from K2CLdt;
        // UpdateSubscriptions decodes its payload the same way.
        int key = LicenseRuntime.GetTicksHashCode(InfoChannelRequestProcessor.K2CLdt);
        int[] low = new int[20], middle = new int[20], high = new int[21];
        using (BinaryReader reader = new BinaryReader(new MemoryStream(InfoChannelRequestProcessor.K2CScb)))
        {
            for (int i = 0; i < low.Length; i++)
                low[i] = reader.ReadInt32() ^ key;
            for (int i = 0; i < middle.Length; i++)
                middle[i] = reader.ReadInt32() ^ key;
            for (int i = 0; i < high.Length; i++)
                high[i] = reader.ReadInt32() ^ key;
        }

        // Places the three arrays at indices 0–19, 20–39 and 40–59 and high[20] at 60, which
        // matches the order the 61 ints were read in.
        int[] table = new int[61];
        for (int i = 0; i < 20; i++)
        {
            table[i] = low[i];
            table[i + 20] = middle[i];
            table[i + 40] = high[i];
        }
        table[60] = high[20];

        // The hour, minute and second pick three table slots, and the bumps keep them distinct. At
        // 05:05:05 the minute becomes 6, then the second becomes 6 and then 7. The largest
        // possible index is 60, which the 61-slot table covers.
        int hourIndex = InfoChannelRequestProcessor.K2CLdt.Hour;
        int minuteIndex = InfoChannelRequestProcessor.K2CLdt.Minute;
        int secondIndex = InfoChannelRequestProcessor.K2CLdt.Second;
        if (minuteIndex == hourIndex) minuteIndex++;
        if (secondIndex == hourIndex) secondIndex++;
        if (secondIndex == minuteIndex) secondIndex++;

        // Allowed client count = slot[hour] - max(slot[minute], 0) * slot[second].
        int allowedClients = table[hourIndex] - Math.Max(table[minuteIndex], 0) * table[secondIndex];
        int[] licenseProbe = new int[500];
        _licenseCheckTick = Environment.TickCount;

        int connectedClients = 0;
        List<string> addresses = new List<string>();
        // Counts distinct client addresses among info-channel processors. External clients are
        // neither counted nor added, and the non-short-circuit | evaluates both operands.
        foreach (var session in ClientSessionRegistry.GetSessions().Values)
        {
            InfoChannelRequestProcessor processor = session.GetProcessor() as InfoChannelRequestProcessor;
            if (processor == null)
                continue;
            string address = processor.ClientData.Address;
            bool external = processor._externalClient;
            if (!(addresses.Contains(address) | external))
            {
                addresses.Add(address);
                connectedClients++;
            }
        }

        // The array access is the check itself: the index is max(allowed, 0) - connected. If
        // allowed is 4 and 5 clients are connected, the index is -1 and an exception is thrown; an
        // index of 500 or more throws too. On an exception _licensePending stays true and
        // CheckClientActivity throws once 10 s pass.
        try
        {
            int probe = licenseProbe[Math.Max(allowedClients, 0) - connectedClients];
            _licensePending = false;
        }
        catch (Exception ex)
        {
            ExceptionReporter.Report(_requestLogger, ex, "");
        }
        _lastActivityTick = Environment.TickCount;

        // Purges sessions stamped by a detach more than one minute ago. If this request id's
        // session survived, it gets a fresh session id and is marked live again, so
        // UpdateSubscriptions skips the license branch.
        lock (_sessions)
        {
            List<Guid> expired = new List<Guid>();
            foreach (Guid id in _sessions.Keys)
                if (_sessions[id].LastSeen != default(DateTime))
                {
                    TimeSpan idle = DateTime.UtcNow - _sessions[id].LastSeen;
                    if (idle.TotalMinutes > 1)
                        expired.Add(id);
                }

            foreach (Guid id in expired)
                _sessions.Remove(id);

            if (_sessions.ContainsKey(_requestId))
            {
                _sessionId = Guid.NewGuid();
                _sessions[_requestId].SessionId = _sessionId;
                _sessions[_requestId].LastSeen = default(DateTime);
            }
        }
        // Subscribes to every system event type; narrowing to the client's choice happens later in
        // SendSystemEvent.
        ServerContext.ServerRealTimeSystemEventsChannel.SubscribeEvents(_systemEventsSubscriberId, new SystemEventsSubscriber(SelectedItems<Guid>.CreateAll(), SendSystemEvent));
        // Releases UpdateSubscriptions, which waits on this signal before touching sessions.
        _requestHandled.Set();
    }

    /// <summary>
    /// Polled per request. When the keep-alive interval has elapsed, it checks the license timeout
    /// first and inactivity second, then queues a keep-alive, or a limit event when the limit is
    /// exceeded. Between intervals it queues a limit event on every call while the flag is set.
    /// </summary>
    public void CheckClientActivity(InfoChannelRequest request)
    {
        if (IntervalGate.IsElapsed(ref _lastRequestTick, _keepAliveInterval))
        {
            int subscriptionCount;
            lock (this)
            {
                subscriptionCount = _actualChannelSubscriptions.Count;
            }

            // Sets the limit flag before throwing, so if the handler remains in use the client
            // receives limit events.
            if (_licensePending && Environment.TickCount - _licenseCheckTick > LicenseCheckTimeout)
            {
                _clientLimitExceeded = true;
                throw new Exception("Client license check timed out.");
            }

            // After 120 s without a request or subscription update, camera channels drop this
            // queue. The subscription list and the system-events subscription are kept, and no
            // keep-alive is queued.
            if (Environment.TickCount - _lastActivityTick > 120000)
            {
                _debugLogger.Info("ChannelInfoHandler.CheckClientActivity", string.Format("{0}: client is inactive, {1} subscriptions, uptime {2} h", _requestDescription, subscriptionCount, (DateTime.UtcNow - _createdUtc).TotalHours), true);
                lock (this)
                {
                    foreach (ChannelEventSubscription subscription in _actualChannelSubscriptions)
                    {
                        RealTimeCameraChannel channel = ServerContext.GetServerRealTimeCameraChannel(subscription.ChannelId);
                        if (channel != null)
                            channel.DetachEventQueue(_sessionId);
                    }
                }
                return;
            }

            _debugLogger.Info("ChannelInfoHandler.CheckClientActivity", string.Format("{0}: {1} subscriptions, uptime {2} h", _requestDescription, subscriptionCount, (DateTime.UtcNow - _createdUtc).TotalHours), false);
            RawEvent rawEvent;
            if (_clientLimitExceeded)
                rawEvent = new ClientLimitExceededEvent(ServerContext.LicenseParameters.MaxClients);
            else
                rawEvent = new KeepAliveEvent();
            eventQueue.Enqueue(CoreEvent.CreateSystemEvent(rawEvent, SystemInitiatorProvider.GetInitiator(SystemInitiatorTypes.License), EventCategories.Statistic));
            return;
        }

        if (_clientLimitExceeded)
        {
            CoreEvent limitEvent = CoreEvent.CreateSystemEvent(new ClientLimitExceededEvent(ServerContext.LicenseParameters.MaxClients), SystemInitiatorProvider.GetInitiator(SystemInitiatorTypes.License), EventCategories.Statistic);
            eventQueue.Enqueue(limitEvent);
        }
    }

    /// <summary>
    /// Marks the session as detached, drops every camera-channel and system-event attachment, and
    /// blocks further UpdateSubscriptions calls.
    /// </summary>
    public void DetachAllSubscriptions()
    {
        lock (this)
        {
            lock (_sessions)
            {
                // The stamp is applied only if the entry still carries this handler's session id,
                // so a session later reassigned by HandleInfoRequest is not aged out by an older
                // handler.
                if (_sessions.ContainsKey(_requestId) && _sessions[_requestId].SessionId == _sessionId)
                    _sessions[_requestId].LastSeen = DateTime.UtcNow;
            }

            foreach (ChannelEventSubscription subscription in _actualChannelSubscriptions)
            {
                RealTimeCameraChannel channel = ServerContext.GetServerRealTimeCameraChannel(subscription.ChannelId);
                if (channel != null)
                    channel.DetachEventQueue(_sessionId);
            }
            _actualChannelSubscriptions = new List<ChannelEventSubscription>();

            ServerContext.ServerRealTimeSystemEventsChannel.UnsubscribeEvents(_systemEventsSubscriberId);
            _detached = true;
        }
    }

    /// <summary>
    /// Applies a new subscription request. The first successful call opens a licensed session;
    /// later calls attach, detach or reattach only what changed.
    /// </summary>
    public void UpdateSubscriptions(SubscribeEventsRequest request)
    {
        lock (this)
        {
            if (_detached)
                return;

            List<ChannelEventSubscription> toAttach = new List<ChannelEventSubscription>();
            List<ChannelEventSubscription> toDetach = new List<ChannelEventSubscription>();
            List<ChannelEventSubscription> unchanged = new List<ChannelEventSubscription>();
            ReadOnlyCollection<ChannelEventSubscription> requested = request.ChannelEventSubscriptions;

            // A channel whose event types changed goes into both lists; detaching is keyed only by
            // session id, so in the else branch the old attachment is removed before the new types
            // are attached.
            foreach (ChannelEventSubscription newSubscription in requested)
            {
                ChannelEventSubscription existing = _actualChannelSubscriptions.Find(s => s.ChannelId == newSubscription.ChannelId);
                if (existing == null)
                {
                    toAttach.Add(newSubscription);
                }
                else if (newSubscription.ChannelEventTypes != existing.ChannelEventTypes)
                {
                    toDetach.Add(newSubscription);
                    toAttach.Add(newSubscription);
                }
                else
                {
                    unchanged.Add(newSubscription);
                }
            }

            foreach (ChannelEventSubscription activeSubscription in _actualChannelSubscriptions)
            {
                if (requested.FirstOrDefault(s => s.ChannelId == activeSubscription.ChannelId) == null)
                    toDetach.Add(activeSubscription);
            }

            // The system-event filter is replaced before the wait, so it takes effect even if the
            // wait below times out.
            _subscribedSystemEvents = request.SubscribedSystemEvents.GetCopy();

            _logger.LogDebug(string.Format("Subscription request {0}, previous request {1}, active {2}, requested {3}", ((ServerRequest)request).Id, _lastSubscriptionRequestId, _actualChannelSubscriptions.Count, requested.Count));
            // Waits while holding lock(this). On timeout it returns without recording the request,
            // so the active list keeps its previous value.
            if (!_requestHandled.WaitOne(10000))
            {
                _logger.LogError("Info channel request was not handled in time.");
                return;
            }
            _lastActivityTick = Environment.TickCount;

            if (_sessionId == Guid.Empty)
            {
                _logger.LogInfo("Info channel session is not established yet.");
                if (_licenseLogger != null)
                    _licenseLogger.LogInfo("Opening licensed info channel session.");

                // LicenseSync serialises the read-modify-write of the shared state file and
                // _lastLicenseStateTime across all handlers.
                lock (LicenseSync)
                {
                    // If the dongle is not ready, the method returns with no session, and the next
                    // call tries the license branch again.
                    if (!ServerContext.IsDongleReady())
                        return;

                    try
                    {
                        ChannelEventSubscription[] subscriptions = requested.ToArray();

                        byte[] nameBytes = Convert.FromBase64String(StateFileNameBase64);
                        char[] nameChars = new char[nameBytes.Length];
                        for (int i = 0; i < nameChars.Length; i++)
                            nameChars[i] = (char)nameBytes[i];
                        string statePath = Path.Combine(AppPaths.GetDataFolder(), new string(nameChars));

                        byte[] state = BlobStore.ReadFile(statePath);
                        if (state == null)
                            throw new Exception("License state is missing.");

                        // Counted from ServerContext, not from the address count in
                        // HandleInfoRequest.
                        int clientCount = (ServerContext.GetConnectedClients() as List<object>).Count;
                        if (_licenseLogger != null)
                            _licenseLogger.LogInfo("SGZD:" + MD5Helper.MD5Hash(state));

                        bool protectionEnabled = ResourceTable.IsProtectionEnabled();
                        long stateOffset;
                        DateTime stateTime;
                        byte[] payload = new byte[244];
                        using (MemoryStream stream = new MemoryStream(state))
                        using (BinaryReader reader = new BinaryReader(stream))
                        {
                            // Skips 8 leading bytes when protection is enabled, or 4 + 16 bytes
                            // when it is not.
                            if (protectionEnabled)
                            {
                                reader.ReadUInt64();
                            }
                            else
                            {
                                reader.ReadUInt32();
                                reader.ReadBytes(16);
                            }

                            // The session is registered before the rest of the file is validated,
                            // so it exists even if a later step fails.
                            _sessionId = Guid.NewGuid();
                            lock (_sessions)
                                _sessions.Add(_requestId, new ClientSession { SessionId = _sessionId, LastSeen = default(DateTime) });

                            // After a 60-byte or 180-byte header, stateOffset points at an 8-byte
                            // FILETIME, followed by the 244-byte payload (61 ints). With
                            // protection enabled the offset is 68; otherwise it is 200.
                            byte[] header = new byte[protectionEnabled ? 60 : 60 + 3 * 40];
                            stream.Read(header, 0, header.Length);
                            stateOffset = stream.Position;
                            stateTime = DateTime.FromFileTimeUtc(reader.ReadInt64());
                            stream.Read(payload, 0, payload.Length);
                        }

                        // The check is skipped on the first open since startup. On a mismatch it
                        // returns with _sessionId already set, so later calls take the diff
                        // branch.
                        if (_lastLicenseStateTime != DateTime.MinValue && Math.Abs((_lastLicenseStateTime - stateTime).TotalMilliseconds) > 30000d)
                        {
                            if (_licenseLogger != null)
                                _licenseLogger.LogInfo("License state time does not match.");
                            McLogManager.WriteDiagnostic("License state time does not match.");
                            return;
                        }

                        Handle dongle = (Handle)ServerContext.GetGuardantHandle();
                        Hasp hasp = (Hasp)ServerContext.GetHaspKey();

                        // Decrypts the payload with the dongle, using the stored timestamp's
                        // FILETIME value as key material.
                        if (protectionEnabled)
                            DongleLicense.EncryptWithDongle(dongle, default(GrdAlgNum), payload, GrdAM.CFB | GrdAM.Decrypt, BitConverter.GetBytes(stateTime.ToFileTimeUtc()));
                        else
                            HaspLicense.DecryptWithHasp(hasp, 0, payload, stateTime.ToFileTimeUtc());

                        int stateKey = LicenseRuntime.GetTicksHashCode(stateTime);
                        int[] low = new int[20], middle = new int[20], high = new int[21];
                        using (BinaryReader reader = new BinaryReader(new MemoryStream(payload)))
                        {
                            for (int i = 0; i < low.Length; i++)
                                low[i] = reader.ReadInt32() ^ stateKey;
                            for (int i = 0; i < middle.Length; i++)
                                middle[i] = reader.ReadInt32() ^ stateKey;
                            for (int i = 0; i < high.Length; i++)
                                high[i] = reader.ReadInt32() ^ stateKey;
                        }

                        int[] table = new int[61];
                        for (int i = 0; i < 20; i++)
                        {
                            table[i] = low[i];
                            table[i + 20] = middle[i];
                            table[i + 40] = high[i];
                        }
                        table[60] = high[20];

                        int hourIndex = stateTime.Hour;
                        int minuteIndex = stateTime.Minute;
                        int secondIndex = stateTime.Second;
                        if (minuteIndex == hourIndex) minuteIndex++;
                        if (secondIndex == hourIndex) secondIndex++;
                        if (secondIndex == minuteIndex) secondIndex++;

                        // usage equals minus the allowance formula used in HandleInfoRequest. For
                        // granted 10, factor 2 and used 3, usage is -4; with 1 client,
                        // _licenseIndex is 5 and the offset is end[5] - start[5].
                        int granted = table[hourIndex];
                        int factor = table[minuteIndex];
                        int used = table[secondIndex];
                        int usage = Math.Max(factor, 0) * used - granted;
                        ServerContext.SetLicenseUsage(usage);

                        _licenseIndex = -usage + clientCount;
                        int timingOffset = TimingTable.GetEndTicks()[_licenseIndex] - TimingTable.GetStartTicks()[_licenseIndex];

                        if (_licenseLogger != null)
                            _licenseLogger.LogInfo(string.Format("Previous {0}, state {1}, indexes {2}/{3}/{4}, values {5}/{6}/{7}, usage {8}, index {9}, offset {10}, clients {11}",
                                _lastLicenseStateTime, stateTime, hourIndex, minuteIndex, secondIndex, granted, factor, used, usage, _licenseIndex, timingOffset, clientCount));

                        // Attaches every requested subscription whose channel exists in the
                        // configuration, passing the timing offset to the channel getter; the diff
                        // lists are not used on this path.
                        foreach (ChannelEventSubscription subscription in subscriptions)
                        {
                            if (!_channelsConfigReader.IsChannelExist(subscription.ChannelId))
                                continue;
                            RealTimeCameraChannel channel = ServerContext.GetServerRealTimeCameraChannel(subscription.ChannelId, timingOffset);
                            if (channel != null)
                                channel.AttachEventQueue(_sessionId, eventQueue, null, subscription.ChannelEventTypes);
                            _logger.LogInfo(string.Format("Subscription {0} attached", subscription));
                        }

                        // Re-encodes the same three values under a new UTC timestamp. The other 58
                        // slots get random filler, and all 61 are XORed with the new time's key.
                        DateTime now = DateTime.Now;
                        stateTime = now.ToUniversalTime();
                        _lastLicenseStateTime = now.ToUniversalTime();

                        Random filler = new Random(LicenseRuntime.GetTicksHashCode(DateTime.Now));
                        int[] values = new int[61];
                        for (int i = 0; i < values.Length; i++)
                            values[i] = filler.Next(int.MaxValue);

                        // Uses the same collision bumps as before, so the slots can be found again
                        // on the next read.
                        int newHourIndex = stateTime.Hour;
                        int newMinuteIndex = stateTime.Minute;
                        int newSecondIndex = stateTime.Second;
                        if (newMinuteIndex == newHourIndex) newMinuteIndex++;
                        if (newSecondIndex == newHourIndex) newSecondIndex++;
                        if (newSecondIndex == newMinuteIndex) newSecondIndex++;

                        values[newHourIndex] = granted;
                        values[newMinuteIndex] = factor;
                        values[newSecondIndex] = used;

                        int newKey = LicenseRuntime.GetTicksHashCode(stateTime);
                        for (int i = 0; i < values.Length; i++)
                            values[i] = values[i] ^ newKey;

                        using (BinaryWriter writer = new BinaryWriter(new MemoryStream()))
                        {
                            for (int i = 0; i < values.Length; i++)
                                writer.Write(values[i]);
                            payload = ((MemoryStream)writer.BaseStream).ToArray();
                        }

                        if (_licenseLogger != null)
                            _licenseLogger.LogInfo("SGZP:" + MD5Helper.MD5Hash(payload));
                        if (protectionEnabled)
                            DongleLicense.EncryptWithDongle(dongle, default(GrdAlgNum), payload, GrdAM.CFB | GrdAM.Encrypt, BitConverter.GetBytes(stateTime.ToFileTimeUtc()));
                        else
                            HaspLicense.EncryptWithHasp(hasp, 0, payload, stateTime.ToFileTimeUtc());
                        if (_licenseLogger != null)
                            _licenseLogger.LogInfo("SGZC:" + MD5Helper.MD5Hash(payload));

                        byte[] updatedState;
                        // A MemoryStream over an existing array cannot grow. The 8-byte time plus
                        // 244 bytes overwrite the old values in place, keeping the file length
                        // unchanged.
                        using (MemoryStream stream = new MemoryStream(state))
                        {
                            stream.Seek(stateOffset, SeekOrigin.Begin);
                            using (BinaryWriter writer = new BinaryWriter(stream))
                            {
                                writer.Write(stateTime.ToFileTimeUtc());
                                stream.Write(payload, 0, payload.Length);
                            }
                            updatedState = stream.ToArray();
                        }

                        if (_licenseLogger != null)
                            _licenseLogger.LogInfo("SGZE:" + MD5Helper.MD5Hash(updatedState));
                        if (!BlobStore.WriteFile(statePath, updatedState))
                            throw new Exception("writefilecachexception");

                        if (_licenseLogger != null)
                            _licenseLogger.LogInfo(string.Format("Average {0}, state {1}, indexes {2}/{3}/{4}, values {5}/{6}/{7}",
                                values.Average(), stateTime, newHourIndex, newMinuteIndex, newSecondIndex, granted, factor, used));
                    }
                    catch (Exception ex)
                    {
                        // Messages shorter than 10 characters are logged as empty. With ActiveFlag
                        // set the original exception is rethrown; otherwise a bare Exception
                        // replaces it. The finally block releases the dongles on every exit,
                        // including the early returns above.
                        string message = "";
                        if (ex.Message.Length >= 10)
                            message = ex.Message;
                        McLogManager.WriteDiagnostic(message);
                        if (LicenseRuntime.ActiveFlag)
                            throw;
                        throw new Exception();
                    }
                    finally
                    {
                        ServerContext.ReleaseDongles();
                    }
                }
            }
            else
            {
                foreach (ChannelEventSubscription subscription in toDetach)
                {
                    _logger.LogDebug(string.Format("Detaching channel {0}", subscription.ChannelId));
                    RealTimeCameraChannel channel = ServerContext.GetServerRealTimeCameraChannel(subscription.ChannelId);
                    if (channel != null)
                        channel.DetachEventQueue(_sessionId);
                }

                foreach (ChannelEventSubscription subscription in toAttach)
                {
                    _logger.LogDebug(string.Format("Attaching channel {0}", subscription.ChannelId));
                    RealTimeCameraChannel channel = ServerContext.GetServerRealTimeCameraChannel(subscription.ChannelId);
                    if (channel != null)
                        channel.AttachEventQueue(_sessionId, eventQueue, null, subscription.ChannelEventTypes);
                }

                foreach (ChannelEventSubscription subscription in unchanged)
                {
                    RealTimeCameraChannel channel = ServerContext.GetServerRealTimeCameraChannel(subscription.ChannelId);
                    if (channel == null)
                        continue;
                    if (!channel.IsAttachedToEvents(_sessionId))
                    {
                        _logger.LogDebug(string.Format("Reattaching channel {0}", subscription.ChannelId));
                        channel.AttachEventQueue(_sessionId, eventQueue, null, subscription.ChannelEventTypes);
                    }
                }
            }

            // Recorded on both branches, including when the license branch attached only existing
            // channels.
            _actualChannelSubscriptions = requested.ToList();
            _lastSubscriptionRequestId = ((ServerRequest)request).Id;
            _logger.LogDebug("InfoChannelRequestProcessor updated subscriptions.");
        }
    }

    /// <summary>
    /// Recounts distinct non-external client addresses, logs every info-channel connection, and
    /// sets the limit flag when the count exceeds MaxClients. It queues a limit event if the flag
    /// is set by this call or an earlier one, and it always returns null.
    /// </summary>
    public Exception CheckClientLimit(InfoChannelRequest request)
    {
        var sessions = ClientSessionRegistry.GetSessions();
        int totalRequests = sessions.Count;
        int licensedClients = 0;
        List<string> addresses = new List<string>();
        StringBuilder requestList = new StringBuilder();
        foreach (var session in sessions.Values)
        {
            InfoChannelRequestProcessor processor = session.GetProcessor() as InfoChannelRequestProcessor;
            if (processor == null)
                continue;
            string address = processor.ClientData.Address;
            int port = processor.ClientData.Port;
            int connectionId = processor.ClientData.ConnectionId;
            requestList.AppendFormat("{0}:{1}:{2}\r\n", address, port, connectionId);
            bool external = processor._externalClient;
            if (!(addresses.Contains(address) | external))
            {
                addresses.Add(address);
                licensedClients++;
            }
        }
        _infoLogger.Info("InfoChannelRequestProcessor.ExecuteRequest", string.Format("Unable to process new info channel subscribers because another request is waiting too long.{0}List of actual requests - {1}{0}Total requests cnt - {2}", _requestDescription, requestList, totalRequests), false);

        if (licensedClients > ServerContext.LicenseParameters.MaxClients)
            _clientLimitExceeded = true;

        if (_clientLimitExceeded)
        {
            CoreEvent limitEvent = CoreEvent.CreateSystemEvent(new ClientLimitExceededEvent(ServerContext.LicenseParameters.MaxClients), SystemInitiatorProvider.GetInitiator(SystemInitiatorTypes.License), EventCategories.Statistic);
            eventQueue.Enqueue(limitEvent);
        }
        return null;
    }

    /// <summary>
    /// Mutable entry for the shared session map; a default LastSeen means the session is in use.
    /// </summary>
    private class ClientSession
    {
        Guid _sessionId;
        public Guid SessionId { get { return _sessionId; } set { _sessionId = value; } }
        DateTime _lastSeen;
        public DateTime LastSeen { get { return _lastSeen; } set { _lastSeen = value; } }
    }
}
