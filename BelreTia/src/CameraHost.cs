/*
 * Builds and runs one ASP.NET Core web host per camera, serving ONVIF SOAP posts, JPEG snapshots
 * and an HTML status page on the configured ONVIF port. CameraHost.StartAsync checks the tools and
 * the port, registers the camera services as singletons, and starts the media server and the
 * source runners before the web host. It publishes those services through its properties only once
 * everything is up, and StopAsync clears them before stopping. SourceStatus turns one source's
 * config and the manager's live state into status-row strings. EventLoggerProvider forwards log
 * lines at Information and above to a static Line event.
 */
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BelreTia;

/// <summary>Hosts one configured camera.</summary>
public sealed class CameraHost : IAsyncDisposable
{
    private readonly CameraConfig _cfg;
    private readonly bool _windowsService;
    /// <summary>
    /// Non-null only after StartAsync has fully succeeded, so it doubles as the Running flag.
    /// </summary>
    private WebApplication? _app;

    public CameraHost(CameraConfig cfg, bool windowsService = false)
    {
        _cfg = cfg;
        _windowsService = windowsService;
    }

    /// <summary>The configuration the camera was started with.</summary>
    public CameraConfig Config => _cfg;

    public CameraManager? Manager { get; private set; }
    public OnvifEvents? Events { get; private set; }
    public MediaServer? Media { get; private set; }
    public OnvifService? Onvif { get; private set; }
    public bool Running => _app != null;

    public async Task StartAsync(CancellationToken ct = default)
    {
        // A second StartAsync while running does nothing.
        if(_app != null) return;
        if(!Tools.Installed) throw new InvalidOperationException("ffmpeg / MediaMTX are not installed. Use Tools > Download ffmpeg and MediaMTX.");
        // Checking the port first gives a readable message instead of a Kestrel bind failure
        // later.
        if(!NetUtil.IsTcpPortFree(_cfg.Network.OnvifPort))
            throw new InvalidOperationException(MediaServer.PortBusyMessage("ONVIF", _cfg.Network.OnvifPort));

        var b = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        if(_windowsService) b.Host.UseWindowsService(o => o.ServiceName = "BelreTia");
        b.Logging.ClearProviders();
        b.Logging.AddSimpleConsole(o => { o.SingleLine = true; o.TimestampFormat = "HH:mm:ss "; });
        b.Logging.AddProvider(new EventLoggerProvider());
        // Categories starting with "Microsoft" log only at Warning and above, which keeps
        // framework request chatter out of both sinks.
        b.Logging.AddFilter("Microsoft", LogLevel.Warning);
        // Listens on every IPv4 interface, so ONVIF clients on any adapter can connect.
        b.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Any, _cfg.Network.OnvifPort));

        b.Services.AddSingleton(_cfg);
        b.Services.AddSingleton<MediaServer>();
        b.Services.AddSingleton<CameraManager>();
        b.Services.AddSingleton<OnvifEvents>();
        b.Services.AddSingleton<OnvifService>();
        b.Services.AddSingleton<Discovery>();
        // The hosted service resolves the same Discovery singleton, so discovery starts and stops
        // with the web host.
        b.Services.AddHostedService(sp => sp.GetRequiredService<Discovery>());

        var app = b.Build();
        var media = app.Services.GetRequiredService<MediaServer>();
        var cam = app.Services.GetRequiredService<CameraManager>();
        var events = app.Services.GetRequiredService<OnvifEvents>();
        var onvif = app.Services.GetRequiredService<OnvifService>();

        // If the media server fails, the media server and app are disposed and the exception is
        // rethrown; _app stays null, so StartAsync can be retried.
        try { await media.StartAsync(ct); }
        catch { media.Dispose(); await app.DisposeAsync(); throw; }
        cam.StartAll();

        // Disposal runs when the host begins stopping, in this order: cameras, event
        // subscriptions, media server.
        app.Lifetime.ApplicationStopping.Register(() => { cam.Dispose(); events.Dispose(); media.Dispose(); });

        app.MapPost("/onvif/device_service", onvif.HandleAsync);
        app.MapPost("/onvif/media_service",  onvif.HandleAsync);
        // Any other path under /onvif, including nested segments, reaches the same handler.
        app.MapPost("/onvif/{**rest}",       onvif.HandleAsync);
        MapWeb(app, cam, events);

        try { await app.StartAsync(ct); }
        catch { await app.DisposeAsync(); throw; }

        // Assigned only after the web host started, so callers never see services from a failed
        // start.
        _app = app; Manager = cam; Events = events; Media = media; Onvif = onvif;
    }

    public Task WaitForShutdownAsync() => _app?.WaitForShutdownAsync() ?? Task.CompletedTask;

    public async Task StopAsync()
    {
        var app = _app; if(app == null) return;
        _app = null; Manager = null; Events = null; Media = null; Onvif = null;    // refuse new requests before they hit a disposed host
        // Stopping gets five seconds, and errors are swallowed so that disposal still runs.
        try { await app.StopAsync(TimeSpan.FromSeconds(5)); } catch { }
        await app.DisposeAsync();
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    private void MapWeb(WebApplication app, CameraManager cam, OnvifEvents events)
    {
        app.MapGet("/snapshot/{id}.jpg", async (string id, HttpContext ctx, CancellationToken ct) =>
        {
            // Authentication applies only when at least one user is configured; a null from
            // Soap.BasicAuth means rejected, and the response is a 401 with a Basic challenge.
            if(_cfg.Users.Count > 0 && Soap.BasicAuth(ctx.Request.Headers.Authorization.FirstOrDefault(), _cfg.Users) == null)
            {
                ctx.Response.Headers.WWWAuthenticate = "Basic realm=\"BelreTia\"";
                return Results.StatusCode(401);
            }
            // The id is matched case-insensitively against active sources only; anything else
            // gives 404.
            var s = cam.ActiveSources.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            if(s == null) return Results.NotFound();
            var jpg = await cam.SnapshotAsync(s, ct);
            // Returns 503 when SnapshotAsync yields no image.
            return jpg == null ? Results.StatusCode(503) : Results.File(jpg, "image/jpeg");
        });

        app.MapGet("/", () =>
        {
            var sb = new StringBuilder();
            // The meta refresh reloads the page every 5 seconds.
            sb.Append("<!doctype html><meta charset=utf-8><meta name=viewport content='width=device-width'><meta http-equiv=refresh content=5><title>BelreTia</title>");
            sb.Append("<style>body{font:15px system-ui;margin:24px;max-width:1000px}table{border-collapse:collapse;width:100%}td,th{border-bottom:1px solid #ddd;padding:6px;text-align:left}code{font-size:13px}</style>");
            sb.Append($"<h1>{WebUtility.HtmlEncode(_cfg.Device.Name)}</h1>");
            sb.Append($"<p>ONVIF: <code>http://{cam.Adapter.Ip}:{cam.OnvifPort}/onvif/device_service</code> · ");
            sb.Append(_cfg.Users.Count > 0 ? $"{_cfg.Users.Count} ONVIF user(s), authentication on" : "<b>no ONVIF users: anyone on the network can view</b>");
            sb.Append($" · {events.Count} event subscription(s)");
            sb.Append("</p><table><tr><th>Source</th><th>Type</th><th>Video</th><th>Audio</th><th>Motion</th><th>State</th><th>RTSP</th></tr>");
            // Lists every configured source, disabled ones included; those get an empty RTSP cell.
            foreach(var s in _cfg.Sources)
            {
                var st = SourceStatus.Of(s, cam);
                sb.Append($"<tr><td>{WebUtility.HtmlEncode(s.DisplayName)}</td><td>{s.Type}</td><td>{st.Video}</td><td>{WebUtility.HtmlEncode(st.Audio)}</td>");
                sb.Append($"<td>{(st.MotionNow ? "<b style='color:#c00'>" + st.Motion + "</b>" : st.Motion)}</td><td>{st.State}</td>");
                sb.Append($"<td><code>{(s.Enabled ? WebUtility.HtmlEncode(cam.StreamUri(s)) : "")}</code></td></tr>");
            }
            sb.Append("</table>");
            return Results.Content(sb.ToString(), "text/html; charset=utf-8");
        });
    }
}

/// <summary>What a source looks like right now: one table row on the status page.</summary>
public sealed record SourceStatus(string Video, string Audio, string Motion, bool MotionNow, string State)
{
    public static SourceStatus Of(SourceConfig s, CameraManager? cam)
    {
        // Passthrough counts only for RTSP sources, and then size, fps and bitrate are shown as
        // "as source".
        var pass = s.Type == SourceType.Rtsp && s.Passthrough;
        var video = pass ? "as source" : $"{s.Width}x{s.Height} {s.Fps} fps {s.BitrateKbps} kbps";
        // With audio and no G.711 at 128 kbps, this gives "<Audio> (AAC 128 kbps)"; without audio,
        // passthrough shows "as source" and other sources show a dash.
        var audio = s.HasAudio ? s.Audio + " (" + (s.IsG711 ? "G.711" : $"AAC {s.AudioBitrateKbps} kbps") + ")"
                              : pass ? "as source" : "—";
        string state;
        // Precedence is disabled, then "stopped" when there is no manager, then the runner's
        // State, or "not started" when no runner has that id.
        if(!s.Enabled) state = "disabled";
        else if(cam == null) state = "stopped";
        else state = cam.Runners.TryGetValue(s.Id, out var r) ? r.State : "not started";
        var m = cam?.Motion(s);
        // LastChange is shown as a percentage, so 0.042 becomes "MOTION (4.2%)"; motion that is
        // enabled but has no detector result shows "on".
        var motion = !s.Motion.Enabled ? "off" : m == null ? "on" : m.Motion ? $"MOTION ({m.LastChange * 100:0.0}%)" : $"idle ({m.LastChange * 100:0.0}%)";
        // True only when a detector result exists and reports motion; the status page uses it to
        // colour the cell red.
        return new SourceStatus(video, audio, motion, m?.Motion == true, state);
    }
}

/// <summary>Forwards host and ONVIF log lines to the application log.</summary>
public sealed class EventLoggerProvider : ILoggerProvider
{
    /// <summary>
    /// The event is static and shared by every provider and logger; subscribers get the level, the
    /// short category and the message.
    /// </summary>
    public static event Action<LogLevel, string, string>? Line;

    public ILogger CreateLogger(string category) => new ForwardingLogger(category);
    public void Dispose() { }

    private sealed class ForwardingLogger : ILogger
    {
        private readonly string _cat;
        public ForwardingLogger(string category) => _cat = category;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// Trace and Debug are dropped whatever the logging filters allow.
        /// </summary>
        public bool IsEnabled(LogLevel level) => level >= LogLevel.Information;
        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? ex, Func<TState, Exception?, string> fmt)
        {
            if(!IsEnabled(level)) return;
            // Keeps the text after the last dot, so "BelreTia.CameraManager" becomes
            // "CameraManager"; with no dot, LastIndexOf returns -1 and the whole name is kept.
            var cat = _cat[(_cat.LastIndexOf('.') + 1)..];
            // Only the exception message is appended, not its stack trace.
            Line?.Invoke(level, cat, fmt(state, ex) + (ex != null ? " — " + ex.Message : ""));
        }
    }
}
