/*
 * Tests the MixPanel client's queueing and sending against RecordingWebClient. RecordingWebClient
 * serves as both the factory and the client it makes, records every send, and leaves each open
 * until the test calls Reply or Fail. A fixed Clock lets a test move time before adding a message;
 * the Client subclass only exposes the protected AddMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using ValvaTec.Common;
using Xunit;

namespace ValvaTec.Tests
{
    /// <summary>
    /// Records each send and lets the test answer it.
    /// </summary>
    public class RecordingWebClient : MixPanelClient.IWebClientFactory, MixPanelClient.IWebClientImpl
    {
        public class Send
        {
            public Uri Uri;
            public string Body;
            public Action<Exception, bool, object, string> Complete;
            public object UserData;

            public void Reply(string result) => Complete(null, false, UserData, result);
            public void Fail(Exception error) => Complete(error, false, UserData, null);
            /// <summary>
            /// Reverses the body encoding: drop the "data=" prefix, Base64-decode, read as UTF-8
            /// and parse the JSON array of messages.
            /// </summary>
            public JArray Json => JArray.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(Body.Substring("data=".Length))));
        }

        public readonly List<Send> Sends = new List<Send>();

        /// <summary>
        /// Make returns the same object each time, so every send of a client lands in one Sends
        /// list.
        /// </summary>
        public MixPanelClient.IWebClientImpl Make() => this;

        public void SendStringAsync(Uri uri, string method, IEnumerable<string> headers, string body, object userData, Action<Exception, bool, object, string> complete)
        {
            lock (Sends)
                Sends.Add(new Send { Uri = uri, Body = body, Complete = complete, UserData = userData });
        }
    }

    public class MixPanelClientTests
    {
        private class Client : MixPanelClient
        {
            public Client(ConfigSet config) : base(config) { }
            public void Add(Message m) => AddMessage(m);
        }

        private class Clock : ITimeSource
        {
            public DateTime Time = DateTime.UtcNow;
            public DateTime Now() => Time;
        }

        private readonly RecordingWebClient _web = new RecordingWebClient();
        private readonly Clock _clock = new Clock();

        private Client MakeClient(Action<MixPanelClient.ConfigSet> configure = null)
        {
            var config = new MixPanelClient.ConfigSet { WebClientFactory = _web, TimeSource = _clock };
            configure?.Invoke(config);
            return new Client(config);
        }

        /// <summary>
        /// A null distinctId or token leaves that property out, which the queueing test relies on.
        /// </summary>
        private static MixPanelClient.TrackEvent Event(string name, string distinctId = "id1", string token = "tok")
        {
            var e = new MixPanelClient.TrackEvent(name);
            if (distinctId != null) e.Properties["distinct_id"] = distinctId;
            if (token != null) e.Properties["token"] = token;
            return e;
        }

        [Fact]
        public void TrackAndEngageAreSentToTheirUrlsAndAReplyOfOneRemovesThem()
        {
            var client = MakeClient();
            var sent = new List<string>();
            var track = Event("Started");
            track.Properties["count"] = 3;
            track.OnSent = () => sent.Add("track");
            var update = new MixPanelClient.SetUpdate("tok", "id1");
            update.Set["plan"] = "free";
            update.OnSent = () => sent.Add("update");
            client.Add(track);
            client.Add(update);
            var done = 0;
            client.WhenNoMessages(() => done++);

            // Both messages are already sent, one per URL. Their order in Sends is not relied on,
            // so each is picked by its Uri.
            Assert.Equal(2, _web.Sends.Count);
            var events = _web.Sends.Single(s => s.Uri.ToString() == client.Config.EventApiUrl);
            var updates = _web.Sends.Single(s => s.Uri.ToString() == client.Config.UpdateApiUrl);
            Assert.Equal("Started", (string)events.Json[0]["event"]);
            Assert.Equal("id1", (string)events.Json[0]["properties"]["distinct_id"]);
            Assert.Equal(3, (int)events.Json[0]["properties"]["count"]);
            Assert.Equal("tok", (string)updates.Json[0]["$token"]);
            Assert.Equal("id1", (string)updates.Json[0]["$distinct_id"]);
            Assert.Equal("free", (string)updates.Json[0]["$set"]["plan"]);

            // The WhenNoMessages callback waits for both replies: after the event reply done is
            // still 0, and after the update reply it is 1 and each OnSent has run.
            events.Reply("1");
            Assert.Equal(0, done);
            updates.Reply("1");
            Assert.Equal(new[] { "track", "update" }, sent);
            Assert.Equal(1, done);
            // 0 means nothing is left to send.
            Assert.Equal(0, client.TestSendPendingMessages());
        }

        [Fact]
        public void AFailedSendKeepsAMessageForItsLifetimeThenDropsIt()
        {
            var client = MakeClient();
            var notSent = 0;
            var e = Event("Started");
            e.Lifetime = 2;
            e.OnNotSent = () => notSent++;
            client.Add(e);

            // Returns 1, the one message sent. The reply "0" then counts as a failed attempt, so
            // with Lifetime 2 the message is kept for a second try. The WebException ends that
            // try, OnNotSent runs once and the message is dropped.
            Assert.Equal(1, client.TestSendPendingMessages());
            _web.Sends[0].Reply("0");
            Assert.Equal(0, notSent);
            Assert.Equal(1, client.TestSendPendingMessages());
            _web.Sends[1].Fail(new WebException("refused"));
            Assert.Equal(1, notSent);
            Assert.Equal(0, client.TestSendPendingMessages());
        }

        [Fact]
        public void OnlyEventsWithIdAndTokenAreQueuedAndMaxMessagesDropsTheOldest()
        {
            var client = MakeClient(c => c.MaxMessages = 2);
            client.Add(Event("NoId", distinctId: null));
            client.Add(Event("NoToken", token: null));
            // Each event lacks distinct_id or token, so nothing was queued and nothing is sent.
            Assert.Equal(0, client.TestSendPendingMessages());

            client.Add(Event("First"));
            client.Add(Event("Second"));
            client.Add(Event("Third"));
            client.TestSendPendingMessages();
            // With MaxMessages 2 the third add pushes out First, and the two left go out together
            // in one send.
            Assert.Equal(new[] { "Second", "Third" }, _web.Sends.Single().Json.Select(j => (string)j["event"]));
        }

        [Theory]
        [InlineData(false, 30, 0, 0)]
        [InlineData(false, 30, 60, 1)]
        [InlineData(true, 30, 0, 1)]
        [InlineData(false, 1, 0, 1)]
        public void NothingIsSentBeforeTheIntervalUnlessUnbufferedOrAtTheHighWaterMark(bool unbuffered, long highWaterMark, int secondsLater, int sends)
        {
            var client = MakeClient(c =>
            {
                c.Unbuffered = unbuffered;
                c.HighWaterMark = highWaterMark;
            });
            // The clock moves after the client is made and before the add, so 60 s later the
            // interval has passed while 0 s has not. Unbuffered, or a HighWaterMark of 1, sends on
            // the first add regardless of time.
            _clock.Time = _clock.Time.AddSeconds(secondsLater);
            client.Add(Event("Started"));
            Assert.Equal(sends, _web.Sends.Count);
        }
    }
}
