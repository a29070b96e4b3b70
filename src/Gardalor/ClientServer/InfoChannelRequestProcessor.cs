/*
 * Streams core events to one connected client over a channel that never reports its work as done.
 * The constructor creates a RealTimeChannelManager, passing this processor as the IEventChannel,
 * and sets that manager's EventQueue as queueReader. Events pushed through SendEvent and events
 * read out for sending therefore go through the same queue. Initialization, per-send preparation,
 * validation and release all delegate to the same manager. Subscriptions arrive separately through
 * ProcessSubscribeEventsCommand, called by the subscribe-events processor.
 */
namespace Gardalor.ClientServer
{
 using System;
 using System.Net.Sockets;
 using Gardalor.Util;
 using Gardalor.Protection;
 using Gardalor;
 using Gardalor.Config;
 using Gardalor.ClientServer.Response;
 using Gardalor.CommandExecutive;
 using Gardalor.Monitoring;
 using Gardalor.RealTimeFrameProviding;
 using Localization;
 
 [RequestProcessorRegInfo(NeedAuth = true, NeedConfig = true, NeedLicense = true, NeedSameVersion = false)]
 public class InfoChannelRequestProcessor : StreamedRequestProcessor<InfoChannelRequest, CoreEvent>,
  IEventChannel
 {
 private readonly RealTimeChannelManager _infoChannelController;

 public static DateTime LastUpdateTime;

 public static byte[] CachedData;
 
 public override string ToString()
 {
 	return "ПОТОК КЛИЕНТ СЕРВЕРА ОТПРАВЛЯЕТ СОБЫТИЯ ( НЕ ЗАПРОСЫ )";
 }
 
 public bool _externalClient
 {
 	get
 	{
 		return this._infoChannelController.ExternalClient;
 	}
 }

 /// <summary>
 /// Always false, so this processor never reports completion, unlike the one-shot key list
 /// processor, which sets its flag after a single batch.
 /// </summary>
 protected override bool _WorkDone
 {
 	get
 	{
 		return false;
 	}
 }

 public InfoChannelRequestProcessor(IChannelsConfigReader channelsConfigReader,
 	IMultiServerConfigReader multiServerConfigReader)
 {
 	// The manager receives this instance as its event channel, so it can reach SendEvent, UserName
 	// and ClientData.
 	this._infoChannelController = new RealTimeChannelManager(channelsConfigReader, multiServerConfigReader, base.ClientData, this);
 	this.MaxSentObjects = 60;
 	// The queue that SendEvent fills is the same one handed over here as the reader, so enqueued
 	// events are what gets streamed.
 	this.queueReader = _infoChannelController.EventQueue;
 }

 public void ProcessSubscribeEventsCommand(SubscribeEventsRequest subscribeEventsRequest)
 {
 	this._infoChannelController.SubscribeEvents(subscribeEventsRequest);
 }

 protected override void _Initialize(InfoChannelRequest request)
 {
 	this._infoChannelController.ProcessRequest(request);
 }
 
 protected override void _PrepareDataForSending(InfoChannelRequest request)
 {
 	this._infoChannelController.CheckKeepAlive(request);
 }

 protected override void _Release()
 {
 	this._infoChannelController.Close();
 }
 
 protected override Exception _ValidateRequestSafe(InfoChannelRequest request)
 {
 	return _infoChannelController.CheckClientLimit(request);
 }
 
 /// <summary>
 /// Only enqueues, so delivery happens when the queue is drained for sending rather than inside
 /// this call.
 /// </summary>
 void IEventChannel.SendEvent(CoreEvent ev)
 {
 	this._infoChannelController.EventQueue.Enqueue(ev);
 }

 string IEventChannel.UserName
 {
 	get
 	{
 		return this._infoChannelController.CurrentRequest.AuthInfo.UserName;
 	}
 }

 public Guid ProcessorId
	{
  get;
	}

 ClientContext IEventChannel.ClientData
 {
 	get
 	{
 		return base.ClientData;
 	}
 }
 }
}
