using System;
using System.Collections.Generic;
using Gardalor.CommandExecutive;

namespace Gardalor.ClientServer
{
    public class InfoChannelRequest : ServerRequest
    {
        /// <summary>
        /// An external client is not counted toward the licensed clients.
        /// </summary>
        public bool ExternalClient { get; set; }
    }

    public class SubscribeEventsRequest : ServerRequest
    {
        /// <summary>
        /// The request id of the info channel whose subscriptions change.
        /// </summary>
        public Guid InfoChannelId { get; set; }
        public List<ChannelEventSubscription> ChannelEventSubscriptions { get; set; } = new List<ChannelEventSubscription>();
        public SelectedItems<Guid> SubscribedSystemEvents { get; set; } = SelectedItems<Guid>.CreateNothing();
    }

    public class ChannelEventSubscription
    {
        public Guid ChannelId { get; set; }

        /// <summary>
        /// The camera channel's event types, as a mask.
        /// </summary>
        public int ChannelEventTypes { get; set; }

        public override string ToString()
        {
            return ChannelId + ":" + ChannelEventTypes;
        }
    }

    /// <summary>
    /// All items, or the ones listed.
    /// </summary>
    public class SelectedItems<T>
    {
        public bool All { get; set; }
        public List<T> Items { get; set; } = new List<T>();

        public static SelectedItems<T> CreateNothing()
        {
            return new SelectedItems<T>();
        }

        public static SelectedItems<T> CreateAll()
        {
            return new SelectedItems<T> { All = true };
        }

        public SelectedItems<T> GetCopy()
        {
            return new SelectedItems<T> { All = All, Items = new List<T>(Items) };
        }
    }

    /// <summary>
    /// The events waiting to be sent on one info channel; when full, the oldest is dropped.
    /// </summary>
    public class InfoChannelEventQueue : DataQueue<CoreEvent>
    {
        public InfoChannelEventQueue(int capacity) : base(capacity, true, false)
        {
        }
    }

    public class ClientProcessorEntry
    {
        private readonly RequestProcessorBase _processor;

        public ClientProcessorEntry(RequestProcessorBase processor)
        {
            _processor = processor;
        }

        public RequestProcessorBase GetProcessor()
        {
            return _processor;
        }

        public IEventChannel GetIChProcessor()
        {
            return _processor as IEventChannel;
        }
    }

    /// <summary>
    /// The running info channels, under their requests' ids.
    /// </summary>
    public static class InfoChannelRegistry
    {
        private static readonly Dictionary<Guid, ClientProcessorEntry> _channels = new Dictionary<Guid, ClientProcessorEntry>();

        internal static void Add(Guid requestId, RequestProcessorBase processor)
        {
            lock (_channels)
            {
                _channels[requestId] = new ClientProcessorEntry(processor);
            }
        }

        internal static void Remove(Guid requestId)
        {
            lock (_channels)
            {
                _channels.Remove(requestId);
            }
        }

        public static ClientProcessorEntry GetInfoChannel(Guid requestId)
        {
            lock (_channels)
            {
                ClientProcessorEntry entry;
                return _channels.TryGetValue(requestId, out entry) ? entry : null;
            }
        }

        /// <summary>
        /// A copy of the running channels.
        /// </summary>
        public static Dictionary<Guid, ClientProcessorEntry> GetProcessors()
        {
            lock (_channels)
            {
                return new Dictionary<Guid, ClientProcessorEntry>(_channels);
            }
        }
    }
}

namespace Gardalor.CommandExecutive
{
    /// <summary>
    /// A client's channel that events are sent on.
    /// </summary>
    public interface IEventChannel
    {
        void SendEvent(Gardalor.CoreEvent ev);
        string UserName { get; }
        Gardalor.ClientServer.ClientContext ClientData { get; }
    }
}
