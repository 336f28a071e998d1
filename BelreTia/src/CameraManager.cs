using System.Diagnostics;

namespace BelreTia;

/// <summary>
/// The running camera's sources: one SourceRunner per enabled source, the motion detectors, and the
/// local RTSP output that snapshots and the ONVIF services point at. Lives as long as the camera host.
/// </summary>
public sealed class CameraManager : IDisposable
{
    private readonly ILogger _log;
    private readonly Dictionary<string, SourceRunner> _runners = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, MotionDetector> _motion = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<SourceConfig> _active = new();

    public CameraManager(CameraConfig cfg, ILogger<CameraManager> log)
    {
        Config = cfg;
        _log = log;
        Adapter = NetUtil.Pick(cfg.Network.AdvertiseIp);
    }

    public CameraConfig Config { get; }
    /// <summary>The address the camera advertises, picked once per start.</summary>
    public NetUtil.Adapter Adapter { get; }
    public int OnvifPort => Config.Network.OnvifPort;
    private int RtspPort => Config.Network.RtspPort;

    /// <summary>Runners by source id, in any letter case.</summary>
    public IReadOnlyDictionary<string, SourceRunner> Runners => _runners;
    /// <summary>The started sources, in the configured order.</summary>
    public IReadOnlyList<SourceConfig> ActiveSources => _active;

    /// <summary>Raised by the detectors when motion starts (true) or ends (false) on a source.</summary>
    public event Action<SourceConfig, bool>? MotionChanged;

    /// <summary>
    /// Starts every enabled source in the configured order. A wall or picture-in-picture is started
    /// only when all its inputs are enabled, plain sources, since it reads them from the local server.
    /// </summary>
    public void StartAll()
    {
        var plain = Config.Sources.Where(s => s.Enabled && !s.IsComposite).ToList();
        foreach (var s in Config.Sources.Where(s => s.Enabled))
        {
            if (s.IsComposite && !s.Inputs.All(id => plain.Any(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase))))
            {
                _log.LogWarning("[{Id}] not started: it uses sources that are missing or disabled.", s.Id);
                continue;
            }
            // A small picture of a webcam that another source already has open reads that source's stream.
            var runner = new SourceRunner(s, RtspPort, _log)
            {
                WebcamOwner = device => plain.FirstOrDefault(o => o != s && o.Type == SourceType.Webcam
                    && string.Equals(o.Device, device, StringComparison.OrdinalIgnoreCase))?.Id,
            };
            _runners[s.Id] = runner;
            _active.Add(s);
            runner.Start();
            if (s.Motion.Enabled)
            {
                var det = new MotionDetector(s, RtspPort, _log, (src, on) => MotionChanged?.Invoke(src, on));
                _motion[s.Id] = det;
                det.Start();
            }
        }
    }

    public MotionDetector? Motion(SourceConfig s) => _motion.GetValueOrDefault(s.Id);

    public bool IsMotion(SourceConfig s) => Motion(s)?.Motion == true;

    public string StreamUri(SourceConfig s) => $"rtsp://{Adapter.Ip}:{RtspPort}/{s.Id}";

    /// <summary>One JPEG frame of the source's local RTSP output, or null when none comes within a few seconds.</summary>
    public async Task<byte[]?> SnapshotAsync(SourceConfig s, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(Tools.Ffmpeg)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        foreach (var arg in new[] { "-hide_banner", "-loglevel", "error", "-nostdin",
            "-rtsp_transport", "tcp", "-timeout", "5000000",
            "-i", $"rtsp://127.0.0.1:{RtspPort}/{s.Id}",
            "-an", "-frames:v", "1", "-c:v", "mjpeg", "-f", "image2", "pipe:1" })
            psi.ArgumentList.Add(arg);

        using var p = Process.Start(psi)!;
        ChildProcesses.Track(p);
        ChildProcesses.Remember(p);
        _ = p.StandardError.ReadToEndAsync(ct);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            using var jpg = new MemoryStream();
            await p.StandardOutput.BaseStream.CopyToAsync(jpg, timeout.Token);
            await p.WaitForExitAsync(timeout.Token);
            return p.ExitCode == 0 && jpg.Length > 0 ? jpg.ToArray() : null;
        }
        catch (OperationCanceledException)
        {
            try { p.Kill(true); } catch { }
            ct.ThrowIfCancellationRequested();
            return null;
        }
    }

    public void Dispose()
    {
        foreach (var d in _motion.Values) d.Dispose();
        foreach (var r in _runners.Values) r.Dispose();
    }
}
