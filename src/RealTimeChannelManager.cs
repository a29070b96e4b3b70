/*
 * Runs one client's real-time event stream on the server. ProcessRequest runs first: it applies
 * any pending key data, probes a client count decoded from cached license values, revives the
 * queue id of a recent session, subscribes to server system events, and then signals the
 * initialized event. SubscribeEvents blocks on that event. If no queue id exists yet, it makes the
 * first attachment through AttachWithLicenseCheck, which reads, decrypts, re-encodes and rewrites
 * the license data file while the dongle is locked. Otherwise it diffs the requested subscriptions
 * against the active ones and detaches or attaches camera channels. CheckKeepAlive posts
 * keep-alive or client-limit events, enforces the pending license probe and releases channels
 * after inactivity. Close stamps the session so a reconnect within a minute can reuse it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Gardalor;
using Gardalor.ClientServer;
using Gardalor.Config;
using Gardalor.RealTimeFrameProviding;

/// <summary>
/// One instance serves one client connection. The instance lock guards the subscription list and
/// the system-event filter, while the static session table and last-check time are shared by every
/// instance.
/// </summary>
internal class RealTimeChannelManager
{
    /// <summary>
    /// Milliseconds between keep-alive events, replaced by FastReservationKeepAliveInterval in the
    /// constructor when this server uses fast reservation.
    /// </summary>
    private const int DefaultKeepAliveInterval = 5000;
    private const int FastReservationKeepAliveInterval = 1000;
    /// <summary>
    /// Milliseconds after ProcessRequest during which a still-pending license probe is tolerated by
    /// CheckKeepAlive; past it, CheckKeepAlive throws.
    /// </summary>
    private const long LicenseCheckGracePeriod = 10000L;
    /// <summary>
    /// Milliseconds without subscribe activity (two minutes) after which CheckKeepAlive detaches
    /// this manager's queue from its channels.
    /// </summary>
    private const int IdleTimeout = 120000;
    /// <summary>
    /// Number of 32-bit values in the license payload, so the payload occupies 61 * 4 = 244 bytes.
    /// </summary>
    private const int LicenseValueCount = 61;
    /// <summary>
    /// Multiplied by 3 to give the 120 extra header bytes that the non-HASP layout has before the
    /// file time.
    /// </summary>
    private const int ReservedSlots = 40;
    private const string LogSource = "InfoChannelRequestProcessor";
    /// <summary>
    /// Base64 form of the license data file name; AttachWithLicenseCheck turns each decoded byte
    /// into one char.
    /// </summary>
    private const string KeyFileNameBase64 = "bGljZW5zZS5kYXQ=";

    /// <summary>
    /// Receives both camera channel events and filtered system events; camera channels are handed
    /// this same queue under _queueId.
    /// </summary>
    internal readonly InfoChannelEventQueue EventQueue;
    public bool ExternalClient;
    public InfoChannelRequest CurrentRequest;

    private static readonly FileLogger _clientListLogger = new FileLogger("InfoChannelClientList", 10000, false);
    private static readonly IMcLogger _licenseLogger = LoggerFactory.GetLogger("InfoChannelLicense");
    private static readonly IMcLogger _log = LoggerFactory.GetLogger("InfoChannel");
    private static readonly object _licenseLock = new object();
    private static DateTime _lastLicenseCheckTime = DateTime.MinValue;
    /// <summary>
    /// Static table keyed by request id, guarded by locking the dictionary itself. It lets a
    /// reconnecting request with the same id reuse its session instead of repeating the license
    /// attachment.
    /// </summary>
    private static readonly Dictionary<Guid, SessionEntry> _sessions = new Dictionary<Guid, SessionEntry>();

    private int _lastKeepAliveTick;
    private int _timeSlotIndex;
    /// <summary>
    /// Tick count taken in ProcessRequest; CheckKeepAlive measures the license grace period from
    /// it.
    /// </summary>
    private long _licenseCheckTick;
    private readonly string _clientDescription;
    private readonly IChannelsConfigReader _channelsConfigReader;
    private readonly ErrorLogger _requestLogger;
    private readonly ManualResetEvent _initializedEvent;
    private Guid _requestId;
    /// <summary>
    /// Becomes true once and is never cleared. After that, every keep-alive call posts a
    /// ClientLimitExceededEvent.
    /// </summary>
    private bool _clientLimitExceeded;
    private bool _disposed;
    /// <summary>
    /// Guid.Empty means no queue has been registered with any channel yet, which routes the next
    /// SubscribeEvents call through the license attachment.
    /// </summary>
    private Guid _queueId = Guid.Empty;
    private List<ChannelEventSubscription> _actualChannelSubscriptions = new List<ChannelEventSubscription>();
    /// <summary>
    /// Starts as nothing, so SendSystemEvent drops all system events until a subscribe request
    /// supplies a filter.
    /// </summary>
    private SelectedItems<Guid> _subscribedSystemEvents = SelectedItems<Guid>.CreateNothing();
    private readonly int _keepAliveInterval = DefaultKeepAliveInterval;
    /// <summary>
    /// Volatile because SubscribeEvents and ProcessRequest write it while CheckKeepAlive reads it
    /// without taking a lock.
    /// </summary>
    private volatile int _lastActivityTick = Environment.TickCount;
    /// <summary>
    /// Stays true unless the client-count probe in ProcessRequest succeeds.
    /// </summary>
    private bool _licenseCheckPending = true;
    private readonly DateTime _createdUtc = DateTime.UtcNow;
    private readonly FileLogger _logLimitProtector = new FileLogger("InfoChannelRequestProcessor", 120000, true);
    private Guid _lastSubscribeRequestId = Guid.Empty;
    /// <summary>
    /// Fixed per instance so that Close can unsubscribe the exact subscription that ProcessRequest
    /// made.
    /// </summary>
    private readonly Guid _systemEventsSubscriberId = Guid.NewGuid();

    /// <summary>
    /// When clientData is null, _clientDescription stays null and the log lines that include it
    /// show an empty value.
    /// </summary>
    public RealTimeChannelManager(IChannelsConfigReader channelsConfigReader, IMultiServerConfigReader multiServerConfigReader, ClientContext clientData, ErrorLogger rpLogger)
    {
        _channelsConfigReader = channelsConfigReader;
        _requestLogger = rpLogger;
        if (clientData != null)
        {
            _clientDescription = string.Format("[{0},{1},{2}]", clientData.ClientId, clientData.RouteId, clientData.ProtocolVersion);
        }
        EventQueue = new InfoChannelEventQueue(500);
        _initializedEvent = new ManualResetEvent(false);
        // FindServer may return no entry; the null-conditional and ?? false keep the default
        // interval in that case.
        if (multiServerConfigReader.FindServer(ServerContext.GetServerName())?.UseFastReservation ?? false)
        {
            _keepAliveInterval = FastReservationKeepAliveInterval;
        }
    }

    /// <summary>
    /// Callback from the server system-events channel. That channel delivers everything, so the
    /// per-client filter is applied here.
    /// </summary>
    private void SendSystemEvent(object sender, NewChannelEventEventArgs e)
    {
        SelectedItems<Guid> subscribed;
        // Only the reference is read under the lock. SubscribeEvents replaces the filter with a
        // fresh copy rather than changing it in place, so the snapshot stays consistent once the
        // lock is released.
        lock (this)
        {
            subscribed = _subscribedSystemEvents;
        }
        // The filter matches on the GUID of the raw event's runtime type unless it selects all
        // events.
        bool accepted = subscribed.All || subscribed.Items.Contains(e.ChEvent.RawEvent.GetType().GUID);
        if (accepted)
        {
            EventQueue.Enqueue(e.ChEvent);
        }
    }

    /// <summary>
    /// Must run before SubscribeEvents can proceed, because it is the only place that sets
    /// _initializedEvent.
    /// </summary>
    public void ProcessRequest(InfoChannelRequest request)
    {
        CurrentRequest = request;
        ExternalClient = CurrentRequest.ExternalClient;
        _lastKeepAliveTick = Environment.TickCount;
        _requestId = request.Id;

        // Pending key data is copied into the key image only for HASP keys, and both steps happen
        // under the server settings lock.
        if (KeyDataStore.IsHasp())
        {
            lock (ServerContext.ServerSettings)
            {
                byte[] pendingKeyData = ServerContext.GetPendingKeyData();
                if (pendingKeyData != null)
                {
                    byte[] keyImage = KeyDataStore.GetData();
                    for (int slot = 0; slot < KeyDataStore.GetRecordCount(); slot++)
                    {
                        // Each record moves 252 bytes. For slot 1, the source offset is 252 and
                        // the destination offset is 24 + 312 + 60 = 396.
                        Buffer.BlockCopy(pendingKeyData, slot * 252, keyImage, 24 + slot * 312 + 60, 252);
                    }
                    ByteValidator.WriteFile(AppPaths.GetKeyImagePath(), keyImage);
                }
                // Pending data is cleared even when nothing was pending, so it is applied at most
                // once.
                ServerContext.SetPendingKeyData(null);
            }
        }

        _licenseCheckTick = Environment.TickCount;
        DateTime cacheTime = InfoChannelRequestProcessor.LastUpdateTime;
        // The cached data is XOR-decoded with a hash of the cache's last update time, so the
        // cached bytes and that time must belong together.
        int[] cachedValues = DecodeValues(InfoChannelRequestProcessor.CachedData, cacheTime);
        int allowedClients = DecodeLicenseValue(cachedValues, cacheTime);

        var clientIds = new List<string>();
        int connectedClients = 0;
        // Counts distinct client ids. External clients and processors that are not
        // InfoChannelRequestProcessor are ignored, so several connections from one client id count
        // once.
        foreach (ClientProcessorEntry entry in InfoChannelRegistry.GetProcessors().Values)
        {
            var processor = entry.GetProcessor() as InfoChannelRequestProcessor;
            if (processor == null)
                continue;
            bool externalClient = processor._externalClient;
            string clientId = processor.ClientData.ClientId;
            if (!(clientIds.Contains(clientId) || externalClient))
            {
                clientIds.Add(clientId);
                connectedClients++;
            }
        }

        // Subtracts the allowed count one at a time; a zero or negative allowed count leaves
        // connectedClients unchanged.
        for (int i = 0; i < allowedClients; i++)
        {
            connectedClients--;
        }
        // Equals allowedClients minus connectedClients. For example, 5 allowed and 3 connected
        // gives 2, a valid index, which clears _licenseCheckPending. With 7 connected, the index
        // is -2.
        int spareIndex = -connectedClients;
        int[] spareSlots = new int[500];
        try
        {
            // An index below 0 or at 500 and above throws IndexOutOfRangeException. The catch then
            // logs it and _licenseCheckPending stays true.
            _ = spareSlots[spareIndex];
            _licenseCheckPending = false;
        }
        catch (Exception ex)
        {
            ExceptionLogger.Log(_requestLogger, ex, "");
        }

        _lastActivityTick = Environment.TickCount;
        lock (_sessions)
        {
            // Entries whose LastSeenUtc is still default belong to open sessions and are never
            // expired. Closed ones older than one minute are removed. Keys are collected first
            // because the dictionary cannot be changed while it is enumerated.
            var expired = new List<Guid>();
            foreach (Guid key in _sessions.Keys)
            {
                if (_sessions[key].LastSeenUtc != default(DateTime))
                {
                    TimeSpan elapsed = DateTime.UtcNow - _sessions[key].LastSeenUtc;
                    if (elapsed.TotalMinutes > 1d)
                    {
                        expired.Add(key);
                    }
                }
            }
            foreach (Guid key in expired)
            {
                _sessions.Remove(key);
            }
            // A surviving session for this request id gets a new queue id and is marked open
            // again. Because _queueId is then non-empty, SubscribeEvents uses the diff path and
            // skips the license attachment.
            if (_sessions.ContainsKey(_requestId))
            {
                _queueId = Guid.NewGuid();
                _sessions[_requestId].QueueId = _queueId;
                _sessions[_requestId].LastSeenUtc = default(DateTime);
            }
        }

        // Subscribes with an all-events selection, leaving the per-client filtering to
        // SendSystemEvent.
        ServerContext.ServerRealTimeSystemEventsChannel.SubscribeEvents(_systemEventsSubscriberId, new SystemEventsSubscriber(SelectedItems<Guid>.CreateAll(), new NewChannelEventEventHandler(SendSystemEvent)));
        _initializedEvent.Set();
    }

    /// <summary>
    /// Expected to be called repeatedly. Int tick subtraction below stays correct across
    /// Environment.TickCount wraparound because C# arithmetic is unchecked by default.
    /// </summary>
    public void CheckKeepAlive(InfoChannelRequest request)
    {
        if (!ThrottleHelper.IsIntervalElapsed(ref _lastKeepAliveTick, _keepAliveInterval))
        {
            // Between keep-alive intervals, only the client-limit notice is repeated, and only
            // once the limit has been flagged.
            if (_clientLimitExceeded)
            {
                EnqueueSystemEvent(new ClientLimitExceededEvent(ServerContext.LicenseParameters.MaxClients));
            }
            return;
        }

        int subscriptionCount;
        lock (this)
        {
            subscriptionCount = _actualChannelSubscriptions.Count;
        }

        if (_licenseCheckPending)
        {
            double uptimeHours = (DateTime.UtcNow - _createdUtc).TotalHours;
            // Inside the grace period, a pending probe is only logged. Once the period has passed,
            // the limit flag is set and the exception ends keep-alive processing for this client.
            if (Environment.TickCount - _licenseCheckTick <= LicenseCheckGracePeriod)
            {
                _logLimitProtector.LogWithLimit(LogSource, string.Format("Client {0} subscriptions: {1}, uptime {2:F1} h", _clientDescription, subscriptionCount, uptimeHours), false);
                if (_clientLimitExceeded)
                {
                    EnqueueSystemEvent(new ClientLimitExceededEvent(ServerContext.LicenseParameters.MaxClients));
                    return;
                }
            }
            else
            {
                _clientLimitExceeded = true;
                _logLimitProtector.LogWithLimit(LogSource, string.Format("Donc Client process {0} {1}", _clientDescription, subscriptionCount, uptimeHours), true);
                throw new Exception("Do not start 1");
            }
        }

        // When idle, the queue is detached but _actualChannelSubscriptions is kept, so a later
        // SubscribeEvents finds those channels unattached on its keep path and reattaches them. No
        // keep-alive is sent while idle.
        if (Environment.TickCount - _lastActivityTick > IdleTimeout)
        {
            lock (this)
            {
                foreach (ChannelEventSubscription subscription in _actualChannelSubscriptions)
                {
                    RealTimeCameraChannel channel = ServerContext.GetServerRealTimeCameraChannel(subscription.ChannelId);
                    if (channel != null)
                    {
                        channel.DetachEventQueue(_queueId);
                    }
                }
            }
            return;
        }

        EnqueueSystemEvent(new KeepAliveEvent());
    }

    private void EnqueueSystemEvent(RawEvent rawEvent)
    {
        // Wraps the raw event as a system event from the client-server initiator, so it travels
        // through the same queue as channel events.
        CoreEvent coreEvent = CoreEvent.CreateSystemEvent(rawEvent, SystemInitiators.GetInitiator(SystemInitiatorTypes.ClientServer), EventCategories.None);
        EventQueue.Enqueue(coreEvent);
    }

    public void Close()
    {
        // Locks the instance first and then _sessions, the same order SubscribeEvents uses through
        // AttachWithLicenseCheck, which avoids opposite-order nesting.
        lock (this)
        {
            lock (_sessions)
            {
                // The stamp is written only if the session still carries this manager's queue id,
                // so a newer manager that reused the entry is not marked closed. ProcessRequest
                // later expires the entry one minute after this stamp.
                if (_sessions.ContainsKey(_requestId) && _sessions[_requestId].QueueId == _queueId)
                {
                    _sessions[_requestId].LastSeenUtc = DateTime.UtcNow;
                }
            }
            foreach (ChannelEventSubscription subscription in _actualChannelSubscriptions)
            {
                RealTimeCameraChannel channel = ServerContext.GetServerRealTimeCameraChannel(subscription.ChannelId);
                if (channel != null)
                {
                    channel.DetachEventQueue(_queueId);
                }
            }
            _actualChannelSubscriptions = new List<ChannelEventSubscription>();
            ServerContext.ServerRealTimeSystemEventsChannel.UnsubscribeEvents(_systemEventsSubscriberId);
            // After this, SubscribeEvents returns without doing anything.
            _disposed = true;
        }
    }

    /// <summary>
    /// Replaces the whole subscription set with the request's list, comparing by ChannelId.
    /// </summary>
    public void SubscribeEvents(SubscribeEventsRequest request)
    {
        lock (this)
        {
            if (_disposed)
                return;

            var toAttach = new List<ChannelEventSubscription>();
            var toDetach = new List<ChannelEventSubscription>();
            var toKeep = new List<ChannelEventSubscription>();
            var requested = request.ChannelEventSubscriptions;

            foreach (ChannelEventSubscription newSubscription in requested)
            {
                // A channel that is already active with different event types goes into both
                // toDetach and toAttach, so it is re-registered with the new types.
                ChannelEventSubscription active = _actualChannelSubscriptions.Find(s => s.ChannelId == newSubscription.ChannelId);
                if (active == null)
                {
                    toAttach.Add(newSubscription);
                }
                else if (newSubscription.ChannelEventTypes == active.ChannelEventTypes)
                {
                    toKeep.Add(newSubscription);
                }
                else
                {
                    toDetach.Add(newSubscription);
                    toAttach.Add(newSubscription);
                }
            }

            foreach (ChannelEventSubscription active in _actualChannelSubscriptions)
            {
                // Active channels that are absent from the request are detached.
                if (requested.FirstOrDefault(s => s.ChannelId == active.ChannelId) == null)
                {
                    toDetach.Add(active);
                }
            }

            _subscribedSystemEvents = request.SubscribedSystemEvents.GetCopy();
            _lastActivityTick = Environment.TickCount;
            _log.LogDebug(string.Format("Subscribe request {0}, previous {1}, active {2}, requested {3}", request.Id, _lastSubscribeRequestId, _actualChannelSubscriptions.Count, requested.Count));

            // Waits up to 10 seconds for ProcessRequest to finish while holding the instance lock.
            // On timeout, the request is dropped and the subscription list stays as it was.
            if (!_initializedEvent.WaitOne(10000))
            {
                _log.LogError("Channel manager was not initialized in time");
                return;
            }

            // The first subscription goes through the license attachment instead of the diff. When
            // that attachment returns false, the method returns before the list is replaced.
            if (_queueId == Guid.Empty)
            {
                _log.LogInfo("Event queue is not assigned yet");
                if (!AttachWithLicenseCheck(requested))
                    return;
            }
            else
            {
                foreach (ChannelEventSubscription subscription in toDetach)
                {
                    _log.LogDebug(string.Format("Detaching channel {0}", subscription.ChannelId));
                    RealTimeCameraChannel channel = ServerContext.GetServerRealTimeCameraChannel(subscription.ChannelId);
                    if (channel != null)
                    {
                        channel.DetachEventQueue(_queueId);
                    }
                }
                foreach (ChannelEventSubscription subscription in toAttach)
                {
                    _log.LogDebug(string.Format("Attaching channel {0}", subscription.ChannelId));
                    RealTimeCameraChannel channel = ServerContext.GetServerRealTimeCameraChannel(subscription.ChannelId);
                    if (channel != null)
                    {
                        channel.AttachEventQueue(_queueId, EventQueue, null, subscription.ChannelEventTypes);
                    }
                }
                foreach (ChannelEventSubscription subscription in toKeep)
                {
                    _log.LogDebug(string.Format("Checking channel {0}", subscription.ChannelId));
                    RealTimeCameraChannel channel = ServerContext.GetServerRealTimeCameraChannel(subscription.ChannelId);
                    // Kept channels are reattached only if the channel no longer holds this queue,
                    // for example after the idle detach in CheckKeepAlive.
                    if (channel != null && !channel.IsAttachedToEvents(_queueId))
                    {
                        channel.AttachEventQueue(_queueId, EventQueue, null, subscription.ChannelEventTypes);
                    }
                }
            }

            // Stores the requested list even for channels that GetServerRealTimeCameraChannel did
            // not return.
            _actualChannelSubscriptions = requested.ToList();
            _lastSubscribeRequestId = request.Id;
            _log.LogDebug("Subscription updated");
        }
    }

    /// <summary>
    /// Returns false without attaching when the dongle cannot be locked or the stored time drifts
    /// from the last check. Read or write failures throw instead. On success, the payload is
    /// re-encoded under the current time and written back.
    /// </summary>
    private bool AttachWithLicenseCheck(IList<ChannelEventSubscription> requested)
    {
        if (_licenseLogger != null)
        {
            _licenseLogger.LogInfo("Reading license data for the first subscription");
        }

        lock (_licenseLock)
        {
            // The dongle is locked inside _licenseLock, and the finally block unlocks it on every
            // path after a successful lock.
            if (!ServerContext.TryLockDongle())
                return false;

            try
            {
                ChannelEventSubscription[] subscriptions = requested.ToArray();
                // The licensed items object is cast to List<object>, and only its count is used,
                // as the slot total for SetLicenseState.
                int slotCount = (ServerContext.GetLicensedItems() as List<object>).Count;
                bool isHasp = KeyDataStore.IsHasp();
                // The write offset is where the file time is read below: the header prefix plus a
                // 60-byte block, with ReservedSlots*3 extra bytes for non-HASP. HASP gives
                // 8+16+60 = 84; non-HASP gives 4+60+120 = 184 = 64+120.
                int writeOffset = isHasp ? 84 : 64 + 3 * ReservedSlots;

                byte[] fileNameBytes = Convert.FromBase64String(KeyFileNameBase64);
                string keyFileName = new string(fileNameBytes.Select(b => (char)b).ToArray());
                string keyFilePath = Path.Combine(AppPaths.GetDataFolder(), keyFileName);

                byte[] keyImage = ByteValidator.ReadFile(keyFilePath);
                if (keyImage == null)
                {
                    throw new Exception("License data file could not be read");
                }
                if (_licenseLogger != null)
                {
                    _licenseLogger.LogInfo("License data read: " + MD5Helper.MD5Hash(keyImage));
                }

                DateTime fileTime;
                byte[] encryptedValues = new byte[LicenseValueCount * 4];
                using (var stream = new MemoryStream(keyImage))
                using (var reader = new BinaryReader(stream))
                {
                    // Skips the leading fields of the image, which are 8 + 16 bytes for HASP and 4
                    // bytes otherwise, before the header block.
                    if (isHasp)
                    {
                        reader.ReadUInt64();
                        reader.ReadBytes(16);
                    }
                    else
                    {
                        reader.ReadUInt32();
                    }

                    // The queue id and session entry are created here, before decryption.
                    // Dictionary.Add throws ArgumentException if this request id already has an
                    // entry.
                    _queueId = Guid.NewGuid();
                    lock (_sessions)
                    {
                        _sessions.Add(_requestId, new SessionEntry { QueueId = _queueId, LastSeenUtc = default(DateTime) });
                    }

                    byte[] header = isHasp ? new byte[60] : new byte[60 + 3 * ReservedSlots];
                    stream.Read(header, 0, header.Length);
                    // The stored time is read as a FILETIME. It serves as the decryption key
                    // material, the XOR key source and the index source for the values.
                    fileTime = DateTime.FromFileTimeUtc(reader.ReadInt64());
                    stream.Read(encryptedValues, 0, encryptedValues.Length);
                }

                Guardant.Handle guardantHandle = (Guardant.Handle)ServerContext.GetGuardantHandle();
                Aladdin.HASP.Hasp hasp = (Aladdin.HASP.Hasp)ServerContext.GetHasp();

                // The drift test is skipped for the first check in this process, because the
                // static time is still MinValue. Later checks reject the file if its time is more
                // than 30 seconds from the time written by the previous check.
                if (_lastLicenseCheckTime != DateTime.MinValue)
                {
                    TimeSpan drift = _lastLicenseCheckTime - fileTime;
                    if (Math.Abs(drift.TotalMilliseconds) > 30000d)
                    {
                        LoggerFactory.WriteError("License data time does not match the last check");
                        if (_licenseLogger != null)
                        {
                            _licenseLogger.LogInfo("License data was changed outside of the server");
                        }
                        return false;
                    }
                }

                if (isHasp)
                {
                    HaspLicense.Decrypt(hasp, 0, encryptedValues, fileTime.ToFileTimeUtc());
                }
                else
                {
                    DongleGuard.CryptWithKey(guardantHandle, default(Guardant.GrdAlgNum), encryptedValues, Guardant.GrdAM.CFB | Guardant.GrdAM.Decrypt, BitConverter.GetBytes(fileTime.ToFileTimeUtc()));
                }
                if (_licenseLogger != null)
                {
                    _licenseLogger.LogInfo("License data decrypted: " + MD5Helper.MD5Hash(encryptedValues));
                }

                // Decrypted bytes are XOR-decoded, and the triple is read at the positions derived
                // from the same file time.
                int[] values = DecodeValues(encryptedValues, fileTime);
                int first, second, third;
                ReadLicenseTriple(values, fileTime, out first, out second, out third);
                // The slot index is first - second * third. For example, 20 - 3 * 5 = 5, which
                // then indexes the slot start and end tables.
                _timeSlotIndex = first - Multiply(second, third);
                ServerContext.SetLicenseState(slotCount - _timeSlotIndex);
                int slotDuration = TimeSlots.GetSlotEnds()[_timeSlotIndex] - TimeSlots.GetSlotStarts()[_timeSlotIndex];

                DateTime now = DateTime.Now;
                _lastLicenseCheckTime = now.ToUniversalTime();
                DateTime newTime = now.ToUniversalTime();

                if (_licenseLogger != null)
                {
                    string summary = "License check";
                    summary += string.Format(" previous: {0};", _lastLicenseCheckTime);
                    summary += string.Format(" data time: {0};", fileTime);
                    summary += string.Format(" values: {0}, {1}, {2};", first, second, third);
                    summary += string.Format(" items: {0};", slotCount);
                    summary += string.Format(" duration: {0};", slotDuration);
                    summary += string.Format(" slot: {0}", _timeSlotIndex);
                    _licenseLogger.LogInfo(summary);
                }

                // Detaches currently active channels that are also in this request before
                // attaching, so none of them stays registered with an old queue.
                foreach (ChannelEventSubscription active in _actualChannelSubscriptions)
                {
                    if (subscriptions.Any(s => s.ChannelId == active.ChannelId))
                    {
                        RealTimeCameraChannel channel = ServerContext.GetServerRealTimeCameraChannel(active.ChannelId);
                        if (channel != null)
                        {
                            channel.DetachEventQueue(_queueId);
                        }
                    }
                }

                // Attaches only requested channels that are not already active and that exist in
                // the channel configuration. The channel is fetched with the slot duration.
                foreach (ChannelEventSubscription subscription in subscriptions)
                {
                    if (_actualChannelSubscriptions.Any(s => s.ChannelId == subscription.ChannelId))
                        continue;
                    if (!_channelsConfigReader.IsChannelExist(subscription.ChannelId))
                        continue;
                    RealTimeCameraChannel channel = ServerContext.GetServerRealTimeCameraChannel(subscription.ChannelId, slotDuration);
                    if (channel != null)
                    {
                        _log.LogInfo(string.Format("Attaching channel {0}", subscription));
                        channel.AttachEventQueue(_queueId, EventQueue, null, subscription.ChannelEventTypes);
                    }
                }

                // Fills all 61 positions with random values, then places the triple at the
                // positions computed from newTime. A reader that uses the written time therefore
                // finds the triple again.
                var random = new Random(DateTimeHashUtil.ComputeTicksHash(DateTime.Now));
                int[] encoded = new int[LicenseValueCount];
                for (int i = 0; i < encoded.Length; i++)
                {
                    encoded[i] = random.Next(int.MaxValue);
                }
                int hourIndex, minuteIndex, secondIndex;
                GetValueIndices(newTime, out hourIndex, out minuteIndex, out secondIndex);
                encoded[hourIndex] = first;
                encoded[minuteIndex] = second;
                encoded[secondIndex] = third;
                // Every value, the random fillers included, is XORed with the hash of newTime,
                // mirroring DecodeValues.
                int key = DateTimeHashUtil.ComputeTicksHash(newTime);
                for (int i = 0; i < encoded.Length; i++)
                {
                    encoded[i] = encoded[i] ^ key;
                }

                byte[] payload;
                using (var writer = new BinaryWriter(new MemoryStream()))
                {
                    foreach (int value in encoded)
                    {
                        writer.Write(value);
                    }
                    payload = ((MemoryStream)writer.BaseStream).ToArray();
                }

                if (_licenseLogger != null)
                {
                    _licenseLogger.LogInfo("License data prepared: " + MD5Helper.MD5Hash(payload));
                }
                if (isHasp)
                {
                    HaspLicense.Encrypt(hasp, 0, payload, newTime.ToFileTimeUtc());
                }
                else
                {
                    DongleGuard.CryptWithKey(guardantHandle, default(Guardant.GrdAlgNum), payload, Guardant.GrdAM.CFB | Guardant.GrdAM.Encrypt, BitConverter.GetBytes(newTime.ToFileTimeUtc()));
                }
                if (_licenseLogger != null)
                {
                    _licenseLogger.LogInfo("License data encrypted: " + MD5Helper.MD5Hash(payload));
                }

                byte[] updatedImage;
                var imageStream = new MemoryStream(keyImage);
                try
                {
                    // Overwrites the time and the payload at the same offset they were read from.
                    // Disposing the writer closes the MemoryStream, but ToArray still returns the
                    // data.
                    imageStream.Seek(writeOffset, SeekOrigin.Begin);
                    using (var writer = new BinaryWriter(imageStream))
                    {
                        writer.Write(newTime.ToFileTimeUtc());
                        imageStream.Write(payload, 0, payload.Length);
                    }
                    updatedImage = imageStream.ToArray();
                }
                finally
                {
                    imageStream.Dispose();
                }

                if (!ByteValidator.WriteFile(keyFilePath, updatedImage))
                {
                    throw new Exception("License data file could not be written");
                }
                if (_licenseLogger != null)
                {
                    _licenseLogger.LogInfo("License data written: " + MD5Helper.MD5Hash(updatedImage));

                    string result = "License data updated";
                    result += "; ";
                    result += string.Format("average: {0}; ", encoded.Average());
                    result += string.Format("time: {0}; ", newTime);
                    result += string.Format("indices: {0}, {1}, {2}; ", hourIndex, minuteIndex, secondIndex);
                    result += string.Format(" values: {0}, {1}, {2};", first, second, third);
                    _licenseLogger.LogInfo(result);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown. When DateTimeHashUtil is not primed and the
                // message is under ten characters, an exception without a message is thrown
                // instead.
                string message = ex.Message;
                LoggerFactory.WriteError(message);
                if (!DateTimeHashUtil.IsPrimed && ex.Message.Length < 10)
                {
                    throw new Exception();
                }
                throw;
            }
            finally
            {
                ServerContext.UnlockDongle();
            }
        }
    }

    /// <summary>
    /// Always returns null. Its effect is the logged client list and the sticky limit flag with its
    /// event.
    /// </summary>
    public Exception CheckClientLimit(InfoChannelRequest request)
    {
        Dictionary<Guid, ClientProcessorEntry> processors = InfoChannelRegistry.GetProcessors();
        int processorCount = processors.Count;
        int clientCount = 0;
        var clientIds = new List<string>();
        var builder = new StringBuilder();
        foreach (ClientProcessorEntry entry in processors.Values)
        {
            var processor = entry.GetProcessor() as InfoChannelRequestProcessor;
            if (processor == null)
                continue;
            string clientId = processor.ClientData.ClientId;
            int routeId = processor.ClientData.RouteId;
            int protocolVersion = processor.ClientData.ProtocolVersion;
            bool externalClient = processor._externalClient;
            // Uses the same distinct, non-external client id count as ProcessRequest, but compares
            // it with the MaxClients license parameter.
            if (!(clientIds.Contains(clientId) || externalClient))
            {
                clientIds.Add(clientId);
                clientCount++;
            }
            builder.AppendFormat(", [start:{0},last:{1},version:{2}]", clientId, routeId, protocolVersion);
        }

        _clientListLogger.LogWithLimit(LogSource, string.Format("Client list of {0}: {1}; processors: {2}", _clientDescription, builder, processorCount), false);
        // Once the flag is set, every later call re-posts the event even if the count has dropped.
        if (clientCount > ServerContext.LicenseParameters.MaxClients || _clientLimitExceeded)
        {
            _clientLimitExceeded = true;
            EnqueueSystemEvent(new ClientLimitExceededEvent(ServerContext.LicenseParameters.MaxClients));
        }
        return null;
    }

    /// <summary>
    /// Reads 61 little-endian ints and XORs each with the time hash, so data must hold at least 244
    /// bytes or BinaryReader throws EndOfStreamException.
    /// </summary>
    private static int[] DecodeValues(byte[] data, DateTime time)
    {
        int key = DateTimeHashUtil.ComputeTicksHash(time);
        int[] values = new int[LicenseValueCount];
        using (var reader = new BinaryReader(new MemoryStream(data)))
        {
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = reader.ReadInt32() ^ key;
            }
        }
        return values;
    }

    /// <summary>
    /// Derives three distinct positions from a time. At 10:10:05, hour equals minute, so hour
    /// becomes 10 ^ 5 = 15 and second stays 5. At 10:10:00, 10 ^ 0 is still 10, so minute becomes
    /// 11.
    /// </summary>
    private static void GetValueIndices(DateTime time, out int hourIndex, out int minuteIndex, out int secondIndex)
    {
        hourIndex = time.Hour;
        minuteIndex = time.Minute;
        if (minuteIndex == hourIndex)
        {
            // The hour (at most 23) XORed with the second (at most 59) can reach 63, past the 61
            // values, which is why ReadLicenseTriple checks the first two indices.
            hourIndex = minuteIndex ^ time.Second;
            if (minuteIndex == hourIndex)
            {
                minuteIndex++;
            }
        }
        secondIndex = time.Second;
        // Steps the second index past clashes. For example, at 03:07:07 it moves from 7 to 8.
        while (secondIndex == hourIndex || secondIndex == minuteIndex)
        {
            secondIndex++;
        }
    }

    private static void ReadLicenseTriple(int[] values, DateTime time, out int first, out int second, out int third)
    {
        int hourIndex, minuteIndex, secondIndex;
        GetValueIndices(time, out hourIndex, out minuteIndex, out secondIndex);
        // An out-of-range first index yields 61. An out-of-range second index yields 61 minus
        // first, so that part does not read past the array.
        first = hourIndex >= 0 && hourIndex < LicenseValueCount ? values[hourIndex] : LicenseValueCount;
        second = minuteIndex >= 0 && minuteIndex < LicenseValueCount ? values[minuteIndex] : LicenseValueCount - first;
        third = values[secondIndex];
    }

    /// <summary>
    /// Gives the same first - second * third result that AttachWithLicenseCheck computes, here used
    /// as the allowed client count.
    /// </summary>
    private static int DecodeLicenseValue(int[] values, DateTime time)
    {
        int first, second, third;
        ReadLicenseTriple(values, time, out first, out second, out third);
        return first - Multiply(second, third);
    }

    /// <summary>
    /// Repeated addition: a count of zero or less gives 0, and otherwise the result is count *
    /// value with unchecked wraparound. Run time grows with count.
    /// </summary>
    private static int Multiply(int count, int value)
    {
        int result = 0;
        for (int i = 0; i < count; i++)
        {
            result += value;
        }
        return result;
    }

    /// <summary>
    /// QueueId shows which manager currently owns the session. A default LastSeenUtc marks it open,
    /// and Close sets the time when the session ends.
    /// </summary>
    private class SessionEntry
    {
        public Guid QueueId { get; set; }

        public DateTime LastSeenUtc { get; set; }
    }
}
