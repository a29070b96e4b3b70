/*
 * Runs one client's event channel session on the server: it gates the session on licence data,
 * forwards camera-channel and system events into the session's EventQueue, and keeps the client
 * alive or flags it as over the client limit. HandleRequest must run first: it checks the licence
 * slots, reuses or refreshes any queue registration left by a recent session with the same request
 * id, subscribes to system events and sets the ready event. The first ApplyChannelSubscriptions
 * call reads and rewrites the licence record in the data file and attaches channels with a time
 * shift; later calls wait for the ready event and only diff and re-attach subscriptions.
 * ProcessPendingEvents is polled to queue keep-alive or limit events, and UnsubscribeAll detaches
 * everything and stamps the shared registry so a reconnect within a minute can pick it back up.
 */
using Aladdin.HASP;
using Gardalor;
using Gardalor.ClientServer;
using Gardalor.Config;
using Gardalor.RealTimeFrameProviding;
using Guardant;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

internal class InfoChannelSession
{
	private const int DefaultProcessIntervalMs = 5000;

	private const int FastProcessIntervalMs = 1000;

	/// <summary>
	/// Time HandleRequest allows for the licence check to succeed before ProcessPendingEvents
	/// treats the client as over the limit.
	/// </summary>
	private const long LicenseWaitMs = 10000L;

	internal readonly InfoChannelEventQueue EventQueue;

	/// <summary>
	/// Tick of the last periodic pass in ProcessPendingEvents.
	/// </summary>
	private int _lastProcessTick;

	private int _channelOffsetIndex;

	private long _requestStartTick;

	public bool IsExternalClient;

	private readonly string _clientDescription;

	private static readonly FileLogger _clientCountLogger;

	public InfoChannelRequest CurrentRequest;

	private readonly IChannelsConfigReader _channelsConfigReader;

	private readonly ProcessLogger _processLogger;

	private readonly ManualResetEvent _readyEvent;

	/// <summary>
	/// Key into the static _subscriptions registry, shared by sessions that carry the same request
	/// id.
	/// </summary>
	private Guid _requestId;

	private static readonly object _licenseLock;

	private static readonly IMcLogger _licenseLogger;

	private static readonly IMcLogger _logger;

	private static DateTime _lastLicenseTimeUtc;

	/// <summary>
	/// Never cleared in this class once set; while set, ProcessPendingEvents queues limit events
	/// and detaches this session's queue from every subscribed channel.
	/// </summary>
	private bool _clientLimitExceeded;

	/// <summary>
	/// Shared across sessions and guarded by locking the dictionary itself; maps a request id to
	/// the queue id it uses and to when that queue was released.
	/// </summary>
	private static readonly Dictionary<Guid, SubscriptionEntry> _subscriptions;

	private bool _unsubscribed;

	/// <summary>
	/// Guid.Empty until the first licence pass or a registry hit in HandleRequest;
	/// ApplyChannelSubscriptions uses it to choose between the licence path and the plain diff
	/// path.
	/// </summary>
	private Guid _queueId = Guid.Empty;

	private List<ChannelEventSubscription> _actualChannelSubscriptions = new List<ChannelEventSubscription>();

	private SelectedItems<Guid> _subscribedSystemEvents = SelectedItems<Guid>.CreateNothing();

	private readonly int _processIntervalMs = DefaultProcessIntervalMs;

	/// <summary>
	/// Refreshed by HandleRequest and by later subscription requests; ProcessPendingEvents ends the
	/// session after 120000 ms without a refresh.
	/// </summary>
	private volatile int _lastActivityTick = Environment.TickCount;

	/// <summary>
	/// Cleared only when the spare-slot check in HandleRequest passes.
	/// </summary>
	private bool _licenseUnconfirmed = true;

	private readonly DateTime _createdUtc = DateTime.UtcNow;

	private readonly FileLogger _sessionLogger = new FileLogger(Module.t<string>(1145614660u), 120000, true);

	private Guid _lastSubscribeRequestId = Guid.Empty;

	private readonly Guid _systemSubscriberId = Guid.NewGuid();

	static InfoChannelSession()
	{
		_clientCountLogger = new FileLogger(Module.r<string>(2151888267u), 10000, false);
		if (DateTimeHashHelper.IsInitialized)
		{
			// Created only when the helper is initialised, so every later use of _licenseLogger
			// checks for null first.
			_licenseLogger = ErrorLogger.GetLogger(Module.u<string>(1998456522u));
		}
		_logger = ErrorLogger.GetLogger(Module.r<string>(1637934799u));
		_licenseLock = new object();
		_lastLicenseTimeUtc = DateTime.MinValue;
		_subscriptions = new Dictionary<Guid, SubscriptionEntry>();
	}

	public InfoChannelSession(IChannelsConfigReader channelsConfigReader, IMultiServerConfigReader multiServerConfigReader, ClientIdentity clientData, ProcessLogger rpLogger)
	{
		_channelsConfigReader = channelsConfigReader;
		_processLogger = rpLogger;
		if (clientData != null)
		{
			// Left null when no client identity is given, so the log lines that use it then carry
			// an empty value.
			_clientDescription = string.Format(Module.v<string>(297243962u), clientData.UserName, clientData.ProcessId, clientData.SessionId);
		}
		EventQueue = new InfoChannelEventQueue(500);
		_readyEvent = new ManualResetEvent(false);
		// Servers configured for fast reservation get a one-second keep-alive interval instead of
		// five seconds.
		if (multiServerConfigReader.FindServer(ServerContext.GetServerId())?.UseFastReservation ?? false)
		{
			_processIntervalMs = FastProcessIntervalMs;
		}
	}

	/// <summary>
	/// Callback handed to the system events channel. HandleRequest subscribes with an all-events
	/// filter, so the per-client filter is applied here: an event is queued only if the client
	/// asked for all system events or for the GUID of the raw event's type.
	/// </summary>
	private void SendSystemEvent(object sender, NewChannelEventEventArgs e)
	{
		SelectedItems<Guid> subscribedSystemEvents;
		// The field is replaced by ApplyChannelSubscriptions under the same lock; the snapshot
		// lets the check run without holding it.
		lock (this)
		{
			subscribedSystemEvents = _subscribedSystemEvents;
		}
		if (subscribedSystemEvents.All || subscribedSystemEvents.Items.Contains(e.ChEvent.RawEvent.GetType().GUID))
		{
			EventQueue.Enqueue(e.ChEvent);
		}
	}

	public void HandleRequest(InfoChannelRequest request)
	{
		CurrentRequest = request;
		_requestId = request.Id;
		IsExternalClient = CurrentRequest.ExternalClient;
		_lastProcessTick = Environment.TickCount;
		ServerSettings settings = ServerContext.ServerSettings;
		// On Guardant servers the stored licence data is copied into a fresh block in 252-byte
		// chunks, each placed 60 bytes into its 312-byte record after a 24-byte lead; for chunk 1
		// the source offset is 252 and the target offset is 24 + 312 + 60 = 396.
		if (BlockSource.IsGuardant())
		{
			lock (settings)
			{
				if (ServerContext.GetLicenseData() != null)
				{
					byte[] block = BlockSource.CreateBlock();
					for (int i = 0; i < BlockSource.GetBlockCount(); i++)
					{
						Buffer.BlockCopy(ServerContext.GetLicenseData(), i * 252, block, 24 + i * 312 + 60, 252);
					}
					FileStorage.TryWrite(AppDataLocator.GetLicenseFilePath(), block);
				}
				else
				{
					ServerContext.SetLicenseData(null);
				}
			}
		}

		int[] guard = new int[500];
		_requestStartTick = Environment.TickCount;
		DateTime licenseTime = InfoChannelRequestProcessor.LicenseTimestamp;
		int hash = DateTimeHashHelper.ComputeTicksHash(licenseTime);
		// The licence buffer holds 61 ints, each XORed with a hash of the licence time; decoding
		// takes them back out with the same hash.
		int[] slots = new int[61];
		using (BinaryReader reader = new BinaryReader(new MemoryStream(InfoChannelRequestProcessor.LicenseBuffer)))
		{
			for (int i = 0; i < slots.Length; i++)
			{
				slots[i] = reader.ReadInt32() ^ hash;
			}
		}
		int hour;
		int minute;
		int second;
		// Three slot indices come from the licence time, and the client allowance is base minus
		// factor times multiplier, where a negative factor counts as zero.
		GetLicenseSlots(licenseTime, out hour, out minute, out second);
		int baseValue = ReadSlot(slots, hour, 61);
		int factor = ReadSlot(slots, minute, 61 - baseValue);
		int multiplier = slots[second];
		int licensedClients = baseValue - Math.Max(factor, 0) * multiplier;

		List<string> userNames = new List<string>();
		int uniqueClients = 0;
		// Counts distinct user names among info channel processors, skipping external clients, so
		// several connections from one user use one licence seat.
		foreach (ProcessorEntry entry in ProcessorRegistry.GetProcessors().Values)
		{
			InfoChannelRequestProcessor processor = entry.GetProcessor() as InfoChannelRequestProcessor;
			if (processor == null)
			{
				continue;
			}
			bool external = processor._externalClient;
			string userName = processor.ClientData.UserName;
			if (!(userNames.Contains(userName) | external))
			{
				userNames.Add(userName);
				uniqueClients++;
			}
		}
		// Spare seats; the read of guard[spare] throws for a negative value or one of 500 or more,
		// which leaves _licenseUnconfirmed set and only reports the exception.
		int spare = Math.Max(licensedClients, 0) - uniqueClients;
		try
		{
			_ = guard[spare];
			_licenseUnconfirmed = false;
		}
		catch (Exception ex)
		{
			ExceptionReporter.Report(_processLogger, ex, "");
		}

		_lastActivityTick = Environment.TickCount;
		// Drops registry entries released more than a minute ago; entries still in use carry the
		// default time and are kept.
		lock (_subscriptions)
		{
			List<Guid> expired = new List<Guid>();
			foreach (Guid key in _subscriptions.Keys)
			{
				DateTime lastSeenUtc = _subscriptions[key].LastSeenUtc;
				if (lastSeenUtc != default(DateTime) && (DateTime.UtcNow - lastSeenUtc).TotalMinutes > 1.0)
				{
					expired.Add(key);
				}
			}
			foreach (Guid key in expired)
			{
				_subscriptions.Remove(key);
			}
			// A surviving entry for this request id gets a new queue id and is marked in use
			// again, so _queueId is no longer empty and ApplyChannelSubscriptions skips the
			// licence path for this session.
			if (_subscriptions.ContainsKey(_requestId))
			{
				_queueId = Guid.NewGuid();
				_subscriptions[_requestId].SubscriptionId = _queueId;
				_subscriptions[_requestId].LastSeenUtc = default(DateTime);
			}
		}
		// Subscribes with all system events; SendSystemEvent applies the client's own filter.
		ServerContext.ServerRealTimeSystemEventsChannel.SubscribeEvents(_systemSubscriberId, new SystemEventsSubscriber(SelectedItems<Guid>.CreateAll(), SendSystemEvent));
		// Releases ApplyChannelSubscriptions calls waiting on the non-first path.
		_readyEvent.Set();
	}

	/// <summary>
	/// Called repeatedly; once per process interval it queues one system event, and on every call
	/// while the limit flag is set it detaches this session's queue from all current channels.
	/// </summary>
	public void ProcessPendingEvents(InfoChannelRequest request)
	{
		if (TickTimeout.HasElapsed(ref _lastProcessTick, _processIntervalMs))
		{
			int subscriptionCount;
			lock (this)
			{
				subscriptionCount = _actualChannelSubscriptions.Count;
			}
			RawEvent rawEvent;
			// A licence check still unconfirmed 10 s after HandleRequest marks the client as over
			// the limit; that first pass sends only a keep-alive, and later passes send the limit
			// event.
			if (_licenseUnconfirmed && Environment.TickCount - _requestStartTick > LicenseWaitMs)
			{
				_clientLimitExceeded = true;
				rawEvent = new KeepAliveEvent();
			}
			else
			{
				// Throwing here is how a session idle for over two minutes is ended; the stop is
				// logged first with the client, subscription count and session age in hours.
				if (Environment.TickCount - _lastActivityTick > 120000)
				{
					_sessionLogger.Log(Module.t<string>(2747829793u), string.Format(Module.t<string>(751338519u), _clientDescription, subscriptionCount, (DateTime.UtcNow - _createdUtc).TotalHours), true);
					throw new Exception(Module.u<string>(2732598808u));
				}
				_sessionLogger.Log(Module.t<string>(2747829793u), string.Format(Module.v<string>(2071509567u), _clientDescription, subscriptionCount, (DateTime.UtcNow - _createdUtc).TotalHours), false);
				if (_clientLimitExceeded)
				{
					rawEvent = new ClientLimitExceededEvent(ServerContext.LicenseParameters.MaxClients);
				}
				else
				{
					rawEvent = new KeepAliveEvent();
				}
			}
			CoreEvent systemEvent = CoreEvent.CreateSystemEvent(rawEvent, SystemInitiatorFactory.GetInitiator(default(SystemInitiatorTypes)), default(EventCategories));
			EventQueue.Enqueue(systemEvent);
		}
		if (_clientLimitExceeded)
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
		}
	}

	/// <summary>
	/// Releases this session's channel and system subscriptions and then refuses further
	/// subscription changes. The registry entry is stamped only if it still points at this
	/// session's queue, so a newer session's entry is left alone.
	/// </summary>
	public void UnsubscribeAll()
	{
		lock (this)
		{
			// Lock order is this, then _subscriptions, the same order ApplyChannelSubscriptions
			// uses.
			lock (_subscriptions)
			{
				if (_subscriptions.ContainsKey(_requestId) && _subscriptions[_requestId].SubscriptionId == _queueId)
				{
					_subscriptions[_requestId].LastSeenUtc = DateTime.UtcNow;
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
			ServerContext.ServerRealTimeSystemEventsChannel.UnsubscribeEvents(_systemSubscriberId);
			_unsubscribed = true;
		}
	}

	/// <summary>
	/// Applies the client's wanted channel set. It splits the request against the current
	/// subscriptions into attach, detach and unchanged lists; a channel whose event types changed
	/// is detached and then attached again, and a current channel missing from the request is
	/// detached. Requests after UnsubscribeAll are ignored.
	/// </summary>
	public void ApplyChannelSubscriptions(SubscribeEventsRequest request)
	{
		lock (this)
		{
			if (_unsubscribed)
			{
				return;
			}
			List<ChannelEventSubscription> toAttach = new List<ChannelEventSubscription>();
			List<ChannelEventSubscription> toDetach = new List<ChannelEventSubscription>();
			List<ChannelEventSubscription> unchanged = new List<ChannelEventSubscription>();
			ReadOnlyCollection<ChannelEventSubscription> requested = request.ChannelEventSubscriptions;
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
				{
					toDetach.Add(activeSubscription);
				}
			}
			_subscribedSystemEvents = request.SubscribedSystemEvents.GetCopy();

			// First subscription of a session that got no queue id from the registry: it runs the
			// licence pass, which creates the queue and attaches the channels itself.
			if (_queueId == Guid.Empty)
			{
				_logger.LogInfo(Module.r<string>(1613640206u));
				if (_licenseLogger != null)
				{
					_licenseLogger.LogInfo(Module.v<string>(870317329u));
				}
				lock (_licenseLock)
				{
					// Checked under the licence lock so no licence pass starts while the server is
					// stopping.
					if (ServerContext.IsStopping())
					{
						return;
					}
					try
					{
						ChannelEventSubscription[] requestedArray = new ChannelEventSubscription[requested.Count];
						for (int i = 0; i < requestedArray.Length; i++)
						{
							requestedArray[i] = requested[i];
						}
						byte[] nameBytes = Convert.FromBase64String(Module.s<string>(48685731u));
						char[] nameChars = new char[nameBytes.Length];
						for (int i = 0; i < nameChars.Length; i++)
						{
							nameChars[i] = (char)nameBytes[i];
						}
						string fileName = new string(nameChars);
						int connectedClients = (ServerContext.GetConnectedClients() as List<object>).Count;
						bool guardant = BlockSource.IsGuardant();
						// Byte offset of the time-and-block record: Guardant files hold an 8-byte
						// and a 16-byte field and a 60-byte header (8 + 16 + 60 = 84); other files
						// hold a 4-byte field and a 180-byte header (4 + 180 = 184).
						int recordOffset = guardant ? 84 : 184;
						byte[] fileData = FileStorage.Read(Path.Combine(AppDataLocator.GetDataDirectory(), fileName));
						if (fileData == null)
						{
							throw new Exception(Module.u<string>(2762529281u));
						}
						if (_licenseLogger != null)
						{
							_licenseLogger.LogInfo(Module.r<string>(3460313127u) + MD5Helper.MD5Hash(fileData));
						}

						DateTime licenseTime;
						byte[] block = new byte[244];
						using (MemoryStream stream = new MemoryStream(fileData))
						{
							using (BinaryReader reader = new BinaryReader(stream))
							{
								if (guardant)
								{
									reader.ReadUInt64();
									reader.ReadBytes(16);
								}
								else
								{
									reader.ReadUInt32();
								}
								// The queue id and the registry entry are created here, before the
								// record is checked.
								_queueId = Guid.NewGuid();
								lock (_subscriptions)
								{
									_subscriptions.Add(_requestId, new SubscriptionEntry
									{
										SubscriptionId = _queueId,
										LastSeenUtc = default(DateTime)
									});
								}
								byte[] header = new byte[guardant ? 60 : 180];
								stream.Read(header, 0, header.Length);
								// The record is an 8-byte file time followed by a 244-byte block,
								// which is 61 ints of 4 bytes.
								licenseTime = DateTime.FromFileTimeUtc(reader.ReadInt64());
								stream.Read(block, 0, block.Length);
							}
						}

						// Once a licence pass has run in this process, a file time more than 30 s
						// away from the last time written stops the pass without attaching any
						// channel.
						if (_lastLicenseTimeUtc != DateTime.MinValue && Math.Abs((_lastLicenseTimeUtc - licenseTime).TotalMilliseconds) > 30000.0)
						{
							ErrorLogger.WriteError(Module.v<string>(1025674929u));
							if (_licenseLogger != null)
							{
								_licenseLogger.LogInfo(Module.t<string>(900028173u));
							}
							return;
						}

						// Subscriptions whose channel is already current become placeholders with
						// an empty channel id and all event types. Each index is swapped with its
						// mirror, and across the full pass every pair is swapped twice, so the
						// list keeps its order; for a, b, c the steps give c, b, a and then a, b,
						// c.
						List<ChannelEventSubscription> newList = new List<ChannelEventSubscription>(requestedArray);
						for (int index = 0; index < newList.Count; index++)
						{
							if (_actualChannelSubscriptions.Any(s => s.ChannelId == newList[index].ChannelId))
							{
								newList[index] = new ChannelEventSubscription(Guid.Empty, ChannelEventTypes.All);
							}
							ChannelEventSubscription tmp = newList[index];
							newList[index] = newList[newList.Count - index - 1];
							if (_actualChannelSubscriptions.Any(s => s.ChannelId == tmp.ChannelId))
							{
								tmp = new ChannelEventSubscription(Guid.Empty, ChannelEventTypes.All);
							}
							newList[newList.Count - index - 1] = tmp;
						}
						ChannelEventSubscription[] pending = newList.ToArray();
						Handle guardantHandle = (Handle)ServerContext.OpenGuardant();
						Hasp hasp = (Hasp)ServerContext.OpenHasp();

						// Current channels that are not in the pending list lose this session's
						// queue.
						foreach (ChannelEventSubscription activeSubscription in _actualChannelSubscriptions)
						{
							bool found = false;
							for (int i = 0; i < pending.Length; i++)
							{
								if (pending[i].ChannelId == activeSubscription.ChannelId)
								{
									found = true;
									break;
								}
							}
							if (found)
							{
								continue;
							}
							RealTimeCameraChannel channel = ServerContext.GetServerRealTimeCameraChannel(activeSubscription.ChannelId);
							if (channel != null)
							{
								channel.DetachEventQueue(_queueId);
							}
						}

						if (_licenseLogger != null)
						{
							_licenseLogger.LogInfo(Module.t<string>(4221860401u) + MD5Helper.MD5Hash(block));
						}
						// The block is decrypted with the dongle, keyed by the record's file time.
						if (guardant)
						{
							LicenseGuard.RunCryptoOperation(guardantHandle, default(GrdAlgNum), block, GrdAM.CFB + GrdAM.Decrypt, BitConverter.GetBytes(licenseTime.ToFileTimeUtc()));
						}
						else
						{
							LicenseDongle.TryDecrypt(hasp, 0, block, licenseTime.ToFileTimeUtc());
						}
						if (_licenseLogger != null)
						{
							_licenseLogger.LogInfo(Module.r<string>(2983178250u) + MD5Helper.MD5Hash(block));
							_licenseLogger.LogInfo(Module.t<string>(1520957355u));
						}

						int[] slots = new int[61];
						int hash = DateTimeHashHelper.ComputeTicksHash(licenseTime);
						using (BinaryReader reader = new BinaryReader(new MemoryStream(block)))
						{
							for (int i = 0; i < slots.Length; i++)
							{
								slots[i] = reader.ReadInt32() ^ hash;
							}
						}
						int hour;
						int minute;
						int second;
						GetLicenseSlots(licenseTime, out hour, out minute, out second);
						int baseValue = ReadSlot(slots, hour, 61);
						int factor = ReadSlot(slots, minute, 61 - baseValue);
						int multiplier = slots[second];
						// Example: with 2 connected clients, a multiplier of 3 and a base of 5 the
						// counter is 2 × 3 − 5 = 1, so the offset index is 2 − 1 = 1.
						int counter = Math.Max(connectedClients, 0) * multiplier - baseValue;
						ServerContext.SetLicenseCounter(counter);
						_channelOffsetIndex = -counter + connectedClients;
						// The time shift is the difference between the current and base tick
						// tables at that index, and it is passed to every channel lookup below.
						int timeShift = ChannelTimeOffsets.GetCurrentTicks()[_channelOffsetIndex] - ChannelTimeOffsets.GetBaseTicks()[_channelOffsetIndex];

						if (_licenseLogger != null)
						{
							string details = Module.s<string>(3184825056u);
							details += string.Format(Module.s<string>(2907463235u), baseValue, factor, multiplier);
							details += string.Format(Module.r<string>(621798458u), _channelOffsetIndex);
							details += string.Format(Module.u<string>(531882677u), timeShift);
							details += string.Format(Module.s<string>(1297700629u), counter);
							details += string.Format(Module.t<string>(36144184u), hour, minute, second);
							details += string.Format(Module.t<string>(3433308119u), licenseTime);
							details += string.Format(Module.r<string>(2665088332u), _lastLicenseTimeUtc);
							details += string.Format(Module.v<string>(2512888777u), connectedClients);
							_licenseLogger.LogInfo(details);
						}

						foreach (ChannelEventSubscription subscription in pending)
						{
							// Channels not in the configuration are skipped, as are channels the
							// server cannot return, which are logged.
							if (!_channelsConfigReader.IsChannelExist(subscription.ChannelId))
							{
								continue;
							}
							RealTimeCameraChannel channel = ServerContext.GetServerRealTimeCameraChannel(subscription.ChannelId, timeShift);
							if (channel == null)
							{
								_logger.LogInfo(string.Format(Module.s<string>(3562032993u), subscription));
								continue;
							}
							channel.AttachEventQueue(_queueId, EventQueue, null, subscription.ChannelEventTypes);
						}

						// The record is re-written for the current time: new slot positions,
						// random filler in every slot, and the three values placed at the new
						// positions.
						licenseTime = DateTime.Now.ToUniversalTime();
						GetLicenseSlots(licenseTime, out hour, out minute, out second);
						_lastLicenseTimeUtc = DateTime.Now.ToUniversalTime();
						using (RandomNumberGenerator random = RandomNumberGenerator.Create())
						{
							byte[] randomBytes = new byte[4];
							for (int i = 0; i < slots.Length; i++)
							{
								random.GetBytes(randomBytes);
								// The mask clears the sign bit, so filler values are never
								// negative.
								slots[i] = BitConverter.ToInt32(randomBytes, 0) & int.MaxValue;
							}
						}
						// If the new hour and minute positions coincide, the factor overwrites the
						// base value in that slot.
						slots[hour] = baseValue;
						slots[minute] = factor;
						slots[second] = multiplier;
						// XOR with the new time's hash, and 61 ints written give back a 244-byte
						// block that fits the record.
						hash = DateTimeHashHelper.ComputeTicksHash(licenseTime);
						for (int i = 0; i < slots.Length; i++)
						{
							slots[i] ^= hash;
						}
						using (BinaryWriter writer = new BinaryWriter(new MemoryStream()))
						{
							for (int i = 0; i < slots.Length; i++)
							{
								writer.Write(slots[i]);
							}
							block = ((MemoryStream)writer.BaseStream).ToArray();
						}

						if (_licenseLogger != null)
						{
							_licenseLogger.LogInfo(Module.t<string>(4221860401u) + MD5Helper.MD5Hash(block));
						}
						if (guardant)
						{
							LicenseGuard.RunCryptoOperation(guardantHandle, default(GrdAlgNum), block, GrdAM.CFB + GrdAM.Encrypt, BitConverter.GetBytes(licenseTime.ToFileTimeUtc()));
							if (_licenseLogger != null)
							{
								_licenseLogger.LogInfo(Module.s<string>(2139445281u) + MD5Helper.MD5Hash(block));
							}
						}
						else
						{
							LicenseDongle.TryEncrypt(hasp, 0, block, licenseTime.ToFileTimeUtc());
						}

						byte[] updated;
						using (MemoryStream stream = new MemoryStream(fileData))
						{
							// The new file time and the encrypted block are written at the record
							// offset in a copy of the file data; a failed write throws into the
							// catch below.
							stream.Seek(recordOffset, SeekOrigin.Begin);
							using (BinaryWriter writer = new BinaryWriter(stream))
							{
								writer.Write(licenseTime.ToFileTimeUtc());
								stream.Write(block, 0, block.Length);
							}
							updated = stream.ToArray();
						}
						if (FileStorage.TryWrite(Path.Combine(AppDataLocator.GetDataDirectory(), fileName), updated))
						{
							if (_licenseLogger != null)
							{
								_licenseLogger.LogInfo(Module.v<string>(2082826215u) + MD5Helper.MD5Hash(updated));
							}
						}
						else
						{
							throw new Exception(Module.t<string>(3265685019u));
						}

						if (_licenseLogger != null)
						{
							string summary = Module.u<string>(3060547341u);
							summary += Module.s<string>(2553516567u);
							summary += string.Format(Module.t<string>(3752252553u), slots.Average());
							summary += string.Format(Module.v<string>(2530893896u), licenseTime);
							summary += string.Format(Module.v<string>(3038635258u), hour, minute, second);
							summary += string.Format(Module.r<string>(1453841844u), baseValue, factor, multiplier);
							_licenseLogger.LogInfo(summary);
						}
					}
					catch (Exception ex)
					{
						// Messages under 10 characters are logged empty. The original exception is
						// rethrown when the hash helper is initialised, otherwise a bare
						// Exception, and the dongle is always released.
						string message = ex.Message.Length >= 10 ? ex.Message : "";
						ErrorLogger.WriteError(message);
						if (DateTimeHashHelper.IsInitialized)
						{
							throw;
						}
						throw new Exception();
					}
					finally
					{
						ServerContext.ReleaseDongle();
					}
				}
			}
			else
			{
				_logger.LogDebug(string.Format(Module.v<string>(984006367u), request.Id, _lastSubscribeRequestId, _actualChannelSubscriptions.Count, requested.Count));
				_lastActivityTick = Environment.TickCount;
				// Waits up to 10 s for HandleRequest to finish; on timeout the subscriptions stay
				// as they were.
				if (!_readyEvent.WaitOne(10000))
				{
					_logger.LogError(Module.t<string>(2278221945u));
					return;
				}
				foreach (ChannelEventSubscription subscription in toDetach)
				{
					_logger.LogDebug(string.Format(Module.s<string>(2281871044u), subscription.ChannelId));
					RealTimeCameraChannel channel = ServerContext.GetServerRealTimeCameraChannel(subscription.ChannelId);
					if (channel != null)
					{
						channel.DetachEventQueue(_queueId);
					}
				}
				foreach (ChannelEventSubscription subscription in toAttach)
				{
					RealTimeCameraChannel channel = ServerContext.GetServerRealTimeCameraChannel(subscription.ChannelId);
					if (channel != null)
					{
						_logger.LogDebug(string.Format(Module.v<string>(2758271972u), subscription.ChannelId));
						channel.AttachEventQueue(_queueId, EventQueue, null, subscription.ChannelEventTypes);
					}
				}
				// Unchanged channels are re-attached only if this queue is no longer attached to
				// them.
				foreach (ChannelEventSubscription subscription in unchanged)
				{
					RealTimeCameraChannel channel = ServerContext.GetServerRealTimeCameraChannel(subscription.ChannelId);
					if (channel == null)
					{
						continue;
					}
					_logger.LogDebug(string.Format(Module.u<string>(1498196949u), subscription.ChannelId));
					if (!channel.IsAttachedToEvents(_queueId))
					{
						channel.AttachEventQueue(_queueId, EventQueue, null, subscription.ChannelEventTypes);
					}
				}
			}
			// Reached after either path; the requested set becomes the current set even for
			// channels that could not be attached.
			_actualChannelSubscriptions = requested.ToList();
			_lastSubscribeRequestId = request.Id;
			_logger.LogDebug(Module.r<string>(1490660435u));
		}
	}

	/// <summary>
	/// Counts distinct non-external user names across info channel processors, logs them with the
	/// total processor count, and sets the limit flag when the count exceeds the licensed maximum.
	/// While the flag is set, from here or from ProcessPendingEvents, a limit event is queued. The
	/// method always returns null.
	/// </summary>
	public Exception CheckClientLimit(InfoChannelRequest request)
	{
		Dictionary<Guid, ProcessorEntry> processors = ProcessorRegistry.GetProcessors();
		int total = processors.Count;
		int uniqueClients = 0;
		List<string> userNames = new List<string>();
		StringBuilder clients = new StringBuilder();
		foreach (ProcessorEntry entry in processors.Values)
		{
			InfoChannelRequestProcessor processor = entry.GetProcessor() as InfoChannelRequestProcessor;
			if (processor == null)
			{
				continue;
			}
			string userName = processor.ClientData.UserName;
			int processId = processor.ClientData.ProcessId;
			int sessionId = processor.ClientData.SessionId;
			bool external = processor._externalClient;
			if (!(userNames.Contains(userName) | external))
			{
				clients.AppendFormat(Module.t<string>(3257534136u), userName, processId, sessionId);
				userNames.Add(userName);
				uniqueClients++;
			}
		}
		_clientCountLogger.Log(Module.u<string>(199230853u), string.Format(Module.t<string>(3953795025u), _clientDescription, clients, total), false);
		if (uniqueClients > ServerContext.LicenseParameters.MaxClients)
		{
			_clientLimitExceeded = true;
		}
		if (_clientLimitExceeded)
		{
			CoreEvent limitEvent = CoreEvent.CreateSystemEvent(new ClientLimitExceededEvent(ServerContext.LicenseParameters.MaxClients), SystemInitiatorFactory.GetInitiator(default(SystemInitiatorTypes)), default(EventCategories));
			EventQueue.Enqueue(limitEvent);
		}
		return null;
	}

	/// <summary>
	/// Picks three slot indices from a time. When minute equals hour, hour becomes minute XOR
	/// second, for 10:10:03 that gives 9, 10, 3. The second is then increased until it differs from
	/// both, so 05:07:05 gives 5, 7, 6. At a whole minute such as 10:10:00 the XOR leaves hour
	/// equal to minute.
	/// </summary>
	private static void GetLicenseSlots(DateTime time, out int hour, out int minute, out int second)
	{
		hour = time.Hour;
		minute = time.Minute;
		second = time.Second;
		if (minute == hour)
		{
			hour = minute ^ second;
		}
		while (second == hour || second == minute)
		{
			second++;
		}
	}

	/// <summary>
	/// Returns the slot at index, or the fallback for an index outside 0 to 60; an hour index built
	/// by XOR can exceed 60.
	/// </summary>
	private static int ReadSlot(int[] slots, int index, int fallback)
	{
		if (index >= 0 && index < 61)
		{
			return slots[index];
		}
		return fallback;
	}

	/// <summary>
	/// Registry entry shared between sessions with the same request id. The default LastSeenUtc
	/// means the queue is in use, and any other value is the release time that HandleRequest
	/// expires after one minute.
	/// </summary>
	private class SubscriptionEntry
	{
		private Guid _subscriptionId;

		private DateTime _lastSeenUtc;

		public Guid SubscriptionId
		{
			get
			{
				return _subscriptionId;
			}
			set
			{
				_subscriptionId = value;
			}
		}

		public DateTime LastSeenUtc
		{
			get
			{
				return _lastSeenUtc;
			}
			set
			{
				_lastSeenUtc = value;
			}
		}
	}
}
