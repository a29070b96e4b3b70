/*
 * Maintains one client's real-time event feed by gathering channel events and filtered system
 * events into a single InfoChannelEventQueue. ProcessChannelInfoRequest must run first. It records
 * the request, decides whether the client limit is exceeded, reuses any surviving subscription
 * state for the same request id, and subscribes to system events before signalling the event that
 * ApplySubscribeEventsRequest waits on. ApplySubscribeEventsRequest attaches the queue to camera
 * channels and detaches it from them. CheckClientSubscriptions is polled to queue keep-alive or
 * limit events, and ReleaseSubscriptions tears everything down. Instance state is guarded by
 * lock(this), the static state dictionary by its own lock, and the first-subscription license step
 * by _licenseSync.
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

internal class ChannelSubscriptionManager
{
	/// <summary>
	/// Single sink for this client: camera channels, SendSystemEvent, CheckClientSubscriptions and
	/// EnforceClientLimit all enqueue here.
	/// </summary>
	internal readonly InfoChannelEventQueue EventQueue;

	/// <summary>
	/// Set when a request is processed; CheckClientSubscriptions passes it by ref together with
	/// _keepAliveInterval to decide when to queue a periodic event.
	/// </summary>
	private int _requestTickCount;

	private const int ConfigInitTimeoutMs = 5000;

	private const int ConfigInitQuickTimeoutMs = 1000;

	/// <summary>
	/// Holds the index into the time-offset tables that is derived during the first subscription.
	/// </summary>
	private int _trafficDataTickCount;

	/// <summary>
	/// Taken when a request is processed; after 10 s have passed, every keep-alive also writes a
	/// monitoring line.
	/// </summary>
	private long _eventQueueTickCount;

	private const long EventQueueRecalculateCounterMs = 10000;

	public bool IsExternalClient;

	private readonly string _clientDescription;

	private static readonly FileLogger _clientLimitLogger;

	public InfoChannelRequest CurrentRequest;

	private readonly IChannelsConfigReader _channelsConfigReader;

	private readonly ProcessLogSink _requestLogger;

	private readonly ManualResetEvent _initializedEvent;

	private Guid _requestId;

	private static readonly object _licenseSync;

	private static readonly IMcLogger _licenseLog;

	private static readonly IMcLogger _log;

	private static DateTime _lastLicenseCheckTime;

	/// <summary>
	/// Makes sure the client-limit monitoring line and event are emitted only once per instance.
	/// </summary>
	private bool _clientLimitReported;

	/// <summary>
	/// Shared by all instances and keyed by request id, so a client that reconnects with the same
	/// id can skip the first-subscription path.
	/// </summary>
	private static readonly Dictionary<Guid, SubscriptionState> _subscriptionStates;

	private bool _released;

	/// <summary>
	/// Identifies this instance's attachment on camera channels; it stays Guid.Empty until the
	/// first subscription, and that emptiness selects the first-subscription branch.
	/// </summary>
	private Guid _actualDropControlId = Guid.Empty;

	/// <summary>
	/// Last applied list of channel subscriptions, which ApplySubscribeEventsRequest diffs new
	/// requests against; replaced, never mutated in place.
	/// </summary>
	private List<ChannelEventSubscription> _actualChannelSubscriptions = new List<ChannelEventSubscription>();

	/// <summary>
	/// Starts as nothing, so SendSystemEvent drops every system event until a subscribe request
	/// sets the filter.
	/// </summary>
	private SelectedItems<Guid> _subscribedSystemEvents = SelectedItems<Guid>.CreateNothing();

	/// <summary>
	/// Keep-alive period in milliseconds: 5000 by default, lowered to 1000 in the constructor.
	/// </summary>
	private readonly int _keepAliveInterval = ConfigInitTimeoutMs;

	/// <summary>
	/// Volatile so a tick written by a request thread is seen by the polling check that throws
	/// after 120 s without activity.
	/// </summary>
	private volatile int _lastActivityTickCount = Environment.TickCount;

	/// <summary>
	/// Starts true and is cleared only by the check in ProcessChannelInfoRequest, so any failure
	/// there leaves the client treated as over the limit.
	/// </summary>
	private bool _clientLimitExceeded = true;

	private readonly DateTime _createdUtc = DateTime.UtcNow;

	private readonly FileLogger _monitoringLogger = new FileLogger(Module.t<string>(2140539175u), 120000, true);

	private Guid _lastSubscribeRequestId = Guid.Empty;

	private readonly Guid _systemEventsSubscriberId = Guid.NewGuid();

	/// <summary>
	/// Stores collaborators, builds a client description only when clientData is non-null, creates
	/// the queue and the unset init event, and shortens the keep-alive interval when this server's
	/// config entry has UseFastReservation.
	/// </summary>
	public ChannelSubscriptionManager(IChannelsConfigReader channelsConfigReader, IMultiServerConfigReader multiServerConfigReader, _NgkS2doq3xAaw9WUZD2fzOfDA7AA clientData, ProcessLogSink rpLogger)
	{
		_channelsConfigReader = channelsConfigReader;
		_requestLogger = rpLogger;
		if (clientData != null)
		{
			_clientDescription = string.Format(Module.u<string>(2138981363u), clientData._VWGloVZy5XvSDNAJAxgH9fHlulq, clientData._IQqBzE7JKbqU4NZ8aCDBomvB8tq, clientData._34Bg0PwGDJ4QBbxAYSmdgJtOQTA);
		}
		EventQueue = new InfoChannelEventQueue(500);
		_initializedEvent = new ManualResetEvent(false);
		// A missing server entry yields null, and ?? false then keeps the 5000 ms default.
		if (multiServerConfigReader.FindServer(ServerStateMonitor._zBaMLP1eUkvZ0dpxtSwIDYSfQxD())?.UseFastReservation ?? false)
		{
			_keepAliveInterval = ConfigInitQuickTimeoutMs;
		}
	}

	/// <summary>
	/// Handler for system events: it queues the event only when the client's filter is All or lists
	/// the event's runtime type GUID.
	/// </summary>
	private void SendSystemEvent(object sender, NewChannelEventEventArgs e)
	{
		// Takes a snapshot of the filter reference under the lock so that
		// ApplySubscribeEventsRequest can replace it at the same moment without tearing.
		SelectedItems<Guid> selectedItems;
		lock (this)
		{
			selectedItems = _subscribedSystemEvents;
		}
		if (!selectedItems.All && !selectedItems.Items.Contains(e.ChEvent.RawEvent.GetType().GUID))
		{
			return;
		}
		EventQueue.Enqueue(e.ChEvent);
	}

	/// <summary>
	/// Initialization step for a request. It records the request data, computes the client-limit
	/// state, prunes expired shared states and reclaims this request's state if one exists. It then
	/// subscribes to all system events and signals _initializedEvent; ApplySubscribeEventsRequest
	/// waits up to 10 s on that signal.
	/// </summary>
	public void ProcessChannelInfoRequest(InfoChannelRequest request)
	{
		CurrentRequest = request;
		IsExternalClient = CurrentRequest.ExternalClient;
		_requestTickCount = Environment.TickCount;
		_requestId = request.Id;
		// Copies each 252-byte block from the monitor's stored buffer into the byte image at a
		// 312-byte stride, writes the image out, and then clears the stored buffer. All of this
		// happens under the ServerSettings lock.
		if (_D4sNc2SrLffeCLZ5e1Wd5hxWUKc._1HHkREfSWsE6XEsgdrkJNkpc19s())
		{
			lock (ServerStateMonitor.ServerSettings)
			{
				byte[] buffer = _D4sNc2SrLffeCLZ5e1Wd5hxWUKc._m1yByG5fmhOSHEbqwy4sJzLFKHbA();
				if (ServerStateMonitor._lZRKTfs4RAWWeiuCZd9fS4Smt3x() != null)
				{
					for (int i = 0; i < _D4sNc2SrLffeCLZ5e1Wd5hxWUKc._7Lq0O0dF13vj7cOzlYcBlPkAnZI(); i++)
					{
						Buffer.BlockCopy(ServerStateMonitor._lZRKTfs4RAWWeiuCZd9fS4Smt3x(), i * 252, buffer, 24 + i * 312 + 60, 252);
					}
					ByteStreamHelper._oB2DgrZak9zavpp3JicS4i4r4GM(AppPaths._rmYd20fK5DhJFPknfsTBXIwgzc6(), buffer);
				}
				ServerStateMonitor._k3Hk6VzKsEmFOTORGHu1fOQTIWA((byte[])null);
			}
		}

		int[] freeSlots = new int[500];
		_eventQueueTickCount = Environment.TickCount;

		// Reads 20, 20 and 21 ints XORed with a key hashed from the stored time, and merges them
		// into 61 slots in order: the first block fills 0..19, the second 20..39, and the third
		// 40..59 plus slot 60.
		DateTime licenseTime = InfoChannelRequestProcessor.K2CLdt;
		int key = TicksHasher._20jsaci7d8ziMOSHgZK1icbzd8o(licenseTime);
		int[] firstBlock = new int[20];
		int[] secondBlock = new int[20];
		int[] thirdBlock = new int[21];
		BinaryReader licenseReader = new BinaryReader(new MemoryStream(InfoChannelRequestProcessor.K2CScb));
		for (int i = 0; i < firstBlock.Length; i++)
		{
			firstBlock[i] = licenseReader.ReadInt32() ^ key;
		}
		for (int i = 0; i < secondBlock.Length; i++)
		{
			secondBlock[i] = licenseReader.ReadInt32() ^ key;
		}
		for (int i = 0; i < thirdBlock.Length; i++)
		{
			thirdBlock[i] = licenseReader.ReadInt32() ^ key;
		}
		licenseReader.Close();

		int[] slots = new int[61];
		for (int i = 0; i < 20; i++)
		{
			slots[i] = firstBlock[i];
			slots[i + 20] = secondBlock[i];
			slots[i + 40] = thirdBlock[i];
		}
		slots[60] = thirdBlock[20];

		int hour = licenseTime.Hour;
		int minute = licenseTime.Minute;
		int second = licenseTime.Second;
		int hourValue = 61;
		if (hour >= 0 && hour < 61)
		{
			hourValue = slots[hour];
		}
		// The minute slot is used only when the minute differs from the hour; otherwise the value
		// falls back to 61 minus the hour value.
		int minuteValue = 61 - hourValue;
		if (minute != hour && minute >= 0 && minute < 61)
		{
			minuteValue = slots[minute];
		}
		int secondValue = slots[second];
		// Repeated addition gives minuteValue times secondValue, or 0 when minuteValue is not
		// positive; for example, hourValue 10, minuteValue 3 and secondValue 2 give 10 - 6 = 4.
		int maxClients = 0;
		for (int i = 0; i < minuteValue; i++)
		{
			maxClients += secondValue;
		}
		maxClients = hourValue - maxClients;

		// Counts distinct client addresses among the active request processors; external clients
		// and repeated addresses are not counted.
		int clientCount = 0;
		List<string> addresses = new List<string>();
		foreach (_dKLff6X3OWTqkk1HkrR4ayk7fA item in _Yp96XJDsPlgv8BEC1YMcShbo4oB._rYwFi4KpQhpQxAB6psfw7H08Zj().Values)
		{
			InfoChannelRequestProcessor processor = item._YfY5TMFWJgStaLnClCJQCAKhoTX() as InfoChannelRequestProcessor;
			if (processor == null)
			{
				continue;
			}
			bool externalClient = processor._externalClient;
			string address = processor.ClientData._VWGloVZy5XvSDNAJAxgH9fHlulq;
			// Non-short-circuit | is used, but both operands are plain bools, so only the result
			// matters.
			if (addresses.Contains(address) | externalClient)
			{
				continue;
			}
			addresses.Add(address);
			clientCount++;
		}
		// Indexing the 500-element array throws when maxClients minus clientCount is below 0 or
		// above 499. The exception is logged and _clientLimitExceeded stays true; only an in-range
		// difference clears it.
		try
		{
			_ = freeSlots[maxClients - clientCount];
			_clientLimitExceeded = false;
		}
		catch (Exception exception)
		{
			_nBGT6ETQw0jZ4n9iBhMcgIKoFyz._G8P3vmT3TtJqcyRNA1ipAkiM1WA(_requestLogger, exception, "");
		}

		// Refreshes activity so the 120 s inactivity check starts from this request.
		_lastActivityTickCount = Environment.TickCount;
		// Drops states released more than one minute ago; a default LastSeen marks a state as
		// still in use and never expires. If this request id survives, it gets a fresh attachment
		// id, and the first-subscription path is then skipped.
		lock (_subscriptionStates)
		{
			List<Guid> staleKeys = new List<Guid>();
			foreach (Guid stateKey in _subscriptionStates.Keys)
			{
				TimeSpan timeSpan = DateTime.UtcNow - _subscriptionStates[stateKey].LastSeen;
				if (_subscriptionStates[stateKey].LastSeen != default(DateTime) && timeSpan.TotalMinutes > 1.0)
				{
					staleKeys.Add(stateKey);
				}
			}
			foreach (Guid staleKey in staleKeys)
			{
				_subscriptionStates.Remove(staleKey);
			}
			if (_subscriptionStates.ContainsKey(_requestId))
			{
				_actualDropControlId = Guid.NewGuid();
				_subscriptionStates[_requestId].AttachmentId = _actualDropControlId;
				_subscriptionStates[_requestId].LastSeen = default(DateTime);
			}
		}
		// Subscribes with All, so filtering happens in SendSystemEvent against
		// _subscribedSystemEvents.
		ServerStateMonitor.ServerRealTimeSystemEventsChannel.SubscribeEvents(_systemEventsSubscriberId, new SystemEventsSubscriber(SelectedItems<Guid>.CreateAll(), SendSystemEvent));
		// Must come last so that a waiting ApplySubscribeEventsRequest sees the finished setup.
		_initializedEvent.Set();
	}

	/// <summary>
	/// Polled for each request. When the interval check passes it queues exactly one system event:
	/// a limit event if the limit is exceeded, otherwise a keep-alive. When it does not pass and a
	/// limit event has been reported, it detaches the queue from every current channel.
	/// </summary>
	public void CheckClientSubscriptions(InfoChannelRequest request)
	{
		int count = 0;
		// The subscription count is read under the lock only for the monitoring messages below.
		if (_cAZ7Ioh6fB2b1ay3CynTzhJSWTk._kD7qv0DX0vpX83mUEsHbw7lO53B(ref _requestTickCount, _keepAliveInterval))
		{
			lock (this)
			{
				count = _actualChannelSubscriptions.Count;
			}
			RawEvent rawEvent;
			// The monitoring line is written once; the ClientLimitExceededEvent is still queued on
			// every interval.
			if (_clientLimitExceeded)
			{
				if (!_clientLimitReported)
				{
					_clientLimitReported = true;
					_monitoringLogger._bwSZLIXLXbraErlpj0A7HrkN8CO(Module.s<string>(2057701646u), string.Format(Module.u<string>(2046055026u), _clientDescription, count, (DateTime.UtcNow - _createdUtc).TotalHours), true);
				}
				rawEvent = new ClientLimitExceededEvent(ServerStateMonitor.LicenseParameters.MaxClients);
			}
			else
			{
				// Int subtraction of tick counts stays correct across TickCount wraparound. More
				// than 120 s without a request or subscribe call throws to the caller.
				if (Environment.TickCount - _lastActivityTickCount > 120000)
				{
					throw new Exception(Module.u<string>(532506049u));
				}
				if (Environment.TickCount - _eventQueueTickCount > EventQueueRecalculateCounterMs)
				{
					_monitoringLogger._bwSZLIXLXbraErlpj0A7HrkN8CO(Module.u<string>(1149891032u), string.Format(Module.r<string>(2044884295u), _clientDescription, count, (DateTime.UtcNow - _createdUtc).TotalHours), false);
				}
				rawEvent = new KeepAliveEvent();
			}
			CoreEvent coreEvent = CoreEvent.CreateSystemEvent(rawEvent, _ZBTbrgrPuIbbK11F7eTlIbcmWpFb.GetInitiator(default(SystemInitiatorTypes)), default(EventCategories));
			EventQueue.Enqueue(coreEvent);
			return;
		}
		// Reached between intervals. Without a reported limit, nothing else is done.
		if (!_clientLimitReported)
		{
			return;
		}
		// Detaching removes channel events for a limited client but keeps
		// _actualChannelSubscriptions, so the list is still there for ReleaseSubscriptions.
		lock (this)
		{
			foreach (ChannelEventSubscription channelActualSubscription in _actualChannelSubscriptions)
			{
				RealTimeCameraChannel serverRealTimeCameraChannel = ServerStateMonitor.GetServerRealTimeCameraChannel(channelActualSubscription.ChannelId);
				serverRealTimeCameraChannel?.DetachEventQueue(_actualDropControlId);
			}
		}
	}

	/// <summary>
	/// Releases this instance: it stamps the shared state for later expiry, detaches from every
	/// channel, clears the list, and unsubscribes system events. Afterwards
	/// ApplySubscribeEventsRequest returns immediately.
	/// </summary>
	public void ReleaseSubscriptions()
	{
		lock (this)
		{
			lock (_subscriptionStates)
			{
				// The state is stamped only when it still carries this instance's attachment id,
				// so a newer instance that reclaimed the same request id keeps its state alive.
				if (_subscriptionStates.ContainsKey(_requestId) && _subscriptionStates[_requestId].AttachmentId == _actualDropControlId)
				{
					_subscriptionStates[_requestId].LastSeen = DateTime.UtcNow;
				}
			}
			foreach (ChannelEventSubscription channelActualSubscription in _actualChannelSubscriptions)
			{
				RealTimeCameraChannel serverRealTimeCameraChannel = ServerStateMonitor.GetServerRealTimeCameraChannel(channelActualSubscription.ChannelId);
				serverRealTimeCameraChannel?.DetachEventQueue(_actualDropControlId);
			}
			_actualChannelSubscriptions = new List<ChannelEventSubscription>();
			ServerStateMonitor.ServerRealTimeSystemEventsChannel.UnsubscribeEvents(_systemEventsSubscriberId);
			_released = true;
		}
	}

	/// <summary>
	/// Applies a full desired subscription set. The first time for a new request id it runs the
	/// license-guarded path that attaches every requested channel; after that it applies a diff of
	/// detaches, attaches and repairs. In either case it records the new list and request id at the
	/// end, unless the method returned early.
	/// </summary>
	public void ApplySubscribeEventsRequest(SubscribeEventsRequest request)
	{
		lock (this)
		{
			// Ignores requests that arrive after ReleaseSubscriptions.
			if (_released)
			{
				return;
			}
			// Diff example: current {A with types x, B} and a request for {A with x, C} give
			// unchanged A, attach C and detach B. If A's types change, A is both detached and
			// reattached.
			List<ChannelEventSubscription> toAttach = new List<ChannelEventSubscription>();
			List<ChannelEventSubscription> toDetach = new List<ChannelEventSubscription>();
			List<ChannelEventSubscription> unchanged = new List<ChannelEventSubscription>();
			ReadOnlyCollection<ChannelEventSubscription> subscriptions = request.ChannelEventSubscriptions;
			foreach (ChannelEventSubscription newSubscription in subscriptions)
			{
				ChannelEventSubscription existing = _actualChannelSubscriptions.Find(x => x.ChannelId == newSubscription.ChannelId);
				if (existing == null)
				{
					toAttach.Add(newSubscription);
				}
				else if (newSubscription.ChannelEventTypes == existing.ChannelEventTypes)
				{
					unchanged.Add(newSubscription);
				}
				else
				{
					toDetach.Add(newSubscription);
					toAttach.Add(newSubscription);
				}
			}
			foreach (ChannelEventSubscription activeSubscription in _actualChannelSubscriptions)
			{
				if (subscriptions.FirstOrDefault(x => x.ChannelId == activeSubscription.ChannelId) == null)
				{
					toDetach.Add(activeSubscription);
				}
			}
			// The system-event filter is replaced before initialization is awaited, so it applies
			// even when the method returns early.
			_subscribedSystemEvents = request.SubscribedSystemEvents.GetCopy();
			_log.LogDebug(string.Format(Module.v<string>(256794231u), request.Id, _lastSubscribeRequestId, _actualChannelSubscriptions.Count, subscriptions.Count));
			_lastActivityTickCount = Environment.TickCount;
			// Waits while holding lock(this), so SendSystemEvent and the other locked methods
			// block for up to 10 s. On timeout nothing is attached and the list is not updated.
			if (!_initializedEvent.WaitOne(10000))
			{
				_log.LogError(Module.s<string>(820665542u));
				return;
			}
			// Empty means neither a previous subscribe nor a reclaimed state has set an attachment
			// id.
			bool firstSubscription = _actualDropControlId == Guid.Empty;
			if (firstSubscription)
			{
				_log.LogInfo(Module.v<string>(2989978456u));
				if (_licenseLog != null)
				{
					_licenseLog.LogInfo(Module.u<string>(2461009366u));
				}
				// Serializes the license step across all instances. An early return here or in the
				// time check below skips the list update at the end, even though
				// _actualDropControlId may already be set.
				lock (_licenseSync)
				{
					if (ServerStateMonitor._j0HVQN5CTVNoxM9AxHlIaVxNosF())
					{
						return;
					}
					try
					{
						// Copies the request into an array so the attach loop below works on a
						// fixed snapshot.
						ChannelEventSubscription[] requested = new ChannelEventSubscription[subscriptions.Count];
						for (int i = 0; i < requested.Length; i++)
						{
							requested[i] = subscriptions[i];
						}
						int blockSize = 40;
						int keyCount = (ServerStateMonitor._Lh8SMAYXkiTBP0KaYSnk1V0sVUC() as List<object>).Count;
						// The file name comes from Base64 bytes, each widened to one char.
						byte[] nameBytes = Convert.FromBase64String(Module.v<string>(820290538u));
						char[] nameChars = new char[nameBytes.Length];
						for (int i = 0; i < nameChars.Length; i++)
						{
							nameChars[i] = (char)nameBytes[i];
						}
						string fileName = new string(nameChars);
						bool guardantKey = _D4sNc2SrLffeCLZ5e1Wd5hxWUKc._1HHkREfSWsE6XEsgdrkJNkpc19s();
						// Equals the byte position of the stored timestamp read below: 8 + 16 + 60
						// = 84 for the Guardant layout, and 4 + 180 = 184 for the other layout, so
						// the write-back overwrites the same time and slot bytes.
						int dataOffset = guardantKey ? 84 : 64 + 3 * blockSize;

						// A null read throws, which is handled by the catch below.
						byte[] licenseData = ByteStreamHelper._RMWBRwB4fFaNtr91s6n34aAzaHl(Path.Combine(AppPaths._FetcKr5PQFOTCWSXrx7CfeJv06B(), fileName));
						if (licenseData == null)
						{
							throw new Exception(Module.r<string>(2190574983u));
						}
						if (_licenseLog != null)
						{
							_licenseLog.LogInfo(Module.v<string>(2625337709u) + MD5Helper.MD5Hash(licenseData));
						}

						DateTime storedTime;
						byte[] slotData;
						using (MemoryStream stream = new MemoryStream(licenseData))
						using (BinaryReader reader = new BinaryReader(stream))
						{
							if (guardantKey)
							{
								reader.ReadUInt64();
								reader.ReadBytes(16);
							}
							else
							{
								reader.ReadUInt32();
							}
							// The attachment id and its shared state are created before the time
							// check, so the next request takes the diff path even if this one
							// returns.
							_actualDropControlId = Guid.NewGuid();
							lock (_subscriptionStates)
							{
								_subscriptionStates.Add(_requestId, new SubscriptionState
								{
									AttachmentId = _actualDropControlId,
									LastSeen = default(DateTime)
								});
							}
							// Skips the header, then reads the stored FILETIME and 244 slot bytes,
							// which is 61 ints of 4 bytes.
							byte[] header = guardantKey ? new byte[60] : new byte[60 + 3 * blockSize];
							stream.Read(header, 0, header.Length);
							storedTime = DateTime.FromFileTimeUtc(reader.ReadInt64());
							slotData = new byte[244];
							stream.Read(slotData, 0, slotData.Length);
						}

						// Once a check has happened in this process, a stored time more than 30 s
						// away from the last check time stops the attach step.
						if (_lastLicenseCheckTime != DateTime.MinValue && Math.Abs((_lastLicenseCheckTime - storedTime).TotalMilliseconds) > 30000.0)
						{
							ExceptionLogger._aS3js9Ds06gLQUOo15ExboiElcH(Module.t<string>(1106678756u));
							if (_licenseLog != null)
							{
								_licenseLog.LogInfo(Module.v<string>(3835095215u));
							}
							return;
						}

						Guardant.Handle guardantHandle = (Guardant.Handle)ServerStateMonitor._9YICeKkwmnwUh3fSS20ZBLbI1qj();
						Hasp hasp = (Hasp)ServerStateMonitor._U3MPTBqQkOVwYHIEkg0F2bzJb3I();
						// Detaches any current channel that the request no longer lists.
						foreach (ChannelEventSubscription activeSubscription in _actualChannelSubscriptions)
						{
							bool requestedAgain = false;
							for (int i = 0; i < requested.Length; i++)
							{
								if (requested[i].ChannelId == activeSubscription.ChannelId)
								{
									requestedAgain = true;
								}
							}
							if (!requestedAgain)
							{
								RealTimeCameraChannel channel = ServerStateMonitor.GetServerRealTimeCameraChannel(activeSubscription.ChannelId);
								channel?.DetachEventQueue(_actualDropControlId);
							}
						}

						if (_licenseLog != null)
						{
							_licenseLog.LogInfo(Module.s<string>(3829717694u) + MD5Helper.MD5Hash(slotData));
						}
						// Decrypts the slot bytes in place with the dongle of the detected type,
						// using the stored time as the extra input.
						if (guardantKey)
						{
							DeviceLicense._B1odwNS1C7ZjdGRebSADEAouwsQb(guardantHandle, default(GrdAlgNum), slotData, GrdAM.CFB + GrdAM.Decrypt, BitConverter.GetBytes(storedTime.ToFileTimeUtc()));
						}
						else
						{
							_LSuRNavKc4v94PxTNi74yPkapTN.TryDecrypt(hasp, 0, slotData, storedTime.ToFileTimeUtc());
						}
						if (_licenseLog != null)
						{
							_licenseLog.LogInfo(Module.s<string>(3881260865u) + MD5Helper.MD5Hash(slotData));
						}

						// Rebuilds the 61 slots the same way as in ProcessChannelInfoRequest, but
						// keyed by the stored file time.
						int key = TicksHasher._20jsaci7d8ziMOSHgZK1icbzd8o(storedTime);
						int[] firstBlock = new int[20];
						int[] secondBlock = new int[20];
						int[] thirdBlock = new int[21];
						BinaryReader slotReader = new BinaryReader(new MemoryStream(slotData));
						for (int i = 0; i < firstBlock.Length; i++)
						{
							firstBlock[i] = slotReader.ReadInt32() ^ key;
						}
						for (int i = 0; i < secondBlock.Length; i++)
						{
							secondBlock[i] = slotReader.ReadInt32() ^ key;
						}
						for (int i = 0; i < thirdBlock.Length; i++)
						{
							thirdBlock[i] = slotReader.ReadInt32() ^ key;
						}
						slotReader.Close();
						_lastLicenseCheckTime = DateTime.Now.ToUniversalTime();

						int[] slots = new int[61];
						for (int i = 0; i < 20; i++)
						{
							slots[i] = firstBlock[i];
							slots[i + 20] = secondBlock[i];
							slots[i + 40] = thirdBlock[i];
						}
						slots[60] = thirdBlock[20];

						int hour = storedTime.Hour;
						int minute = storedTime.Minute;
						int second = storedTime.Second;
						int hourValue = 61;
						if (hour >= 0 && hour < 61)
						{
							hourValue = slots[hour];
						}
						// As in ProcessChannelInfoRequest, the minute slot is used only when the
						// minute differs from the hour.
						int minuteValue = 61 - hourValue;
						if (minute != hour && minute >= 0 && minute < 61)
						{
							minuteValue = slots[minute];
						}
						slots[hour] = hourValue;
						slots[minute] = minuteValue;
						int secondValue = slots[second];
						// Since usedKeys = keyCount + secondValue - hourValue, the index below
						// equals hourValue - secondValue; for example, keyCount 5, secondValue 2
						// and hourValue 4 give usedKeys 3 and index 1.
						int usedKeys = keyCount + secondValue - hourValue;
						ServerStateMonitor._zZ0cgx4jeM5w6g0K2JWWJvLGWCV(usedKeys);
						// An index outside either table throws into the catch, and no channels are
						// attached.
						_trafficDataTickCount = -usedKeys + keyCount;
						TimeSpan timeOffset = _X5M39bBeJO8DYhCddhyBmojEdBn._O0mDYQEnb7iaBmEQA8AYe3vq8kO()[_trafficDataTickCount] - _X5M39bBeJO8DYhCddhyBmojEdBn._QocCgkLNqilDk9AlFg1FWypwMWh()[_trafficDataTickCount];

						if (_licenseLog != null)
						{
							string diagnostics = Module.u<string>(4151501822u);
							diagnostics += string.Format(Module.u<string>(1648862514u), storedTime);
							diagnostics += string.Format(Module.r<string>(3613726576u), _lastLicenseCheckTime);
							diagnostics += string.Format(Module.s<string>(1513829992u), keyCount);
							diagnostics += string.Format(Module.u<string>(1151131453u), hour, minute, second);
							diagnostics += string.Format(Module.u<string>(2943459441u), hourValue, minuteValue, secondValue);
							diagnostics += string.Format(Module.v<string>(2779018520u), usedKeys);
							diagnostics += string.Format(Module.u<string>(254967459u), _trafficDataTickCount);
							diagnostics += string.Format(Module.r<string>(4043961747u), timeOffset);
							_licenseLog.LogInfo(diagnostics);
						}

						// Channels missing from config are only logged; the others are fetched
						// with the derived time offset and attached with their requested event
						// types.
						foreach (ChannelEventSubscription subscription in requested)
						{
							if (_channelsConfigReader.IsChannelExist(subscription.ChannelId))
							{
								RealTimeCameraChannel channel = ServerStateMonitor.GetServerRealTimeCameraChannel(subscription.ChannelId, timeOffset);
								channel?.AttachEventQueue(_actualDropControlId, EventQueue, null, subscription.ChannelEventTypes);
							}
							else
							{
								_log.LogInfo(string.Format(Module.s<string>(2362514817u), subscription));
							}
						}

						// Re-seals the block: every slot is randomized, the three derived values
						// are placed at the current hour, minute and second, and all 61 ints are
						// XORed with a key from the current time. If positions coincide, the later
						// assignment wins.
						storedTime = DateTime.Now.ToUniversalTime();
						Random random = new Random(TicksHasher._20jsaci7d8ziMOSHgZK1icbzd8o(DateTime.Now));
						for (int i = 0; i < slots.Length; i++)
						{
							slots[i] = random.Next(int.MaxValue);
						}
						int newHour = storedTime.Hour;
						int newMinute = storedTime.Minute;
						int newSecond = storedTime.Second;
						slots[newHour] = hourValue;
						slots[newMinute] = minuteValue;
						slots[newSecond] = secondValue;
						int newKey = TicksHasher._20jsaci7d8ziMOSHgZK1icbzd8o(storedTime);
						for (int i = 0; i < slots.Length; i++)
						{
							slots[i] = slots[i] ^ newKey;
						}
						// Serializes the 61 ints back into 244 bytes, the same size that was read.
						using (BinaryWriter slotWriter = new BinaryWriter(new MemoryStream()))
						{
							for (int i = 0; i < slots.Length; i++)
							{
								slotWriter.Write(slots[i]);
							}
							slotData = ((MemoryStream)slotWriter.BaseStream).ToArray();
						}

						if (_licenseLog != null)
						{
							_licenseLog.LogInfo(Module.s<string>(3881260865u) + MD5Helper.MD5Hash(slotData));
						}
						// Encrypts with the same dongle type and the new time before writing.
						if (guardantKey)
						{
							DeviceLicense._B1odwNS1C7ZjdGRebSADEAouwsQb(guardantHandle, default(GrdAlgNum), slotData, GrdAM.CFB + GrdAM.Encrypt, BitConverter.GetBytes(storedTime.ToFileTimeUtc()));
						}
						else
						{
							_LSuRNavKc4v94PxTNi74yPkapTN._Rpn1I42XDisi0uFL3zAYs71GfXK(hasp, 0, slotData, storedTime.ToFileTimeUtc());
						}
						if (_licenseLog != null)
						{
							_licenseLog.LogInfo(Module.r<string>(4083695571u) + MD5Helper.MD5Hash(slotData));
						}

						byte[] updatedData;
						// The MemoryStream wraps licenseData without growing, so the timestamp and
						// slot bytes overwrite it in place starting at dataOffset.
						using (MemoryStream output = new MemoryStream(licenseData))
						{
							output.Seek(dataOffset, SeekOrigin.Begin);
							using (BinaryWriter timeWriter = new BinaryWriter(output))
							{
								timeWriter.Write(storedTime.ToFileTimeUtc());
								output.Write(slotData, 0, slotData.Length);
							}
							updatedData = output.ToArray();
						}
						// A failed write throws and is handled by the catch below.
						if (!ByteStreamHelper._oB2DgrZak9zavpp3JicS4i4r4GM(Path.Combine(AppPaths._FetcKr5PQFOTCWSXrx7CfeJv06B(), fileName), updatedData))
						{
							throw new Exception(Module.u<string>(3881632006u));
						}
						if (_licenseLog != null)
						{
							_licenseLog.LogInfo(Module.u<string>(2748697572u) + MD5Helper.MD5Hash(updatedData));
						}

						if (_licenseLog != null)
						{
							string summary = Module.s<string>(1898626278u);
							summary += Module.r<string>(101715372u);
							summary += string.Format(Module.u<string>(9287824u), slots.Average());
							summary += string.Format(Module.s<string>(46627115u), storedTime);
							summary += string.Format(Module.u<string>(1235148595u), newHour, newMinute, newSecond);
							summary += string.Format(Module.s<string>(2671773843u), hourValue, minuteValue, secondValue);
							_licenseLog.LogInfo(summary);
						}
					}
					catch (Exception ex)
					{
						// Messages shorter than 10 characters are logged as empty. The original
						// exception is rethrown when PrimaryFlag is false; otherwise a bare
						// Exception replaces it.
						string message = ex.Message.Length < 10 ? "" : ex.Message;
						ExceptionLogger._aS3js9Ds06gLQUOo15ExboiElcH(message);
						if (!TicksHasher.PrimaryFlag)
						{
							throw;
						}
						throw new Exception();
					}
					finally
					{
						// Runs on every exit from the guarded block, including returns and
						// exceptions.
						ServerStateMonitor._iSQpIlx2IoKCkUdffzBnTjsRIPm();
					}
				}
			}
			else
			{
				// Diff path: detaches first so that channels with changed types are reattached
				// with the new types.
				foreach (ChannelEventSubscription subscription in toDetach)
				{
					_log.LogDebug(string.Format(Module.u<string>(3466677666u), subscription.ChannelId));
					RealTimeCameraChannel channel = ServerStateMonitor.GetServerRealTimeCameraChannel(subscription.ChannelId);
					channel?.DetachEventQueue(_actualDropControlId);
				}
				foreach (ChannelEventSubscription subscription in toAttach)
				{
					_log.LogDebug(string.Format(Module.v<string>(1255336398u), subscription.ChannelId));
					RealTimeCameraChannel channel = ServerStateMonitor.GetServerRealTimeCameraChannel(subscription.ChannelId);
					channel?.AttachEventQueue(_actualDropControlId, EventQueue, null, subscription.ChannelEventTypes);
				}
				// Reattaches unchanged channels whose attachment is missing, for example after a
				// reclaimed state gave this instance a new attachment id.
				foreach (ChannelEventSubscription subscription in unchanged)
				{
					RealTimeCameraChannel channel = ServerStateMonitor.GetServerRealTimeCameraChannel(subscription.ChannelId);
					if (channel != null && !channel.IsAttachedToEvents(_actualDropControlId))
					{
						channel.AttachEventQueue(_actualDropControlId, EventQueue, null, subscription.ChannelEventTypes);
						_log.LogDebug(string.Format(Module.u<string>(3120402920u), subscription.ChannelId));
					}
				}
			}
			// Only now is the new set recorded, so an early return leaves the previous list for
			// later diffs.
			_actualChannelSubscriptions = subscriptions.ToList();
			_lastSubscribeRequestId = request.Id;
			_log.LogDebug(Module.r<string>(1772607721u));
		}
	}

	/// <summary>
	/// Counts distinct non-external client addresses, logs them, and queues one
	/// ClientLimitExceededEvent when the count is above the licensed maximum; it always returns
	/// null.
	/// </summary>
	public Exception EnforceClientLimit(InfoChannelRequest request)
	{
		Dictionary<Guid, _dKLff6X3OWTqkk1HkrR4ayk7fA> dictionary = _Yp96XJDsPlgv8BEC1YMcShbo4oB._rYwFi4KpQhpQxAB6psfw7H08Zj();
		int count = dictionary.Count;
		int clientCount = 0;
		List<string> list = new List<string>();
		StringBuilder stringBuilder = new StringBuilder();
		foreach (_dKLff6X3OWTqkk1HkrR4ayk7fA item in dictionary.Values)
		{
			InfoChannelRequestProcessor processor = item._YfY5TMFWJgStaLnClCJQCAKhoTX() as InfoChannelRequestProcessor;
			if (processor == null)
			{
				continue;
			}
			bool externalClient = processor._externalClient;
			string address = processor.ClientData._VWGloVZy5XvSDNAJAxgH9fHlulq;
			int port = processor.ClientData._IQqBzE7JKbqU4NZ8aCDBomvB8tq;
			int requestId = processor.ClientData._34Bg0PwGDJ4QBbxAYSmdgJtOQTA;
			// An address already seen or an external client is skipped, so several connections
			// from one address count once.
			if (!(list.Contains(address) | externalClient))
			{
				list.Add(address);
				clientCount++;
				stringBuilder.AppendFormat(Module.v<string>(615382790u), address, port, requestId);
			}
		}
		_clientLimitLogger._bwSZLIXLXbraErlpj0A7HrkN8CO(Module.v<string>(3258728323u), string.Format(Module.v<string>(4174250195u), _clientDescription, stringBuilder, count), false);
		// The event is queued only once per instance because _clientLimitReported is shared with
		// CheckClientSubscriptions.
		if (clientCount > ServerStateMonitor.LicenseParameters.MaxClients)
		{
			CoreEvent coreEvent = CoreEvent.CreateSystemEvent(new ClientLimitExceededEvent(ServerStateMonitor.LicenseParameters.MaxClients), _ZBTbrgrPuIbbK11F7eTlIbcmWpFb.GetInitiator(default(SystemInitiatorTypes)), default(EventCategories));
			if (!_clientLimitReported)
			{
				EventQueue.Enqueue(coreEvent);
				_clientLimitReported = true;
			}
		}
		return null;
	}

	/// <summary>
	/// Sets up the shared loggers, the lock object, the state dictionary, and MinValue as the
	/// "never checked" marker that disables the 30 s time comparison.
	/// </summary>
	static ChannelSubscriptionManager()
	{
		_clientLimitLogger = new FileLogger(Module.t<string>(4073846236u), 10000, false);
		_lastLicenseCheckTime = DateTime.MinValue;
		_licenseSync = new object();
		_subscriptionStates = new Dictionary<Guid, SubscriptionState>();
		_licenseLog = ExceptionLogger._icK5YEXHH6PtB5kJLSZcqGXitVW(Module.u<string>(550324439u));
		_log = ExceptionLogger._icK5YEXHH6PtB5kJLSZcqGXitVW(Module.v<string>(1204109461u));
	}

	/// <summary>
	/// Per request id state that outlives one instance, which lets a reconnect skip the
	/// first-subscription path.
	/// </summary>
	private class SubscriptionState
	{
		/// <summary>
		/// Attachment id of the instance that currently owns this state; ReleaseSubscriptions
		/// stamps the state only when the id matches its own.
		/// </summary>
		public Guid AttachmentId { get; set; }

		/// <summary>
		/// Default means in use and never expires; a release time makes the entry eligible for
		/// removal one minute later.
		/// </summary>
		public DateTime LastSeen { get; set; }
	}
}
