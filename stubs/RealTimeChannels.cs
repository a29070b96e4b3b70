// Stand-ins for the video pipeline's channels. A camera channel holds the event queues attached to
// it, and the system-events channel holds its subscribers; no camera or system event source feeds
// them here.
using System;
using System.Collections.Generic;
using Gardalor;
using Gardalor.ClientServer;
using Gardalor.CommandExecutive;

namespace Gardalor.RealTimeFrameProviding
{
    public class RealTimeCameraChannel
    {
        private readonly Dictionary<Guid, InfoChannelEventQueue> _eventQueues = new Dictionary<Guid, InfoChannelEventQueue>();

        public RealTimeCameraChannel(Guid channelId)
        {
            ChannelId = channelId;
        }

        public Guid ChannelId { get; }

        public void AttachEventQueue(Guid queueId, InfoChannelEventQueue queue, IEventChannel eventChannel, int channelEventTypes)
        {
            lock (_eventQueues)
            {
                _eventQueues[queueId] = queue;
            }
        }

        public void DetachEventQueue(Guid queueId)
        {
            lock (_eventQueues)
            {
                _eventQueues.Remove(queueId);
            }
        }

        public bool IsAttachedToEvents(Guid queueId)
        {
            lock (_eventQueues)
            {
                return _eventQueues.ContainsKey(queueId);
            }
        }
    }
}

namespace Gardalor.RealTimeFrameProviders
{
    public class RealTimeSystemEventsChannel
    {
        private readonly Dictionary<Guid, SystemEventsSubscriber> _subscribers = new Dictionary<Guid, SystemEventsSubscriber>();

        public void SubscribeEvents(Guid subscriberId, SystemEventsSubscriber subscriber)
        {
            lock (_subscribers)
            {
                _subscribers[subscriberId] = subscriber;
            }
        }

        public void UnsubscribeEvents(Guid subscriberId)
        {
            lock (_subscribers)
            {
                _subscribers.Remove(subscriberId);
            }
        }
    }
}
