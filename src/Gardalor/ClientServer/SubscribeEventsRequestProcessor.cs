/*
 * Routes a subscription request to an already open info channel. Validation looks up the channel
 * in InfoChannelRegistry by InfoChannelId and keeps its processor. Processing then passes the
 * request to that processor's ProcessSubscribeEventsCommand.
 */
using System;
using System.Net.Sockets;
using Gardalor.Util;
using Gardalor.RealTimeFrameProviders;
using Localization;

namespace Gardalor.ClientServer
{
    [RequestProcessorRegInfo(NeedAuth = true, NeedConfig = true, NeedLicense = true, NeedSameVersion = false)]
    public class SubscribeEventsRequestProcessor:RequestProcessor<SubscribeEventsRequest>
    {
        private InfoChannelRequestProcessor _iChProcessor;

        public override string ToString()
        {
            return "КЛИЕНТ СЕРВЕРА ПОЛУЧАЕТ СОБЫТИЯ ( НЕ ЗАПРОСЫ )";
        }

        protected override Exception _ValidateRequestSafe(SubscribeEventsRequest request)
        {
            ClientProcessorEntry entry = InfoChannelRegistry.GetInfoChannel(request.InfoChannelId);
            if (entry != null)
            {
                // The stored processor is reused in ProcessRequestInternal, which depends on
                // validation having succeeded first.
                _iChProcessor = (InfoChannelRequestProcessor)entry.GetIChProcessor();
                if (_iChProcessor!=null)
                {
                    return null;
                }
            }
            // Reached when no channel is registered under the id, or when the registered entry has
            // no processor.
            return new ServerRequestErrorException(Strings.ServerLib.UnknownInfoChannel);
        }

        protected override void ProcessRequestInternal(SubscribeEventsRequest request)
        {
            _iChProcessor.ProcessSubscribeEventsCommand(request);
        }
    }
}
