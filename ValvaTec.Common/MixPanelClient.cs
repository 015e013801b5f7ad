/*
 * Queues analytics messages, batches them and posts them asynchronously to the tracking service's
 * track and engage endpoints. AddMessage drops messages without content, appends the rest to a
 * shared list and calls CheckPendingMessages, which sends when the client is unbuffered, the queue
 * reaches the high-water mark, or the minimum interval has passed. SendPendingMessages marks
 * batched messages as in flight and hands their id lists to a web client. SendStringComplete then
 * removes those messages on success, or releases them for retry and drops the ones whose lifetime
 * is used up. All queue access takes a lock on the list because completions call back into it.
 * WhenNoMessages registers a callback that runs once the queue is empty.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using ValvaTec.Common;
using JsonDict = System.Collections.Generic.Dictionary<string, object>;
using JsonList = System.Collections.Generic.List<object>;
using StringDict = System.Collections.Generic.Dictionary<string, string>;
using StringList = System.Collections.Generic.List<string>;

namespace ValvaTec.Common
{
  public class MixPanelClient
  {
    /// <summary>
    /// Read again on every send decision, so changes to the config take effect on the next call.
    /// </summary>
    public ConfigSet Config { get; set; }
    /// <summary>
    /// Holds at most one callback: WhenNoMessages overwrites any earlier one, and
    /// CheckAllIsSaidAndDone clears it before invoking it.
    /// </summary>
    public System.Action WhenAllIsSaidAndDone { get; set; }

    /// <summary>
    /// Forces a send whatever the interval or high-water mark, then runs the callback at once if
    /// the queue is empty. Messages leave the queue only when a send completes, so anything still
    /// in flight counts as not empty and the callback is left for the completion handler.
    /// </summary>
    public void WhenNoMessages(System.Action callback)
    {
      // Attempt to send any pending messages to allow us to detect they've all gone.
      SendPendingMessages();
      bool noMessages;
      lock(_messages)
      {
        noMessages = _messages.Count == 0;
        // Stored under the lock, so a send that completes after the check finds the callback.
        if(!noMessages) WhenAllIsSaidAndDone = callback;
      }
      if(noMessages)
      {
        if(callback != null) callback();
      }
    }

    ////////////////////////////////////////////////////////////////////////////////
    // Messages to be sent to MixPanel.

    private readonly MessageList _messages = new MessageList();
    /// <summary>
    /// Starts at construction time, so with the default 57-second interval the first time-based
    /// send waits that long after the client is created; later values come from Config.TimeSource.
    /// </summary>
    private DateTime _lastSend = DateTime.UtcNow;

    ////////////////////////////////////////////////////////////////////////////////
    // Public interface for client initialization/use.

    public MixPanelClient(ConfigSet config)
    {
      Config = config;
    }

    ////////////////////////////////////////////////////////////////////////////////
    // Protected methods.

    protected void AddMessage(Message m)
    {
      // Add the event to the queue.
      lock(_messages)
      {
        // Checked inside the lock; empty messages are logged and never queued, so their OnSent and
        // OnNotSent never run.
        if(!m.HasContent())
        {
          Log.Info($"Skipping empty {GetMessageTypeNameDespiteObfuscation(m)}: {m.AsNode().ToJson()}");
          return;
        }
        Log.Info($"{nameof(MixPanelClient)}: {m.Id} {m.AsNode().ToJson()}");
        _messages.Add(m);
      }
      // If we're ready to send events, then do so.
      CheckPendingMessages();
      // Clean up any old messages in the queue.
      ManageQueueLength();
    }

    /// <summary>
    /// Returns a fixed name for known message types and the runtime type name otherwise. Order
    /// matters because a pattern on a base type also matches derived types: Event is tested before
    /// TrackEvent and the EngageUpdate subclasses before EngageUpdate. For example, a
    /// TransactionUpdate matches the AppendUpdate case and is logged as "AppendUpdate".
    /// </summary>
    private static string GetMessageTypeNameDespiteObfuscation(Message m)
    {
      var typeName = m.GetType().Name;
      switch(m)
      {
      case Event _: typeName = nameof(Event);
        break;
      case SetUpdate _: typeName = nameof(SetUpdate);
        break;
      case SetOnceUpdate _: typeName = nameof(SetOnceUpdate);
        break;
      case AddUpdate _: typeName = nameof(AddUpdate);
        break;
      case AppendUpdate _: typeName = nameof(AppendUpdate);
        break;
      case TrackEvent _: typeName = nameof(TrackEvent);
        break;
      case EngageUpdate _: typeName = nameof(EngageUpdate);
        break;
      }
      return typeName;
    }

    /// <summary>
    /// Sends only when something is queued and one trigger holds. Example with defaults: 5 messages
    /// queued 60 seconds after the last send go out because 60 &gt;= 57; 30 messages queued after
    /// 10 seconds also go out because 30 &gt;= HighWaterMark.
    /// </summary>
    protected void CheckPendingMessages()
    {
      // Elapsed time is computed before taking the lock; only the counts are read under it.
      bool useMinInterval = (Config.TimeSource.Now() - _lastSend).TotalSeconds >= Config.MinSendIntervalSec;
      bool tooManyEvents;
      bool haveEvents;
      lock(_messages)
      {
        tooManyEvents = _messages.Count >= Config.HighWaterMark;
        haveEvents = _messages.Count > 0;
      }
      if(haveEvents && (Config.Unbuffered || tooManyEvents || useMinInterval))
      {
        // Updated before sending and whatever the outcome, so a failed send still restarts the
        // interval.
        _lastSend = Config.TimeSource.Now();
        SendPendingMessages();
      }
    }

    /// <summary>
    /// Encodes the text as UTF-8 and then Base64, e.g. "[]" becomes "W10=".
    /// </summary>
    private static string Base64Encode(string text)
    {
      return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    }

    /// <summary>
    /// Returns the number of ids handed to web clients, not the number the server confirmed. The
    /// lock is held until both async sends have started, so a completion handler that needs the
    /// lock waits until batching is finished.
    /// </summary>
    protected int SendPendingMessages()
    {
      int result = 0;  // Number of messages sent.
      lock(_messages)
      {
        var events = new MessageIdList();
        var events_string = "";
        var updates = new MessageIdList();
        var updates_string = "";

        ////////////////////////////////////////

        foreach(var m in _messages)
        {
          // The cap counts only track events: with the default of 30, iteration stops once 30
          // events are collected, and later messages of either kind wait for another call.
          if(events.Count >= Config.MaxMessagesPerBatch) break;
          // Messages already in flight are skipped so they are not sent twice.
          if(m.IsSending) continue;
          // Event matches the TrackEvent case and every EngageUpdate subclass matches
          // EngageUpdate; a Message deriving from neither is never batched and stays queued until
          // ManageQueueLength trims it.
          switch(m)
          {
          case TrackEvent _: events.Add(m.Id);
            break;
          case EngageUpdate _: updates.Add(m.Id);
            break;
          }
        }

        ////////////////////////////////////////

        if(events.Count > 0)
        {
          // Package up the batch for sending.
          var node_list = new JsonPath.Node(JsonPath.Node.Type.List, null);
          foreach(var id in events)
          {
            // Second pass by id; setting IsSending here keeps later calls from batching the same
            // message while its request is pending.
            var m = _messages.Find(x => x.Id == id);
            if(m != null)
            {
              node_list.List.Add(m.AsNode());
              m.IsSending = true;
            }
          }
          events_string = node_list.ToJson(new JsonPath.Serializer.Options(true, true) { UseJsonNETStringSerializer = true });
        }

        if(updates.Count > 0)
        {
          var node_list = new JsonPath.Node(JsonPath.Node.Type.List, null);
          foreach(var id in updates)
          {
            var m = _messages.Find(x => x.Id == id);
            if(m != null)
            {
              node_list.List.Add(m.AsNode());
              m.IsSending = true;
            }
          }
          updates_string = node_list.ToJson(new JsonPath.Serializer.Options(true, true) { UseJsonNETStringSerializer = true });
        }

        ////////////////////////////////////////

        if(events.Count > 0)
        {
          string post;
          string url;
          string send_type;

          // The body is form-style: "data=" followed by the Base64 of the JSON array of message
          // nodes.
          post = "data=" + Base64Encode(events_string);
          url = Config.EventApiUrl;
          send_type = nameof(events);

          // Each batch gets its own client, and the id list passed as userState comes back to
          // SendStringComplete to say which messages to discard or retry.
          var webclient = Config.WebClientFactory.Make();
          var header = new StringList();

          if(!string.IsNullOrEmpty(Config.HttpUserAgent))
            header.Add($"User-Agent: {Config.HttpUserAgent}");

          result += events.Count;
          Log.Info($"{nameof(MixPanelClient)}: Sending {send_type} ({post.Length} bytes): {string.Join(" ", events)}");
          webclient.SendStringAsync(
            new Uri(url), 
            "POST",
            header, 
            post, 
            events,
            SendStringComplete);
        }

        // Update messages go through the same steps to UpdateApiUrl with their own id list.
        if(updates.Count > 0)
        {
          string post;
          string url;
          string send_type;

          post = "data=" + Base64Encode(updates_string);
          url = Config.UpdateApiUrl;
          send_type = nameof(updates);

          var webclient = Config.WebClientFactory.Make();
          var header = new StringList();

          if(!string.IsNullOrEmpty(Config.HttpUserAgent))
            header.Add($"User-Agent: {Config.HttpUserAgent}");

          result += updates.Count;
          Log.Info($"{nameof(MixPanelClient)}: Sending {send_type} ({post.Length} bytes): {string.Join(" ", updates)}");
          webclient.SendStringAsync(
            new Uri(url), 
            "POST",
            header, 
            post, 
            updates,
            SendStringComplete);
        }
      }
      return result;
    }

    /// <summary>
    /// Public entry point that flushes with no interval or high-water-mark check and returns the
    /// batched count.
    /// </summary>
    public int TestSendPendingMessages()
    {
      return SendPendingMessages();
    }

    /// <summary>
    /// Works in two stages: first decide success, then update the queue. Each stage catches and
    /// logs its own exceptions, so CheckAllIsSaidAndDone always runs.
    /// </summary>
    private void SendStringComplete(Exception error, bool cancelled, object userState, string result)
    {
      var success = false;
      try
      {
        if(error != null)
        {
          var webException = error as WebException;
          var httpResponse = webException?.Response as HttpWebResponse;
          // Every error becomes a failure: with no HTTP response the original message is kept, a
          // non-OK status is reported by its code name, and an OK status that still carries an
          // error gives "Unknown error".
          if(httpResponse == null)
            throw new Exception(error.Message);
          else if(httpResponse.StatusCode != HttpStatusCode.OK)
            throw new Exception($"{httpResponse.StatusCode}");
          else
            throw new Exception("Unknown error");
        }
        // The response body must be exactly "1". A cancelled upload arrives with no error and a
        // null result, so it fails here.
        if(result != "1") // See http://developer.mixpanel.com/docs/http
          throw new Exception("App level error. Server did not return '1' but: '" + result + "'");
        success = true;
      }
      catch(Exception x)
      {
        Log.Warning(x);
      }

      // Kept apart from the first try so an exception from bookkeeping or from OnSent or OnNotSent
      // is logged without skipping the final check.
      try
      {
        // The state must be the MessageIdList that SendPendingMessages passed; any other state
        // skips the queue update.
        var idList = userState as MessageIdList;
        if(idList != null)
        {
          if(success)
          {
            Log.Info($"{nameof(MixPanelClient)}: Sent messages: {string.Join(" ", idList)}");
            DiscardMessages(idList);
          }
          else
          {
            Log.Info($"{nameof(MixPanelClient)}: Failed to send: {string.Join(" ", idList)}");
            RetainMessages(idList);
          }
        }
      }
      catch(Exception x)
      {
        Log.Warning(x);
      }

      // Runs after every completion, success or failure, so a pending WhenAllIsSaidAndDone fires
      // once, as soon as the queue drains.
      CheckAllIsSaidAndDone();
    }

    /// <summary>
    /// The queue count is read under the lock, but the callback runs after the lock is released.
    /// </summary>
    private void CheckAllIsSaidAndDone()
    {
      if(WhenAllIsSaidAndDone != null)
      {
        var noMessages = false;
        lock(_messages) noMessages = _messages.Count == 0;
        if(noMessages)
        {
          // Cleared before it runs, so a later completion with an empty queue does not run it again.
          var callback = WhenAllIsSaidAndDone;
          WhenAllIsSaidAndDone = null;
          callback?.Invoke();
        }
      }
    }

    /// <summary>
    /// Removes each id still queued and runs its OnSent while the lock is held; ids no longer in
    /// the queue are ignored.
    /// </summary>
    private void DiscardMessages(IEnumerable<long> ids)
    {
      // Messages in the list were just sent successfully, so remove them.
      lock(_messages)
      {
        foreach(var id in ids)
        {
          var m = _messages.Find(x => x.Id == id);
          if(m != null)
          {
            _messages.Remove(m);
            m.OnSent?.Invoke();
          }
        }
      }
    }

    /// <summary>
    /// Each failure lowers Lifetime by one if it is positive, and the message is dropped once
    /// Lifetime is zero or less. Lifetime 2 survives one failure (down to 1) and is dropped on the
    /// second, running OnNotSent; Lifetime 0 is dropped on the first failure.
    /// </summary>
    private void RetainMessages(IEnumerable<long> ids)
    {
      // Messages in the list were NOT sent successfully, so mark them as ready for sending again.
      var delete = new List<long>();
      lock(_messages)
      {
        foreach(var id in ids)
        {
          var m = _messages.Find(x => x.Id == id);
          if(m != null)
          {
            m.IsSending = false;
            if(m.Lifetime > 0) m.Lifetime--;
            if(m.Lifetime <= 0)
            {
              delete.Add(id);
              _messages.Remove(m);
              m.OnNotSent?.Invoke();
            }
          }
        }
      }
      if(delete.Count > 0) Log.Info($"{nameof(MixPanelClient)}: Discarded: " + string.Join(" ", delete));
      // If retries are enabled, attempt to send messages immediately; otherwise, wait for new events.
      if(Config.ImmediateRetry) SendPendingMessages();
    }

    /// <summary>
    /// Trims from the front, where the oldest messages are: with MaxMessages 1000 and 1002 queued,
    /// indexes 0 and 1 are removed.
    /// </summary>
    private void ManageQueueLength()
    {
      lock(_messages)
      {
        while(_messages.Count > Config.MaxMessages)
        {
          var m = _messages[0];
          if(m != null) _messages.Remove(m);
        }
      }
    }

    protected void LoadEventsFromPersistentStorage_NotYet()
    {
    }

    protected void SaveEventsToPersistentStorage_NotYet()
    {
    }

    ////////////////////////////////////////////////////////////////////////////////
    // Helper methods for MixPanel API.

    /// <summary> Formats a DateTime the same way the MixPanel API expects it in results. </summary>
    public static string FormatDate(DateTime dt)
    {
      return ShortIso8601DateString(dt);
    }
  
    /// <summary>
    /// The "s" format gives yyyy-MM-ddTHH:mm:ss with no fractional seconds and no offset.
    /// </summary>
    private static string ShortIso8601DateString(DateTime dt)
    {
      return dt.ToString("s");
    }
  
    /// <summary>
    /// The "o" round-trip format adds seven fractional-second digits and a "Z" or offset suffix,
    /// depending on the DateTime's Kind.
    /// </summary>
    private static string FullIso8601DateString(DateTime dt)
    {
      return dt.ToString("o");
    }

    ////////////////////////////////////////////////////////////////////////////////
    // Embedded types

    public class ConfigSet
    {
      ////////////////////////////////////////
      // Facts

      public string EventApiUrl { get; set; } = "http://api.mixpanel.com/track/";
      public string UpdateApiUrl { get; set; } = "http://api.mixpanel.com/engage/";
      public string DistinctId { get; set; } = "";
      public string Token { get; set; } = "";
      public string Language { get; set; } = "";
      public string Version { get; set; } = "";
      public string HttpUserAgent { get; set; }
      public string Os { get; set; } = "";
      /// <summary>
      /// Hard cap on queue length, enforced after each AddMessage.
      /// </summary>
      public long MaxMessages { get; set; } = 1000;
      public long MaxMessagesPerBatch { get; set; } = 30;
      public long HighWaterMark { get; set; } = 30; // When this many events are queued, they start getting sent.
      public bool Unbuffered { get; set; } // If true, every event is sent immediately. For debugging. MaxMessages is still applied.
      public bool ImmediateRetry { get; set; } // If true, queued messages are retried immediately if a send attempt fails.
      public double MinSendIntervalSec { get; set; } = 57.0; // Minimum time between sends, in seconds (Unity crashes if it tries to write to HTTP at a certain rate).
      public double ShutdownSleepSec { get; set; } = 2.0; // Time to wait after program end to try to flush queued events    
      public double ShutdownMaxAsyncWaitSec { get; set; } = 10.0; // Maximum time to wait after program end to finish sending queued events
      public int DefaultMessageLifetime { get; set; } = 2;

      /// <summary>
      /// Source of "now" for CheckPendingMessages; it can be replaced to control timing.
      /// </summary>
      public ITimeSource TimeSource { get; set; } = new UtcTimeSource();

      /// <summary>
      /// Called once per batch, so each send uses a new client from this factory.
      /// </summary>
      public IWebClientFactory WebClientFactory { get; set; } = new WebClientFacadeFactory();

      ////////////////////////////////////////
      // For client 

      public delegate object GetConfigCallback(string name, object defaultValue);

      public class CallbackName
      {
        public string Variants;
        public string TrackingData;
      }

      /// <summary>
      /// Returns "" when LiveConfig is unset; otherwise the stored value must be a string for the
      /// cast to succeed.
      /// </summary>
      public string Variants { get { return LiveConfig == null ? "" : (string) LiveConfig.Get("Variants", ""); } }
      public string TrackingData { get { return LiveConfig == null ? "" : (string) LiveConfig.Get("TrackingData", ""); } }
      public ICallbackConfig LiveConfig { get; set; }

      /////////////////////////////////////////
      // Found by client at startup

      public string Campaign { get; set; } = "";
      public DateTime FirstRunDate { get; set; } = DateTime.MinValue;
      public DateTime FirstImpressionDate { get; set; } = DateTime.MinValue;
    }

    public abstract class Message
    {
      public abstract JsonPath.Node AsNode();
      public abstract bool HasContent();
      /// <summary>
      /// Taken in the constructor from a static counter starting at 1 and shared by every Message
      /// subclass, so ids follow creation order, and nested messages use up ids too.
      /// </summary>
      public long Id { get; set; } // ID assigned when the message is first queued.
      /// <summary>
      /// Set when the message is batched and cleared by RetainMessages after a failed send.
      /// </summary>
      public bool IsSending { get; set; } // Whether the message is being sent to the server. This prevents resending messages in flight.
      /// <summary>
      /// Number of failed sends allowed before RetainMessages drops the message.
      /// </summary>
      public int Lifetime { get; set; }
      /// <summary>
      /// Run inside the queue lock right after the message is removed.
      /// </summary>
      public System.Action OnSent { get; set; }
      public System.Action OnNotSent { get; set; }
      public Message()
      {
        Id = _nextId++;
      }
      private static long _nextId = 1;
    }

    public class TrackEvent : Message
    {
      public readonly JsonDict Properties = new JsonDict();
      public string Name { get; set; }
      public TrackEvent(string name)
      {
        Name = name;
      }
      /// <summary>
      /// Requires a name and both "distinct_id" and "token" among the properties; otherwise
      /// AddMessage discards the event.
      /// </summary>
      public override bool HasContent()
      {
        return Properties.Count > 0
          && !string.IsNullOrEmpty(Name)
          && Properties.ContainsKey("distinct_id")
          && Properties.ContainsKey("token");
      }
      /// <summary>
      /// Produces {"event": Name, "properties": {...}}. Null values and types other than those
      /// listed are left out of the properties without error.
      /// </summary>
      public override JsonPath.Node AsNode()
      {
        var main = new JsonPath.Node(JsonPath.Node.Type.Dictionary, null);
        var props = new JsonPath.Node(JsonPath.Node.Type.Dictionary, null);
        foreach(var p in Properties)
        {
          if(p.Value == null) continue;
          switch(p.Value)
          {
          case    int _: props.AsDictionary.Add(p.Key, (   int) p.Value); break;
          case   long _: props.AsDictionary.Add(p.Key, (  long) p.Value); break;
          case  float _: props.AsDictionary.Add(p.Key, ( float) p.Value); break;
          case double _: props.AsDictionary.Add(p.Key, (double) p.Value); break;
          case DateTime _: props.AsDictionary.Add(p.Key, (DateTime) p.Value); break;
          case   bool _: props.AsDictionary.Add(p.Key, (  bool) p.Value); break;
          case string _: props.AsDictionary.Add(p.Key, (string) p.Value); break;
          // A string list becomes a JSON array of its strings.
          case StringList _:
            var list = new JsonPath.Node(JsonPath.Node.Type.List, null);
            foreach(string value in (StringList) p.Value) list.AsList.Add(value);
            props.AsDictionary.Add(p.Key, list);
            break;
          }
        }
        main.AsDictionary.Add("event", Name);
        main.AsDictionary.Add("properties", props);
        return main;
      }
    }

    /// <summary>
    /// Adds no behaviour; it is batched as a TrackEvent and logged under its own name.
    /// </summary>
    public class Event : TrackEvent
    {
      public Event(string name) : base(name) { }
    }

    public class EngageUpdate : Message
    {
      public string Token { get; set; }
      public string DistinctId { get; set; }
      public EngageUpdate(string token, string distinctId)
      {
        Token = token;
        DistinctId = distinctId;
      }
      public override bool HasContent()
      {
        return !string.IsNullOrEmpty(Token) && !string.IsNullOrEmpty(DistinctId);
      }
      /// <summary>
      /// Base node holding "$token" and "$distinct_id"; each subclass adds one operation key to it.
      /// </summary>
      public override JsonPath.Node AsNode()
      {
        return new JsonPath.Node(JsonPath.Node.Type.Dictionary, null)
        {
          AsDictionary = 
          {
            { "$token", Token },
            { "$distinct_id", DistinctId }
          }
        };
      }
      /// <summary>
      /// Leaves out nulls and unsupported types, so an entry can be present in the source
      /// dictionary yet missing from the output.
      /// </summary>
      protected static void AddPairToNode(JsonPath.Node node, string key, object value)
      {
        if(value == null) return;
        switch(value)
        {
        case    int _: node.AsDictionary.Add(key, (   int) value); break;
        case   long _: node.AsDictionary.Add(key, (  long) value); break;
        case  float _: node.AsDictionary.Add(key, ( float) value); break;
        case double _: node.AsDictionary.Add(key, (double) value); break;
        case DateTime _: node.AsDictionary.Add(key, (DateTime) value); break;
        case   bool _: node.AsDictionary.Add(key, (  bool) value); break;
        case string _: node.AsDictionary.Add(key, (string) value); break;
        }
      }
    }

    public class SetUpdate : EngageUpdate
    {
      public readonly JsonDict Set = new JsonDict();
      public SetUpdate(string token, string distinctId) : base(token, distinctId) { }
      public override bool HasContent()
      {
        return base.HasContent() && Set.Count > 0;
      }
      /// <summary>
      /// HasContent only needs Set to be non-empty, so with Set = {"a": null} the message is queued
      /// and sent with no "$set" key at all.
      /// </summary>
      public override JsonPath.Node AsNode()
      {
        var node = base.AsNode();
        var set = new JsonPath.Node(JsonPath.Node.Type.Dictionary, null);
        foreach(var kv in Set) AddPairToNode(set, kv.Key, kv.Value);
        if(set.Count > 0) node.AsDictionary.Add("$set", set);
        return node;
      }
    }

    public class SetOnceUpdate : EngageUpdate
    {
      public readonly JsonDict SetOnce = new JsonDict();
      public SetOnceUpdate(string token, string distinctId) : base(token, distinctId) { }
      public override bool HasContent()
      {
        return base.HasContent() && SetOnce.Count > 0;
      }
      public override JsonPath.Node AsNode()
      {
        var node = base.AsNode();
        var set = new JsonPath.Node(JsonPath.Node.Type.Dictionary, null);
        foreach(var kv in SetOnce) AddPairToNode(set, kv.Key, kv.Value);
        if(set.Count > 0) node.AsDictionary.Add("$set_once", set);
        return node;
      }
    }

    public class AddUpdate : EngageUpdate
    {
      /// <summary>
      /// Values are longs, so AddPairToNode always takes its long case.
      /// </summary>
      public readonly Dictionary<string, long> Add = new Dictionary<string, long>();
      public AddUpdate(string token, string distinctId) : base(token, distinctId) { }
      public override bool HasContent()
      {
        return base.HasContent() && Add.Count>0;
      }
      public override JsonPath.Node AsNode()
      {
        var node = base.AsNode();
        var add = new JsonPath.Node(JsonPath.Node.Type.Dictionary, null);
        foreach(var kv in Add) AddPairToNode(add, kv.Key, kv.Value);
        if(add.Count > 0) node.AsDictionary.Add("$add", add);
        return node;
      }
    }

    public class AppendUpdate : EngageUpdate
    {
      public readonly Dictionary<string, Message> Append = new Dictionary<string, Message>();
      public AppendUpdate(string token, string distinctId) : base(token, distinctId) { }
      public override bool HasContent()
      {
        return base.HasContent() && Append.Count > 0;
      }
      public override JsonPath.Node AsNode()
      {
        var node = base.AsNode();
        var add = new JsonPath.Node(JsonPath.Node.Type.Dictionary, null);
        // Each value is a nested Message serialised through its own AsNode; these nested messages
        // are never queued themselves.
        foreach(var kv in Append) add.AsDictionary.Add(kv.Key, kv.Value.AsNode());
        if(add.Count > 0) node.AsDictionary.Add("$append", add);
        return node;
      }
    }

    /// <summary>
    /// Builds an append of one entry under "$transactions". The inherited HasContent only checks
    /// that Append has an entry, which the constructor always adds, so the Transaction's own
    /// HasContent is not consulted when queueing.
    /// </summary>
    public class TransactionUpdate : AppendUpdate
    {
      private class Transaction : Message
      {
        public DateTime Time { get; set; } = DateTime.MinValue;
        public double Amount { get; set; }
        public readonly StringDict Set = new StringDict();
        public Transaction(DateTime time, double amount, StringDict additionalTransactionProperties)
        {
          Time = time;
          Amount = amount;
          // Holds the caller's dictionary itself, so later changes to it show up when the message
          // is serialised.
          Set = additionalTransactionProperties;
        }
        public override bool HasContent()
        {
          return Time != DateTime.MinValue && Amount != 0.0;
        }
        public override JsonPath.Node AsNode()
        {
          var dict_node = new JsonPath.Node(JsonPath.Node.Type.Dictionary, null);
          // The time is written through FormatDate, then the amount, then each extra string
          // property.
          dict_node.AsDictionary.Add("$time", FormatDate(Time));
          dict_node.AsDictionary.Add("$amount", Amount);
          foreach(var kv in Set) dict_node.AsDictionary.Add(kv.Key, kv.Value);
          return dict_node;
        }
      }
      public TransactionUpdate(string token, string distinctId, DateTime time, double amount, StringDict additionalTransactionProperties)
        : base(token, distinctId)
      {
        Append.Add("$transactions", new Transaction(time, amount, additionalTransactionProperties));
      }
    }

    /// <summary>
    /// Adapts WebClient to IWebClientImpl so the client can send through any factory set in the
    /// config.
    /// </summary>
    private class WebClientFacade : WebClient, IWebClientImpl
    {
      protected override WebRequest GetWebRequest(Uri address)
      {
        // The "as" cast means any request that is not an HttpWebRequest comes back as null.
        var httpWebRequest = base.GetWebRequest(address) as HttpWebRequest;
        if(httpWebRequest != null)
        {
          var continue100 = ServicePointManager.Expect100Continue;
        }
        return httpWebRequest;
      }

      public void SendStringAsync(Uri uri, string method, IEnumerable<string> headers, string body, object userState, Action<Exception, bool, object, string> complete)
      {
        if(headers != null)
        {
          foreach(var header in headers)
          {
            Headers.Add(header);
          }
        }
        // Result throws when the upload failed or was cancelled, so null is passed in those cases.
        // Each client comes fresh from the factory, so this handler is attached once per send.
        UploadStringCompleted += (sender, e) => {
          if(e.Error != null || e.Cancelled)
            complete?.Invoke(e.Error, e.Cancelled, e.UserState, null);
          else
            complete?.Invoke(e.Error, e.Cancelled, e.UserState, e.Result);
        };
        // userState is passed through unchanged to the completion callback.
        UploadStringAsync(uri, method, body, userState);
      }
    }

    private class WebClientFacadeFactory : IWebClientFactory
    {
      public IWebClientImpl Make()
      {
        return new WebClientFacade();
      }
    }

    private class MessageList : List<Message> { }
    /// <summary>
    /// SendStringComplete looks for this exact type in userState to find the batch's ids.
    /// </summary>
    private class MessageIdList : List<long> { }

    public interface IWebClientFactory
    {
      IWebClientImpl Make();
    }

    public interface IWebClientImpl
    {
      void SendStringAsync(Uri uri, string method, IEnumerable<string> headers, string body, object userData, Action<Exception, bool, object, string> complete);
    }
  }
}
