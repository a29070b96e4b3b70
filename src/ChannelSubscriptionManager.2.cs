/*
 * Manages one client's subscriptions. It delivers system events into a per-client queue, filtering
 * them against a subscription set. A static dictionary keyed by request id, shared by all
 * instances, tracks client sessions. Shutdown, which runs under the instance lock, detaches this
 * queue from every subscribed camera channel, unsubscribes from system events and marks the
 * manager shut down. EnforceClientLimit counts the distinct non-external logins among the active
 * processors. Once that count exceeds the licensed maximum, it enqueues a limit-exceeded system
 * event.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Gardalor;
using Gardalor.ClientServer;
using Gardalor.Config;
using Gardalor.RealTimeFrameProviding;

internal class ChannelSubscriptionManager
{
	internal readonly InfoChannelEventQueue eventQueue;
	int _lastCheckTickCount;
	const int DefaultCheckInterval = 5000;
	const int FastReservationCheckInterval = 1000;
	int _timeZoneIndex;
	long _licenseCheckTickCount;
	const long LicenseCheckTimeout = 10000;
	public Boolean IsExternalClient;
	readonly String _clientDescription;
	static readonly MailSender _clientsReportSender;
	public InfoChannelRequest Request;
	readonly IChannelsConfigReader _channelsConfigReader;
	readonly RequestLogger _logger;
	readonly ManualResetEvent _mre;
	Guid _requestId;
	static readonly Object LicenseLock;
	static readonly IMcLogger DebugLogger;
	static readonly IMcLogger Logger;
	static DateTime _lastLicenseTimeUtc;
	bool _clientLimitExceeded;
	static readonly Dictionary<Guid, ClientSession> Sessions;
	bool _isShutdown;
	Guid _queueId = Guid.Empty;
	List<ChannelEventSubscription> _actualChannelSubscriptions = new List<ChannelEventSubscription>();
	SelectedItems<Guid> _subscribedSystemEvents = SelectedItems<Guid>.CreateNothing();
	/// <summary>
	/// Stays at 5000 ms unless the constructor finds that the local server uses fast reservation,
	/// in which case it becomes 1000 ms.
	/// </summary>
	readonly int _checkInterval = DefaultCheckInterval;
	volatile int _lastRequestHandleStartTime = System.Environment.TickCount;
	bool _isProcessing = true;
	readonly DateTime _createdUtc = DateTime.UtcNow;
	readonly MailSender _aliveNotifier = new MailSender("InfoChannelRequestAlive", 120000, true);
	Guid _lastProcessedRequestId = Guid.Empty;
	readonly Guid _systemEventsSubscribeToken = Guid.NewGuid();

	static ChannelSubscriptionManager()
	{
		_clientsReportSender = new MailSender("InfoChannelRequestClients", 10000, false);
		LicenseLock = new Object();
		Sessions = new Dictionary<Guid, ClientSession>();
		_lastLicenseTimeUtc = DateTime.MinValue;
		Logger = ErrorLogger.GetLogger("InfoChannelRequestProcessor");
		// The debug logger is created only when this flag is set; otherwise it stays null.
		if (DateTimeHasher.FirstFlag)
			DebugLogger = ErrorLogger.GetLogger("InfoChannelRequestProcessorDebug");
	}

	public ChannelSubscriptionManager(IChannelsConfigReader channelsConfigReader, IMultiServerConfigReader multiServerConfigReader, ClientInfo clientData, RequestLogger rpLogger)
	{
		_channelsConfigReader = channelsConfigReader;
		_logger = rpLogger;
		if (clientData != null)
		{
			_clientDescription = String.Format("{0} {1} {2}", clientData.ClientIdentity, clientData.SessionId, clientData.ClientCount);
		}
		eventQueue = new InfoChannelEventQueue(500);
		_mre = new ManualResetEvent(false);
		var serverConfig = multiServerConfigReader.FindServer(ServerProvider.GetLocalServerId());
		// A missing server entry or an unset flag both keep the default interval.
		if (serverConfig?.UseFastReservation ?? false)
			_checkInterval = FastReservationCheckInterval;
	}

	private void SendSystemEvent(Object sender, NewChannelEventEventArgs e)
	{
		SelectedItems<Guid> curSubscribedEvents;
		// The reference is read under the lock, and the check and enqueue run outside it, so the
		// lock is not held while enqueueing.
		lock (this)
		{
			curSubscribedEvents = _subscribedSystemEvents;
		}
		// A set with All accepts every system event; otherwise the raw event's type GUID must be
		// in the selected items.
		if (curSubscribedEvents.All ||
			curSubscribedEvents.Items.Contains(e.ChEvent.RawEvent.GetType().GUID))
		{
			eventQueue.Enqueue(e.ChEvent);
		}
	}

	public void Shutdown()
	{
		lock (this)
		{
			var sessions = Sessions;
			// The shared session table has its own lock, nested inside the instance lock. Activity
			// is refreshed only if the session for this request id still has this manager's queue
			// id.
			lock (sessions)
			{
				if (Sessions.ContainsKey(_requestId) && Sessions[_requestId].QueueId == _queueId)
					Sessions[_requestId].LastActivityUtc = DateTime.UtcNow;
			}

			foreach (var channelEventSubscription in _actualChannelSubscriptions)
			{
				var channel = ServerProvider.GetServerRealTimeCameraChannel(channelEventSubscription.ChannelId);
				if (channel != null)
					channel.DetachEventQueue(_queueId);
			}
			// The list is replaced with an empty one so a later Shutdown finds nothing left to
			// detach.
			_actualChannelSubscriptions = new List<ChannelEventSubscription>();
			ServerProvider.ServerRealTimeSystemEventsChannel.UnsubscribeEvents(_systemEventsSubscribeToken);
			_isShutdown = true;
		}
	}

	public Exception EnforceClientLimit(InfoChannelRequest request)
	{
		var sessionTokens = SessionRegistry.GetProcessors();
		var clientCount = sessionTokens.Count;
		int startedClientCount = 0;
		var usedLogins = new List<String>();
		var sb = new StringBuilder();
		foreach (ProcessorEntry entry in sessionTokens.Values)
		{
			var executor = entry.GetProcessor() as InfoChannelRequestProcessor;
			if (executor == null)
				continue;
			var clientIdentity = executor.ClientData.ClientIdentity;
			var sessionID = executor.ClientData.SessionId;
			var clientCountTmp = executor.ClientData.ClientCount;
			sb.AppendFormat("clientIdentity{0} sessionID{1} clientCountTmp{2} \t\n", clientIdentity, sessionID, clientCountTmp);
			var externalClient = executor._externalClient;
			// Duplicate logins and external clients are not counted. For example, logins A, A and
			// B, with B external, give a count of 1.
			if (usedLogins.Contains(clientIdentity) | externalClient)
				continue;
			usedLogins.Add(clientIdentity);
			startedClientCount++;
		}
		_clientsReportSender.Notify("InfoChannelRequest", String.Format("#CSE ProcessCurentTokenRequest Request:{0}, ClientsData:{1}, Hashcode:{2}", _clientDescription, sb, clientCount), false);

		// A count equal to MaxClients is allowed. Once set, the flag is never cleared here, so
		// every later call enqueues the event again.
		if (startedClientCount > ServerProvider.LicenseParameters.MaxClients)
		{
			_clientLimitExceeded = true;
		}
		if (_clientLimitExceeded)
		{
			var limitEvent = CoreEvent.CreateSystemEvent(new ClientLimitExceededEvent(ServerProvider.LicenseParameters.MaxClients), InitiatorProvider.GetInitiator(SystemInitiatorTypes.RtspServer));
			eventQueue.Enqueue(limitEvent);
		}
		// The method always returns null; the result is reported only through the queued event.
		return null;
	}

	/// <summary>
	/// Holds a session's queue id and the time of its last recorded activity.
	/// </summary>
	private class ClientSession
	{
		public Guid QueueId { get; set; }
		public DateTime LastActivityUtc { get; set; }
	}
}
