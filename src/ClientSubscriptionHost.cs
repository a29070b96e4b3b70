using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Aladdin.HASP;
using Gardalor;
using Gardalor.ClientServer;
using Gardalor.RealTimeFrameProviding;
using Gardalor.Config;
using Guardant;

internal class ClientSubscriptionHost
{
    /// <summary>
    /// Single queue that receives filtered system events, keep-alive and limit events, and every
    /// attached camera channel's events (AttachEventQueue is given this queue under _eventQueueId).
    /// </summary>
    internal  readonly InfoChannelEventQueue EventQueue;

    /// <summary>
    /// Environment.TickCount of the latest ProcessRequest; CheckChannelHealth passes it by ref to
    /// TimeoutHelper.IsElapsed against _requestTimeout.
    /// </summary>
    private  int _lastRequestTick;

    /// <summary>
    /// Milliseconds, compared against Environment.TickCount differences; used unless the server is
    /// configured for fast reservation.
    /// </summary>
    private  const  int DefaultRequestTimeout = 5000;

    private  const  int FastRequestTimeout = 1000;

    /// <summary>
    /// Set in AttachLicensedSubscriptions to licensed item count minus licensed usage and used to
    /// index both TimeTables arrays.
    /// </summary>
    private  int _timeTableIndex;

    /// <summary>
    /// Stored as long but filled from the int Environment.TickCount; CheckChannelHealth measures
    /// the pending-license wait from here.
    /// </summary>
    private  long _lastLicenseCheckTick;

    /// <summary>
    /// If ProcessRequest left the license check pending, CheckChannelHealth throws once more than
    /// 10000 ms have passed since that check.
    /// </summary>
    private  const  long LicenseCheckTimeout = 10000L;

    /// <summary>
    /// Serves both as the keep-alive notifier's interval and as the window after the last subscribe
    /// within which CheckChannelHealth sends keep-alive events.
    /// </summary>
    private  const  int KeepAliveTimeout = 120000;

    /// <summary>
    /// Count of 32-bit entries in the license table; GetLicenseIndices can return indices up to 60,
    /// so all of them fit.
    /// </summary>
    private  const  int LicenseValueCount = 61;

    /// <summary>
    /// Equals LicenseValueCount times 4 bytes: 61 * 4 = 244, the size of the table read from and
    /// written back to the license file.
    /// </summary>
    private  const  int LicenseDataLength = 244;

    /// <summary>
    /// Exclusive upper bound for the free-slot value in ProcessRequest; a value outside 0..499
    /// keeps the license check pending.
    /// </summary>
    private  const  int ClientSlotCount = 500;

    /// <summary>
    /// Base64 text turned into the license file name in AttachLicensedSubscriptions by mapping each
    /// decoded byte to one char.
    /// </summary>
    private  const  string LicenseFileNameBase64 = "TElDRU5TRS5EQVQ=";

    public bool IsExternalClient;

    /// <summary>
    /// Stays null when the constructor gets no client data; it only appears in notifier messages.
    /// </summary>
    private  readonly  string _clientDescription ;

    /// <summary>
    /// Shared by all instances, so connection-count messages from ValidateClientLimit are throttled
    /// across clients rather than per client.
    /// </summary>
    private  static  readonly  TimedNotifier s_clientCountNotifier ;

    public InfoChannelRequest CurrentRequest;

    private  readonly  IChannelsConfigReader _channelsConfigReader;

    private  readonly  RequestProcessorLogger _rpLogger ;

    /// <summary>
    /// Set at the end of ProcessRequest and not reset in this class; UpdateSubscriptions waits up
    /// to 10 seconds on it before changing channels.
    /// </summary>
    private  readonly  ManualResetEvent _requestProcessedEvent;

    /// <summary>
    /// Key of this client in s_activeSubscriptions; taken from the request in ProcessRequest.
    /// </summary>
    private  Guid _requestId;

    /// <summary>
    /// Serializes AttachLicensedSubscriptions across all instances so reads and rewrites of the
    /// license file cannot interleave.
    /// </summary>
    private  static  readonly  object s_licenseLock ;

    private  static  readonly  IMcLogger s_licenseLogger ;

    private  static  readonly  IMcLogger s_subscriptionLogger ;

    /// <summary>
    /// UTC time of the last license file rewrite in this process, DateTime.MinValue until then; a
    /// file time more than 30 seconds away from it aborts the license check.
    /// </summary>
    private  static  DateTime s_lastLicenseWriteTime;

    /// <summary>
    /// Set by ValidateClientLimit when distinct users exceed MaxClients and not cleared in this
    /// class; while set, CheckChannelHealth queues a limit event on each call.
    /// </summary>
    private  bool _clientLimitExceeded;

    /// <summary>
    /// Shared across instances; guarded by locking the dictionary itself. An entry whose
    /// LastSeenUtc is default counts as live, one with a time was stamped by UnsubscribeAll and is
    /// purged a minute later.
    /// </summary>
    private  static  readonly  Dictionary<Guid, SubscriptionRecord> s_activeSubscriptions ;

    /// <summary>
    /// Guid.Empty means no queue id has been assigned yet, which UpdateSubscriptions treats as the
    /// client's first subscription.
    /// </summary>
    private  Guid _eventQueueId = Guid.Empty;

    /// <summary>
    /// Once UnsubscribeAll sets this, UpdateSubscriptions does nothing.
    /// </summary>
    private  bool _unsubscribed;

    /// <summary>
    /// Replaced with a new list rather than edited in place, and read or replaced under lock(this).
    /// </summary>
    private  List<ChannelEventSubscription> _actualChannelSubscriptions = new List<ChannelEventSubscription>();

    /// <summary>
    /// Starts with nothing selected, so SendSystemEvent drops every system event until the first
    /// UpdateSubscriptions copies the client's filter.
    /// </summary>
    private  SelectedItems<Guid> _subscribedSystemEvents = SelectedItems<Guid>.CreateNothing();

    /// <summary>
    /// Readonly but overwritten in the constructor with FastRequestTimeout when the server uses
    /// fast reservation.
    /// </summary>
    private  readonly  int _requestTimeout = DefaultRequestTimeout;

    /// <summary>
    /// Volatile because CheckChannelHealth reads it without a lock while ProcessRequest and
    /// UpdateSubscriptions write it.
    /// </summary>
    private  volatile int _lastSubscribeTick = Environment.TickCount;

    /// <summary>
    /// Stays true until ProcessRequest's free-slot check passes; CheckChannelHealth uses it to
    /// decide whether to throw.
    /// </summary>
    private  bool _licenseCheckPending = true;

    /// <summary>
    /// Used to report the connection age in hours in disconnect notifications.
    /// </summary>
    private  readonly  DateTime _createdUtc = DateTime.UtcNow;

    private  readonly  TimedNotifier _keepAliveNotifier  = 
        new TimedNotifier("ClientKeepAliveTimeout", KeepAliveTimeout, true);

    private  Guid _lastSubscribeRequestId = Guid.Empty;

    /// <summary>
    /// Per-instance id under which the system events channel holds this client's callback;
    /// UnsubscribeAll removes it with the same id.
    /// </summary>
    private  readonly  Guid _systemEventsSubscriberId = Guid.NewGuid();

    public ClientSubscriptionHost(
        IChannelsConfigReader channelsConfigReader,
        IMultiServerConfigReader multiServerConfigReader,
        ClientData clientData,
        RequestProcessorLogger rpLogger)
    {
        _channelsConfigReader = channelsConfigReader;
        EventQueue = new InfoChannelEventQueue(500);
        _requestProcessedEvent = new ManualResetEvent(false);

        // FindServer can yield null; the ?. together with == true treats that as false and keeps
        // the 5000 ms default.
        if (multiServerConfigReader.FindServer(ServerContext.GetUuid())?.UseFastReservation == true)
        {
            _requestTimeout = FastRequestTimeout;
        }

        if (clientData != null)
        {
            _clientDescription =
                string.Format("uid:{0}; clientAddress:{1}; clientPort:{2};",
                    clientData.UserId, clientData.IP, clientData.Port);
        }

        _rpLogger =rpLogger;
    }

    /// <summary>
    /// Callback from the system events channel. The filter is read under lock(this) and then used
    /// outside it, so a concurrent UpdateSubscriptions only swaps which snapshot the next event
    /// sees.
    /// </summary>
    void SendSystemEvent(object sender, NewChannelEventEventArgs e)
    {
        SelectedItems<Guid> selectedItems;
        lock (this)
        {
            selectedItems = _subscribedSystemEvents;
        }

        // With All set every event passes; otherwise the raw event's type GUID must be among the
        // selected items.
        if (!selectedItems.All && !selectedItems.Items.Contains(e.ChEvent.RawEvent.GetType().GUID))
            return;

        ((DataQueueBase<CoreEvent>)EventQueue).Enqueue(e.ChEvent);
    }

    /// <summary>
    /// Records the request, checks the client count against the license table, purges stale shared
    /// records, subscribes to system events and finally releases any UpdateSubscriptions call
    /// waiting on _requestProcessedEvent.
    /// </summary>
    public void ProcessRequest(InfoChannelRequest request)
    {
        CurrentRequest = request;
        IsExternalClient = CurrentRequest.ExternalClient;
        _lastRequestTick = Environment.TickCount;
        _requestId = ((ServerRequest)request).Id;

        // For the legacy record format, each 252-byte license block i is copied into the record
        // bytes at 24 + i * 312 + 60; for i = 1 that is source offset 252 and destination offset
        // 396.
        if (RecordFile.IsLegacyFormat())
        {
            ServerSettings serverSettings = ServerContext.ServerSettings;
            lock (serverSettings)
            {
                byte[] xmlBytes = RecordFile.ReadBytes();
                int i = 0;
                // Stops at the record's block count or when no license blocks are held; since they
                // are cleared below, later calls copy nothing but still rewrite the file.
                while (i < RecordFile.GetBlockCount()
                       && ServerContext.GetLicenseBlocks() != null)
                {
                    Buffer.BlockCopy(ServerContext.GetLicenseBlocks(), i * 252,
                        xmlBytes, 24 + i * 312 + 60, 252);
                    ++i;
                }

                EmbeddedData.WriteFile(AppPaths.GetRecordFilePath()  , xmlBytes);

                ServerContext.SetLicenseBlocks(null);
            }
        }

        // check the licensed number of clients
        int clientLimit;
        // Reads the 61-entry table, XOR-ed with a hash of the stored time, and computes limit =
        // values[first] - values[second] * values[third] using indices derived from that same
        // time.
        using (var reader = new BinaryReader(new MemoryStream(InfoChannelRequestProcessor.K2CScb)))
        {
            int[] licenseValues = ReadLicenseValues(reader, TickHasher.GetTicksHash(InfoChannelRequestProcessor.K2CLdt));
            int first, second, third;
            GetLicenseIndices(InfoChannelRequestProcessor.K2CLdt, out first, out second, out third);
            clientLimit = licenseValues[first] - licenseValues[second] * licenseValues[third];
        }

        _lastLicenseCheckTick = Environment.TickCount;

        // Counts distinct non-external user ids, so one user with several processors counts once
        // and external clients never count. The | evaluates both operands.
        var userIds = new List<string>();
        int clientCount = 0;
        foreach (ProcessorEntry entry in ProcessorRegistry.GetProcessors().Values)
        {
            var processor = entry.GetProcessor() as InfoChannelRequestProcessor;
            if (processor == null)
                continue;

            bool externalClient = processor._externalClient;
            string userId = ((RequestProcessor<InfoChannelRequest>)processor).ClientData.UserId;
            if (!(userIds.Contains(userId) | externalClient))
            {
                userIds.Add(userId);
                clientCount++;
            }
        }

        try
        {
            // Example: limit 10 with 3 counted clients gives 7 and passes; a negative limit clamps
            // to 0, so any counted client makes it negative and the exception is logged instead,
            // leaving _licenseCheckPending true.
            int freeSlot = Math.Max(clientLimit, 0) - clientCount;
            if (freeSlot < 0 || freeSlot >= ClientSlotCount)
                throw new IndexOutOfRangeException();

            _licenseCheckPending = false;
        }
        catch (Exception exception)
        {
            RequestProcessorLoggerExtensions.LogException(_rpLogger, exception, "");
        }

        _lastSubscribeTick = Environment.TickCount;

        // remove garbage subscription
        {
            // Drops records stamped by UnsubscribeAll more than one minute ago; records with a
            // default time are live and kept.
            Dictionary<Guid, SubscriptionRecord> activeSubscriptionList = s_activeSubscriptions;
            lock (activeSubscriptionList)
            {
                var oldSubscription = new List<Guid>();
                foreach (Guid key in s_activeSubscriptions.Keys)
                {
                    if (s_activeSubscriptions[key].LastSeenUtc == default(DateTime))
                        continue;

                    TimeSpan diff = DateTime.UtcNow - s_activeSubscriptions[key].LastSeenUtc;
                    if (diff.TotalMinutes > 1)
                    {
                        oldSubscription.Add(key);
                    }
                }

                foreach (var subscription in oldSubscription)
                {
                    s_activeSubscriptions.Remove(subscription);
                }

                // A record still present for this request id means the same client came back
                // within a minute: it gets a new queue id and is marked live again, and since
                // _eventQueueId is now set, UpdateSubscriptions skips the first-subscription
                // license path.
                if (s_activeSubscriptions.ContainsKey(_requestId))
                {
                    _eventQueueId = Guid.NewGuid();

                    s_activeSubscriptions[_requestId].QueueId = _eventQueueId;
                    s_activeSubscriptions[_requestId].LastSeenUtc =
                        new DateTime();
                }
            }
        }

        // Subscribes to all system event types at the channel; per-client filtering happens in
        // SendSystemEvent against _subscribedSystemEvents.
        ServerContext.ServerRealTimeSystemEventsChannel.SubscribeEvents(_systemEventsSubscriberId,

            new SystemEventsSubscriber(SelectedItems<Guid>.CreateAll(), SendSystemEvent));

        _requestProcessedEvent.Set();
    }

    /// <summary>
    /// Acts only when no request has arrived for _requestTimeout ms; then it either throws for an
    /// overdue license check or sends a keep-alive and detaches channels. In every other case it
    /// only queues a limit event if the flag is set.
    /// </summary>
    public void CheckChannelHealth(InfoChannelRequest request)
    {
        if (TimeoutHelper.IsElapsed(ref _lastRequestTick, _requestTimeout))
        {
            int subscriptionCount;
            lock (this)
            {
                subscriptionCount = _actualChannelSubscriptions.Count;
            }

            // The exception thrown here is meant to end the connection; the notifier message is
            // sent first with its last argument true.
            if (_licenseCheckPending)
            {
                if (Environment.TickCount - _lastLicenseCheckTick > LicenseCheckTimeout)
                {
                    _keepAliveNotifier.Notify(
                        "UtdTmyw64B680ti2WetchZVQwYw",
                        string.Format("client {0} disconnect because too long client -> server OAw9lmGaGIvDT5fn9t80FRhixOq {1} {2}",
                            _clientDescription, subscriptionCount, (DateTime.UtcNow - _createdUtc).TotalHours),
                        true);
                    throw new Exception("UtdTmyw64B680ti2WetchZVQwYw");
                }
            }
            else if (Environment.TickCount - _lastSubscribeTick <= KeepAliveTimeout)
            {
                _keepAliveNotifier.Notify(
                    "K2Y0uOUCPAD1mo7gV9T9nxylgb",
                    string.Format("client {0} disconnect because client -> server keep alive {1} {2}",
                        _clientDescription, subscriptionCount, (DateTime.UtcNow - _createdUtc).TotalHours),
                    false);

                // A client over the limit gets a limit event instead of a keep-alive.
                RawEvent ev;
                if (_clientLimitExceeded)
                {
                    ev = new ClientLimitExceededEvent(ServerContext.LicenseParameters.MaxClients);
                }
                else
                {
                    ev = new KeepAliveEvent();
                }

                CoreEvent systemEvent =
                    CoreEvent.CreateSystemEvent(ev, InitiatorFactory.GetInitiator(SystemInitiatorTypes.Other));

                ((DataQueueBase<CoreEvent>)EventQueue).Enqueue(systemEvent);

                // Channels are detached but _actualChannelSubscriptions keeps its entries, so a
                // later UpdateSubscriptions finds them unattached in its verify pass and
                // reattaches them.
                lock (this)
                {
                    foreach (var channelEventSubscription in _actualChannelSubscriptions)
                    {
                        var channel = ServerContext.GetServerRealTimeCameraChannel(channelEventSubscription.ChannelId);

                        channel?.DetachEventQueue(_eventQueueId);
                    }
                }

                return;
            }
        }

        if (_clientLimitExceeded)
        {
            CoreEvent limitEvent = CoreEvent.CreateSystemEvent(
                new ClientLimitExceededEvent(ServerContext.LicenseParameters.MaxClients),
                InitiatorFactory.GetInitiator(SystemInitiatorTypes.Other));

            ((DataQueueBase<CoreEvent>)EventQueue).Enqueue(limitEvent);
        }
    }

    /// <summary>
    /// Locks this before s_activeSubscriptions, the same order used on the UpdateSubscriptions
    /// path, and tears down every channel and system-event attachment.
    /// </summary>
    public void UnsubscribeAll()
    {
        lock (this)
        {
            lock (s_activeSubscriptions)
            {
                if (s_activeSubscriptions.ContainsKey(_requestId))
                {
                    // Only stamps the record when it still carries this instance's queue id, so an
                    // older host for the same request cannot mark a newer host's record; the stamp
                    // lets ProcessRequest purge it after a minute.
                    if (s_activeSubscriptions[_requestId].QueueId ==
                        _eventQueueId)
                    {
                        s_activeSubscriptions[_requestId].LastSeenUtc =
                            DateTime.UtcNow;
                    }
                }
            }

            foreach (var channelEventSubscription in _actualChannelSubscriptions)
            {
                RealTimeCameraChannel inChannel =
                    ServerContext.GetServerRealTimeCameraChannel(channelEventSubscription.ChannelId);
                inChannel?.DetachEventQueue(_eventQueueId);
            }

            _actualChannelSubscriptions = new List<ChannelEventSubscription>();

            ServerContext.ServerRealTimeSystemEventsChannel.UnsubscribeEvents(_systemEventsSubscriberId);
            _unsubscribed = true;
        }
    }

    /// <summary>
    /// Compares the requested channel list with the active one and applies the difference; the
    /// first call instead goes through the license path. All work happens under lock(this).
    /// </summary>
    public void UpdateSubscriptions(SubscribeEventsRequest request)
    {
        lock (this)
        {
            if (_unsubscribed)
                return;

            var toAttach = new List<ChannelEventSubscription>();
            var toDetach = new List<ChannelEventSubscription>();
            var toVerify = new List<ChannelEventSubscription>();

            ReadOnlyCollection<ChannelEventSubscription> requested = request.ChannelEventSubscriptions;

            // Example: active {A, B with types x} and requested {B with types y, C} give attach
            // {B, C}, detach {B, A} and nothing to verify; an unchanged B would go to verify.
            foreach (ChannelEventSubscription newSubscription in requested)
            {
                ChannelEventSubscription existing =
                    _actualChannelSubscriptions.Find(s => s.ChannelId == newSubscription.ChannelId);

                if (existing == null)
                {
                    toAttach.Add(newSubscription);
                }
                else if (existing.ChannelEventTypes == newSubscription.ChannelEventTypes)
                {
                    toVerify.Add(newSubscription);
                }
                else
                {
                    toDetach.Add(newSubscription);
                    toAttach.Add(newSubscription);
                }
            }

            foreach (ChannelEventSubscription activeSubscription in _actualChannelSubscriptions)
            {
                if (requested.FirstOrDefault(s => s.ChannelId == activeSubscription.ChannelId) == null)
                {
                    toDetach.Add(activeSubscription);
                }
            }

            // The system event filter is replaced even if the method returns early below.
            _subscribedSystemEvents = request.SubscribedSystemEvents.GetCopy();

            if (_eventQueueId == Guid.Empty)
            {
                s_subscriptionLogger.LogInfo("First subscription of the client");

                // On failure the method returns before the active list is replaced, so it keeps
                // its previous contents.
                if (!AttachLicensedSubscriptions(requested))
                    return;
            }
            else
            {
                s_subscriptionLogger.LogDebug(string.Format(
                    "Subscribe request {0}, previous request {1}, active subscriptions {2}, requested subscriptions {3}",
                    ((ServerRequest)request).Id, _lastSubscribeRequestId, _actualChannelSubscriptions.Count, requested.Count));

                // Refreshing this tick keeps CheckChannelHealth inside its keep-alive window.
                _lastSubscribeTick = Environment.TickCount;

                // Waits for ProcessRequest to have run, since it sets _requestId and may assign a
                // new queue id.
                if (!_requestProcessedEvent.WaitOne(10000))
                {
                    s_subscriptionLogger.LogError("Info channel request was not processed in time");
                    return;
                }

                // Detaching before attaching lets a channel whose event types changed be
                // reattached with the new types under the same queue id.
                foreach (ChannelEventSubscription subscription in toDetach)
                {
                    s_subscriptionLogger.LogDebug(string.Format("Detach channel {0}", subscription.ChannelId));
                    RealTimeCameraChannel channel = ServerContext.GetServerRealTimeCameraChannel(subscription.ChannelId);
                    channel?.DetachEventQueue(_eventQueueId);
                }

                foreach (ChannelEventSubscription subscription in toAttach)
                {
                    s_subscriptionLogger.LogDebug(string.Format("Attach channel {0}", subscription.ChannelId));
                    RealTimeCameraChannel channel = ServerContext.GetServerRealTimeCameraChannel(subscription.ChannelId);
                    channel?.AttachEventQueue(_eventQueueId, EventQueue, null, subscription.ChannelEventTypes);
                }

                // Covers channels whose types did not change but which lost the attachment, for
                // example after CheckChannelHealth detached them.
                foreach (ChannelEventSubscription subscription in toVerify)
                {
                    RealTimeCameraChannel channel = ServerContext.GetServerRealTimeCameraChannel(subscription.ChannelId);
                    if (channel != null && !channel.IsAttachedToEvents(_eventQueueId))
                    {
                        s_subscriptionLogger.LogDebug(string.Format("Reattach channel {0}", subscription.ChannelId));
                        channel.AttachEventQueue(_eventQueueId, EventQueue, null, subscription.ChannelEventTypes);
                    }
                }
            }

            // Copies the requested list so later changes to the request do not affect the stored
            // subscriptions.
            _actualChannelSubscriptions = requested.ToList();
            _lastSubscribeRequestId = ((ServerRequest)request).Id;
            s_subscriptionLogger.LogDebug("Subscriptions updated");
        }
    }

    /// <summary>
    /// Counts distinct non-external users as ProcessRequest does, reports all connected processors
    /// through the shared notifier, and sets the limit flag when the count exceeds MaxClients.
    /// Returns null on every path; the result shows only through the flag and the queued limit
    /// event.
    /// </summary>
    public Exception ValidateClientLimit(InfoChannelRequest request)
    {
        Dictionary<Guid, ProcessorEntry> processors = ProcessorRegistry.GetProcessors();
        int processorCount = processors.Count;
        int clientCount = 0;
        var userIds = new List<string>();
        var clients = new StringBuilder();

        foreach (ProcessorEntry entry in processors.Values)
        {
            var processor = entry.GetProcessor() as InfoChannelRequestProcessor;
            if (processor == null)
                continue;

            string userId = ((RequestProcessor<InfoChannelRequest>)processor).ClientData.UserId;
            int ip = ((RequestProcessor<InfoChannelRequest>)processor).ClientData.IP;
            int port = ((RequestProcessor<InfoChannelRequest>)processor).ClientData.Port;

            clients.AppendFormat("{0} {1}:{2}; ", userId, ip, port);
            bool externalClient = processor._externalClient;

            if (!(userIds.Contains(userId) | externalClient))
            {
                userIds.Add(userId);
                clientCount++;
            }
        }

        s_clientCountNotifier.Notify(
            "UtdTmyw64B680ti2WetchZVQwYw",
            string.Format("client {0} connected clients: {1} processors: {2}", _clientDescription, clients, processorCount),
            false);

        if (clientCount > ServerContext.LicenseParameters.MaxClients)
        {
            _clientLimitExceeded = true;
        }

        if (_clientLimitExceeded)
        {
            CoreEvent limitEvent = CoreEvent.CreateSystemEvent(
                new ClientLimitExceededEvent(ServerContext.LicenseParameters.MaxClients),
                InitiatorFactory.GetInitiator(SystemInitiatorTypes.Other));

            ((DataQueueBase<CoreEvent>)EventQueue).Enqueue(limitEvent);
        }

        return null;
    }

    /// <summary>
    /// Returns false when license updates are blocked or the file time disagrees with the last
    /// write; other failures throw from the catch. ServerContext.ReleaseLicense runs in the finally
    /// for every path that entered the try, but not for the early blocked return.
    /// </summary>
    private bool AttachLicensedSubscriptions(ReadOnlyCollection<ChannelEventSubscription> requested)
    {
        if (s_licenseLogger != null)
            s_licenseLogger.LogInfo("License check for the subscription started");

        lock (s_licenseLock)
        {
            if (ServerContext.IsLicenseUpdateBlocked())
                return false;

            try
            {
                var subscriptions = new ChannelEventSubscription[requested.Count];
                for (int i = 0; i < subscriptions.Length; i++)
                {
                    subscriptions[i] = requested[i];
                }

                int licensedItemCount = (ServerContext.GetLicensedItems() as List<object>).Count;
                int blockCount = 40;
                bool legacyFormat = RecordFile.IsLegacyFormat();
                // Offset of the time and table in the file: legacy 84 (8 + 16 header bytes plus
                // 60), otherwise 64 + 3 * 40 = 184 (4 bytes plus 180). The rewrite below seeks
                // back to it.
                int timeOffset = legacyFormat ? 84 : 64 + 3 * blockCount;

                // Each decoded byte becomes one char, so the name must be single-byte text.
                byte[] nameBytes = Convert.FromBase64String(LicenseFileNameBase64);
                var nameChars = new char[nameBytes.Length];
                for (int i = 0; i < nameChars.Length; i++)
                {
                    nameChars[i] = (char)nameBytes[i];
                }

                string filePath = Path.Combine(AppPaths.GetDataDirectory(), new string(nameChars));

                byte[] fileData = EmbeddedData.ReadFile(filePath);
                if (fileData == null)
                    throw new Exception("License file was not found");

                if (s_licenseLogger != null)
                    s_licenseLogger.LogInfo("License file: " + MD5Helper.MD5Hash(fileData));

                DateTime licenseTime;
                byte[] licenseData = new byte[LicenseDataLength];
                List<ChannelEventSubscription> newList;

                using (var stream = new MemoryStream(fileData))
                using (var reader = new BinaryReader(stream))
                {
                    if (legacyFormat)
                    {
                        reader.ReadUInt64();
                        reader.ReadBytes(16);
                    }
                    else
                    {
                        reader.ReadUInt32();
                    }

                    // The queue id and live record are created before the rest of the file is
                    // read; Dictionary.Add throws if this request id already has a record.
                    _eventQueueId = Guid.NewGuid();
                    lock (s_activeSubscriptions)
                    {
                        s_activeSubscriptions.Add(_requestId,
                            new SubscriptionRecord { QueueId = _eventQueueId, LastSeenUtc = default(DateTime) });
                    }

                    byte[] header = new byte[legacyFormat ? 60 : 60 + 3 * blockCount];
                    stream.Read(header, 0, header.Length);

                    // The stored time is a Windows FILETIME; it also selects the XOR hash, the
                    // three indices and the crypto input.
                    licenseTime = DateTime.FromFileTimeUtc(reader.ReadInt64());
                    newList = new List<ChannelEventSubscription>(subscriptions);
                    stream.Read(licenseData, 0, licenseData.Length);
                }

                // Swaps each entry with its mirror, replacing channels already active with
                // Guid.Empty placeholders. With [A, B, C] and none active: i = 0 gives [C, B, A],
                // i = 1 swaps B with itself, i = 2 swaps back to [A, B, C].
                for (int i = 0; i < newList.Count; i++)
                {
                    if (_actualChannelSubscriptions.Any(s => s.ChannelId == newList[i].ChannelId))
                    {
                        newList[i] = new ChannelEventSubscription(Guid.Empty, ChannelEventTypes.All);
                        continue;
                    }

                    ChannelEventSubscription tmp = newList[i];
                    newList[i] = newList[newList.Count - i - 1];
                    if (_actualChannelSubscriptions.Any(s => s.ChannelId == tmp.ChannelId))
                    {
                        tmp = new ChannelEventSubscription(Guid.Empty, ChannelEventTypes.All);
                    }

                    newList[newList.Count - i - 1] = tmp;
                }

                subscriptions = newList.ToArray();

                // Allows 30 seconds of difference, and only after this process has written the
                // file once.
                if (s_lastLicenseWriteTime != DateTime.MinValue
                    && Math.Abs((s_lastLicenseWriteTime - licenseTime).TotalMilliseconds) > 30000d)
                {
                    ErrorLogger.LogError("License file time does not match the last written time");
                    if (s_licenseLogger != null)
                        s_licenseLogger.LogInfo("License file was changed outside of the server");
                    return false;
                }

                Handle guardantHandle = (Handle)ServerContext.GetGuardantHandle();
                Hasp hasp = (Hasp)ServerContext.GetHasp();

                // Detaches previously active channels missing from the rebuilt array, unless the
                // test on the handle's string form marks them found.
                foreach (ChannelEventSubscription subscription in _actualChannelSubscriptions)
                {
                    bool found = false;
                    for (int i = 0; i < subscriptions.Length; i++)
                    {
                        if (subscriptions[i].ChannelId == subscription.ChannelId)
                            found = true;
                    }

                    if (!found)
                        found = guardantHandle.ToString().Contains('5');

                    if (!found)
                    {
                        RealTimeCameraChannel channel = ServerContext.GetServerRealTimeCameraChannel(subscription.ChannelId);
                        channel?.DetachEventQueue(_eventQueueId);
                    }
                }

                if (s_licenseLogger != null)
                    s_licenseLogger.LogInfo("Encrypted license data: " + MD5Helper.MD5Hash(licenseData));

                // Decrypts the table in place, passing the file time's FILETIME bytes to the
                // Guardant or HASP routine depending on format.
                if (legacyFormat)
                {
                    GuardantCrypto.RunCrypt(guardantHandle, default(GrdAlgNum), licenseData, GrdAM.CFB | GrdAM.Decrypt,
                        BitConverter.GetBytes(licenseTime.ToFileTimeUtc()));
                }
                else
                {
                    HaspLicenseManager.TryDecrypt(hasp, 0, licenseData, licenseTime.ToFileTimeUtc());
                }

                if (s_licenseLogger != null)
                    s_licenseLogger.LogInfo("License data: " + MD5Helper.MD5Hash(licenseData));

                int[] licenseValues;
                using (var valueReader = new BinaryReader(new MemoryStream(licenseData)))
                {
                    licenseValues = ReadLicenseValues(valueReader, TickHasher.GetTicksHash(licenseTime));
                }

                int first, second, third;
                // Example: file time 14:14:15 gives first 14, second 15 (minute bumped off 14) and
                // third 16 (second bumped off 15).
                GetLicenseIndices(licenseTime, out first, out second, out third);

                int firstValue = licenseValues[first];
                int secondValue = licenseValues[second];
                int thirdValue = licenseValues[third];

                // Example: values 3, 4 and 2 at first, second and third give 4 * 2 - 3 = 5.
                int licensedCount = secondValue * thirdValue - firstValue;
                ServerContext.SetLicenseUsage(licensedCount);
                // Example: 12 licensed items and usage 5 give table index 7; an index outside the
                // TimeTables arrays throws.
                _timeTableIndex = licensedItemCount - licensedCount;

                var allowedPeriod = TimeTables.GetEndTimes()[_timeTableIndex] - TimeTables.GetStartTimes()[_timeTableIndex];

                string report = "License check:";
                report += string.Format(" time {0};", licenseTime);
                report += string.Format(" indices {0}/{1}/{2};", first, second, third);
                report += string.Format(" values {0}/{1}/{2};", firstValue, secondValue, thirdValue);
                report += string.Format(" last write {0};", s_lastLicenseWriteTime);
                report += string.Format(" usage {0};", licensedCount);
                report += string.Format(" table {0};", _timeTableIndex);
                report += string.Format(" items {0};", licensedItemCount);
                report += string.Format(" period {0};", allowedPeriod);

                // Channels not present in the configuration, including the Guid.Empty placeholders
                // if the config has no such id, are skipped; the rest are attached with the
                // allowed period.
                foreach (ChannelEventSubscription subscription in subscriptions)
                {
                    if (!_channelsConfigReader.IsChannelExist(subscription.ChannelId))
                        continue;

                    RealTimeCameraChannel channel =
                        ServerContext.GetServerRealTimeCameraChannel(subscription.ChannelId, allowedPeriod);
                    if (channel == null)
                        continue;

                    s_subscriptionLogger.LogInfo(string.Format("Attach licensed channel {0}", subscription));
                    channel.AttachEventQueue(_eventQueueId, EventQueue, null, subscription.ChannelEventTypes);
                }

                if (s_licenseLogger != null)
                    s_licenseLogger.LogInfo(report);

                // The rewrite uses the current UTC time, so the three real values move to new
                // indices while every other entry is fresh random data.
                DateTime now = DateTime.Now;
                licenseTime = now.ToUniversalTime();
                GetLicenseIndices(licenseTime, out first, out second, out third);

                var newValues = new int[LicenseValueCount];
                using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
                {
                    for (int i = 0; i < newValues.Length; i++)
                    {
                        newValues[i] = NextRandomValue(generator);
                    }
                }

                newValues[first] = firstValue;
                newValues[second] = secondValue;
                newValues[third] = thirdValue;

                // XOR-ing with the new time's hash mirrors ReadLicenseValues, so the next read
                // with that time recovers the values.
                int hash = TickHasher.GetTicksHash(licenseTime);
                for (int i = 0; i < newValues.Length; i++)
                {
                    newValues[i] = newValues[i] ^ hash;
                }

                // Recorded before the file is written; a later read compares the file time against
                // it.
                s_lastLicenseWriteTime = now.ToUniversalTime();

                // 61 ints produce exactly 244 bytes, matching LicenseDataLength.
                using (var writer = new BinaryWriter(new MemoryStream()))
                {
                    for (int i = 0; i < newValues.Length; i++)
                    {
                        writer.Write(newValues[i]);
                    }

                    licenseData = ((MemoryStream)writer.BaseStream).ToArray();
                }

                if (s_licenseLogger != null)
                    s_licenseLogger.LogInfo("License data: " + MD5Helper.MD5Hash(licenseData));

                if (legacyFormat)
                {
                    GuardantCrypto.RunCrypt(guardantHandle, default(GrdAlgNum), licenseData, GrdAM.CFB | GrdAM.Encrypt,
                        BitConverter.GetBytes(licenseTime.ToFileTimeUtc()));
                }
                else
                {
                    HaspLicenseManager.TryEncrypt(hasp, 0, licenseData, licenseTime.ToFileTimeUtc());
                }

                if (s_licenseLogger != null)
                    s_licenseLogger.LogInfo("New encrypted license data: " + MD5Helper.MD5Hash(licenseData));

                byte[] newFileData;
                using (var stream = new MemoryStream(fileData))
                {
                    // Overwrites the 8-byte time and the table in place at timeOffset, leaving the
                    // rest of the file unchanged.
                    stream.Seek(timeOffset, SeekOrigin.Begin);
                    using (var writer = new BinaryWriter(stream))
                    {
                        writer.Write(licenseTime.ToFileTimeUtc());
                        stream.Write(licenseData, 0, licenseData.Length);
                    }

                    newFileData = stream.ToArray();
                }

                if (!EmbeddedData.WriteFile(filePath, newFileData))
                    throw new Exception("License file was not saved");

                if (s_licenseLogger != null)
                {
                    s_licenseLogger.LogInfo("License file saved: " + MD5Helper.MD5Hash(newFileData));

                    string summary = "License updated:";
                    summary += string.Format(" time {0};", licenseTime);
                    summary += string.Format(" indices {0}/{1}/{2};", first, second, third);
                    summary += string.Format(" values {0}/{1}/{2};", firstValue, secondValue, thirdValue);
                    summary += string.Format(" average {0};", newValues.Average());
                    summary += " done";
                    s_licenseLogger.LogInfo(summary);
                }

                return true;
            }
            catch (Exception exception)
            {
                // Messages shorter than 10 characters are logged as empty. The original exception
                // is rethrown only when TickHasher is ready; otherwise a bare Exception replaces
                // it.
                string message = exception.Message.Length < 10 ? "" : exception.Message;
                ErrorLogger.LogError(message);

                if (TickHasher.IsReady)
                    throw;

                throw new Exception();
            }
            finally
            {
                ServerContext.ReleaseLicense();
            }
        }
    }

    /// <summary>
    /// Reads 61 little-endian ints and XORs each with the hash; fewer than 244 bytes make
    /// BinaryReader throw.
    /// </summary>
    private static int[] ReadLicenseValues(BinaryReader reader, int hash)
    {
        var values = new int[LicenseValueCount];
        for (int i = 0; i < values.Length; i++)
        {
            values[i] = reader.ReadInt32() ^ hash;
        }

        return values;
    }

    /// <summary>
    /// The indices come from the hour (0-23), the minute (0-59) and the second (0-59), bumped
    /// upward to stay distinct; the third can reach at most 60, still within the 61 entries.
    /// </summary>
    private static void GetLicenseIndices(DateTime time, out int first, out int second, out int third)
    {
        first = time.Hour;

        second = time.Minute;
        if (second == first)
            second++;

        third = time.Second;
        while (third == first || third == second)
            third++;
    }

    /// <summary>
    /// Masking with int.MaxValue clears the sign bit, giving 0 through int.MaxValue.
    /// </summary>
    private static int NextRandomValue(RandomNumberGenerator generator)
    {
        var buffer = new byte[4];
        generator.GetBytes(buffer);
        return BitConverter.ToInt32(buffer, 0) & int.MaxValue;
    }

    /// <summary>
    /// The license logger exists only when TickHasher is ready, which is why every use of it checks
    /// for null.
    /// </summary>
    static ClientSubscriptionHost()
    {
        s_clientCountNotifier = new TimedNotifier(
            "ClientKeepAliveLastWarningTimeout", 10000, false);

        s_licenseLock = new object();
        s_lastLicenseWriteTime = DateTime.MinValue;
        s_activeSubscriptions = new Dictionary<Guid, SubscriptionRecord>();

        if (TickHasher.IsReady)
        {
            s_licenseLogger = ErrorLogger.GetLogger(
            "LogReceived");
        }

        s_subscriptionLogger = ErrorLogger.GetLogger("KeepAliveReceived");
    }

    /// <summary>
    /// LastSeenUtc is default while the subscription is live and holds the UnsubscribeAll time once
    /// the client has gone.
    /// </summary>
    private class SubscriptionRecord
    {
        public Guid QueueId { get; set; }

        public DateTime LastSeenUtc { get; set; }
    }
}
