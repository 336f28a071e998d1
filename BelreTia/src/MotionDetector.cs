using System.Buffers;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace BelreTia;

/// <summary>
/// Cheap per-source motion detection. Reads the source's local RTSP output at a low rate and
/// compares successive frames: when more than a threshold of pixels change, the source is
/// considered in motion. The result is exposed to clients as ONVIF motion events.
///
/// This is deliberately simple (frame differencing, no learned background): it only has to answer
/// "is something moving in this picture right now".
/// </summary>
public sealed class MotionDetector : IDisposable
{
    public bool Motion { get; private set; }
    public double LastChange { get; private set; }

    /// <summary>
    /// Frames are 160x90 one-byte grayscale pixels (format=gray), so each raw frame is exactly W*H
    /// = 14,400 bytes. The scale filter and the read buffer must agree on these values.
    /// </summary>
    public const int W = 160, H = 90;
    public const int Fps = 5;
    private const int PixelThreshold = 25; // grayscale delta for "this pixel changed"

    private readonly SourceConfig _src;
    private readonly int _rtspPort;
    private readonly ILogger _log;
    private readonly Action<SourceConfig, bool> _onChange;
    private CancellationTokenSource? _cts;
    private Process? _proc;

    public MotionDetector(SourceConfig src, int rtspPort, ILogger log, Action<SourceConfig, bool> onChange)
    {
        _src = src;
        _rtspPort = rtspPort;
        _log = log;
        _onChange = onChange;
    }

    public void Start()
    {
        _cts = new();
        // The supervisor catches its own exceptions and cancellation, so the task is not awaited.
        _ = SuperviseAsync(_cts.Token);
    }

    /// <summary>
    /// Fraction of pixels that must differ between two consecutive frames to count as motion, from
    /// the 0–100 sensitivity knob. Exponential is used deliberately: motion triggers saturate quickly
    /// (a few percent of changed pixels means "something is there"), so the default has to live at the
    /// quiet end of the scale — 20% at 1, falling away exponentially to 0.2% at 100.
    /// </summary>
    public static double TriggerFraction(int sensitivity)
        => 0.20 * Math.Pow(0.01, (sensitivity - 1) / 99.0);

    private async Task SuperviseAsync(CancellationToken ct)
    {
        var backoff = 2;
        while (!ct.IsCancellationRequested)
        {
            var started = DateTime.UtcNow;
            try { await RunAsync(ct); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _log.LogDebug("[{Id}] motion reader: {Msg}", _src.Id, ex.Message); }

            if (ct.IsCancellationRequested) break;
            // Whenever the reader stops, motion is cleared so a dead stream never leaves it
            // latched on.
            SetMotion(false);

            // A run that lasted over a minute counts as healthy and resets the delay. Otherwise
            // the delay grows 2, 4, 8, 16, 30, 30... seconds.
            if (DateTime.UtcNow - started > TimeSpan.FromSeconds(60)) backoff = 2;
            try { await Task.Delay(TimeSpan.FromSeconds(backoff), ct); }
            catch (OperationCanceledException) { break; }
            backoff = Math.Min(backoff * 2, 30);
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // Decode the source's RTSP output locally and hand us raw grayscale frames at a low rate.
        var psi = new ProcessStartInfo(Tools.Ffmpeg)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        foreach (var arg in new[] { "-hide_banner", "-loglevel", "error", "-nostdin",
            "-rtsp_transport", "tcp", "-timeout", "10000000",
            "-i", $"rtsp://127.0.0.1:{_rtspPort}/{_src.Id}",
            "-an", "-vf", $"fps={Fps},scale={W}:{H}:flags=area,format=gray",
            "-f", "rawvideo", "pipe:1" })
            psi.ArgumentList.Add(arg);

        using var p = Process.Start(psi)!;
        ChildProcesses.Track(p);
        ChildProcesses.Remember(p);
        _proc = p;
        // Drains stderr so ffmpeg cannot stall on a full error pipe.
        _ = p.StandardError.ReadToEndAsync(ct);
        // Killing the process tree on cancellation ends the pending read below.
        await using var reg = ct.Register(() => { try { p.Kill(true); } catch { } });

        var (rx, ry, rw, rh) = RegionPixels();
        // Threshold, hold and region are read once per run, so configuration changes apply from
        // the next restart.
        var threshold = TriggerFraction(_src.Motion.Sensitivity);
        var hold = TimeSpan.FromSeconds(_src.Motion.HoldSeconds);
        var stream = p.StandardOutput.BaseStream;
        var a = new byte[W * H];
        byte[]? b = null;
        var above = 0;             // consecutive frames over threshold
        var lastExceed = DateTime.MinValue;

        while (!ct.IsCancellationRequested)
        {
            // Throws when ffmpeg exits mid-frame, which ends this run and lets the supervisor
            // restart it.
            await stream.ReadExactlyAsync(a, ct);
            // The first frame has nothing to compare against.
            if (b is not null)
            {
                int changed = 0;
                for (int y = ry; y < ry + rh; y++)
                {
                    int row = y * W;
                    for (int x = rx; x < rx + rw; x++)
                        if (Math.Abs(a[row + x] - b[row + x]) > PixelThreshold) changed++;
                }
                // This is the fraction of the region, not of the frame. For example, 180 changed
                // pixels in an 80x45 region is 180/3600 = 0.05.
                LastChange = changed / (double)(rw * rh);

                // Require two frames in a row to call motion: a single noisy frame (sensor gain
                // step, a passing shadow) shouldn't toggle it, but motion that's still happening on
                // the next frame should.
                above = LastChange >= threshold ? above + 1 : 0;
                var now = DateTime.UtcNow;
                // Motion stays on until the hold time has passed since the last qualifying pair of
                // frames.
                if (above >= 2) { lastExceed = now; SetMotion(true); }
                else if (Motion && now - lastExceed > hold) SetMotion(false);
            }
            (a, b) = (b ?? new byte[W * H], a);
        }
    }

    /// <summary>The configured region in pixel coordinates, full frame when none is set.</summary>
    private (int X, int Y, int W, int H) RegionPixels()
    {
        var r = _src.Motion.Region;
        if (r.Count != 4) return (0, 0, W, H);

        // Region values are percentages of the frame. For example, 25,50,50,50 gives x=40, y=45,
        // w=80, h=45.
        int x = (int)(r[0] / 100 * W), y = (int)(r[1] / 100 * H);
        int w = Math.Max(1, Math.Min(W - x, (int)Math.Round(r[2] / 100 * W)));
        int h = Math.Max(1, Math.Min(H - y, (int)Math.Round(r[3] / 100 * H)));
        // A start at 100% still yields a one-pixel region on the last row or column.
        return (Math.Min(x, W - 1), Math.Min(y, H - 1), w, h);
    }

    private void SetMotion(bool on)
    {
        // Only transitions are logged and reported.
        if (Motion == on) return;
        Motion = on;
        _log.LogInformation("[{Id}] motion {State} ({Pct:0.0}% of pixels changed)",
            _src.Id, on ? "STARTED" : "stopped", LastChange * 100);
        _onChange(_src, on);
    }

    public void Dispose()
    {
        _cts?.Cancel();
        // Also kills ffmpeg directly in case the run has not yet observed cancellation.
        try { if (_proc is { HasExited: false }) _proc.Kill(true); } catch { }
    }
}
