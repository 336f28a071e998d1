using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;

namespace BelreTia;

/// <summary>Manages the bundled MediaMTX (RTSP server) helper process. Writes its YAML config from
/// camera.json (per-user creds, ports), spawns it, restarts it if it dies, and regenerates the config
/// and restarts it on reload.</summary>
public sealed class MediaServer : IDisposable
{
    /// <summary>A client currently reading a stream — what Frigate / an NVR / a browser is pulling right now.</summary>
    public sealed record RtspClient(string RemoteAddr, string Path, string Transport, DateTime Since, long BytesSent);

    /// <summary>
    /// Shared across calls; the 2 s timeout keeps ClientsAsync from hanging on an unresponsive
    /// MediaMTX.
    /// </summary>
    private static readonly HttpClient Api = new() { Timeout = TimeSpan.FromSeconds(2) };
    private readonly CameraConfig _cfg;
    private readonly ILogger _log;
    private readonly string _dir;
    private Process? _proc;
    private volatile bool _stopping;

    /// <summary>Loopback API port (separate from the camera-facing RTSP port) so we can inspect sessions.</summary>
    public int ApiPort { get; } = FreeLoopbackPort();

    public MediaServer(CameraConfig cfg, ILogger<MediaServer> log)
    {
        _cfg = cfg;
        _log = log;
        _dir = Paths.Runtime;
    }

    public int RtspPort => _cfg.Network.RtspPort;

    /// <summary>
    /// Port 0 lets the OS choose a free port; the listener is released so MediaMTX can bind it.
    /// </summary>
    internal static int FreeLoopbackPort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    /// <summary>Who is reading our stream right now (Frigate, an NVR, a browser...). Empty when MediaMTX isn't up.</summary>
    public async Task<List<RtspClient>> ClientsAsync()
    {
        var clients = new List<RtspClient>();
        // Any failure returns whatever was collected so far, which is an empty list if the API is
        // unreachable.
        try
        {
            // Only the first page is read, so at most 500 sessions are listed.
            var json = await Api.GetStringAsync($"http://127.0.0.1:{ApiPort}/v3/rtspsessions/list?itemsPerPage=500");
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("items", out var items)) return clients;
            foreach (var s in items.EnumerateArray())
            {
                // Missing or wrongly typed fields read as "" or 0 instead of throwing.
                string Str(string n) => s.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
                long Num(string n) => s.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetInt64() : 0;
                var state = Str("state");
                var ip = Str("remoteAddr");
                if (state != "read") continue;                              // skip publishers, keep viewers
                if (ip.StartsWith("127.0.0.1") || ip.StartsWith("[::1]")) continue;  // skip our own loopback
                // An unparsable timestamp leaves Since at default(DateTime).
                DateTime.TryParse(Str("created"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var since);
                // Takes whichever byte counter is present; the absent one counts as 0.
                var bytes = Math.Max(Num("outboundBytes"), Num("bytesSent"));
                clients.Add(new RtspClient(ip, Str("path"), Str("transport"), since, bytes));
            }
        }
        catch { /* MediaMTX not up / no such endpoint */ }
        return clients;
    }

    public async Task StartAsync(CancellationToken ct)
    {
        if (!NetUtil.IsTcpPortFree(RtspPort))
        {
            // Busy port: first close this app's own stale helpers, then wait up to 20 × 250 ms = 5
            // s for the port to free.
            var freed = ChildProcesses.KillOurLeftovers();
            if (freed > 0)
            {
                _log.LogWarning("Closed {N} leftover BelreTia helper process(es) that were holding the ports.", freed);
                for (var i = 0; i < 20 && !NetUtil.IsTcpPortFree(RtspPort); i++) await Task.Delay(250, ct);
            }
        }
        // Refuse to claim a busy port — clients would talk to whatever else owns it.
        if (!NetUtil.IsTcpPortFree(RtspPort)) throw new InvalidOperationException(PortBusyMessage("RTSP", RtspPort));
        // The config must be on disk before launch, because MediaMTX reads it at start.
        WriteConfig();
        Launch();
        await WaitForPortAsync(ct);
    }

    /// <summary>A readable "port N is used by X (pid)" for a port that's already claimed.</summary>
    public static string PortBusyMessage(string what, int port)
    {
        var owner = ChildProcesses.PortOwner(port);
        var who = owner is { } o ? $"\"{o.name}\" (process {o.pid})" : "another program";
        return $"{what} port {port} is already used by {who}. Close that program, or choose another {what} port in Settings → Network.";
    }

    public async Task ReloadAsync(CancellationToken ct)
    {
        WriteConfig();
        // Kill sets _stopping, so the Exited handler does not relaunch while the config is being
        // swapped.
        Kill();
        // Gives the old process time to release its ports before the new one binds them.
        await Task.Delay(500, ct);
        Launch();
        await WaitForPortAsync(ct);
    }

    private void WriteConfig()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("# Generated by BelreTia. Edit camera.json instead.");
        sb.AppendLine("logLevel: warn");
        sb.AppendLine("logDestinations: [stdout]");
        sb.AppendLine("api: true");
        sb.AppendLine($"apiAddress: 127.0.0.1:{ApiPort}"); // api endpoint for session listing
        sb.AppendLine("metrics: false");
        sb.AppendLine("pprof: false");
        sb.AppendLine("playback: false");
        sb.AppendLine("rtmp: false");
        sb.AppendLine("hls: false");
        sb.AppendLine("webrtc: false");
        sb.AppendLine("srt: false");
        sb.AppendLine("rtsp: true");
        sb.AppendLine("rtspTransports: [udp, tcp]");
        sb.AppendLine($"rtspAddress: :{RtspPort}");
        // MediaMTX otherwise grabs 8000/8001 for RTP sessions.
        var rtp = RtspPort + 10000 > 65000 ? 8000 : RtspPort + 10000;
        rtp -= rtp % 2; // RTP must use an even port; RTCP then takes rtp+1.
        sb.AppendLine($"rtpAddress: :{rtp}");
        sb.AppendLine($"rtcpAddress: :{rtp + 1}");
        // Every account's login plus a credential-less loopback row.
        sb.AppendLine("authMethod: internal");
        sb.AppendLine("authInternalUsers:");
        // Any name with an empty password, limited to loopback; this row lets the local publisher
        // and the session API call in.
        sb.AppendLine("  - user: any");
        sb.AppendLine("    pass:");
        sb.AppendLine("    ips: ['127.0.0.1', '::1']");
        sb.AppendLine("    permissions:");
        sb.AppendLine("      - action: publish");
        sb.AppendLine("      - action: read");
        sb.AppendLine("      - action: api");
        // With no accounts configured, anyone can read without logging in.
        if (_cfg.Users.Count == 0)
        {
            sb.AppendLine("  - user: any");
            sb.AppendLine("    pass:");
            sb.AppendLine("    permissions:");
            sb.AppendLine("      - action: read");
        }
        foreach (var u in _cfg.Users)
        {
            // Single-quoted YAML doubles embedded quotes: O'Brien becomes 'O''Brien'.
            sb.AppendLine($"  - user: {Yaml(u.Username)}");
            sb.AppendLine($"    pass: {Yaml(u.Password)}");
            sb.AppendLine("    permissions:");
            sb.AppendLine("      - action: read");
        }
        sb.AppendLine("paths:");
        // A path entry with no settings accepts any stream name.
        sb.AppendLine("  all_others:");
        File.WriteAllText(Path.Combine(_dir, "mediamtx.yml"), sb.ToString());
    }

    private static string Yaml(string s) => "'" + s.Replace("'", "''") + "'";

    private void Launch()
    {
        // Cleared so an unexpected exit of this new process triggers a restart again.
        _stopping = false;
        var psi = new ProcessStartInfo(Tools.MediaMtx)
        {
            WorkingDirectory = _dir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        psi.ArgumentList.Add(Path.Combine(_dir, "mediamtx.yml"));
        var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
        p.OutputDataReceived += (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Data)) return;
            // Noisy, non-fatal lines go to debug level.
            if (e.Data.Contains("reader is too slow") || e.Data.Contains("[MoQ]"))
                _log.LogDebug("mediamtx: {Line}", e.Data);
            else
                _log.LogInformation("mediamtx: {Line}", e.Data);
        };
        p.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) _log.LogWarning("mediamtx: {Line}", e.Data); };
        // Restarts after 3 s unless Kill ran, or another process took over, in the meantime; each
        // relaunch attaches its own handler.
        p.Exited += async (_, _) =>
        {
            if (_stopping) return;
            _log.LogError("MediaMTX exited (code {Code}); restarting in 3 s", SafeExit(p));
            await Task.Delay(3000);
            if (!_stopping && _proc == p) Launch();
        };
        p.Start();
        ChildProcesses.Track(p);
        ChildProcesses.Remember(p);
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        // The process this one replaces has exited or was killed: its handles are released.
        var old = _proc;
        _proc = p;
        old?.Dispose();
        _log.LogInformation("MediaMTX started (pid {Pid}) on RTSP port {Port}", p.Id, RtspPort);
    }

    private static int SafeExit(Process p)
    {
        // ExitCode throws if it cannot be read; -1 is logged instead.
        try { return p.ExitCode; } catch { return -1; }
    }

    private async Task WaitForPortAsync(CancellationToken ct)
    {
        // Polls up to 50 × 200 ms (about 10 s plus connect time); a successful loopback connect
        // shows MediaMTX is listening.
        for (var i = 0; i < 50; i++)
        {
            try
            {
                using var t = new TcpClient();
                await t.ConnectAsync("127.0.0.1", RtspPort, ct);
                return;
            }
            catch (SocketException) { await Task.Delay(200, ct); }
        }
        throw new InvalidOperationException($"MediaMTX did not open RTSP port {RtspPort}. See log above.");
    }

    private void Kill()
    {
        _stopping = true;
        // Kills the whole process tree; errors from a process that is already gone are ignored.
        try { if (_proc is { HasExited: false }) _proc.Kill(entireProcessTree: true); } catch { }
    }

    public void Dispose() => Kill();
}
