using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Gardalor.ClientServer;
using Gardalor.ClientServer.Response;
using Gardalor.Config;
using Gardalor.ServerCore;
using Xunit;

namespace Gardalor.Tests
{
    /// <summary>
    /// Behind the licence gate: the tests set only what the licence loader would set.
    /// </summary>
    public class InfoChannelTests
    {
        /// <summary>
        /// A closed sink acts like a client that hung up: Send answers false, and Close expects the
        /// run to end then.
        /// </summary>
        private class CollectingSink : IReplySink
        {
            public readonly BlockingCollection<CoreEvent> Events = new BlockingCollection<CoreEvent>();
            public volatile bool Closed;

            public bool Send(object data)
            {
                if (Closed)
                {
                    return false;
                }
                // The processor must send CoreEvent objects, or this cast throws inside the
                // processor.
                Events.Add((CoreEvent)data);
                return true;
            }

            /// <summary>
            /// The next event's content, which must come within 3 s and be of that type.
            /// </summary>
            public T Next<T>()
            {
                CoreEvent ev;
                Assert.True(Events.TryTake(out ev, 3000));
                return Assert.IsType<T>(ev.RawEvent);
            }
        }

        private static readonly AuthInfo Admin = new AuthInfo { UserName = "admin", Password = "admin" };

        private static RequestDispatcher Dispatcher()
        {
            var settings = new GardalorSettings { CameraChannels = TestServer.Settings.CameraChannels };
            settings.Servers.Add(new ServerSettings { Name = ServerContext.GetServerName(), UseFastReservation = true });
            // Only the config reader is registered, so these dispatchers serve Create and Execute
            // and never Handle.
            return new RequestDispatcher(new SettingsConfigReader(settings));
        }

        /// <summary>
        /// Licence data allowing that many clients, as the licence loader caches it.
        /// </summary>
        private static void SetLicence(int maxClients)
        {
            // A fixed UTC time at hour 1, so the slot for index 1 carries the client limit.
            var time = new DateTime(2026, 12, 1, 1, 2, 3, DateTimeKind.Utc);
            int key = DateTimeHashUtil.ComputeTicksHash(time);
            var data = new MemoryStream();
            using (var writer = new BinaryWriter(data))
            {
                for (int i = 0; i < 61; i++)
                {
                    // Example: SetLicence(5) writes 5 ^ key at index 1 and 0 ^ key, that is key,
                    // at the other 60 slots.
                    writer.Write((i == time.Hour ? maxClients : 0) ^ key);
                }
            }
            InfoChannelRequestProcessor.LastUpdateTime = time;
            InfoChannelRequestProcessor.CachedData = data.ToArray();
            ServerContext.LicenseParameters = new LicenseParameters { MaxClients = maxClients };
        }

        private static Task Open(string clientId, Guid id, CollectingSink sink)
        {
            // Create and Execute are called directly, which skips Handle and CheckAccess, so the
            // server state is not checked.
            RequestProcessorBase processor = Dispatcher().Create(typeof(InfoChannelRequestProcessor), new ClientContext { ClientId = clientId, RouteId = 1, ProtocolVersion = 3 });
            Task run = Task.Run(() => RequestDispatcher.Execute(processor, new InfoChannelRequest { Id = id, AuthInfo = Admin }, sink));
            // SpinUntil gives false on timeout without failing the test, so a channel that never
            // registers shows up later as a missing event.
            SpinWait.SpinUntil(() => InfoChannelRegistry.GetInfoChannel(id) != null, 5000);
            return run;
        }

        private static void Close(CollectingSink sink, Task run)
        {
            sink.Closed = true;
            // Fails when the run has not ended within 5 s of the sink closing.
            Assert.True(run.Wait(5000));
        }

        [Fact]
        public void FromTheStartInfoChannelAndSubscribeRequestsAreRefusedForWantOfALicence()
        {
            string auth = ",\"AuthInfo\":{\"UserName\":\"admin\",\"Password\":\"admin\"},\"ClientId\":\"c1\",\"RouteId\":1,\"ProtocolVersion\":3}";
            // Going through TestServer.Send, both requests reach CheckAccess and stop at the
            // licence check.
            string[] refusal = { "{\"Error\":\"The server holds no licence\"}" };

            Assert.Equal(refusal, TestServer.Send("{\"Type\":\"InfoChannelRequest\",\"Id\":\"" + Guid.NewGuid() + "\"" + auth));
            Assert.Equal(refusal, TestServer.Send("{\"Type\":\"SubscribeEventsRequest\",\"Id\":\"" + Guid.NewGuid() + "\",\"InfoChannelId\":\"" + Guid.NewGuid() + "\"" + auth));
        }

        [Fact]
        public void KeepAlivesArriveOnAnOpenInfoChannel()
        {
            SetLicence(5);
            var sink = new CollectingSink();
            Task run = Open("keep-alive", Guid.NewGuid(), sink);

            sink.Next<KeepAliveEvent>();
            Close(sink, run);
        }

        [Fact]
        public void OneClientTooManyGetsTheClientLimitNotice()
        {
            SetLicence(1);
            var firstSink = new CollectingSink();
            var secondSink = new CollectingSink();
            Task first = Open("first", Guid.NewGuid(), firstSink);
            // The second client opens once the first has passed its checks and sent a keep-alive.
            firstSink.Next<KeepAliveEvent>();
            Task second = Open("second", Guid.NewGuid(), secondSink);

            // The limit is 1 and the first client holds it, so the second is refused with that
            // limit.
            Assert.Equal(1, secondSink.Next<ClientLimitExceededEvent>().MaxClients);
            // The first client keeps getting keep-alives after the second is refused.
            firstSink.Next<KeepAliveEvent>();
            Close(firstSink, first);
            Close(secondSink, second);
        }

        [Fact]
        public void SubscribeRequestsReachTheirInfoChannelWhoseFirstSubscriptionNeedsLicenceData()
        {
            SetLicence(5);
            // The sink is null, so the subscribe processor is expected to throw before it sends
            // anything.
            Func<Guid, Exception> subscribe = channelId => Assert.ThrowsAny<Exception>(() => RequestDispatcher.Execute(
                Dispatcher().Create(typeof(SubscribeEventsRequestProcessor), new ClientContext { ClientId = "subscriber" }),
                new SubscribeEventsRequest
                {
                    Id = Guid.NewGuid(),
                    AuthInfo = Admin,
                    InfoChannelId = channelId,
                    ChannelEventSubscriptions = new List<ChannelEventSubscription> { new ChannelEventSubscription { ChannelId = ServerContext.ServerSettings.CameraChannels[0], ChannelEventTypes = 1 } }
                }, null));

            Assert.Equal(Localization.Strings.ServerLib.UnknownInfoChannel, Assert.IsType<ServerRequestErrorException>(subscribe(Guid.NewGuid())).Message);

            var sink = new CollectingSink();
            Guid infoChannelId = Guid.NewGuid();
            Task run = Open("subscriber", infoChannelId, sink);
            // With the channel open, the request gets past the channel lookup and fails on the
            // licence data file instead.
            Assert.Equal("License data file could not be read", subscribe(infoChannelId).Message);
            Close(sink, run);
        }
    }
}
