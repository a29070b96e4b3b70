/*
 * Runs one client's info-channel session and routes events into that session's EventQueue. Channel
 * events reach the queue through AttachEventQueue on real-time camera channels. System events are
 * filtered in SendSystemEvent. MonitorChannels adds keep-alive or client-limit events on a timer.
 * ProcessInfoRequest must finish first: it computes a client allowance from a time-keyed table,
 * may reuse an earlier session id from the static ActivityRecords, subscribes to system events and
 * then sets _readyEvent. UpdateSubscriptions waits on that event, and the first call that finds no
 * session id reads, decrypts, checks and rewrites a stored block under _licenseSync before
 * attaching channels. CleanupSubscriptions detaches everything and closes the session.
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

/// <summary>
/// Where both locks are held, the instance lock is taken before the static ActivityRecords lock;
/// the instance lock guards _actualChannelSubscriptions, _subscribedSystemEvents and _closed.
/// </summary>
internal class InfoChannelSession
{
	/// <summary>
	/// Created with capacity argument 500 and fed from three sources: attached camera channels,
	/// SendSystemEvent and MonitorChannels.
	/// </summary>
	internal readonly InfoChannelEventQueue EventQueue;

	/// <summary>
	/// Reset in ProcessInfoRequest and passed by reference to the timeout checker that gates the
	/// periodic block of MonitorChannels.
	/// </summary>
	private int _lastMonitorTick;

	private const int DefaultMonitorIntervalMs = 5000;

	private const int FastMonitorIntervalMs = 1000;

	/// <summary>
	/// Set only on the licensed first subscription, to mixedValue minus minuteValue times
	/// secondValue; it indexes the two curve tables.
	/// </summary>
	private int _channelLimit;

	/// <summary>
	/// Tick count taken when ProcessInfoRequest starts its allowance check; MonitorChannels throws
	/// if _licensePending is still true 10000 ms after it.
	/// </summary>
	private long _licenseCheckTick;

	private const long LicenseCheckTimeoutMs = 10000L;

	public bool IsExternalClient;

	/// <summary>
	/// Stays null when the constructor receives no client data.
	/// </summary>
	private readonly string _clientDescription;

	private static readonly ActivityReporter _clientReportReporter;

	public InfoChannelRequest CurrentRequest;

	private readonly IChannelsConfigReader _channelsConfigReader;

	private readonly RequestLogger _requestLogger;

	/// <summary>
	/// Manual-reset and set only at the end of ProcessInfoRequest, so every later
	/// UpdateSubscriptions call passes its wait at once.
	/// </summary>
	private readonly ManualResetEvent _readyEvent;

	/// <summary>
	/// Key into ActivityRecords; the same request id across sessions lets a later session take over
	/// the earlier record.
	/// </summary>
	private Guid _requestId;

	/// <summary>
	/// Static, so only one session at a time reads and rewrites the stored block and updates
	/// _lastLicenseWriteTime.
	/// </summary>
	private static readonly object _licenseSync;

	/// <summary>
	/// Null unless DateTimeHashing.IsEnabled at type initialisation; every use checks for null.
	/// </summary>
	private static readonly IMcLogger _licenseLog;

	private static readonly IMcLogger _log;

	/// <summary>
	/// UTC time of the last rewrite by any session, MinValue until the first one; a stored block
	/// time more than 30000 ms away from it stops the attach.
	/// </summary>
	private static DateTime _lastLicenseWriteTime;

	/// <summary>
	/// Never cleared here; once set, each MonitorChannels call sends ClientLimitExceededEvent and
	/// detaches all current channels.
	/// </summary>
	private bool _clientLimitExceeded;

	/// <summary>
	/// Static map from request id to record; a record whose LastActivity is default belongs to a
	/// live session, and a stamped one expires after one minute.
	/// </summary>
	private static readonly Dictionary<Guid, ActivityRecord> ActivityRecords;

	private bool _closed;

	/// <summary>
	/// Empty until a session id is assigned, and Empty is what sends UpdateSubscriptions down the
	/// licensed first-subscription path; it is also the key used to attach and detach this queue on
	/// channels.
	/// </summary>
	private Guid _sessionId = Guid.Empty;

	/// <summary>
	/// Replaced by a new list rather than changed in place, so a reference read under the lock
	/// stays stable.
	/// </summary>
	private List<ChannelEventSubscription> _actualChannelSubscriptions = new List<ChannelEventSubscription>();

	/// <summary>
	/// Starts as nothing, so system events are dropped until the first UpdateSubscriptions call.
	/// </summary>
	private SelectedItems<Guid> _subscribedSystemEvents = SelectedItems<Guid>.CreateNothing();

	/// <summary>
	/// 5000 ms unless the constructor finds UseFastReservation on this server, then 1000 ms.
	/// </summary>
	private readonly int _monitorIntervalMs = DefaultMonitorIntervalMs;

	/// <summary>
	/// Volatile because request and subscribe calls write it while MonitorChannels compares it with
	/// a 120000 ms limit.
	/// </summary>
	private volatile int _lastActivityTick = Environment.TickCount;

	/// <summary>
	/// Cleared only when the slot lookup in ProcessInfoRequest succeeds.
	/// </summary>
	private bool _licensePending = true;

	private readonly DateTime _createdAt = DateTime.UtcNow;

	private readonly ActivityReporter _disconnectReporter = new ActivityReporter(Module.s<string>(917341341u), 120000, true);

	private Guid _lastSubscribeRequestId = Guid.Empty;

	/// <summary>
	/// One id per session, so the subscription made in ProcessInfoRequest and the unsubscribe in
	/// CleanupSubscriptions refer to the same entry.
	/// </summary>
	private readonly Guid _systemEventsSubscriberId = Guid.NewGuid();

	/// <summary>
	/// CleanupSubscriptions stamps LastActivity with the current UTC time, which starts the
	/// one-minute expiry checked in ProcessInfoRequest.
	/// </summary>
	private class ActivityRecord
	{
		private Guid _subscriptionId;

		private DateTime _lastActivity;

		public Guid SubscriptionId
		{
			get
			{
				return this._subscriptionId;
			}
			set
			{
				this._subscriptionId = value;
			}
		}

		public DateTime LastActivity
		{
			get
			{
				return this._lastActivity;
			}
			set
			{
				this._lastActivity = value;
			}
		}
	}

	/// <summary>
	/// Predicate holder comparing only ChannelId, so a subscription with the same channel but other
	/// event types still counts as a match.
	/// </summary>
	private sealed class SubscriptionMatch
	{
		public ChannelEventSubscription newSubscription;
		internal bool MatchesNewChannel(ChannelEventSubscription @params)
		{
			return @params.ChannelId == this.newSubscription.ChannelId;
		}
	}

	private sealed class ActiveSubscriptionMatch
	{
		public ChannelEventSubscription activeSubscription;
		internal bool MatchesActiveChannel(ChannelEventSubscription @params)
		{
			return @params.ChannelId == this.activeSubscription.ChannelId;
		}
	}

	private sealed class TempSubscriptionMatch
	{
		public ChannelEventSubscription tmp;
		internal bool MatchesTempChannel(ChannelEventSubscription @params)
		{
			return @params.ChannelId == this.tmp.ChannelId;
		}
	}

	/// <summary>
	/// Shared by SubscriptionCursor so its predicate sees the list as it is rearranged.
	/// </summary>
	private sealed class SubscriptionListHolder
	{
		public List<ChannelEventSubscription> newList;
	}

	/// <summary>
	/// Its predicate compares the element currently at Index, which changes as the reorder loop
	/// writes into the list.
	/// </summary>
	private sealed class SubscriptionCursor
	{
		public int Index;

		public InfoChannelSession.SubscriptionListHolder holder;
		internal bool MatchesCursorChannel(ChannelEventSubscription @params)
		{
			return @params.ChannelId == this.holder.newList[this.Index].ChannelId;
		}
	}

	static InfoChannelSession()
	{
		_clientReportReporter = new ActivityReporter(Module.v<string>(3567308027u), 10000, false);
		_licenseSync = new object();
		ActivityRecords = new Dictionary<Guid, ActivityRecord>();
		if (DateTimeHashing.IsEnabled)
		{
			_licenseLog = ErrorLogger._2ycJ23dRhqJJ9vympmlnWIHgqFH(Module.r<string>(446923744u));
		}
		_lastLicenseWriteTime = DateTime.MinValue;
		_log = ErrorLogger._2ycJ23dRhqJJ9vympmlnWIHgqFH(Module.v<string>(66155711u));
	}

	/// <summary>
	/// _monitorIntervalMs is readonly, so the fast interval can be chosen only here; a server that
	/// FindServer doesn't find keeps the default.
	/// </summary>
	public InfoChannelSession(IChannelsConfigReader channelsConfigReader, IMultiServerConfigReader multiServerConfigReader, ClientDataInfo clientData, RequestLogger rpLogger)
	{
		this._channelsConfigReader = channelsConfigReader;
		this._requestLogger = rpLogger;
		if (clientData != null)
		{
			this._clientDescription = string.Format(Module.s<string>(2251835447u), clientData._ODkjsNzfIUiAb8DMrEKhDaRwyuAA, clientData._SuYEO3iD2xs2TiJ1uojGBnodkwE, clientData._ID3pin4ECEM0JimsliEfFrkImZc);
		}
		this.EventQueue = new InfoChannelEventQueue(500);
		this._readyEvent = new ManualResetEvent(false);
		if (multiServerConfigReader.FindServer(ServerHost._dM1ZMtyp4yf83bdBt2CHRuHsrCA())?.UseFastReservation ?? false)
		{
			this._monitorIntervalMs = FastMonitorIntervalMs;
		}
	}

	/// <summary>
	/// Copies the filter reference under the lock and tests it outside; an event passes when All is
	/// set or its raw event type's GUID is in Items.
	/// </summary>
	private void SendSystemEvent(object sender, NewChannelEventEventArgs e)
	{
		SelectedItems<Guid> subscribedEvents;
		lock (this)
		{
			subscribedEvents = this._subscribedSystemEvents;
		}
		bool flag = subscribedEvents.All || subscribedEvents.Items.Contains(e.ChEvent.RawEvent.GetType().GUID);
		if (flag)
		{
			this.EventQueue.Enqueue(e.ChEvent);
		}
	}

	public void ProcessInfoRequest(InfoChannelRequest request)
	{
		this.CurrentRequest = request;
		this.IsExternalClient = this.CurrentRequest.ExternalClient;
		this._lastMonitorTick = Environment.TickCount;
		this._requestId = request.Id;
		// Under the ServerSettings lock, copies each 252-byte record into a 312-byte stride
		// starting at offset 84. For example, record 1 comes from offset 252 and goes to 24+312+60
		// = 396. The array is then written out and the source cleared with null.
		if (_B7GZ4dk8BLh3slRabl4s06yVg9d._RPn4VIWQczZCwdddDGDRRqr81VI())
		{
			lock (ServerHost.ServerSettings)
			{
				if (ServerHost._xanIHfJbkX1ZbTzqjKiTKrJCtTq() != null)
				{
					byte[] array = _B7GZ4dk8BLh3slRabl4s06yVg9d._rN5eaSbjecY18ymAHVYLBqaE1JzA();
					for (int i = 0;
						i < _B7GZ4dk8BLh3slRabl4s06yVg9d._AMOjlhV30HiBANEyEsCMDScYrKk();
						i++)
					{
						Buffer.BlockCopy(
							ServerHost._xanIHfJbkX1ZbTzqjKiTKrJCtTq(), i * 252,
							array, 24 + i * 312 + 60, 252);
					}
					_Io1ycucor8pU3wQMMVnMprKGJRb._2TDNwzze9RdHdEnrDSRHbcowyON(
						AppPaths._00wcn0U5BMjJnw0sMWyFH563vrN(),
						array);
				}
				ServerHost._c0bwyaACch88NqSwHoOVXyLGvIC(null);
			}
		}
		// Indexed by spare below; an index outside 0..499 throws, which leaves _licensePending
		// true.
		int[] slots = new int[500];
		this._licenseCheckTick = Environment.TickCount;
		DateTime licenseTime = InfoChannelRequestProcessor.K2CLdt;
		int[] table = new int[61];
		// Reads 61 ints, each XORed with a key derived from the stored time.
		using (BinaryReader reader = new BinaryReader(new MemoryStream(InfoChannelRequestProcessor.K2CScb)))
		{
			int key = DateTimeHashing._a2TfUkAWlrdaenDl1c6JuysV8xN(licenseTime);
			for (int i = 0; i < table.Length; i++)
			{
				table[i] = reader.ReadInt32() ^ key;
			}
		}
		int hour = licenseTime.Hour;
		int minute = licenseTime.Minute;
		int second = licenseTime.Second;
		// Shifts minute and second until hour, minute and second differ. For example, 10:10:10
		// gives minute 11, and second moves to 11, then 12. Minute stays at most 59 and second at
		// most 60, so both index the 61-entry table; their XOR can exceed 60, which is why mix is
		// range-checked.
		if (minute == hour)
		{
			minute++;
		}
		while (second == minute || second == hour)
		{
			second++;
		}
		int mix = minute ^ second;
		int mixedValue = 61;
		if (mix >= 0 && mix < 61)
		{
			mixedValue = table[mix];
		}
		int minuteValue = (minute >= 0 && minute < 61) ? table[minute] : 61 - mixedValue;
		int product = 0;
		// Repeated addition, so product = minuteValue × table[second], and it stays 0 when
		// minuteValue is zero or negative.
		for (int i = 0; i < minuteValue; i++)
		{
			product += table[second];
		}
		int clientLimit = mixedValue - product;
		List<string> hosts = new List<string>();
		int clientCount = 0;
		// Counts distinct host names among connected info-channel processors; external clients and
		// repeated hosts are not counted.
		foreach (ClientEntry entry in _Ey9xbVeboXiARAMe4bueMU8hF8d._qU8yB2CDnRqPKSKINTEnJAGgv7c().Values)
		{
			InfoChannelRequestProcessor processor = entry._3wzVn5cZBfZiVqnHXzrcCVWcwYaA() as InfoChannelRequestProcessor;
			if (processor != null)
			{
				string host = processor.ClientData._ODkjsNzfIUiAb8DMrEKhDaRwyuAA;
				bool external = processor._externalClient;
				if (!(hosts.Contains(host) | external))
				{
					hosts.Add(host);
					clientCount++;
				}
			}
		}
		// spare ends as clientLimit minus clientCount. For example, a limit of 5 with 2 hosts
		// gives 3; a limit of 0 or less leaves it at -clientCount.
		int spare = -clientCount;
		for (int i = 0; i < clientLimit; i++)
		{
			spare++;
		}
		try
		{
			// Throws for a negative or too-large spare; the exception is only reported, so
			// _licensePending stays true and MonitorChannels throws after 10 s.
			int marker = slots[spare];
			this._licensePending = false;
		}
		catch (Exception ex)
		{
			ErrorReporter._72hJeZrAErXJD2JfiiIxYtd5QRb(this._requestLogger, ex, "");
		}
		this._lastActivityTick = Environment.TickCount;
		// Drops records stamped more than a minute ago. If this request id still has a record, the
		// session gets a new id now and marks the record live, so UpdateSubscriptions skips the
		// licensed path.
		lock (ActivityRecords)
		{
			List<Guid> staleKeys = new List<Guid>();
			foreach (Guid guid in ActivityRecords.Keys)
			{
				if (ActivityRecords[guid].LastActivity != default(DateTime) && (DateTime.UtcNow - ActivityRecords[guid].LastActivity).TotalMinutes > 1.0)
				{
					staleKeys.Add(guid);
				}
			}
			foreach (Guid key in staleKeys)
			{
				ActivityRecords.Remove(key);
			}
			if (ActivityRecords.ContainsKey(this._requestId))
			{
				this._sessionId = Guid.NewGuid();
				ActivityRecords[this._requestId].SubscriptionId = this._sessionId;
				ActivityRecords[this._requestId].LastActivity = default(DateTime);
			}
		}
		// Subscribes to all system events; the per-client filter is applied in SendSystemEvent.
		ServerHost.ServerRealTimeSystemEventsChannel.SubscribeEvents(this._systemEventsSubscriberId, new SystemEventsSubscriber(SelectedItems<Guid>.CreateAll(), new NewChannelEventEventHandler(this.SendSystemEvent)));
		this._readyEvent.Set();
	}

	public void MonitorChannels(InfoChannelRequest request)
	{
		// The body runs only when the checker reports that the interval has passed since
		// _lastMonitorTick.
		if (TimeoutChecker._rSmhrt0Ybdz8RWuti1lqwQq7PaB(ref this._lastMonitorTick, (double)this._monitorIntervalMs))
		{
			int subscriptionCount;
			lock (this)
			{
				subscriptionCount = this._actualChannelSubscriptions.Count;
			}
			if (this._licensePending && Environment.TickCount - this._licenseCheckTick > LicenseCheckTimeoutMs)
			{
				throw new Exception(Module.u<string>(2316337673u));
			}
			// 120000 ms without a request or subscribe call is handled the same as exceeding the
			// client limit.
			if (Environment.TickCount - this._lastActivityTick > 120000)
			{
				this._disconnectReporter._2B6Qs3fP4glvcOkDZBunT0eO01P(Module.v<string>(839054681u), string.Format(Module.s<string>(792087316u), this._clientDescription, subscriptionCount, (DateTime.UtcNow - this._createdAt).TotalHours), true);
				this._clientLimitExceeded = true;
			}
			else
			{
				this._disconnectReporter._2B6Qs3fP4glvcOkDZBunT0eO01P(Module.r<string>(4013597403u), string.Format(Module.r<string>(3529655199u), this._clientDescription, subscriptionCount, (DateTime.UtcNow - this._createdAt).TotalHours), false);
			}
			RawEvent rawEvent = new KeepAliveEvent();
			if (this._clientLimitExceeded)
			{
				rawEvent = new ClientLimitExceededEvent(ServerHost.LicenseParameters.MaxClients);
			}
			CoreEvent coreEvent = CoreEvent.CreateSystemEvent(rawEvent, InitiatorProvider.GetInitiator((SystemInitiatorTypes)0), (EventCategories)0);
			this.EventQueue.Enqueue(coreEvent);
		}
		// Runs on every call, not only when the interval passes; the subscription list is kept, so
		// the same channels are detached again each time.
		if (this._clientLimitExceeded)
		{
			lock (this)
			{
				foreach (ChannelEventSubscription channelEventSubscription in this._actualChannelSubscriptions)
				{
					RealTimeCameraChannel serverRealTimeCameraChannel = ServerHost.GetServerRealTimeCameraChannel(channelEventSubscription.ChannelId);
					if (serverRealTimeCameraChannel != null)
					{
						serverRealTimeCameraChannel.DetachEventQueue(this._sessionId);
					}
				}
			}
		}
	}

	public void CleanupSubscriptions()
	{
		lock (this)
		{
			lock (ActivityRecords)
			{
				// Stamps the record only if it still holds this session's id; if a later session
				// has taken it over, that session's record is left live.
				if (ActivityRecords.ContainsKey(this._requestId))
				{
					if (ActivityRecords[this._requestId].SubscriptionId == this._sessionId)
					{
						ActivityRecords[this._requestId].LastActivity = DateTime.UtcNow;
					}
				}
			}
			foreach (ChannelEventSubscription channelEventSubscription in this._actualChannelSubscriptions)
			{
				RealTimeCameraChannel serverRealTimeCameraChannel = ServerHost.GetServerRealTimeCameraChannel(channelEventSubscription.ChannelId);
				if (serverRealTimeCameraChannel != null)
				{
					serverRealTimeCameraChannel.DetachEventQueue(this._sessionId);
				}
			}
			// Setting _closed inside the same lock means no UpdateSubscriptions call can attach
			// channels after this point.
			this._actualChannelSubscriptions = new List<ChannelEventSubscription>();
			ServerHost.ServerRealTimeSystemEventsChannel.UnsubscribeEvents(this._systemEventsSubscriberId);
			this._closed = true;
		}
	}

	public void UpdateSubscriptions(SubscribeEventsRequest request)
	{
		lock (this)
		{
			if (this._closed)
			{
				return;
			}
			List<ChannelEventSubscription> toAttach = new List<ChannelEventSubscription>();
			List<ChannelEventSubscription> toDetach = new List<ChannelEventSubscription>();
			List<ChannelEventSubscription> toEnsure = new List<ChannelEventSubscription>();
			ReadOnlyCollection<ChannelEventSubscription> requested = request.ChannelEventSubscriptions;
			// Classifies by ChannelId: new channels are attached, a changed event-type set is
			// detached and then reattached, and unchanged ones are only re-checked. These lists
			// are used only when a session id already exists.
			foreach (ChannelEventSubscription newSubscription in requested)
			{
				SubscriptionMatch match = new SubscriptionMatch();
				match.newSubscription = newSubscription;
				ChannelEventSubscription existing = this._actualChannelSubscriptions.Find(match.MatchesNewChannel);
				if (existing == null)
				{
					toAttach.Add(match.newSubscription);
				}
				else if (match.newSubscription.ChannelEventTypes != existing.ChannelEventTypes)
				{
					toDetach.Add(match.newSubscription);
					toAttach.Add(match.newSubscription);
				}
				else
				{
					toEnsure.Add(match.newSubscription);
				}
			}
			// Active channels absent from the request are detached.
			foreach (ChannelEventSubscription activeSubscription in this._actualChannelSubscriptions)
			{
				ActiveSubscriptionMatch activeMatch = new ActiveSubscriptionMatch();
				activeMatch.activeSubscription = activeSubscription;
				if (requested.FirstOrDefault(activeMatch.MatchesActiveChannel) == null)
				{
					toDetach.Add(activeMatch.activeSubscription);
				}
			}
			this._subscribedSystemEvents = request.SubscribedSystemEvents.GetCopy();
			_log.LogDebug(string.Format(Module.v<string>(1443496077u), request.Id, this._lastSubscribeRequestId, this._actualChannelSubscriptions.Count, requested.Count));
			this._lastActivityTick = Environment.TickCount;
			// On timeout, returns without recording the request, so _actualChannelSubscriptions
			// keeps its old value.
			if (!this._readyEvent.WaitOne(10000))
			{
				_log.LogError(Module.r<string>(2243391923u));
				return;
			}
			if (this._sessionId == Guid.Empty)
			{
				_log.LogInfo(Module.t<string>(1215172876u));
				if (_licenseLog != null)
				{
					_licenseLog.LogInfo(Module.s<string>(3602592240u));
				}
				lock (_licenseSync)
				{
					// Returns before the try block, so the finally call is not made for this case.
					if (!ServerHost._kpc7YRuTIMXWxh9gdyU393fAY8C())
					{
						return;
					}
					try
					{
						SubscriptionListHolder listHolder = new SubscriptionListHolder();
						ChannelEventSubscription[] subscriptions = new ChannelEventSubscription[requested.Count];
						for (int i = 0; i < subscriptions.Length; i++)
						{
							subscriptions[i] = requested[i];
						}
						// Sets the layout. Without the first branch, the file has 4 bytes, a
						// 60+120 = 180-byte header, then the time at 184. With it, the file has
						// 8+16 bytes, a 60-byte header, then the time at 84. blockOffset points at
						// that time, and the 244-byte block follows it.
						int reservedSlots = 40;
						int channelCount = (ServerHost._QaBTk3nS6tZlRZ95MiYbgEs0ZBi() as List<object>).Count;
						byte[] nameBytes = Convert.FromBase64String(Module.u<string>(537930969u));
						char[] nameChars = new char[nameBytes.Length];
						for (int i = 0; i < nameChars.Length; i++)
						{
							nameChars[i] = (char)nameBytes[i];
						}
						string fileName = new string(nameChars);
						byte[] fileData = _Io1ycucor8pU3wQMMVnMprKGJRb._S705X6f6vGbOX7YCV5VlLkAhx9H(Path.Combine(AppPaths._VQD8U4y1XNUldVK2IluOaFS6Aae(), fileName));
						if (fileData == null)
						{
							throw new Exception(Module.v<string>(2741554285u));
						}
						if (_licenseLog != null)
						{
							_licenseLog.LogInfo(Module.v<string>(3325079671u) + MD5Helper.MD5Hash(fileData));
						}
						int blockOffset = _B7GZ4dk8BLh3slRabl4s06yVg9d._RPn4VIWQczZCwdddDGDRRqr81VI() ? 84 : 64 + 3 * reservedSlots;
						DateTime blockTime;
						byte[] block;
						using (MemoryStream stream = new MemoryStream(fileData))
						{
							using (BinaryReader reader = new BinaryReader(stream))
							{
								if (_B7GZ4dk8BLh3slRabl4s06yVg9d._RPn4VIWQczZCwdddDGDRRqr81VI())
								{
									reader.ReadUInt64();
									reader.ReadBytes(16);
								}
								else
								{
									reader.ReadUInt32();
								}
								// The new session id and its live record are created before the
								// stored block is checked, so they remain even when a later step
								// returns or throws.
								this._sessionId = Guid.NewGuid();
								lock (ActivityRecords)
								{
									ActivityRecords.Add(this._requestId, new ActivityRecord
									{
										SubscriptionId = this._sessionId,
										LastActivity = default(DateTime)
									});
								}
								byte[] header = new byte[60 + 3 * reservedSlots];
								if (_B7GZ4dk8BLh3slRabl4s06yVg9d._RPn4VIWQczZCwdddDGDRRqr81VI())
								{
									header = new byte[60];
								}
								// Reads straight from the stream under the reader to skip the
								// header; the following ReadInt64 and Read continue from the same
								// position.
								stream.Read(header, 0, header.Length);
								blockTime = DateTime.FromFileTimeUtc(reader.ReadInt64());
								block = new byte[244];
								listHolder.newList = new List<ChannelEventSubscription>(subscriptions);
								stream.Read(block, 0, block.Length);
							}
						}
						// A block time more than 30 s from the last rewrite ends the call without
						// attaching channels; the finally call still runs.
						if (_lastLicenseWriteTime != DateTime.MinValue && Math.Abs((_lastLicenseWriteTime - blockTime).TotalMilliseconds) > 30000.0)
						{
							if (_licenseLog != null)
							{
								_licenseLog.LogInfo(Module.v<string>(407452741u));
							}
							ErrorLogger._0dqsDLvk1ljz52DHrrjvdn8jVcK(Module.t<string>(3948144443u));
							return;
						}
						Hasp hasp = (Hasp)ServerHost._HKdYf5OWQXPOYcEctSC1SwsHbEi();
						Handle dongleHandle = (Handle)ServerHost._UqrXJO38SsikfwujfLFbZ5a4WtJ();
						SubscriptionCursor cursor = new SubscriptionCursor();
						cursor.holder = listHolder;
						cursor.Index = 0;
						// Each element whose channel is already active becomes a placeholder with
						// Guid.Empty and all event types, and the swap pass repeats in mirror
						// order so the other elements end where they started. For example, [A, B]
						// with A active goes [B, P] and then [P, B].
						while (cursor.Index < cursor.holder.newList.Count)
						{
							TempSubscriptionMatch temp = new TempSubscriptionMatch();
							if (this._actualChannelSubscriptions.Any(cursor.MatchesCursorChannel))
							{
								temp.tmp = new ChannelEventSubscription(Guid.Empty, (ChannelEventTypes)268435455);
							}
							else
							{
								temp.tmp = cursor.holder.newList[cursor.Index];
							}
							int mirror = cursor.holder.newList.Count - cursor.Index - 1;
							cursor.holder.newList[cursor.Index] = cursor.holder.newList[mirror];
							if (this._actualChannelSubscriptions.Any(temp.MatchesTempChannel))
							{
								cursor.holder.newList[cursor.Index] = new ChannelEventSubscription(Guid.Empty, (ChannelEventTypes)268435455);
							}
							cursor.holder.newList[mirror] = temp.tmp;
							int current = cursor.Index;
							cursor.Index = current + 1;
						}
						subscriptions = listHolder.newList.ToArray();
						// Detaches active channels whose id is not in the rewritten array, using
						// the new session id.
						foreach (ChannelEventSubscription active in this._actualChannelSubscriptions)
						{
							bool found = false;
							for (int i = 0; i < subscriptions.Length; i++)
							{
								if (subscriptions[i].ChannelId == active.ChannelId)
								{
									found = true;
								}
							}
							if (!found)
							{
								RealTimeCameraChannel activeChannel = ServerHost.GetServerRealTimeCameraChannel(active.ChannelId);
								if (activeChannel != null)
								{
									activeChannel.DetachEventQueue(this._sessionId);
								}
							}
						}
						// Same index derivation as in ProcessInfoRequest, now from the block time.
						int hour = blockTime.Hour;
						int minute = blockTime.Minute;
						if (minute == hour)
						{
							minute++;
						}
						int second = blockTime.Second;
						while (second == minute || second == hour)
						{
							second++;
						}
						int mix = minute ^ second;
						if (_licenseLog != null)
						{
							_licenseLog.LogInfo(Module.t<string>(250745544u) + MD5Helper.MD5Hash(block));
						}
						// Decrypts the block in place, using the block's file time as the key
						// material.
						if (_B7GZ4dk8BLh3slRabl4s06yVg9d._RPn4VIWQczZCwdddDGDRRqr81VI())
						{
							LicenseGuard.TryDecrypt(hasp, 0, block, blockTime.ToFileTimeUtc());
						}
						else
						{
							DongleLicenseChecker.DecryptWithDongle(dongleHandle, (GrdAlgNum)0, block, GrdAM.CFB | GrdAM.Decrypt, BitConverter.GetBytes(blockTime.ToFileTimeUtc()));
						}
						if (_licenseLog != null)
						{
							_licenseLog.LogInfo(Module.t<string>(3524021025u) + MD5Helper.MD5Hash(block));
						}
						int[] table = new int[61];
						using (BinaryReader blockReader = new BinaryReader(new MemoryStream(block)))
						{
							int key = DateTimeHashing._a2TfUkAWlrdaenDl1c6JuysV8xN(blockTime);
							for (int i = 0; i < table.Length; i++)
							{
								table[i] = blockReader.ReadInt32() ^ key;
							}
						}
						int mixedValue = 61;
						if (mix >= 0 && mix < 61)
						{
							mixedValue = table[mix];
						}
						// Gives excess = channelCount − mixedValue + minuteValue × secondValue, so
						// _channelLimit = mixedValue − minuteValue × secondValue, the same formula
						// as clientLimit. For example, 10 channels with values 12, 2 and 1 give
						// excess 0 and limit 10.
						int minuteValue = (minute >= 0 && minute < 61) ? table[minute] : 61 - mixedValue;
						int secondValue = table[second];
						int excess = channelCount;
						excess -= mixedValue;
						for (int i = 0; i < minuteValue; i++)
						{
							excess += secondValue;
						}
						ServerHost._doFiupOCgBQmC1yLLc4eR8IiOFo(excess);
						this._channelLimit = -excess + channelCount;
						// A _channelLimit outside the curve tables' range throws here and ends in
						// the catch.
						int curveOffset = CurveTables._M1ZKqUtshSroa5DgqElBxOwE0sP()[this._channelLimit] - CurveTables._JwJXLsdPFrjlkaILAUmMqdfBmLK()[this._channelLimit];
						if (_licenseLog != null)
						{
							string text = Module.t<string>(1480637395u);
							text += string.Format(Module.v<string>(1303656830u), excess);
							text += string.Format(Module.r<string>(1402060348u), this._channelLimit);
							text += string.Format(Module.r<string>(1493596249u), channelCount);
							text += string.Format(Module.t<string>(2502329210u), _lastLicenseWriteTime);
							text += string.Format(Module.r<string>(3181020061u), blockTime);
							text += string.Format(Module.v<string>(299552256u), mix, minute, second);
							text += string.Format(Module.t<string>(1507669106u), mixedValue, minuteValue, secondValue);
							text += string.Format(Module.s<string>(3648215650u), curveOffset);
							_licenseLog.LogInfo(text);
							_licenseLog.LogInfo(Module.u<string>(4265600504u));
						}
						// Attaches only channels the configuration knows, passing curveOffset to
						// the channel lookup.
						foreach (ChannelEventSubscription subscription in subscriptions)
						{
							if (this._channelsConfigReader.IsChannelExist(subscription.ChannelId))
							{
								RealTimeCameraChannel licensedChannel = ServerHost.GetServerRealTimeCameraChannel(subscription.ChannelId, curveOffset);
								if (licensedChannel != null)
								{
									_log.LogInfo(string.Format(Module.s<string>(1104481463u), subscription));
									licensedChannel.AttachEventQueue(this._sessionId, this.EventQueue, null, subscription.ChannelEventTypes);
								}
							}
						}
						// Rebuilds the block with the current time: random filler, with the three
						// values placed at indices derived from that time. It is XORed with the
						// new key and written as 61 ints, which is 244 bytes, the size read
						// earlier.
						DateTime now = DateTime.Now;
						_lastLicenseWriteTime = now.ToUniversalTime();
						blockTime = now.ToUniversalTime();
						Random random = new Random(DateTimeHashing._a2TfUkAWlrdaenDl1c6JuysV8xN(DateTime.Now));
						hour = blockTime.Hour;
						minute = blockTime.Minute;
						if (minute == hour)
						{
							minute++;
						}
						second = blockTime.Second;
						while (second == minute || second == hour)
						{
							second++;
						}
						mix = minute ^ second;
						int[] newTable = new int[61];
						for (int i = 0; i < newTable.Length; i++)
						{
							newTable[i] = random.Next(int.MaxValue);
						}
						newTable[minute] = minuteValue;
						newTable[second] = secondValue;
						if (mix >= 0 && mix < 61)
						{
							newTable[mix] = mixedValue;
						}
						int newKey = DateTimeHashing._a2TfUkAWlrdaenDl1c6JuysV8xN(blockTime);
						for (int i = 0; i < newTable.Length; i++)
						{
							newTable[i] = newTable[i] ^ newKey;
						}
						using (BinaryWriter tableWriter = new BinaryWriter(new MemoryStream()))
						{
							for (int i = 0; i < newTable.Length; i++)
							{
								tableWriter.Write(newTable[i]);
							}
							block = ((MemoryStream)tableWriter.BaseStream).ToArray();
						}
						if (_licenseLog != null)
						{
							_licenseLog.LogInfo(Module.s<string>(1186435319u) + MD5Helper.MD5Hash(block));
						}
						if (_B7GZ4dk8BLh3slRabl4s06yVg9d._RPn4VIWQczZCwdddDGDRRqr81VI())
						{
							LicenseGuard.TryEncrypt(hasp, 0, block, blockTime.ToFileTimeUtc());
						}
						else
						{
							// The same call as for decryption, with the Encrypt mode flag.
							DongleLicenseChecker.DecryptWithDongle(dongleHandle, (GrdAlgNum)0, block, GrdAM.CFB | GrdAM.Encrypt, BitConverter.GetBytes(blockTime.ToFileTimeUtc()));
						}
						if (_licenseLog != null)
						{
							_licenseLog.LogInfo(Module.t<string>(3524021025u) + MD5Helper.MD5Hash(block));
						}
						// Overwrites the 8-byte time and the 244-byte block at blockOffset in the
						// file's bytes, then writes the whole file; a failed write throws.
						using (MemoryStream output = new MemoryStream(fileData))
						{
							output.Seek((long)blockOffset, SeekOrigin.Begin);
							using (BinaryWriter writer = new BinaryWriter(output))
							{
								writer.Write(blockTime.ToFileTimeUtc());
								output.Write(block, 0, block.Length);
							}
							byte[] updatedData = output.ToArray();
							if (!_Io1ycucor8pU3wQMMVnMprKGJRb._2TDNwzze9RdHdEnrDSRHbcowyON(Path.Combine(AppPaths._VQD8U4y1XNUldVK2IluOaFS6Aae(), fileName), updatedData))
							{
								throw new Exception(Module.v<string>(475712147u));
							}
							if (_licenseLog != null)
							{
								_licenseLog.LogInfo(Module.t<string>(1904760813u) + MD5Helper.MD5Hash(updatedData));
							}
						}
						if (_licenseLog != null)
						{
							string text2 = Module.t<string>(3747667753u);
							text2 += Module.u<string>(2977308053u);
							text2 += string.Format(Module.t<string>(478253945u), newTable.Average());
							text2 += string.Format(Module.r<string>(2705832090u), blockTime);
							text2 += string.Format(Module.s<string>(1022527607u), mix, minute, second);
							text2 += string.Format(Module.u<string>(843347449u), mixedValue, minuteValue, secondValue);
							_licenseLog.LogInfo(text2);
						}
					}
					catch (Exception ex)
					{
						// Messages shorter than 10 characters are logged as empty. The original
						// exception is rethrown only when DateTimeHashing.IsEnabled; otherwise a
						// new message-less Exception is thrown.
						string str = "";
						if (ex.Message.Length >= 10)
						{
							str = ex.Message;
						}
						ErrorLogger._0dqsDLvk1ljz52DHrrjvdn8jVcK(str);
						if (DateTimeHashing.IsEnabled)
						{
							throw;
						}
						throw new Exception();
					}
					finally
					{
						ServerHost._lHmondAgCl5KSzdk7TpALpcOQPt();
					}
				}
			}
			else
			{
				// Detaching before attaching makes a channel with changed event types end up
				// attached with the new types; toEnsure reattaches channels that have lost this
				// session's queue.
				foreach (ChannelEventSubscription channelEventSubscription2 in toDetach)
				{
					_log.LogDebug(string.Format(Module.u<string>(3550537948u), channelEventSubscription2.ChannelId));
					RealTimeCameraChannel serverRealTimeCameraChannel = ServerHost.GetServerRealTimeCameraChannel(channelEventSubscription2.ChannelId);
					if (serverRealTimeCameraChannel != null)
					{
						serverRealTimeCameraChannel.DetachEventQueue(this._sessionId);
					}
				}
				foreach (ChannelEventSubscription channelEventSubscription3 in toAttach)
				{
					_log.LogDebug(string.Format(Module.t<string>(2857603126u), channelEventSubscription3.ChannelId));
					RealTimeCameraChannel serverRealTimeCameraChannel = ServerHost.GetServerRealTimeCameraChannel(channelEventSubscription3.ChannelId);
					if (serverRealTimeCameraChannel != null)
					{
						serverRealTimeCameraChannel.AttachEventQueue(this._sessionId, this.EventQueue, null, channelEventSubscription3.ChannelEventTypes);
					}
				}
				foreach (ChannelEventSubscription channelEventSubscription4 in toEnsure)
				{
					RealTimeCameraChannel serverRealTimeCameraChannel2 = ServerHost.GetServerRealTimeCameraChannel(channelEventSubscription4.ChannelId);
					if (serverRealTimeCameraChannel2 != null && !serverRealTimeCameraChannel2.IsAttachedToEvents(this._sessionId))
					{
						_log.LogDebug(string.Format(Module.v<string>(2694210889u), channelEventSubscription4.ChannelId));
						serverRealTimeCameraChannel2.AttachEventQueue(this._sessionId, this.EventQueue, null, channelEventSubscription4.ChannelEventTypes);
					}
				}
			}
			// Stores the request as sent, not the rewritten array, so placeholders never enter the
			// active list.
			this._actualChannelSubscriptions = requested.ToList();
			this._lastSubscribeRequestId = request.Id;
			_log.LogDebug(Module.t<string>(3755391099u));
		}
	}

	/// <summary>
	/// Always returns null. It reports every connected client, counts distinct non-external hosts,
	/// and sets the limit flag when that count exceeds MaxClients. The flag is never cleared, so
	/// once set, every call enqueues a ClientLimitExceededEvent.
	/// </summary>
	public Exception BuildClientReport(InfoChannelRequest request)
	{
		Dictionary<Guid, ClientEntry> clients = _Ey9xbVeboXiARAMe4bueMU8hF8d._qU8yB2CDnRqPKSKINTEnJAGgv7c();
		int count = clients.Count;
		int num = 0;
		List<string> list = new List<string>();
		StringBuilder stringBuilder = new StringBuilder();
		foreach (ClientEntry entry in clients.Values)
		{
			InfoChannelRequestProcessor infoChannelRequestProcessor = entry._3wzVn5cZBfZiVqnHXzrcCVWcwYaA() as InfoChannelRequestProcessor;
			if (infoChannelRequestProcessor != null)
			{
				string host = infoChannelRequestProcessor.ClientData._ODkjsNzfIUiAb8DMrEKhDaRwyuAA;
				bool flag = infoChannelRequestProcessor._externalClient;
				int size = infoChannelRequestProcessor.ClientData._SuYEO3iD2xs2TiJ1uojGBnodkwE;
				int pid = infoChannelRequestProcessor.ClientData._ID3pin4ECEM0JimsliEfFrkImZc;
				stringBuilder.AppendFormat(Module.v<string>(4226795136u), host, size, pid);
				if (!(list.Contains(host) | flag))
				{
					list.Add(host);
					num++;
				}
			}
		}
		_clientReportReporter._2B6Qs3fP4glvcOkDZBunT0eO01P(Module.v<string>(839054681u), string.Format(Module.t<string>(509147329u), this._clientDescription, stringBuilder, count), false);
		if (num > ServerHost.LicenseParameters.MaxClients)
		{
			this._clientLimitExceeded = true;
		}
		if (this._clientLimitExceeded)
		{
			CoreEvent coreEvent = CoreEvent.CreateSystemEvent(new ClientLimitExceededEvent(ServerHost.LicenseParameters.MaxClients), InitiatorProvider.GetInitiator((SystemInitiatorTypes)0), (EventCategories)0);
			this.EventQueue.Enqueue(coreEvent);
		}
		return null;
	}
}
