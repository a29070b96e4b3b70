/*
 * Runs one real-time info-channel session for a client. ProcessInfoRequest must run first. It
 * records the request, counts distinct local clients against a licensed figure and registers a
 * system-events subscriber. After that, SubscribeChannelEvents attaches the session's EventQueue
 * to camera channels, and HandleSessionEvents pushes keep-alive or limit events into it. The first
 * channel subscription goes through AttachLicensedSubscriptions, which reads a license file,
 * decrypts its body with a HASP or Guardant device, derives a time offset used when fetching
 * channels, then re-encodes the values under the current time and writes the file back. A static
 * ClientStates table lets a session with the same request id, returning within a minute of Close,
 * reuse its entry with a fresh queue id and skip that license pass.
 */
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
using Gardalor.Config;
using Gardalor.RealTimeFrameProviding;
using Guardant;

internal class RealTimeChannelSession
{
	/// <summary>
	/// Interval passed to the throttle call in HandleSessionEvents; the constructor replaces it
	/// with FastKeepAliveInterval when the server's UseFastReservation is set.
	/// </summary>
	private const int DefaultKeepAliveInterval = 5000;

	private const int FastKeepAliveInterval = 1000;

	/// <summary>
	/// TickCount milliseconds after ProcessInfoRequest during which a session still waiting for a
	/// license gets plain keep-alives.
	/// </summary>
	private const long KeepAliveGracePeriod = 10000L;

	/// <summary>
	/// Two minutes without subscribe activity, measured in TickCount milliseconds; after that
	/// HandleSessionEvents detaches the session from its channels.
	/// </summary>
	private const int InactivityTimeout = 120000;

	/// <summary>
	/// Exclusive upper bound for the free client slots computed in ProcessInfoRequest; only 0 to
	/// 499 clears _waitingForLicense.
	/// </summary>
	private const int MaxClientSlots = 500;

	/// <summary>
	/// Number of 32-bit values in a license body, so a body is 61 × 4 = 244 bytes; also the
	/// fallback returned when a derived index falls outside the array.
	/// </summary>
	private const int LicenseValueCount = 61;

	/// <summary>
	/// Used only in the 3 × 40 = 120 extra bytes of the file offset and header length in
	/// AttachLicensedSubscriptions.
	/// </summary>
	private const int LicenseBlockSize = 40;

	/// <summary>
	/// Per-session queue that channel events, filtered system events and keep-alive or limit events
	/// are all pushed into.
	/// </summary>
	internal readonly InfoChannelEventQueue EventQueue;

	private int _lastSessionCheckTick;

	/// <summary>
	/// Set by AttachLicensedSubscriptions to licenseValue minus saltValue; selects the entries of
	/// the two ServerTimeParts arrays whose difference becomes the channel time offset.
	/// </summary>
	private int _licenseTimeIndex;

	/// <summary>
	/// TickCount at which ProcessInfoRequest finished its license steps; start of the
	/// KeepAliveGracePeriod.
	/// </summary>
	private long _processStartTick;

	public bool IsExternalClient;

	private readonly string _clientInfo;

	private static readonly _a45RidfaSxhYK9hExlrOC1sSJYz ClientsLog;

	public InfoChannelRequest CurrentRequest;

	private readonly IChannelsConfigReader _channelsConfigReader;

	private readonly Logger _rpLogger;

	private readonly ManualResetEvent _systemEventsSubscribed;

	private Guid _requestId;

	private static readonly object LicenseSync;

	private static readonly IMcLogger LicenseLogger;

	private static readonly IMcLogger ChannelLogger;

	private static DateTime _lastLicenseCheckTime;

	/// <summary>
	/// Once true, a throttled HandleSessionEvents call throws; set when the grace period ends
	/// unlicensed or when CheckClientLimit counts too many clients.
	/// </summary>
	private bool _clientLimitExceeded;

	/// <summary>
	/// Shared by all sessions, keyed by InfoChannelRequest id and locked on itself.
	/// </summary>
	private static readonly Dictionary<Guid, ClientState> ClientStates;

	private bool _closed;

	/// <summary>
	/// Empty until the first subscription or a reused ClientStates entry; identifies this session's
	/// queue to each channel's AttachEventQueue and DetachEventQueue.
	/// </summary>
	private Guid _queueId = Guid.Empty;

	/// <summary>
	/// Last accepted subscription list; read and replaced under lock(this).
	/// </summary>
	private List<ChannelEventSubscription> _actualChannelSubscriptions = new List<ChannelEventSubscription>();

	/// <summary>
	/// Filter applied by SendSystemEvent; it starts as nothing, so no system events pass until
	/// SubscribeChannelEvents sets it.
	/// </summary>
	private SelectedItems<Guid> _subscribedSystemEvents = SelectedItems<Guid>.CreateNothing();

	private readonly int _keepAliveInterval = DefaultKeepAliveInterval;

	/// <summary>
	/// HandleSessionEvents reads this without a lock while SubscribeChannelEvents writes it under
	/// lock(this).
	/// </summary>
	private volatile int _lastSubscribeActivityTick = Environment.TickCount;

	/// <summary>
	/// Stays true unless ProcessInfoRequest finds a free slot count in range.
	/// </summary>
	private bool _waitingForLicense = true;

	private readonly DateTime _startTimeUtc = DateTime.UtcNow;

	private readonly _a45RidfaSxhYK9hExlrOC1sSJYz _hostLog = new _a45RidfaSxhYK9hExlrOC1sSJYz(Module.r<string>(3972415055u), 120000, true);

	private Guid _lastSubscribeRequestId = Guid.Empty;

	/// <summary>
	/// Key under which this session registers with, and later unregisters from, the server's
	/// system-events channel.
	/// </summary>
	private readonly Guid _systemEventsSubscriberId = Guid.NewGuid();

	/// <summary>
	/// LicenseLogger is created only when DateTimeHasher.FirstFlag is set, so every use of it
	/// checks for null.
	/// </summary>
	static RealTimeChannelSession()
	{
		ClientsLog = new _a45RidfaSxhYK9hExlrOC1sSJYz(Module.u<string>(2751978056u), 10000, false);
		LicenseSync = new object();
		_lastLicenseCheckTime = DateTime.MinValue;
		ClientStates = new Dictionary<Guid, ClientState>();
		if (DateTimeHasher.FirstFlag)
		{
			LicenseLogger = ErrorLogger._XAXf6ffl0E2Wyp76EJWEEVyIRjR(Module.s<string>(3069494197u));
		}
		ChannelLogger = ErrorLogger._XAXf6ffl0E2Wyp76EJWEEVyIRjR(Module.s<string>(1575128962u));
	}

	/// <summary>
	/// _clientInfo stays null when clientData is null; string.Format then renders it as empty in
	/// the log lines that use it.
	/// </summary>
	public RealTimeChannelSession(IChannelsConfigReader channelsConfigReader, IMultiServerConfigReader multiServerConfigReader, ClientData clientData, Logger rpLogger)
	{
		_channelsConfigReader = channelsConfigReader;
		_rpLogger = rpLogger;
		EventQueue = new InfoChannelEventQueue(500);
		if (clientData != null)
		{
			_clientInfo = string.Format(Module.u<string>(883895135u), clientData._fVLaMdbfRkPHExmnDmawonF2NOGb, clientData._8n3pzoJfG7vClhduYZ5mc7XDU3, clientData._jTjWUS6pAxcJDiKEaRojJyJO2vi);
		}
		_systemEventsSubscribed = new ManualResetEvent(false);
		if (multiServerConfigReader.FindServer(ServerContext._1txvlit1DK9KqQYtbTll6RuV0Mh())?.UseFastReservation ?? false)
		{
			_keepAliveInterval = FastKeepAliveInterval;
		}
	}

	/// <summary>
	/// Registered with an all-events filter, so the real filtering happens here. An event passes
	/// only if the session filter is All or lists the GUID of the raw event's runtime type. The
	/// filter reference is read under lock(this) and then used as a snapshot.
	/// </summary>
	private void SendSystemEvent(object sender, NewChannelEventEventArgs e)
	{
		SelectedItems<Guid> subscribedEvents;
		lock (this)
		{
			subscribedEvents = _subscribedSystemEvents;
		}
		if (subscribedEvents.All || subscribedEvents.Items.Contains(e.ChEvent.RawEvent.GetType().GUID))
		{
			EventQueue.Enqueue(e.ChEvent);
		}
	}

	/// <summary>
	/// SubscribeChannelEvents waits up to 10 seconds for the _systemEventsSubscribed signal set at
	/// the end of this method.
	/// </summary>
	public void ProcessInfoRequest(InfoChannelRequest request)
	{
		CurrentRequest = request;
		_lastSessionCheckTick = Environment.TickCount;
		IsExternalClient = CurrentRequest.ExternalClient;
		ServerSettings settings = ServerContext.ServerSettings;
		_requestId = request.Id;
		// When this check passes, under a lock on settings, it copies 252-byte blocks from
		// ServerContext._WwICxOJY7kpWCXCL1zXFgrrLRhs() into licenseData at 84 + i × 312 (block 0
		// at 84, block 1 at 396), saves the result, then passes null to
		// ServerContext._XyMDaIWgM5BDDeeiCPr6vseodvr.
		if (LicenseChecker._a3T5TnVq1Ojp42D42ci6YlOA0sp())
		{
			lock (settings)
			{
				if (ServerContext._WwICxOJY7kpWCXCL1zXFgrrLRhs() != null)
				{
					byte[] licenseData = LicenseChecker._B8zKghlXxSlKmm1thf66MmgbacM();
					for (int i = 0; i < LicenseChecker._hGfB5QUTgwXIfWmywOitpEFaXhBA(); i++)
					{
						Buffer.BlockCopy(ServerContext._WwICxOJY7kpWCXCL1zXFgrrLRhs(), i * 252, licenseData, 24 + i * 312 + 60, 252);
					}
					FileStore._Vxznu1wDYwM8pUZUnhbMXuWI3rh(PathProvider._IRGS2XLtS81Dpm76EpGd4CAjP5l(), licenseData);
				}
				ServerContext._XyMDaIWgM5BDDeeiCPr6vseodvr(null);
			}
		}

		_processStartTick = Environment.TickCount;

		// licensedClients is the value at valueIndex, or 61 when that index is out of range, minus
		// the value at saltIndex, after XOR-decoding K2CScb with the hash of K2CLdt.
		int[] licenseValues = DecodeLicenseValues(InfoChannelRequestProcessor.K2CScb, DateTimeHasher.GetTicksHash(InfoChannelRequestProcessor.K2CLdt));
		int valueIndex;
		int checkIndex;
		int saltIndex;
		GetLicenseIndexes(InfoChannelRequestProcessor.K2CLdt, out valueIndex, out checkIndex, out saltIndex);
		int licensedClients = GetLicenseValue(licenseValues, valueIndex, LicenseValueCount) - licenseValues[saltIndex];

		// Counts each distinct clientAddress once across registered InfoChannelRequestProcessor
		// instances, skipping external clients and non-processor entries; CheckClientLimit counts
		// the same way.
		List<string> clientAddresses = new List<string>();
		int clientCount = 0;
		foreach (var client in ClientRegistry._5aUU91YfXiPza3fnkanPIF0DDkQ().Values)
		{
			InfoChannelRequestProcessor processor = client._ca7AvgeYu5ebybBHmJHXyQiwKlQ() as InfoChannelRequestProcessor;
			if (processor == null)
			{
				continue;
			}
			bool externalClient = processor._externalClient;
			string clientAddress = processor.ClientData._fVLaMdbfRkPHExmnDmawonF2NOGb;
			if (clientAddresses.Contains(clientAddress) | externalClient)
			{
				continue;
			}
			clientAddresses.Add(clientAddress);
			clientCount++;
		}

		// Example: 10 licensed and 3 counted gives 7, which clears _waitingForLicense. 2 licensed
		// and 3 counted gives −1, which throws into the catch, is reported and leaves the session
		// waiting. Negative licensed values count as 0.
		int freeClientSlots = Math.Max(licensedClients, 0) - clientCount;
		try
		{
			if (freeClientSlots < 0 || freeClientSlots >= MaxClientSlots)
			{
				throw new IndexOutOfRangeException();
			}
			_waitingForLicense = false;
		}
		catch (Exception ex)
		{
			ExceptionReporter._pYErcCjhcyzmZ5o1vTjMvJHDz2n(_rpLogger, ex, "");
		}

		// Starts the two-minute inactivity window now.
		_lastSubscribeActivityTick = Environment.TickCount;
		lock (ClientStates)
		{
			// Drops entries whose Close stamp is over a minute old; entries with default
			// LastSeenUtc belong to open sessions and stay.
			List<Guid> staleRequests = new List<Guid>();
			foreach (Guid requestId in ClientStates.Keys)
			{
				if (ClientStates[requestId].LastSeenUtc != default(DateTime) && (DateTime.UtcNow - ClientStates[requestId].LastSeenUtc).TotalMinutes > 1.0)
				{
					staleRequests.Add(requestId);
				}
			}
			foreach (Guid requestId in staleRequests)
			{
				ClientStates.Remove(requestId);
			}
			// Within that minute the same request id takes over its entry with a new queue id and
			// a cleared stamp; the non-empty _queueId then makes SubscribeChannelEvents skip
			// AttachLicensedSubscriptions.
			if (ClientStates.ContainsKey(_requestId))
			{
				_queueId = Guid.NewGuid();
				ClientStates[_requestId].SubscriptionId = _queueId;
				ClientStates[_requestId].LastSeenUtc = default(DateTime);
			}
		}
		// Setting the signal after registration releases any SubscribeChannelEvents call waiting
		// for it.
		ServerContext.ServerRealTimeSystemEventsChannel.SubscribeEvents(_systemEventsSubscriberId, new SystemEventsSubscriber(SelectedItems<Guid>.CreateAll(), SendSystemEvent));
		_systemEventsSubscribed.Set();
	}

	public void HandleSessionEvents(InfoChannelRequest request)
	{
		// When the throttle call returns false, nothing is sent; a session already flagged as over
		// the limit throws instead.
		if (!Throttle._LvSSJV0xXZ1XS3U9SSELN4WaWjc(ref _lastSessionCheckTick, _keepAliveInterval))
		{
			if (_clientLimitExceeded)
			{
				throw new Exception(Module.t<string>(4188091133u));
			}
			return;
		}
		int subscriptionsCount;
		lock (this)
		{
			subscriptionsCount = _actualChannelSubscriptions.Count;
		}
		RawEvent rawEvent;
		// An unlicensed session gets keep-alives for the first 10,000 ms. After that, the first
		// call logs and sends ClientLimitExceededEvent with the licensed maximum, and the next
		// call throws.
		if (_waitingForLicense)
		{
			if (Environment.TickCount - _processStartTick <= KeepAliveGracePeriod)
			{
				rawEvent = new KeepAliveEvent();
			}
			else
			{
				_hostLog._CILzBftgoR7X1SAHkjAI4e3w16j(Module.r<string>(2359300304u), string.Format(Module.r<string>(1270546390u), _clientInfo, subscriptionsCount, (DateTime.UtcNow - _startTimeUtc).TotalHours), true);
				if (_clientLimitExceeded)
				{
					throw new Exception(Module.t<string>(4188091133u));
				}
				_clientLimitExceeded = true;
				rawEvent = new ClientLimitExceededEvent(ServerContext.LicenseParameters.MaxClients);
			}
		}
		else if (Environment.TickCount - _lastSubscribeActivityTick <= InactivityTimeout)
		{
			rawEvent = new KeepAliveEvent();
		}
		else
		{
			// More than InactivityTimeout since the last subscribe activity: logs, then detaches
			// this queue from every subscribed channel and enqueues nothing.
			_hostLog._CILzBftgoR7X1SAHkjAI4e3w16j(Module.t<string>(285986566u), string.Format(Module.t<string>(3732516810u), _clientInfo, subscriptionsCount, (DateTime.UtcNow - _startTimeUtc).TotalHours), false);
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
		EventQueue.Enqueue(CoreEvent.CreateSystemEvent(rawEvent, InitiatorFactory.GetInitiator(SystemInitiatorTypes.System)));
	}

	/// <summary>
	/// Takes lock(this) before ClientStates, the same order SubscribeChannelEvents follows through
	/// AttachLicensedSubscriptions. The entry is stamped only if it still holds this session's
	/// queue id, so a newer session that took it over is not marked for removal.
	/// </summary>
	public void Close()
	{
		lock (this)
		{
			lock (ClientStates)
			{
				if (ClientStates.ContainsKey(_requestId) && ClientStates[_requestId].SubscriptionId == _queueId)
				{
					ClientStates[_requestId].LastSeenUtc = DateTime.UtcNow;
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
			// _closed makes every later SubscribeChannelEvents call return at once.
			_closed = true;
		}
	}

	/// <summary>
	/// Compares requested and current subscriptions per ChannelId. New channels attach; channels
	/// whose event types differ detach and reattach; channels no longer requested detach. Unchanged
	/// ones reattach only if the channel no longer reports this queue. The request list then
	/// replaces the current one.
	/// </summary>
	public void SubscribeChannelEvents(SubscribeEventsRequest request)
	{
		lock (this)
		{
			if (_closed)
			{
				return;
			}
			List<ChannelEventSubscription> toAttach = new List<ChannelEventSubscription>();
			List<ChannelEventSubscription> toDetach = new List<ChannelEventSubscription>();
			List<ChannelEventSubscription> toKeep = new List<ChannelEventSubscription>();
			ReadOnlyCollection<ChannelEventSubscription> subscriptions = request.ChannelEventSubscriptions;
			foreach (ChannelEventSubscription newSubscription in subscriptions)
			{
				ChannelEventSubscription actualSubscription = _actualChannelSubscriptions.Find(s => s.ChannelId == newSubscription.ChannelId);
				if (actualSubscription == null)
				{
					toAttach.Add(newSubscription);
				}
				else if (newSubscription.ChannelEventTypes == actualSubscription.ChannelEventTypes)
				{
					toKeep.Add(newSubscription);
				}
				else
				{
					toDetach.Add(newSubscription);
					toAttach.Add(newSubscription);
				}
			}
			foreach (ChannelEventSubscription actualSubscription in _actualChannelSubscriptions)
			{
				if (subscriptions.FirstOrDefault(s => s.ChannelId == actualSubscription.ChannelId) == null)
				{
					toDetach.Add(actualSubscription);
				}
			}
			_subscribedSystemEvents = request.SubscribedSystemEvents.GetCopy();

			ChannelLogger.LogDebug(string.Format(Module.t<string>(1530552298u), request.Id, _lastSubscribeRequestId, _actualChannelSubscriptions.Count, subscriptions.Count));
			_lastSubscribeActivityTick = Environment.TickCount;
			// Waits inside lock(this) for ProcessInfoRequest's registration; on timeout it logs
			// and keeps the old subscription list.
			if (!_systemEventsSubscribed.WaitOne(10000))
			{
				ChannelLogger.LogError(Module.s<string>(2881365788u));
				return;
			}

			// The license pass attaches every requested channel itself; a false result returns
			// early and leaves the old list in place.
			bool firstSubscription = _queueId == Guid.Empty;
			if (firstSubscription)
			{
				ChannelLogger.LogInfo(Module.u<string>(250064491u));
				if (!AttachLicensedSubscriptions(subscriptions))
				{
					return;
				}
			}
			else
			{
				foreach (ChannelEventSubscription subscription in toDetach)
				{
					ChannelLogger.LogDebug(string.Format(Module.v<string>(2356232039u), subscription.ChannelId));
					RealTimeCameraChannel channel = ServerContext.GetServerRealTimeCameraChannel(subscription.ChannelId);
					if (channel != null)
					{
						channel.DetachEventQueue(_queueId);
					}
				}
				foreach (ChannelEventSubscription subscription in toAttach)
				{
					ChannelLogger.LogDebug(string.Format(Module.t<string>(2256832113u), subscription.ChannelId));
					RealTimeCameraChannel channel = ServerContext.GetServerRealTimeCameraChannel(subscription.ChannelId);
					if (channel != null)
					{
						channel.AttachEventQueue(_queueId, EventQueue, null, subscription.ChannelEventTypes);
					}
				}
				foreach (ChannelEventSubscription subscription in toKeep)
				{
					RealTimeCameraChannel channel = ServerContext.GetServerRealTimeCameraChannel(subscription.ChannelId);
					if (channel != null && !channel.IsAttachedToEvents(_queueId))
					{
						ChannelLogger.LogDebug(string.Format(Module.u<string>(149837458u), subscription.ChannelId));
						channel.AttachEventQueue(_queueId, EventQueue, null, subscription.ChannelEventTypes);
					}
				}
			}

			_actualChannelSubscriptions = subscriptions.ToList();
			_lastSubscribeRequestId = request.Id;
			ChannelLogger.LogDebug(Module.r<string>(3719781394u));
		}
	}

	/// <summary>
	/// LicenseSync ensures only one session at a time reads and rewrites the license file and
	/// _lastLicenseCheckTime. The early false return sits before the try, so the finally call does
	/// not run for it.
	/// </summary>
	private bool AttachLicensedSubscriptions(ReadOnlyCollection<ChannelEventSubscription> subscriptions)
	{
		if (LicenseLogger != null)
		{
			LicenseLogger.LogInfo(Module.u<string>(1687131664u));
		}
		lock (LicenseSync)
		{
			if (!ServerContext._EGRkgwryCtyrvhdF5UbysD1vSSE())
			{
				return false;
			}
			try
			{
				ChannelEventSubscription[] newSubscriptions = subscriptions.ToArray();
				int licensedItemCount = (ServerContext._eQqw6x4yRXkBHp0pW1tBa9ZMtiD() as List<object>).Count;

				// Each decoded byte becomes the char with the same code to form the file name.
				byte[] fileNameBytes = Convert.FromBase64String(Module.u<string>(1845589325u));
				char[] fileNameChars = new char[fileNameBytes.Length];
				for (int i = 0; i < fileNameChars.Length; i++)
				{
					fileNameChars[i] = (char)fileNameBytes[i];
				}
				string fileName = new string(fileNameChars);
				// Offset where the new time and body are written back: 64 + 3 × 40 = 184 in the
				// HASP branch, otherwise 84.
				int dataOffset = LicenseChecker._a3T5TnVq1Ojp42D42ci6YlOA0sp() ? 64 + 3 * LicenseBlockSize : 84;

				byte[] fileData = FileStore._isA4R5hYzbVqj1mkQyiS2bpACeS(Path.Combine(PathProvider._qAeQLkfuJukZNkwZJxTlfbr5TXH(), fileName));
				if (fileData == null)
				{
					throw new Exception(Module.s<string>(2164626520u));
				}
				if (LicenseLogger != null)
				{
					LicenseLogger.LogInfo(Module.s<string>(3160870010u) + MD5Helper.MD5Hash(fileData));
				}

				DateTime licenseTime;
				byte[] licenseBody;
				using (MemoryStream stream = new MemoryStream(fileData))
				using (BinaryReader reader = new BinaryReader(stream))
				{
					// Skips a leading 8 bytes, or 16 + 4 = 20, then reads a 60- or 180-byte
					// header, a 64-bit file time and the 244-byte body. stream.Read and the reader
					// advance the same stream position.
					if (LicenseChecker._a3T5TnVq1Ojp42D42ci6YlOA0sp())
					{
						reader.ReadUInt64();
					}
					else
					{
						reader.ReadBytes(16);
						reader.ReadUInt32();
					}
					// The queue id and ClientStates entry are created before the body is checked;
					// Dictionary.Add throws if this request id already has an entry.
					_queueId = Guid.NewGuid();
					lock (ClientStates)
					{
						ClientStates.Add(_requestId, new ClientState
						{
							SubscriptionId = _queueId,
							LastSeenUtc = default(DateTime)
						});
					}
					byte[] header = LicenseChecker._a3T5TnVq1Ojp42D42ci6YlOA0sp() ? new byte[60] : new byte[60 + 3 * LicenseBlockSize];
					stream.Read(header, 0, header.Length);
					licenseTime = DateTime.FromFileTimeUtc(reader.ReadInt64());
					licenseBody = new byte[244];
					stream.Read(licenseBody, 0, licenseBody.Length);
				}

				// Applies only after an earlier successful pass in this process. Example: a last
				// check at 10:00:00 and a file time of 10:00:40 differ by 40,000 ms, so the pass
				// returns false. A successful pass stores nearly the same time in both places.
				if (_lastLicenseCheckTime != DateTime.MinValue)
				{
					TimeSpan drift = _lastLicenseCheckTime - licenseTime;
					if (Math.Abs(drift.TotalMilliseconds) > 30000.0)
					{
						ErrorLogger._Pr9dHbkPTBMHTenNgPCT5lWte3aA(Module.s<string>(1168383030u));
						if (LicenseLogger != null)
						{
							LicenseLogger.LogInfo(Module.s<string>(2474619856u));
						}
						return false;
					}
				}

				Handle guardantHandle = (Handle)ServerContext._v8LaotV5ZkK3sP1XketxLbAuPDc();
				Hasp haspKey = (Hasp)ServerContext._ngIu0XIabtx6eC2Uc0t28jVstlD();
				// Detaches the queue id from channels found in both the current and requested
				// lists before the attach loop below.
				foreach (ChannelEventSubscription actualSubscription in _actualChannelSubscriptions)
				{
					if (newSubscriptions.Any(s => s.ChannelId == actualSubscription.ChannelId))
					{
						RealTimeCameraChannel channel = ServerContext.GetServerRealTimeCameraChannel(actualSubscription.ChannelId);
						if (channel != null)
						{
							channel.DetachEventQueue(_queueId);
						}
					}
				}

				if (LicenseLogger != null)
				{
					LicenseLogger.LogInfo(Module.u<string>(2101348850u) + MD5Helper.MD5Hash(licenseBody));
				}
				// For HASP, the body and file time go to HaspDongle._5XqSNdoeTBOSj06IZkOlex6anWd.
				// Otherwise the Guardant device decrypts the body in place in CFB mode, given the
				// eight bytes of the file time.
				if (LicenseChecker._a3T5TnVq1Ojp42D42ci6YlOA0sp())
				{
					HaspDongle._5XqSNdoeTBOSj06IZkOlex6anWd(haspKey, 0, licenseBody, licenseTime.ToFileTimeUtc());
				}
				else
				{
					LicenseDongle.EncryptWithDevice(guardantHandle, default(GrdAlgNum), licenseBody, GrdAM.CFB | GrdAM.Decrypt, BitConverter.GetBytes(licenseTime.ToFileTimeUtc()));
				}
				if (LicenseLogger != null)
				{
					LicenseLogger.LogInfo(Module.u<string>(502898847u) + MD5Helper.MD5Hash(licenseBody));
				}

				// checkValue falls back to 61 − licenseValue when checkIndex is out of range.
				int[] values = DecodeLicenseValues(licenseBody, DateTimeHasher.GetTicksHash(licenseTime));
				int valueIndex;
				int checkIndex;
				int saltIndex;
				GetLicenseIndexes(licenseTime, out valueIndex, out checkIndex, out saltIndex);
				int licenseValue = GetLicenseValue(values, valueIndex, LicenseValueCount);
				int checkValue = GetLicenseValue(values, checkIndex, LicenseValueCount - licenseValue);
				int saltValue = values[saltIndex];

				// Example: 4 licensed items, salt 7 and value 7 give freeItems 4 and
				// _licenseTimeIndex 0; in general the index equals licenseValue − saltValue.
				int freeItems = licensedItemCount;
				freeItems += saltValue;
				freeItems -= licenseValue;
				ServerContext._K2aUyG7KOjzjICBm7VGk5ldwGfg(freeItems);
				_licenseTimeIndex = -freeItems + licensedItemCount;
				TimeSpan timeOffset = ServerTimeParts._rOfo06aACiD8ZAhiFmB8SRZd9GR()[_licenseTimeIndex] - ServerTimeParts._hTra3kwx34R1mexl6XB2gIJZjUB()[_licenseTimeIndex];

				if (LicenseLogger != null)
				{
					string checkInfo = Module.v<string>(334525059u);
					checkInfo += string.Format(Module.r<string>(3903868191u), _lastLicenseCheckTime);
					checkInfo += string.Format(Module.t<string>(3702728136u), licenseTime);
					checkInfo += string.Format(Module.s<string>(1401450847u), valueIndex, checkIndex, saltIndex);
					checkInfo += string.Format(Module.t<string>(503778317u), licenseValue, checkValue, saltValue);
					checkInfo += string.Format(Module.s<string>(2143302446u), licensedItemCount);
					checkInfo += string.Format(Module.r<string>(797735409u), freeItems);
					checkInfo += string.Format(Module.v<string>(2234111720u), _licenseTimeIndex);
					checkInfo += string.Format(Module.u<string>(2493293362u), timeOffset);
					LicenseLogger.LogInfo(checkInfo);
					LicenseLogger.LogInfo(Module.s<string>(1833309110u));
				}

				// Only channels known to the config reader are fetched with timeOffset and
				// attached; unknown ones are logged.
				foreach (ChannelEventSubscription subscription in newSubscriptions)
				{
					if (_channelsConfigReader.IsChannelExist(subscription.ChannelId))
					{
						RealTimeCameraChannel channel = ServerContext.GetServerRealTimeCameraChannel(subscription.ChannelId, timeOffset);
						if (channel != null)
						{
							channel.AttachEventQueue(_queueId, EventQueue, null, subscription.ChannelEventTypes);
						}
					}
					else
					{
						ChannelLogger.LogInfo(string.Format(Module.r<string>(3055307717u), subscription));
					}
				}

				// Re-encodes under the current time: random non-negative fill, the three values at
				// the new time's indexes, XOR with its hash, 61 ints written as 244 bytes, then
				// encryption with the same device.
				_lastLicenseCheckTime = DateTime.Now.ToUniversalTime();
				licenseTime = DateTime.Now.ToUniversalTime();
				GetLicenseIndexes(licenseTime, out valueIndex, out checkIndex, out saltIndex);
				FillWithRandomValues(values);
				values[valueIndex] = licenseValue;
				values[checkIndex] = checkValue;
				values[saltIndex] = saltValue;
				int timeHash = DateTimeHasher.GetTicksHash(licenseTime);
				for (int i = 0; i < values.Length; i++)
				{
					values[i] ^= timeHash;
				}
				using (BinaryWriter writer = new BinaryWriter(new MemoryStream()))
				{
					for (int i = 0; i < values.Length; i++)
					{
						writer.Write(values[i]);
					}
					licenseBody = ((MemoryStream)writer.BaseStream).ToArray();
				}

				if (LicenseLogger != null)
				{
					LicenseLogger.LogInfo(Module.r<string>(2370817920u) + MD5Helper.MD5Hash(licenseBody));
				}
				if (LicenseChecker._a3T5TnVq1Ojp42D42ci6YlOA0sp())
				{
					HaspDongle.TryEncrypt(haspKey, 0, licenseBody, licenseTime.ToFileTimeUtc());
				}
				else
				{
					LicenseDongle.EncryptWithDevice(guardantHandle, default(GrdAlgNum), licenseBody, GrdAM.CFB | GrdAM.Encrypt, BitConverter.GetBytes(licenseTime.ToFileTimeUtc()));
				}
				if (LicenseLogger != null)
				{
					LicenseLogger.LogInfo(Module.u<string>(502898847u) + MD5Helper.MD5Hash(licenseBody));
				}

				byte[] newFileData;
				// This stream wraps fileData itself and cannot grow, so the write at dataOffset
				// changes that array and must fit inside it; ToArray returns the whole updated
				// file.
				using (MemoryStream stream = new MemoryStream(fileData))
				{
					stream.Seek(dataOffset, SeekOrigin.Begin);
					using (BinaryWriter writer = new BinaryWriter(stream))
					{
						writer.Write(licenseTime.ToFileTimeUtc());
						stream.Write(licenseBody, 0, licenseBody.Length);
					}
					newFileData = stream.ToArray();
				}
				// A failed save throws, which the catch below handles.
				if (!FileStore._Vxznu1wDYwM8pUZUnhbMXuWI3rh(Path.Combine(PathProvider._qAeQLkfuJukZNkwZJxTlfbr5TXH(), fileName), newFileData))
				{
					throw new Exception(Module.r<string>(3679749154u));
				}
				if (LicenseLogger != null)
				{
					LicenseLogger.LogInfo(Module.r<string>(453519652u) + MD5Helper.MD5Hash(newFileData));

					string summary = Module.s<string>(1767045628u);
					summary += Module.v<string>(1176313158u);
					summary += string.Format(Module.u<string>(4286347093u), licenseTime);
					summary += string.Format(Module.s<string>(2442633745u), valueIndex, checkIndex, saltIndex);
					summary += string.Format(Module.r<string>(2671059720u), values.Average());
					summary += string.Format(Module.s<string>(4013924499u), licenseValue, checkValue, saltValue);
					LicenseLogger.LogInfo(summary);
				}
				return true;
			}
			catch (Exception ex)
			{
				// Without DateTimeHasher.FirstFlag the original exception propagates. With it,
				// messages of at least 10 characters are logged, and a new message-less Exception
				// is thrown instead.
				if (!DateTimeHasher.FirstFlag)
				{
					throw;
				}
				string message = "";
				if (ex.Message.Length >= 10)
				{
					message = ex.Message;
				}
				ErrorLogger._Pr9dHbkPTBMHTenNgPCT5lWte3aA(message);
				throw new Exception();
			}
			finally
			{
				// Runs after every path inside the try, including the false returns and throws.
				ServerContext._XrBbZORRAUowtlXjklT2beUDmeV();
			}
		}
	}

	/// <summary>
	/// Logs every registered processor's address, id and description, duplicates and external ones
	/// included, but limits only on distinct non-external addresses. More than MaxClients raises
	/// one ClientLimitExceededEvent. The return value is null on every path.
	/// </summary>
	public Exception CheckClientLimit(InfoChannelRequest request)
	{
		var clients = ClientRegistry._5aUU91YfXiPza3fnkanPIF0DDkQ();
		int registeredCount = clients.Count;
		int clientCount = 0;
		List<string> clientAddresses = new List<string>();
		StringBuilder clientsDescription = new StringBuilder();
		foreach (var client in clients.Values)
		{
			InfoChannelRequestProcessor processor = client._ca7AvgeYu5ebybBHmJHXyQiwKlQ() as InfoChannelRequestProcessor;
			if (processor == null)
			{
				continue;
			}
			string clientAddress = processor.ClientData._fVLaMdbfRkPHExmnDmawonF2NOGb;
			int clientId = processor.ClientData._8n3pzoJfG7vClhduYZ5mc7XDU3;
			int clientDescription = processor.ClientData._jTjWUS6pAxcJDiKEaRojJyJO2vi;
			clientsDescription.AppendFormat(Module.r<string>(2206747243u), clientAddress, clientId, clientDescription);
			bool externalClient = processor._externalClient;
			if (clientAddresses.Contains(clientAddress) | externalClient)
			{
				continue;
			}
			clientAddresses.Add(clientAddress);
			clientCount++;
		}
		ClientsLog._CILzBftgoR7X1SAHkjAI4e3w16j(Module.u<string>(4239252802u), string.Format(Module.t<string>(3207567286u), _clientInfo, clientsDescription, registeredCount), false);
		if (!_clientLimitExceeded && clientCount > ServerContext.LicenseParameters.MaxClients)
		{
			_clientLimitExceeded = true;
			CoreEvent coreEvent = CoreEvent.CreateSystemEvent(new ClientLimitExceededEvent(ServerContext.LicenseParameters.MaxClients), InitiatorFactory.GetInitiator(SystemInitiatorTypes.System));
			EventQueue.Enqueue(coreEvent);
		}
		return null;
	}

	/// <summary>
	/// Reads 61 little-endian Int32 values and XORs each with timeHash; data shorter than 244 bytes
	/// makes ReadInt32 throw EndOfStreamException.
	/// </summary>
	private static int[] DecodeLicenseValues(byte[] data, int timeHash)
	{
		int[] values = new int[LicenseValueCount];
		using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
		{
			for (int i = 0; i < values.Length; i++)
			{
				values[i] = reader.ReadInt32() ^ timeHash;
			}
		}
		return values;
	}

	/// <summary>
	/// Example: minute 12, second 10 gives valueIndex 12 XOR 10 = 6, checkIndex 12 and saltIndex
	/// 10. Minute 5, second 0 makes checkIndex collide with valueIndex 5 and move to 6. valueIndex
	/// ranges 0–63; minute 32, second 31 gives 63. checkIndex and saltIndex stay within 0–60.
	/// </summary>
	private static void GetLicenseIndexes(DateTime time, out int valueIndex, out int checkIndex, out int saltIndex)
	{
		valueIndex = time.Minute ^ time.Second;
		checkIndex = time.Minute;
		if (checkIndex == valueIndex)
		{
			checkIndex++;
		}
		saltIndex = time.Second;
		while (saltIndex == valueIndex || saltIndex == checkIndex)
		{
			saltIndex++;
		}
	}

	/// <summary>
	/// Returns fallback for any index outside the array, such as 63 with 61 values.
	/// </summary>
	private static int GetLicenseValue(int[] values, int index, int fallback)
	{
		if (index >= 0 && index < values.Length)
		{
			return values[index];
		}
		return fallback;
	}

	/// <summary>
	/// Masking with int.MaxValue clears the sign bit, so every filler value is zero or positive.
	/// </summary>
	private static void FillWithRandomValues(int[] values)
	{
		using (RandomNumberGenerator random = RandomNumberGenerator.Create())
		{
			byte[] buffer = new byte[4];
			for (int i = 0; i < values.Length; i++)
			{
				random.GetBytes(buffer);
				values[i] = BitConverter.ToInt32(buffer, 0) & int.MaxValue;
			}
		}
	}

	/// <summary>
	/// SubscriptionId is the queue id of the session that owns the entry. LastSeenUtc is default
	/// while that session is open and holds its Close time afterwards.
	/// </summary>
	private class ClientState
	{
		public Guid SubscriptionId { get; set; }

		public DateTime LastSeenUtc { get; set; }
	}
}
