using System;
using System.Text.Json.Serialization;

namespace Gardalor
{
    /// <summary>
    /// What an event says, by its type.
    /// </summary>
    [JsonPolymorphic]
    [JsonDerivedType(typeof(KeepAliveEvent), "KeepAlive")]
    [JsonDerivedType(typeof(ClientLimitExceededEvent), "ClientLimitExceeded")]
    public abstract class RawEvent
    {
    }

    /// <summary>
    /// Tells an info-channel client that the channel is alive.
    /// </summary>
    public class KeepAliveEvent : RawEvent
    {
    }

    /// <summary>
    /// Tells a client that more clients are connected than the licence allows.
    /// </summary>
    public class ClientLimitExceededEvent : RawEvent
    {
        public ClientLimitExceededEvent(int maxClients)
        {
            MaxClients = maxClients;
        }

        public int MaxClients { get; }
    }

    public enum EventCategories
    {
        None
    }

    public enum SystemInitiatorTypes
    {
        ClientServer
    }

    public static class SystemInitiators
    {
        /// <summary>
        /// The name that events raised by that part of the system carry as their initiator.
        /// </summary>
        public static string GetInitiator(SystemInitiatorTypes type)
        {
            return type.ToString();
        }
    }

    /// <summary>
    /// An event as the server sends it: what it says, who raised it and its category.
    /// </summary>
    public class CoreEvent
    {
        public RawEvent RawEvent { get; private set; }
        public string Initiator { get; private set; }
        public EventCategories Category { get; private set; }

        public static CoreEvent CreateSystemEvent(RawEvent rawEvent, string initiator, EventCategories category)
        {
            return new CoreEvent { RawEvent = rawEvent, Initiator = initiator, Category = category };
        }
    }

    public class NewChannelEventEventArgs : EventArgs
    {
        public NewChannelEventEventArgs(CoreEvent chEvent)
        {
            ChEvent = chEvent;
        }

        public CoreEvent ChEvent { get; }
    }

    public delegate void NewChannelEventEventHandler(object sender, NewChannelEventEventArgs e);

    /// <summary>
    /// A subscriber of the system-events channel: which events it takes and where they go.
    /// </summary>
    public class SystemEventsSubscriber
    {
        public SystemEventsSubscriber(ClientServer.SelectedItems<Guid> subscribedEvents, NewChannelEventEventHandler handler)
        {
            SubscribedEvents = subscribedEvents;
            Handler = handler;
        }

        public ClientServer.SelectedItems<Guid> SubscribedEvents { get; }
        public NewChannelEventEventHandler Handler { get; }
    }
}
