/*
 * Tracks one client's event subscriptions and checks its license standing on the server. Open
 * records the request, counts distinct non-external logins against the allowed-client figure, and
 * registers for system events. CheckState runs on each poll to send keep-alives, flag an
 * over-limit client or throw on inactivity. Subscribe compares the requested channel subscriptions
 * with the active ones and attaches or detaches camera-channel queues. A client's first Subscribe
 * instead reads a license data file, decodes timestamp-keyed slot values, attaches the channels
 * and rewrites the file with a fresh timestamp. Subscribe blocks for up to ten seconds until Open
 * has finished, and the static client table lets a reconnecting request keep its entry.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Aladdin.HASP;
using Gardalor;
using Gardalor.ClientServer;
using Gardalor.Config;
using Gardalor.RealTimeFrameProviding;

internal class ClientSubscriptionManager
{
	/// <summary>
	/// Default CheckState interval in milliseconds. It drops to FastReservationCheckInterval when
	/// the server config turns on fast reservation.
	/// </summary>
	private const int CHANNELEVENTTIMEOUTTESTCYCLE = 5000;
	private const int FastReservationCheckInterval = 1000;
	/// <summary>
	/// Milliseconds after Open within which _licenseCheckPending must be cleared. After that,
	/// CheckState flags the client limit as exceeded.
	/// </summary>
	private const long LicenseCheckTimeout = 10000L;
	/// <summary>
	/// Milliseconds without Open or a later Subscribe after which CheckState throws.
	/// </summary>
	private const int InactivityTimeout = 120000;
	/// <summary>
	/// Slot count in the license block (61 × 4 = 244 bytes). GetSlotIndices yields indices up to
	/// 60, because a second of 59 can be bumped to 60, so 61 slots cover every index.
	/// </summary>
	private const int LicenseSlotCount = 61;
	/// <summary>
	/// Sizes the reserved header area in the non-extended format: 60 + 3 × 40 = 180 bytes.
	/// </summary>
	private const int LicenseHeaderBlocks = 40;
	/// <summary>
	/// Exclusive upper bound on the spare-license count that Open accepts.
	/// </summary>
	private const int MaxSpareLicenses = 500;

	internal readonly InfoChannelEventQueue EventQueue;
	private int _lastCheckTick;
	/// <summary>
	/// Set in Subscribe from the decoded slots. It indexes the ChannelLimits tables.
	/// </summary>
	private int _licenseChannelIndex;
	private long _licenseCheckStartTick;
	public bool IsExternalClient;
	private readonly string _clientDescription;
	private static readonly RollingLogger ClientListLog = new RollingLogger("ClientList", 10000, false);
	public InfoChannelRequest CurrentRequest;
	private readonly IChannelsConfigReader _channelsConfigReader;
	private readonly ProtocolLogger _protocolLogger;
	private readonly ManualResetEvent _openedEvent;
	private Guid _requestId;
	private static readonly object LicenseSync = new object();
	private static readonly IMcLogger LicenseLogger;
	private static readonly IMcLogger SubscriptionLogger;
	/// <summary>
	/// Shared by all instances: the timestamp last written to the license file. Every later
	/// first-Subscribe compares the file's timestamp against it.
	/// </summary>
	private static DateTime _lastLicenseTime = DateTime.MinValue;
	/// <summary>
	/// Once set, every CheckState call detaches this client's channel queues, and LogClientList
	/// stops raising the limit event.
	/// </summary>
	private bool _clientLimitExceeded;
	/// <summary>
	/// Keyed by request id. A default LastSeen marks a live entry; otherwise LastSeen holds the UTC
	/// time of Close. Open purges entries closed more than a minute ago.
	/// </summary>
	private static readonly Dictionary<Guid, ClientEntry> Clients = new Dictionary<Guid, ClientEntry>();
	private bool _closed;
	/// <summary>
	/// Stays Empty until a first Subscribe or a reconnecting Open assigns it. A non-empty value
	/// sends Subscribe down the diff path.
	/// </summary>
	private Guid _subscriptionId = Guid.Empty;
	private List<ChannelEventSubscription> _actualChannelSubscriptions = new List<ChannelEventSubscription>();
	private SelectedItems<Guid> _subscribedSystemEvents = SelectedItems<Guid>.CreateNothing();

	private readonly int _checkInterval = CHANNELEVENTTIMEOUTTESTCYCLE;
	/// <summary>
	/// Written by Open and Subscribe and read by CheckState without the instance lock, hence
	/// volatile.
	/// </summary>
	private volatile int _lastActivityTick = Environment.TickCount;
	/// <summary>
	/// Open clears this only when the spare-license count is in range.
	/// </summary>
	private bool _licenseCheckPending = true;
	private readonly DateTime _createdAt = DateTime.UtcNow;
	private readonly RollingLogger _statisticsLog = new RollingLogger("InfoChannelRequestProcessor", 120000, true);
	private Guid _lastSubscribeRequestId = Guid.Empty;
	private readonly Guid _systemEventsSubscriberId = Guid.NewGuid();

	/// <summary>
	/// The license logger exists only with diagnostics on, so every use of it checks for null.
	/// </summary>
	static ClientSubscriptionManager()
	{
		if (DateTimeHashUtility.IsDiagnosticsEnabled)
		{
			LicenseLogger = ErrorLogger.GetLogger("License");
		}

		SubscriptionLogger = ErrorLogger.GetLogger("Subscriptions");
	}

	public ClientSubscriptionManager(IChannelsConfigReader channelsConfigReader, IMultiServerConfigReader multiServerConfigReader, ClientIdentity clientData, ProtocolLogger rpLogger)
	{
		EventQueue = new InfoChannelEventQueue(500);
		_channelsConfigReader = channelsConfigReader;
		_protocolLogger = rpLogger;
		if (clientData != null)
		{
			// Without client data the description stays null, and it formats as empty in later log
			// lines.
			_clientDescription = string.Format("Login: {0}, PC: {1}, IP: {2}", clientData.Login, clientData.WsId, clientData.ConsumerAddr);
		}

		// A missing server entry or a missing flag keeps the 5000 ms default.
		if (multiServerConfigReader.FindServer(ServerContext.GetServerGuid())?.UseFastReservation ?? false)
		{
			_checkInterval = FastReservationCheckInterval;
		}

		_openedEvent = new ManualResetEvent(false);
	}

	/// <summary>
	/// Handler for server system events. It copies the filter reference under the lock, so a
	/// concurrent Subscribe replacing it cannot race. It then matches the raw event's type GUID.
	/// </summary>
	private void SendSystemEvent(object sender, NewChannelEventEventArgs e)
	{
		SelectedItems<Guid> items;
		lock (this) { items = _subscribedSystemEvents; }
		if (items.All || items.Items.Contains(e.ChEvent.RawEvent.GetType().GUID)) EventQueue.Enqueue(e.ChEvent);
	}

	public void Open(InfoChannelRequest request)
	{
		CurrentRequest = request;
		IsExternalClient = CurrentRequest.ExternalClient;
		_lastCheckTick = Environment.TickCount;
		_requestId = request.Id;
		// Extended format only: the license file is rebuilt from the server's blocks. Block i, 252
		// bytes, lands at 24 + i × 312 + 60; for i = 1 the source offset is 252 and the
		// destination is 396.
		if (RequestHelper.IsExtendedHeader())
		{
			lock (ServerContext.ServerSettings)
			{
				byte[] buffer = RequestHelper.CreateLicenseBuffer();
				byte[] blocks = ServerContext.GetLicenseBlocks();
				if (blocks == null)
				{
					// Null blocks leave the buffer without copied blocks, and it is still written.
					ServerContext.SetLicenseBlocks(null);
				}
				else
				{
					for (int i = 0; i < RequestHelper.GetBlockCount(); i++)
					{
						Buffer.BlockCopy(blocks, i * 252, buffer, 24 + i * 312 + 60, 252);
					}
				}

				EmbeddedResources.WriteAllBytes(ModulePaths.GetLicenseFilePath(), buffer);
			}
		}

		_licenseCheckStartTick = Environment.TickCount;
		// Allowed clients is the primary slot value minus the balance slot value, as in Subscribe.
		int allowedClients = GetAllowedClients(InfoChannelRequestProcessor.K2CScb, InfoChannelRequestProcessor.K2CLdt);

		int clientCount = 0;
		List<string> logins = new List<string>();
		// Counts each login once and skips external processors, so several connections under one
		// login use one license.
		foreach (RequestEntry entry in ActiveRequests.GetAll().Values)
		{
			InfoChannelRequestProcessor processor = entry.GetProcessor() as InfoChannelRequestProcessor;
			if (processor == null) continue;
			string login = processor.ClientData.Login;
			if (logins.Contains(login) || processor._externalClient) continue;
			logins.Add(login);
			clientCount++;
		}

		// Negative allowances clamp to 0. With 10 allowed and 3 clients the spare count is 7,
		// which clears the pending flag. With 2 allowed and 3 clients it is -1, so the error is
		// reported and CheckState flags the limit after 10 s.
		int spareLicenses = Math.Max(allowedClients, 0) - clientCount;
		if (spareLicenses >= 0 && spareLicenses < MaxSpareLicenses)
		{
			_licenseCheckPending = false;
		}
		else
		{
			ErrorReporter.Report(_protocolLogger, new IndexOutOfRangeException(), "");
		}

		_lastActivityTick = Environment.TickCount;
		// A default LastSeen means live, so live entries are never purged. A known request id
		// means a reconnect: it gets a new subscription id, is marked live, and later Subscribes
		// skip the license pass.
		lock (Clients)
		{
			List<Guid> what2Remove = new List<Guid>();
			foreach (Guid id in Clients.Keys)
			{
				DateTime lastSeen = Clients[id].LastSeen;
				if (lastSeen != default(DateTime) && (DateTime.UtcNow - lastSeen).TotalMinutes > 1d)
				{
					what2Remove.Add(id);
				}
			}

			foreach (var item in what2Remove)
			{
				Clients.Remove(item);
			}

			if (Clients.ContainsKey(_requestId))
			{
				_subscriptionId = Guid.NewGuid();
				Clients[_requestId].SubscriptionId = _subscriptionId;
				Clients[_requestId].LastSeen = default(DateTime);
			}
		}

		// Subscribes to every system event; the per-client filtering happens in SendSystemEvent.
		ServerContext.ServerRealTimeSystemEventsChannel.SubscribeEvents(_systemEventsSubscriberId, new SystemEventsSubscriber(SelectedItems<Guid>.CreateAll(), SendSystemEvent));
		// Releases Subscribe calls waiting on this event.
		_openedEvent.Set();
	}

	public void CheckState(InfoChannelRequest request)
	{
		// Once per interval: a pending license check older than 10 s takes priority, then a
		// keep-alive if the client was active within 120 s; otherwise it throws.
		if (TimeoutChecker.IsElapsed(ref _lastCheckTick, _checkInterval))
		{
			int count;
			lock (this) { count = _actualChannelSubscriptions.Count; }
			if (_licenseCheckPending && Environment.TickCount - _licenseCheckStartTick > LicenseCheckTimeout)
			{
				_clientLimitExceeded = true;
				EnqueueSystemEvent(new ClientLimitExceededEvent(ServerContext.LicenseParameters.MaxClients));
			}
			else if (Environment.TickCount - _lastActivityTick <= InactivityTimeout)
			{
				_statisticsLog.Write("Statistics", string.Format("{0}: subscriptions {1}, uptime {2} h", _clientDescription, count, (DateTime.UtcNow - _createdAt).TotalHours), false);
				EnqueueSystemEvent(new KeepAliveEvent());
			}
			else
			{
				_statisticsLog.Write("Statistics", string.Format("{0}: subscriptions {1}, uptime {2} h", _clientDescription, count, (DateTime.UtcNow - _createdAt).TotalHours), true);
				throw new Exception("Client is inactive");
			}
		}

		// This part runs on every call, not only each interval, so over-limit clients stay
		// detached even if something reattaches them.
		if (!_clientLimitExceeded) return;

		lock (this)
		{
			foreach (var subscription in _actualChannelSubscriptions)
			{
				var cc = ServerContext.GetServerRealTimeCameraChannel(subscription.ChannelId);
				if (cc == null) continue;
				cc.DetachEventQueue(_subscriptionId);
			}
		}
	}

	/// <summary>
	/// Records LastSeen only when the entry still holds this instance's subscription id, so a newer
	/// Open for the same request is not marked closed. It then detaches all channel queues and the
	/// system-events handler.
	/// </summary>
	public void Close()
	{
		lock (this)
		{
			lock (Clients)
			{
				if (Clients.ContainsKey(_requestId) && Clients[_requestId].SubscriptionId == _subscriptionId)
				{
					Clients[_requestId].LastSeen = DateTime.UtcNow;
				}
			}

			foreach (var subscription in _actualChannelSubscriptions)
			{
				var cc = ServerContext.GetServerRealTimeCameraChannel(subscription.ChannelId);
				if (cc == null) continue;
				cc.DetachEventQueue(_subscriptionId);
			}

			_actualChannelSubscriptions = new List<ChannelEventSubscription>();
			ServerContext.ServerRealTimeSystemEventsChannel.UnsubscribeEvents(_systemEventsSubscriberId);
			_closed = true;
			// Subscribe checks _closed under this lock before it waits, so the event is done with.
			_openedEvent.Dispose();
		}
	}

	/// <summary>
	/// Sorts requested channels by ChannelId: new ones are attached, ones with unchanged event
	/// types are verified, and ones with changed types are detached and then attached again.
	/// </summary>
	public void Subscribe(SubscribeEventsRequest request)
	{
		lock (this)
		{
			if (_closed) return;

			List<ChannelEventSubscription> toAttach = new List<ChannelEventSubscription>();
			List<ChannelEventSubscription> toDetach = new List<ChannelEventSubscription>();
			List<ChannelEventSubscription> toVerify = new List<ChannelEventSubscription>();
			ReadOnlyCollection<ChannelEventSubscription> requested = request.ChannelEventSubscriptions;

			foreach (ChannelEventSubscription newSubscription in requested)
			{
				ChannelEventSubscription current = _actualChannelSubscriptions.Find(s => s.ChannelId == newSubscription.ChannelId);
				if (current == null)
				{
					toAttach.Add(newSubscription);
				}
				else if (newSubscription.ChannelEventTypes == current.ChannelEventTypes)
				{
					toVerify.Add(newSubscription);
				}
				else
				{
					toDetach.Add(newSubscription);
					toAttach.Add(newSubscription);
				}
			}

			// Active channels missing from the request are detached.
			foreach (ChannelEventSubscription activeSubscription in _actualChannelSubscriptions)
			{
				if (requested.FirstOrDefault(s => s.ChannelId == activeSubscription.ChannelId) == null)
				{
					toDetach.Add(activeSubscription);
				}
			}

			// Copies the filter, so later changes to the request do not reach SendSystemEvent.
			_subscribedSystemEvents = request.SubscribedSystemEvents.GetCopy();
			SubscriptionLogger.LogDebug(string.Format("Subscribe request {0} (previous {1}): actual {2}, requested {3}", request.Id, _lastSubscribeRequestId, _actualChannelSubscriptions.Count, requested.Count));

			// Waits while holding the instance lock. Open takes no instance lock, so it can still
			// set the event. On timeout nothing is recorded.
			if (!_openedEvent.WaitOne(10000))
			{
				SubscriptionLogger.LogError("Channel was not opened in time");
				return;
			}

			// First subscription: the license pass attaches every requested channel directly and
			// ignores the diff lists.
			if (_subscriptionId == Guid.Empty)
			{
				SubscriptionLogger.LogInfo("First subscription of the client");
				if (LicenseLogger != null)
				{
					LicenseLogger.LogInfo("Enter");
				}

				lock (LicenseSync)
				{
					// With checks disabled it returns with nothing attached or recorded, and
					// _subscriptionId stays Empty, so the next Subscribe takes this path again.
					if (!ServerContext.IsLicenseCheckEnabled()) return;
					try
					{
						int rightsCount = (ServerContext.GetDecryptedRights() as List<object>).Count;
						// Each decoded byte is widened to one char to form the file name.
						byte[] nameBytes = Convert.FromBase64String("wSr2K2YizJhqvXkpKSOMOmxEbF+N/myZueeHO");
						char[] nameChars = new char[nameBytes.Length];
						for (int l = 0; l < nameBytes.Length; l++)
						{
							nameChars[l] = (char)nameBytes[l];
						}

						string fileName = new string(nameChars);
						bool extendedHeader = RequestHelper.IsExtendedHeader();
						// Extended format: 8 + 16 header bytes plus 60 reserved bytes put the
						// timestamp at 84. Otherwise 4 + 180 bytes put it at 184.
						int timestampOffset = extendedHeader ? 84 : 64 + 3 * LicenseHeaderBlocks;
						string filePath = Path.Combine(ModulePaths.GetEventFilesDirectory(), fileName);
						byte[] data = EmbeddedResources.ReadAllBytes(filePath);
						if (data == null) throw new Exception("Cannot read event initialization Data");
						if (LicenseLogger != null) LicenseLogger.LogInfo("Event initialization data: " + MD5Helper.MD5Hash(data));

						DateTime stamp;
						byte[] block = new byte[LicenseSlotCount * 4];
						using (MemoryStream s = new MemoryStream(data))
						using (BinaryReader br = new BinaryReader(s))
						{
							if (extendedHeader)
							{
								br.ReadUInt64();
								br.ReadBytes(16);
							}
							else
							{
								br.ReadUInt32();
							}

							// The id is assigned before the timestamp is validated. Any later
							// early return still leaves it non-empty. Clients.Add throws if the
							// request id is already present.
							_subscriptionId = Guid.NewGuid();
							lock (Clients)
							{
								Clients.Add(_requestId, new ClientEntry()
								{
									SubscriptionId = _subscriptionId,
									LastSeen = default(DateTime)
								});
							}

							byte[] reserved = new byte[extendedHeader ? 60 : 60 + 3 * LicenseHeaderBlocks];
							s.Read(reserved, 0, reserved.Length);
							stamp = DateTime.FromFileTimeUtc(br.ReadInt64());
							// Reads the 244-byte slot block that follows the 8-byte timestamp.
							s.Read(block, 0, block.Length);
						}

						// Rejects a file whose timestamp is more than 30 s from the one last
						// written in this process. The first pass in a process skips the check.
						// The finally clause still runs.
						if (_lastLicenseTime != DateTime.MinValue)
						{
							TimeSpan drift = _lastLicenseTime - stamp;
							if (Math.Abs(drift.TotalMilliseconds) > 30000d)
							{
								if (LicenseLogger != null) LicenseLogger.LogInfo("Через Client/Server передана просроченная информация");
								ErrorLogger.Write("Через Client/Server передана просроченная информация");
								return;
							}
						}

						// Both dongle handles are fetched, but only the one for the detected
						// format is used.
						Guardant.Handle handle = (Guardant.Handle)ServerContext.GetGuardantHandle();
						Hasp hasp = (Hasp)ServerContext.GetHaspKey();
						if (extendedHeader)
						{
							LicenseManager.TryDecryptBlock(hasp, 0, block, stamp.ToFileTimeUtc());
						}
						else
						{
							DongleLicenseManager.RunCrypto(handle, default(Guardant.GrdAlgNum), block, Guardant.GrdAM.CFB | Guardant.GrdAM.Decrypt, BitConverter.GetBytes(stamp.ToFileTimeUtc()));
						}

						// Example: a stamp of 14:14:05 gives primary 14, secondary 14 ^ 5 = 11,
						// and balance 5. The licensed index is slot[14] − slot[5].
						int[] slots = DecodeSlots(block, stamp);
						int primary, secondary, balance;
						GetSlotIndices(stamp, out primary, out secondary, out balance);
						int primaryValue = SlotValue(slots, primary);
						int secondaryValue = SlotValue(slots, secondary);
						int balanceValue = SlotValue(slots, balance);
						int licensedIndex = primaryValue - balanceValue;
						ServerContext.SetLicenseCounter(rightsCount - licensedIndex);
						_licenseChannelIndex = licensedIndex;
						// An index outside the ChannelLimits tables throws, and the catch below
						// logs and rethrows it.
						int channelLimit = ChannelLimits.GetMaxValues()[_licenseChannelIndex] - ChannelLimits.GetMinValues()[_licenseChannelIndex];

						// Unconfigured channels are skipped but are still recorded as active at
						// the end.
						foreach (ChannelEventSubscription subscription in requested)
						{
							if (!_channelsConfigReader.IsChannelExist(subscription.ChannelId))
							{
								SubscriptionLogger.LogInfo(string.Format("Channel is not configured: {0}", subscription));
								continue;
							}

							RealTimeCameraChannel channel = ServerContext.GetServerRealTimeCameraChannel(subscription.ChannelId, channelLimit);
							if (channel != null) channel.AttachEventQueue(_subscriptionId, EventQueue, null, subscription.ChannelEventTypes);
						}

						// Random filler slots hide the three real values. They are placed at the
						// indices derived from the new stamp and re-encoded with its key.
						DateTime newStamp = DateTime.Now.ToUniversalTime();
						_lastLicenseTime = newStamp;
						int[] newSlots = CreateFillerSlots();
						GetSlotIndices(newStamp, out primary, out secondary, out balance);
						SetSlot(newSlots, secondary, secondaryValue);
						// Primary is written after secondary because the two coincide when the
						// second is 0 (10:10:00 gives 10 ^ 0 = 10), so the primary value wins.
						SetSlot(newSlots, primary, primaryValue);
						SetSlot(newSlots, balance, balanceValue);
						block = EncodeSlots(newSlots, newStamp);

						if (extendedHeader)
						{
							LicenseManager.TryEncryptBlock(hasp, 0, block, newStamp.ToFileTimeUtc());
						}
						else
						{
							DongleLicenseManager.RunCrypto(handle, default(Guardant.GrdAlgNum), block, Guardant.GrdAM.CFB | Guardant.GrdAM.Encrypt, BitConverter.GetBytes(newStamp.ToFileTimeUtc()));
						}

						byte[] updated;
						// The stream wraps the fixed-size file buffer, so the writes overwrite it
						// in place: 8 timestamp bytes, then 244 block bytes at timestampOffset.
						// ToArray still works after the writer disposes the stream.
						using (MemoryStream output = new MemoryStream(data))
						{
							output.Seek(timestampOffset, SeekOrigin.Begin);
							using (BinaryWriter writer = new BinaryWriter(output))
							{
								writer.Write(newStamp.ToFileTimeUtc());
								output.Write(block, 0, block.Length);
							}

							updated = output.ToArray();
						}

						if (!EmbeddedResources.WriteAllBytes(filePath, updated))
						{
							if (LicenseLogger != null) LicenseLogger.LogInfo("Cannot write event initialization data: " + MD5Helper.MD5Hash(updated));
							throw new Exception("Cannot write event initialization Data");
						}
					}
					catch (Exception ex)
					{
						// Messages shorter than 10 characters are logged as empty unless
						// diagnostics are on. The original exception is rethrown.
						string message = "";
						if (ex.Message.Length >= 10 || DateTimeHashUtility.IsDiagnosticsEnabled)
						{
							message = ex.Message;
						}

						ErrorLogger.Write(message);
						throw;
					}
					finally
					{
						ServerContext.EndLicenseCheck();
					}
				}
			}
			else
			{
				// Diff path: detaching before attaching makes channels with changed types get a
				// fresh attachment.
				_lastActivityTick = Environment.TickCount;

				foreach (ChannelEventSubscription subscription in toDetach)
				{
					SubscriptionLogger.LogDebug(string.Format("Detach channel {0}", subscription.ChannelId));
					RealTimeCameraChannel channel = ServerContext.GetServerRealTimeCameraChannel(subscription.ChannelId);
					if (channel != null) channel.DetachEventQueue(_subscriptionId);
				}

				foreach (ChannelEventSubscription subscription in toAttach)
				{
					SubscriptionLogger.LogDebug(string.Format("Attach channel {0}", subscription.ChannelId));
					RealTimeCameraChannel channel = ServerContext.GetServerRealTimeCameraChannel(subscription.ChannelId);
					if (channel != null) channel.AttachEventQueue(_subscriptionId, EventQueue, null, subscription.ChannelEventTypes);
				}

				// Reattaches a verified channel that no longer holds this subscription's queue.
				foreach (ChannelEventSubscription subscription in toVerify)
				{
					RealTimeCameraChannel channel = ServerContext.GetServerRealTimeCameraChannel(subscription.ChannelId);
					if (channel != null && !channel.IsAttachedToEvents(_subscriptionId))
					{
						SubscriptionLogger.LogDebug(string.Format("Reattach channel {0}", subscription.ChannelId));
						channel.AttachEventQueue(_subscriptionId, EventQueue, null, subscription.ChannelEventTypes);
					}
				}
			}

			// The request becomes the active list after either path.
			_actualChannelSubscriptions = requested.ToList();
			_lastSubscribeRequestId = request.Id;
			SubscriptionLogger.LogDebug("Subscribe finished");
		}
	}

	/// <summary>
	/// Logs every processor as login-workstation|address. It counts distinct non-external logins
	/// and raises the limit event at most once per instance. The return value is always null.
	/// </summary>
	public Exception LogClientList(InfoChannelRequest a)
	{
		Dictionary<Guid, RequestEntry> requests = ActiveRequests.GetAll();
		int total = requests.Count;
		int clientCnt = 0;
		List<string> logins = new List<string>();
		var channelRequests = new StringBuilder();
		foreach (RequestEntry entry in requests.Values)
		{
			InfoChannelRequestProcessor processor = entry.GetProcessor() as InfoChannelRequestProcessor;
			if (processor == null) continue;
			string login = processor.ClientData.Login;
			int wsId = processor.ClientData.WsId;
			int address = processor.ClientData.ConsumerAddr;
			channelRequests.AppendFormat("({0}-{1}|{2})", login, wsId, address);
			if (logins.Contains(login) || processor._externalClient) continue;
			logins.Add(login);
			clientCnt++;
		}

		ClientListLog.Write("Clients", string.Format("{0}: {1}, total: {2}", _clientDescription, channelRequests, total), false);
		if (!_clientLimitExceeded && clientCnt > ServerContext.LicenseParameters.MaxClients)
		{
			CoreEvent ev = CoreEvent.CreateSystemEvent(new ClientLimitExceededEvent(ServerContext.LicenseParameters.MaxClients), SystemInitiators.GetInitiator(SystemInitiatorTypes.Server), EventCategories.Service);
			_clientLimitExceeded = true;
			EventQueue.Enqueue(ev);
		}

		return null;
	}

	private void EnqueueSystemEvent(RawEvent raw)
	{
		CoreEvent ev = CoreEvent.CreateSystemEvent(raw, SystemInitiators.GetInitiator(SystemInitiatorTypes.Server), EventCategories.Service);
		EventQueue.Enqueue(ev);
	}

	/// <summary>
	/// Decodes the block with the stamp's key and subtracts the balance slot value from the primary
	/// slot value.
	/// </summary>
	private static int GetAllowedClients(byte[] block, DateTime stamp)
	{
		int[] slots = DecodeSlots(block, stamp);
		int primary, secondary, balance;
		GetSlotIndices(stamp, out primary, out secondary, out balance);
		return SlotValue(slots, primary) - SlotValue(slots, balance);
	}

	/// <summary>
	/// Slot positions come from the stamp's hour, minute and second. Balance always ends up
	/// distinct from both; secondary equals primary only when the second is 0.
	/// </summary>
	private static void GetSlotIndices(DateTime stamp, out int primary, out int secondary, out int balance)
	{
		primary = stamp.Hour;
		secondary = stamp.Minute;
		balance = stamp.Second;
		if (secondary == primary) secondary = primary ^ balance;
		while (balance == primary || balance == secondary) balance++;
	}

	/// <summary>
	/// An out-of-range index yields the slot count, 61, instead of throwing.
	/// </summary>
	private static int SlotValue(int[] slots, int index)
	{
		if (index < 0 || index >= slots.Length) return slots.Length;
		return slots[index];
	}

	private static void SetSlot(int[] slots, int index, int value)
	{
		if (index >= 0 && index < slots.Length) slots[index] = value;
	}

	/// <summary>
	/// The key is a hash of the stamp's ticks. Each 4-byte integer is XORed with it; a block
	/// shorter than 244 bytes throws at end of stream.
	/// </summary>
	private static int[] DecodeSlots(byte[] block, DateTime stamp)
	{
		int key = DateTimeHashUtility.ComputeTicksHash(stamp);
		int[] slots = new int[LicenseSlotCount];
		using (BinaryReader reader = new BinaryReader(new MemoryStream(block)))
		{
			for (int i = 0; i < slots.Length; i++)
			{
				slots[i] = reader.ReadInt32() ^ key;
			}
		}

		return slots;
	}

	/// <summary>
	/// Inverse of DecodeSlots: XOR with the same stamp's key round-trips the values.
	/// </summary>
	private static byte[] EncodeSlots(int[] slots, DateTime stamp)
	{
		int key = DateTimeHashUtility.ComputeTicksHash(stamp);
		using (MemoryStream stream = new MemoryStream())
		using (BinaryWriter writer = new BinaryWriter(stream))
		{
			foreach (int slot in slots)
			{
				writer.Write(slot ^ key);
			}

			writer.Flush();
			return stream.ToArray();
		}
	}

	private static int[] CreateFillerSlots()
	{
		int[] slots = new int[LicenseSlotCount];
		byte[] buffer = new byte[4];
		using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
		{
			for (int i = 0; i < slots.Length; i++)
			{
				rng.GetBytes(buffer);
				// Masking the sign bit keeps filler values non-negative.
				slots[i] = BitConverter.ToInt32(buffer, 0) & int.MaxValue;
			}
		}

		return slots;
	}

	/// <summary>
	/// One row of the shared client table: the current subscription id and the time of the last
	/// close.
	/// </summary>
	private class ClientEntry
	{
		public Guid SubscriptionId { get; set; }
		public DateTime LastSeen { get; set; }
	}
}
