/*
 * Runs the ONVIF event service by fanning the camera manager's motion changes out to pull-point
 * and push subscriptions. Every subscription lives in one concurrent dictionary and owns a queue
 * of ready-made notification XML. OnMotion appends a Changed pair of messages to each queue. Pull
 * subscribers are woken through a semaphore and drain their queue in PullAsync, while push
 * subscribers are drained by an HTTP POST. Creating a subscription or a sync point enqueues
 * Initialized messages with the current state, and a 10-second timer plus each Add removes expired
 * subscriptions.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;

namespace BelreTia;

/// <summary>
/// ONVIF event service: manages pull-point and push subscriptions, serves PullMessages and
/// delivers the motion state published by <see cref="MotionDetector"/>.
///
/// Only sources with motion detection enabled produce motion events.
/// </summary>
public sealed class OnvifEvents : IDisposable
{
    /// <summary>
    /// Add expires stale entries first and then throws ter:TooManySubscriptions once 32 remain.
    /// </summary>
    private const int MaxSubscriptions = 32;
    private readonly CameraManager _cam;
    private readonly ILogger _log;
    /// <summary>
    /// Keyed by Subscription.Id, which is also the last path segment of each subscription address
    /// handed to clients.
    /// </summary>
    private readonly ConcurrentDictionary<string, Subscription> _subs = new();
    /// <summary>
    /// First fires after 10 s, then every 10 s, and only calls Expire; Dispose stops it.
    /// </summary>
    private readonly System.Threading.Timer _janitor;
    /// <summary>
    /// One client shared by all push subscriptions; the 5 s timeout bounds how long a single Notify
    /// POST can take.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };

    public OnvifEvents(CameraManager cam, ILogger<OnvifEvents> log)
    {
        _cam = cam;
        _log = log;
        // OnMotion runs on whichever thread raises MotionChanged; Dispose removes the handler
        // again.
        _cam.MotionChanged += OnMotion;
        _janitor = new(_ => Expire(), null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Evaluated on each call, so addresses follow the adapter IP and ONVIF port current at
    /// response time.
    /// </summary>
    private string Base => $"http://{_cam.Adapter.Ip}:{_cam.OnvifPort}";
    private string SubscriptionAddress(Subscription s) => Base + "/onvif/subscription/" + s.Id;

    /// <summary>Sources that can be in motion (those with motion detection enabled).</summary>
    private IEnumerable<SourceConfig> MotionSources => _cam.ActiveSources.Where(s => s.Motion.Enabled);

    public int Count => _subs.Count;

    public string CreatePullPoint(Soap.Request r)
    {
        // A missing or unparseable InitialTerminationTime gives 60 s; Termination clamps the
        // result to between 10 s and 1 h.
        var sub = Add(Termination(r.Value("InitialTerminationTime"), TimeSpan.FromSeconds(60)), pushUrl: null);
        // Enqueued before the response is built, so a first PullMessages returns at once with the
        // Initialized messages when any source has motion enabled.
        EnqueueInitialState(sub);
        return "<tev:CreatePullPointSubscriptionResponse><tev:SubscriptionReference>" +
               $"<wsa:Address>{SubscriptionAddress(sub)}</wsa:Address></tev:SubscriptionReference>" +
               $"{Times(sub)}</tev:CreatePullPointSubscriptionResponse>";
    }

    public string Subscribe(Soap.Request r)
    {
        // Takes the first descendant whose local name is Address, whatever its namespace, trimmed.
        var consumer = r.Element("ConsumerReference")?.Descendants()
                            .FirstOrDefault(e => e.Name.LocalName == "Address")?.Value.Trim();
        // Only absolute http or https URIs pass; anything else faults before a subscription is
        // created.
        if (!Uri.TryCreate(consumer, UriKind.Absolute, out var u) ||
            u.Scheme is not ("http" or "https"))
            throw new OnvifService.OnvifFault("ter:InvalidArgVal",
                "ConsumerReference address is missing or invalid");

        var sub = Add(Termination(r.Value("InitialTerminationTime"), TimeSpan.FromSeconds(60)), pushUrl: u.ToString());
        // Push subscriptions get their initial state as the first notification.
        _ = Task.Run(() => { EnqueueInitialState(sub); return FlushPushAsync(sub); });
        return "<wsnt:SubscribeResponse><wsnt:SubscriptionReference>" +
               $"<wsa:Address>{SubscriptionAddress(sub)}</wsa:Address></wsnt:SubscriptionReference>" +
               $"{Times(sub)}</wsnt:SubscribeResponse>";
    }

    /// <summary>PullMessages: immediate when the inbox has anything, else held for up to Timeout.</summary>
    public async Task<string> PullAsync(Subscription s, Soap.Request r, CancellationToken ct)
    {
        // Timeout must be an xs:duration; missing or non-duration values give 10 s, and longer
        // ones are capped, e.g. PT120S becomes 60 s.
        var timeout = Duration(r.Value("Timeout")) ?? TimeSpan.FromSeconds(10);
        if (timeout > TimeSpan.FromSeconds(60)) timeout = TimeSpan.FromSeconds(60);
        // MessageLimit of 0, a negative number or text falls back to 10; 250 becomes 100.
        var limit = int.TryParse(r.Value("MessageLimit"), out var l) && l > 0 ? Math.Min(l, 100) : 10;
        // Extends expiry to at least now plus 60 s but keeps a later time set by Renew, e.g. an
        // expiry five minutes out stays unchanged.
        s.ExpiresUtc = (DateTime.UtcNow.AddSeconds(60) > s.ExpiresUtc)
            ? DateTime.UtcNow.AddSeconds(60) : s.ExpiresUtc;

        if (s.Queue.IsEmpty)
        {
            // The wait ends on a Signal release, the timeout or cancellation; cancellation is
            // swallowed so the client still gets a well-formed, possibly empty, response.
            try { await s.Signal.WaitAsync(timeout, ct); } catch (OperationCanceledException) { }
        }

        var sb = new StringBuilder();
        // The limit counts queued strings, and each motion change is one string holding two
        // NotificationMessages, so a limit of 10 can return 20 elements; the rest wait for the
        // next pull.
        for (int i = 0; i < limit && s.Queue.TryDequeue(out var msg); i++) sb.Append(msg);
        return "<tev:PullMessagesResponse>" +
               $"<tev:CurrentTime>{Utc(DateTime.UtcNow)}</tev:CurrentTime>" +
               $"<tev:TerminationTime>{Utc(s.ExpiresUtc)}</tev:TerminationTime>" +
               sb + "</tev:PullMessagesResponse>";
    }

    public string Renew(Subscription s, Soap.Request r)
    {
        // Replaces the expiry outright, with the same 60 s fallback and 10 s to 1 h clamp as
        // creation.
        s.ExpiresUtc = Termination(r.Value("TerminationTime"), TimeSpan.FromSeconds(60));
        return $"<wsnt:RenewResponse><wsnt:TerminationTime>{Utc(s.ExpiresUtc)}</wsnt:TerminationTime>" +
               $"<wsnt:CurrentTime>{Utc(DateTime.UtcNow)}</wsnt:CurrentTime></wsnt:RenewResponse>";
    }

    public string Unsubscribe(Subscription s)
    {
        // A PullAsync already waiting on this subscription is not woken and returns after its own
        // timeout.
        _subs.TryRemove(s.Id, out _);
        return "<wsnt:UnsubscribeResponse/>";
    }

    /// <summary>
    /// SetSynchronizationPoint asks the producer to resend every event's current state.
    /// Re-sending the initial state is the definition of a sync point.
    /// </summary>
    public string SetSynchronizationPoint(Subscription? s)
    {
        // A null subscription means every current subscription gets a sync point. Push
        // subscriptions are flushed here, as EnqueueInitialState leaves that to its caller.
        foreach (var sub in s is null ? _subs.Values.ToArray() : [s])
        {
            // Appends to whatever is still queued rather than replacing it, so older Changed
            // messages are delivered before the sync state.
            EnqueueInitialState(sub);
            if (sub.PushUrl is not null) _ = FlushPushAsync(sub);
        }
        return "<tev:SetSynchronizationPointResponse/>";
    }

    /// <summary>
    /// The null check is needed because ConcurrentDictionary.TryGetValue throws on a null key.
    /// </summary>
    public Subscription? Find(string id)
        => id is not null && _subs.TryGetValue(id, out var s) ? s : null;

    // ------------------------------------------------------------------

    /// <summary>
    /// GetServiceCapabilities for the Event Service: pull-point subscriptions supported, no
    /// subscription policy, no pausable subscription manager, no persistent storage.
    /// </summary>
    public static string ServiceCapabilities
        => "<tev:Capabilities WSSubscriptionPolicySupport=\"false\" WSPullPointSupport=\"true\" " +
           "WSPausableSubscriptionManagerInterfaceSupport=\"false\" " +
           "MaxNotificationProducers=\"10\" MaxPullPoints=\"10\" PersistentNotificationStorage=\"false\"/>";

    /// <summary>
    /// GetEventProperties for the Event Service: the topic set, the dialects, and the message
    /// descriptions the client must understand to interpret our events. Clients use this to find
    /// the motion topics and to build a topic filter before subscribing.
    /// </summary>
    public static string EventProperties()
        => "<tev:GetEventPropertiesResponse>" +
           "<tev:TopicNamespaceLocation>http://www.onvif.org/onvif/ver10/topics/topicns.xml</tev:TopicNamespaceLocation>" +
           "<wsnt:FixedTopicSet>true</wsnt:FixedTopicSet>" +
           "<wstop:TopicSet>" +
             "<tns1:VideoSource>" +
               "<MotionAlarm wstop:topic=\"true\">" +
                 "<tt:MessageDescription IsProperty=\"true\">" +
                   "<tt:Source><tt:SimpleItemDescription Name=\"Source\" Type=\"tt:ReferenceToken\"/></tt:Source>" +
                   "<tt:Data><tt:SimpleItemDescription Name=\"State\" Type=\"xs:boolean\"/></tt:Data>" +
                 "</tt:MessageDescription>" +
               "</MotionAlarm>" +
             "</tns1:VideoSource>" +
             "<tns1:RuleEngine>" +
               "<CellMotionDetector>" +
                 "<Motion wstop:topic=\"true\">" +
                   "<tt:MessageDescription IsProperty=\"true\">" +
                     "<tt:Source>" +
                       "<tt:SimpleItemDescription Name=\"VideoSourceConfigurationToken\" Type=\"tt:ReferenceToken\"/>" +
                       "<tt:SimpleItemDescription Name=\"VideoAnalyticsConfigurationToken\" Type=\"tt:ReferenceToken\"/>" +
                       "<tt:SimpleItemDescription Name=\"Rule\" Type=\"xs:string\"/>" +
                     "</tt:Source>" +
                     "<tt:Data><tt:SimpleItemDescription Name=\"IsMotion\" Type=\"xs:boolean\"/></tt:Data>" +
                   "</tt:MessageDescription>" +
                 "</Motion>" +
               "</CellMotionDetector>" +
             "</tns1:RuleEngine>" +
           "</wstop:TopicSet>" +
           "<wsnt:TopicExpressionDialect>http://www.onvif.org/ver10/tev/topicExpression/ConcreteSet</wsnt:TopicExpressionDialect>" +
           "<wsnt:TopicExpressionDialect>http://docs.oasis-open.org/wsn/t-1/TopicExpression/Concrete</wsnt:TopicExpressionDialect>" +
           "<tev:MessageContentFilterDialect>http://www.onvif.org/ver10/tev/messageContentFilter/ItemFilter</tev:MessageContentFilterDialect>" +
           "<tev:MessageContentSchemaLocation>http://www.onvif.org/onvif/ver10/schema/onvif.xsd</tev:MessageContentSchemaLocation>" +
           "</tev:GetEventPropertiesResponse>";

    // ---- events ----

    private void OnMotion(SourceConfig src, bool on)
    {
        // Built once and shared by every subscription, so all subscribers see the same timestamp.
        var msg = Messages(src, on, "Changed");
        foreach (var s in _subs.Values)
        {
            // Each queue keeps at most 500 strings, dropping the oldest, so an unpolled pull-point
            // holds only the latest 500 changes.
            s.Queue.Enqueue(msg);
            while (s.Queue.Count > 500) s.Queue.TryDequeue(out _);
            // Push subscribers are flushed on every change; pull subscribers get one Signal
            // release per change to wake a waiting PullAsync.
            if (s.PushUrl is not null) _ = FlushPushAsync(s);
            else s.Signal.Release();
        }
    }

    /// <summary>New subscriptions start from the current state (initial state message).</summary>
    private void EnqueueInitialState(Subscription s)
    {
        // One Initialized pair per active, motion-enabled source with its current state; with no
        // such sources nothing is enqueued.
        foreach (var src in MotionSources)
            s.Queue.Enqueue(Messages(src, _cam.IsMotion(src), "Initialized"));
        // Push subscriptions are skipped because their callers flush them, and an empty queue gets
        // no release.
        if (s.PushUrl is null && !s.Queue.IsEmpty) s.Signal.Release();
    }

    private async Task FlushPushAsync(Subscription s)
    {
        // Everything queued so far goes into one Notify body; an empty queue sends no request.
        var sb = new StringBuilder();
        while (s.Queue.TryDequeue(out var m)) sb.Append(m);
        if (sb.Length == 0) return;
        var body = Soap.Envelope(
            $"<wsnt:Notify>{sb}</wsnt:Notify>");
        try
        {
            using var content = new StringContent(body, Encoding.UTF8);
            content.Headers.ContentType =
                System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/soap+xml; charset=utf-8");
            // Messages were dequeued before the POST, so a failed or rejected push is only logged
            // and those messages are not sent again.
            using var resp = await _http.PostAsync(s.PushUrl!, content);
            if (!resp.IsSuccessStatusCode)
                _log.LogWarning("Event push to {Url} returned {Code}", s.PushUrl, (int)resp.StatusCode);
        }
        catch (Exception ex) { _log.LogWarning("Event push to {Url} failed: {Msg}", s.PushUrl, ex.Message); }
    }

    /// <summary>Two NotificationMessages per source — VideoSource/MotionAlarm and CellMotionDetector/Motion.</summary>
    private string Messages(SourceConfig src, bool on, string op)
    {
        // Both messages carry this one timestamp; op is Changed from OnMotion and Initialized from
        // EnqueueInitialState.
        var utc = Utc(DateTime.UtcNow);
        return "<wsnt:NotificationMessage><wsnt:Topic Dialect=\"http://www.onvif.org/ver10/tev/topicExpression/ConcreteSet\">tns1:VideoSource/MotionAlarm</wsnt:Topic>" +
               $"<wsnt:Message><tt:Message UtcTime=\"{utc}\" PropertyOperation=\"{op}\">" +
               $"<tt:Source><tt:SimpleItem Name=\"Source\" Value=\"{Tokens.VideoSource(src)}\"/></tt:Source>" +
               $"<tt:Data><tt:SimpleItem Name=\"State\" Value=\"{(on ? "true" : "false")}\"/></tt:Data></tt:Message></wsnt:Message></wsnt:NotificationMessage>" +
               "<wsnt:NotificationMessage><wsnt:Topic Dialect=\"http://www.onvif.org/ver10/tev/topicExpression/ConcreteSet\">tns1:RuleEngine/CellMotionDetector/Motion</wsnt:Topic>" +
               $"<wsnt:Message><tt:Message UtcTime=\"{utc}\" PropertyOperation=\"{op}\">" +
               $"<tt:Source><tt:SimpleItem Name=\"VideoSourceConfigurationToken\" Value=\"{Tokens.VideoSourceConfig(src)}\"/>" +
               $"<tt:SimpleItem Name=\"VideoAnalyticsConfigurationToken\" Value=\"VAC_{Soap.Escape(src.Id)}\"/>" +
               "<tt:SimpleItem Name=\"Rule\" Value=\"MyMotionDetectorRule\"/></tt:Source>" +
               $"<tt:Data><tt:SimpleItem Name=\"IsMotion\" Value=\"{(on ? "true" : "false")}\"/></tt:Data></tt:Message></wsnt:Message></wsnt:NotificationMessage>";
    }

    // ---- subscription bookkeeping ----

    private Subscription Add(DateTime expires, string? pushUrl)
    {
        // Expiring first keeps stale subscriptions from counting toward the 32 limit.
        Expire();
        if (_subs.Count >= MaxSubscriptions)
            throw new OnvifService.OnvifFault("ter:TooManySubscriptions", "Too many event subscriptions");
        var sub = new Subscription { ExpiresUtc = expires, PushUrl = pushUrl };
        _subs[sub.Id] = sub;
        _log.LogInformation("Event subscription {Kind} created ({N} active)",
            pushUrl is null ? "pull-point" : "push → " + pushUrl, _subs.Count);
        return sub;
    }

    private void Expire()
    {
        // ToList snapshots the expired entries before removal; TryRemove returns false when
        // Unsubscribe got there first, and then nothing is logged.
        foreach (var sub in _subs.Values.Where(s => s.ExpiresUtc < DateTime.UtcNow).ToList())
            if (_subs.TryRemove(sub.Id, out _)) _log.LogDebug("Event subscription {Id} expired", sub.Id);
    }

    private static string Times(Subscription s)
        => $"<wsnt:CurrentTime>{Utc(DateTime.UtcNow)}</wsnt:CurrentTime>" +
           $"<wsnt:TerminationTime>{Utc(s.ExpiresUtc)}</wsnt:TerminationTime>";

    /// <summary>
    /// Millisecond precision with a Z suffix, e.g. 2030-01-01T12:00:00.000Z.
    /// </summary>
    private static string Utc(DateTime d) => d.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

    /// <summary>Parses an ONVIF TerminationTime — absolute, or xs:duration relative to now.</summary>
    private static DateTime Termination(string? value, TimeSpan fallback)
    {
        var now = DateTime.UtcNow;
        // Duration is tried before an absolute date; for example PT30S gives now plus 30 s, PT5S
        // is raised to 10 s and P1D is cut to one hour.
        var t = Duration(value) is { } d ? now + d
                : DateTime.TryParse(value, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var dt) ? dt
                : now + fallback;
        if (t < now.AddSeconds(10)) t = now.AddSeconds(10);
        if (t > now.AddHours(1)) t = now.AddHours(1);
        return t;
    }

    private static TimeSpan? Duration(string? v)
    {
        // Only values starting with P, optionally after a minus sign, reach XmlConvert, so dates
        // fall through to DateTime parsing; -PT30S lands in the past and is clamped to now plus 10
        // s.
        if (string.IsNullOrWhiteSpace(v) || !v.TrimStart('-').StartsWith('P')) return null;
        try { return XmlConvert.ToTimeSpan(v); } catch (FormatException) { return null; }
    }

    public void Dispose()
    {
        // Detaching the handler stops the camera manager from calling into this disposed service.
        _cam.MotionChanged -= OnMotion;
        _janitor.Dispose();
        _http.Dispose();
    }

    /// <summary>One WS-BaseNotification subscription: either a pull-point inbox or a push consumer.</summary>
    public sealed class Subscription
    {
        /// <summary>
        /// The N format is 32 hex digits with no hyphens, which keeps the subscription URL path
        /// free of separators.
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public string? PushUrl { get; init; }
        /// <summary>
        /// Written by PullAsync and Renew and read by the janitor timer's Expire.
        /// </summary>
        public DateTime ExpiresUtc { get; set; }
        /// <summary>
        /// Each entry is NotificationMessage XML, usually a pair for one source.
        /// </summary>
        public readonly ConcurrentQueue<string> Queue = new();
        /// <summary>
        /// Starts at zero; releases come from OnMotion and EnqueueInitialState for pull
        /// subscriptions only.
        /// </summary>
        public readonly SemaphoreSlim Signal = new(0);
    }
}
