using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;

namespace BelreTia;

/// <summary>
/// Runs one ffmpeg process per source: the source goes in (webcam, screen,
/// camera, file…) and goes out as RTSP to the built-in server on
/// 127.0.0.1. It restarts by itself when it stops.
/// </summary>
public sealed class SourceRunner : IDisposable
{
    private readonly SourceConfig _src;
    private readonly int _rtspPort;
    private readonly ILogger _log;
    private readonly string _textDir;
    private Process? _proc;
    private CancellationTokenSource? _cts;
    private FileSystemWatcher? _watcher;
    private DateTime _startedUtc;
    private bool _warnedNoDrawtext, _warnedBadScreen;
    private string? _lastHint;

    // Ring of the last output lines: a queue that drops the oldest.
    private readonly Queue<string> _lastLines = new();

    public SourceRunner(SourceConfig src, int rtspPort, ILogger log)
    {
        _src = src; _rtspPort = rtspPort; _log = log;
        _textDir = Paths.Runtime;
    }

    public string State { get; private set; } = "stopped"; // stopped | starting | streaming | restarting
    public SourceConfig Source => _src;
    public bool Running => _proc is { HasExited: false };
    // Lets this source use a webcam that the server already has open.
    public Func<string, string?>? WebcamOwner { get; init; }
    // What stopped this source, spoken plainly (null when nothing is wrong).
    public string? Problem { get; private set; }
    public string LastError { get { lock (_lastLines) return string.Join("\n", _lastLines); } }

    /// <summary>Starts this source: keeps ffmpeg running in the background and restarts it if it stops.</summary>
    public void Start()
    {
        _cts = new CancellationTokenSource();
        _ = SuperviseAsync(_cts.Token);

        // The watcher is set up only if the file exists when Start runs. An image added later is
        // not watched.
        if (_src.Type == SourceType.Image && File.Exists(_src.Url))
        {
            // An image source restarts when its file is written or created again.
            _watcher = new FileSystemWatcher(
                Path.GetDirectoryName(Path.GetFullPath(_src.Url))!, Path.GetFileName(_src.Url))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true
            };
            // An image source is restarted by killing ffmpeg, so the relaunch still goes through
            // the supervisor's backoff delay.
            _watcher.Changed += (_, _) => Restart();
            _watcher.Created += (_, _) => Restart();
        }
    }

    /// <summary>Kills the running ffmpeg; the supervisor starts it again.</summary>
    public void Restart()
    {
        try
        {
            // Kill can throw if the process exits between the check and the call, so errors are
            // ignored. The supervisor loop notices the exit and relaunches.
            if (_proc is { HasExited: false }) _proc.Kill(entireProcessTree: true);
        }
        catch { }
    }

    private async Task SuperviseAsync(CancellationToken ct)
    {
        int backoff = 2;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                State = "starting";
                RunOnce();
                await _proc!.WaitForExitAsync(ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _log.LogError("[{Id}] could not start ffmpeg: {Msg}", _src.Id, ex.Message);
                // A launch that failed ran for no time, so it does not reset the backoff below.
                _startedUtc = DateTime.UtcNow;
            }

            if (ct.IsCancellationRequested) break;

            // Ran for at least 60 s → reset the backoff
            if (DateTime.UtcNow - _startedUtc > TimeSpan.FromSeconds(60)) backoff = 2;

            State = "restarting";
            _log.LogWarning("[{Id}] ffmpeg stopped; restarting in {S} s. Last output:\n{Out}",
                _src.Id, backoff, LastError);
            var hint = Hint(LastError);
            // The hint is logged only when it differs from the previous attempt, so a source
            // failing the same way does not repeat it on every retry. _lastHint is updated even to
            // null, so the same hint is logged again after a different outcome.
            if (hint is not null && hint != _lastHint) _log.LogError("[{Id}] {Hint}", _src.Id, hint);
            _lastHint = hint;
            Problem = hint ?? "Can't start this source yet; retrying. Open the Log tab for details.";

            try { await Task.Delay(TimeSpan.FromSeconds(backoff), ct); }
            catch (OperationCanceledException) { break; }
            // Delays grow 2, 4, 8, 16, 30, 30… seconds and are capped at 30.
            backoff = Math.Min(backoff * 2, 30);
        }
        State = "stopped";
    }

    private void RunOnce()
    {
        var psi = new ProcessStartInfo(Tools.Ffmpeg)
        {
            RedirectStandardError = true, RedirectStandardInput = true,
            UseShellExecute = false, CreateNoWindow = true
        };
        // Arguments as data: ArgumentList quotes each one by itself, so a value
        // with spaces always reaches ffmpeg as a single argument.
        foreach (var a in BuildArguments()) psi.ArgumentList.Add(a);
        // The quotes exist only for readability in the log; ArgumentList passes the real values
        // unquoted.
        _log.LogDebug("[{Id}] ffmpeg {Args}", _src.Id,
            string.Join(' ', psi.ArgumentList.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a)));

        var proc = new Process { StartInfo = psi };
        proc.ErrorDataReceived += (_, e) =>
        {
            // Blank lines are skipped so they don't push real error lines out of the 15-line ring.
            if (string.IsNullOrWhiteSpace(e.Data)) return;
            lock (_lastLines)
            {
                // Keep only the last 15 lines.
                _lastLines.Enqueue(e.Data);
                while (_lastLines.Count > 15) _lastLines.Dequeue();
            }
            // -stats prints "frame=" lines: the first one means frames are reaching the server
            if (State == "starting" && e.Data.StartsWith("frame=", StringComparison.Ordinal))
            {
                State = "streaming";
                // Problem is cleared only here, once frames flow. It is not cleared at launch, so
                // the last explanation stays visible while a retry is starting.
                Problem = null;
                _log.LogInformation("[{Id}] streaming at rtsp://<ip>:{Port}/{Id}", _src.Id, _rtspPort, _src.Id);
            }
        };
        proc.Start();
        ChildProcesses.Track(proc);   // dies with the app either way
        ChildProcesses.Remember(proc);   // …or when the app dies hard and never runs its cleanup
        proc.BeginErrorReadLine();
        _startedUtc = DateTime.UtcNow;
        // _proc is set only after a successful Start, so Running stays false while a launch fails.
        // The process it replaces has exited, so its handles are released.
        var old = _proc;
        _proc = proc;
        old?.Dispose();
    }

    // Address where the server publishes this source
    private string Publish => $"rtsp://127.0.0.1:{_rtspPort}/{_src.Id}";

    // Address of another source on the local server.
    private static string Local(int port, string id) => $"rtsp://127.0.0.1:{port}/{id}";

    public List<string> BuildArguments()
    {
        // -stats produces the "frame=" lines that switch State to "streaming". Without it a
        // working source would stay "starting".
        var a = new List<string> { "-hide_banner", "-loglevel", "warning", "-stats", "-nostdin" };

        // DIRECT PASS: RTSP source (camera) without picture in picture → do not transcode,
        // copy the stream to the server as it is.
        if (_src.Type == SourceType.Rtsp && _src.Passthrough && _src.ActivePip.Count == 0)
        {
            // The rtsp -timeout value is in microseconds: 10000000 is 10 s.
            a.AddRange(["-rtsp_transport", "tcp", "-timeout", "10000000", "-i", _src.Url]);
            // The '?' makes the audio map optional, so a camera without audio doesn't fail the
            // copy.
            a.AddRange(["-map", "0:v:0", "-map", "0:a?", "-c", "copy"]);  // its audio passes along as it is (if it has any)
            a.AddRange(Output());
            return a;
        }

        // Wall and picture-in-picture sources always re-encode, whatever Passthrough says.
        if (_src.Type == SourceType.Wall) { BuildWall(a); return a; }
        if (_src.Type == SourceType.Pip) { BuildPip(a); return a; }

        // Webcam with audio: one input for both (video=X:audio=Y), so frames and
        // audio come from the same device clock and stay in sync.
        bool webcamBothAtOnce = _src.Type == SourceType.Webcam
            && _src.HasAudio && !IsTestTone
            && !OperatingSystem.IsLinux();           // v4l2 doesn't take audio this way → keep its separate input
        a.AddRange(Input(webcamBothAtOnce));
        var pip = _src.ActivePip;

        // Additional inputs for every picture in picture (in order), then the audio input.
        foreach (var p in pip) a.AddRange(PipInput(p));

        int audioIndex = -1;
        if (_src.HasAudio)
        {
            // The combined webcam input carries both streams, so the audio map points at input 0
            // and no extra input is added.
            if (webcamBothAtOnce) audioIndex = 0;          // video and audio come from the same input 0
            else
            {
                a.AddRange(AudioInput());
                // Inputs are numbered in the order they were added: the main input is 0, the small
                // pictures are 1..pip.Count, and the separate audio input comes last. For example,
                // two small pictures put the audio at input 3. Adding an input before AudioInput()
                // without changing this maps the wrong stream.
                audioIndex = 1 + pip.Count;
            }
        }

        if (pip.Count == 0)
        {
            // Only the first video stream of input 0 is used.
            a.AddRange(["-map", "0:v:0", "-vf", VideoFilter(includeScale: true)]);
        }
        else
        {
            a.AddRange(["-filter_complex", PipFilter(pip), "-map", "[out]"]);
        }
        a.AddRange(Encoder());
        a.AddRange(AudioOutput(audioIndex));
        a.AddRange(Output());
        return a;
    }

    // Input for one small picture, by its kind.
    private IEnumerable<string> PipInput(PipItem p)
    {
        string fps = _src.Fps.ToString();
        switch (p.Kind)
        {
            case "webcam":
                {
                    // OPEN ONCE: if the server already has this camera open, this picture reads that same
                    // stream through the local server instead of opening the camera a second time.
                    var local = WebcamOwner?.Invoke(p.Device!);
                    if (local is not null)
                        return ["-rtsp_transport", "tcp", "-timeout", "10000000", "-i", Local(_rtspPort, local)];

                    if (OperatingSystem.IsWindows()) return ["-f", "dshow", "-rtbufsize", "128M", "-i", "video=" + p.Device!];
                    // avfoundation is opened at 30 fps; the fps filter later converts to the
                    // source's rate.
                    if (OperatingSystem.IsMacOS()) return ["-f", "avfoundation", "-framerate", "30", "-i", p.Device! + ":none"];
                    return ["-f", "v4l2", "-i", p.Device!];
                }
            case "screen":
                if (OperatingSystem.IsWindows())
                    // Same rule as the full screen: the whole desktop when no window
                    // is indicated (title="…" or area:x,y,w,h as in the main source).
                    return ["-f", "gdigrab", "-framerate", fps, "-draw_mouse", "1",
                            .. GdiTarget(p.Device)];
                if (OperatingSystem.IsMacOS())
                    // No display chosen: the first screen.
                    return ["-f", "avfoundation", "-capture_cursor", "1", "-framerate", fps,
                            "-i", ((p.Device is null || p.Device == "desktop")
                                ? "Capture screen 0" : p.Device) + ":none"];
                return ["-f", "x11grab", "-framerate", fps, "-i", p.Device ?? ":0.0"];

            case "image":
                return ["-re", "-loop", "1", "-framerate", fps, "-i", p.Url!];

            case "url":
                // Plain internet address (or RTSP one): straight in as a picture source.
                if (p.Url!.StartsWith("rtsp", StringComparison.OrdinalIgnoreCase))
                    return ["-rtsp_transport", "tcp", "-timeout", "10000000", "-i", p.Url!];
                return ["-reconnect", "1", "-reconnect_streamed", "1", "-reconnect_delay_max", "5", "-i", p.Url!];

            default:
                // Picture in picture can use any source of this server through its local RTSP stream.
                return ["-rtsp_transport", "tcp", "-timeout", "10000000", "-i", Local(_rtspPort, p.Source!)];
        }
    }

    // Picture in picture: main source + small pictures on top, all scaled and without audio
    private string PipFilter(List<PipItem> pip)
    {
        int w = _src.Width, h = _src.Height, fps = _src.Fps;
        // 1920 / 400 gives a 4-pixel border; narrow canvases still get 2.
        int border = Math.Max(2, w / 400);
        var parts = new List<string>
        {
            // Main input: timestamps start at zero so the small pictures line up with it.
            "[0:v]setpts=PTS-STARTPTS," + BaseFilter(includeScale: true) + "[b0]"
        };
        for (int i = 0; i < pip.Count; i++)
        {
            var p = pip[i];
            // Small pictures: timestamps from zero, scaled, and fps= brings them to the source's rate.
            int pw = (int)(w * p.Size / 100.0);
            // Rounded down to even and at least 16. For example, 1280 at Size 25 gives 320, and
            // Size 1 gives 12.8 → 12 → 16.
            pw = Math.Max(16, pw - pw % 2);
            string borderPad = p.Border ? $",pad=iw+{2 * border}:ih+{2 * border}:{border}:{border}:color=white" : "";
            parts.Add($"[{i + 1}:v]setpts=PTS-STARTPTS,scale={pw}:-2,setsar=1,fps={fps}{borderPad}[o{i}]");

            // Position as a percentage of the canvas, kept inside it.
            int px = (int)Math.Round(w * p.X / 100.0), py = (int)Math.Round(h * p.Y / 100.0);
            // Commas inside min() are escaped with a backslash, because a bare comma would end the
            // filter. For example, w=1280 and X=90 give px=1152; a 320-wide picture is then placed
            // at min(1152, 960) = 960. eof_action=pass keeps the main picture going when a small
            // one ends.
            parts.Add($"[b{i}][o{i}]overlay=x=min({px}\\,main_w-overlay_w):y=min({py}\\,main_h-overlay_h):eof_action=pass[b{i + 1}]");
        }
        parts.Add($"[b{pip.Count}]{TailFilter()}[out]");
        return string.Join(";", parts);
    }

    private bool IsTestTone => string.Equals(_src.Audio, "test", StringComparison.OrdinalIgnoreCase);

    private IEnumerable<string> AudioInput()
    {
        // TEST TONE: beep (440 Hz) of a sine generated by FFmpeg itself; no audio device needed.
        if (IsTestTone)
            return ["-f", "lavfi", "-i", $"sine=frequency=440:sample_rate=16000"];
        if (OperatingSystem.IsWindows()) return ["-f", "dshow", "-i", "audio=" + _src.Audio];
        if (OperatingSystem.IsMacOS()) return ["-f", "avfoundation", "-i", ":" + _src.Audio];
        return ["-f", "pulse", "-i", _src.Audio];
    }

    // Audio output: G.711 µ-law (pcm_mulaw) at 8 kHz when the source asks for it, AAC otherwise
    private IEnumerable<string> AudioOutput(int inputIndex)
    {
        if (inputIndex < 0) return ["-an"];
        // async=1000: stretches or squeezes the audio to keep it in step with the video.
        string[] codec = _src.IsG711
            ? ["-c:a", "pcm_mulaw", "-ar", "8000", "-ac", "1"]
            : ["-c:a", "aac", "-ar", "16000", "-ac", "1", "-b:a", $"{_src.AudioBitrateKbps}k"];
        // -map picks the first audio stream of the chosen input only, so video streams from that
        // input are never doubled.
        return ["-map", $"{inputIndex}:a:0", "-af", "aresample=async=1000", .. codec];
    }

    private IEnumerable<string> Input(bool withAudio = false)
    {
        string fps = _src.Fps.ToString();
        switch (_src.Type)
        {
            case SourceType.Webcam:
                {
                    // With ":audio=<device>" ffmpeg captures video and audio in a single
                    // dshow session, so both carry timestamps from the same device clock.
                    if (OperatingSystem.IsWindows()) return ["-f", "dshow", "-rtbufsize", "256M",
                        "-i", "video=" + _src.Device + (withAudio ? ":audio=" + _src.Audio : "")];
                    if (OperatingSystem.IsMacOS()) return ["-f", "avfoundation", "-framerate", "30",
                        "-i", _src.Device + ":" + (withAudio ? _src.Audio : "none")];
                    return ["-f", "v4l2", "-i", _src.Device!];
                }
            case SourceType.Screen:
                if (OperatingSystem.IsWindows())
                    // gdigrab needs -framerate before -i; it captures at the Fps of the source.
                    return ["-f", "gdigrab", "-framerate", fps, "-draw_mouse", "1",
                            .. GdiTarget(_src.Device)];
                if (OperatingSystem.IsMacOS())
                    return ["-f", "avfoundation", "-capture_cursor", "1", "-framerate", fps,
                            "-i", (_src.Device ?? "Capture screen 0") + ":none"];
                return ["-f", "x11grab", "-framerate", fps, "-i", _src.Device ?? ":0.0"];
            case SourceType.Rtsp:
                // Forced to TCP: over UDP packets get lost and the picture stutters.
                return ["-rtsp_transport", "tcp", "-timeout", "10000000", "-i", _src.Url];
            case SourceType.Http:
                return ["-reconnect", "1", "-reconnect_streamed", "1", "-reconnect_delay_max", "5",
                        "-i", _src.Url];
            case SourceType.Image:
                // -re: send the looped image at the frame rate, not as fast as possible.
                return ["-re", "-loop", "1", "-framerate", fps, "-i", _src.Url];
            default:
                return ["-re", "-f", "lavfi", "-i", $"testsrc2=size={_src.Width}x{_src.Height}:rate={fps}"];
        }
    }

    // Selects what gdigrab captures: the WHOLE desktop by default, or a rectangle
    // (area:x,y,w,h) or a window (title=…).
    private IEnumerable<string> GdiTarget(string? device)
    {
        var d = device?.Trim() ?? "";
        if (d.Length == 0 || d.Equals("desktop", StringComparison.OrdinalIgnoreCase))
            return ["-i", "desktop"];
        // A window by its caption ("title=…") goes to gdigrab as it is.
        if (d.StartsWith("title=", StringComparison.OrdinalIgnoreCase) && d.Length > 6)
            return ["-i", d];
        if (d.StartsWith("area:", StringComparison.OrdinalIgnoreCase))
        {
            // Example: "area:100,50,801,601" captures from 100,50 at 800x600. Offsets may be
            // negative; only width and height must be positive.
            var p = d[5..].Split(',').Select(v => int.TryParse(v.Trim(), out var n) ? (int?)n : null).ToArray();
            if (p.Length == 4 && p.All(v => v.HasValue) && p[2] > 0 && p[3] > 0)
            {
                int w = p[2]!.Value - p[2]!.Value % 2, h = p[3]!.Value - p[3]!.Value % 2; // even sizes (codecs)
                return ["-offset_x", p[0]!.ToString(), "-offset_y", p[1]!.ToString(),
                        "-video_size", $"{w}x{h}", "-i", "desktop"];
            }
        }

        // Warns only once per runner, even though every rebuild of the arguments reaches this
        // point again.
        if (!_warnedBadScreen)
            _log.LogWarning("[{Id}] \"{Dev}\" is not a valid screen; capturing the full desktop. " +
                            "Edit the source and choose the screen.", _src.Id, d);
        _warnedBadScreen = true;
        return ["-i", "desktop"];
    }

    // Understandable explanation of what ffmpeg printed before it stopped.
    private string? Hint(string output)
    {
        bool Has(string s) => output.Contains(s, StringComparison.OrdinalIgnoreCase);
        switch (_src.Type)
        {
            case SourceType.Webcam:
                if (Has("Could not find video device") || Has("Could not find audio only device") ||
                    Has("Could not find audio"))
                    return "There is no device with that name. Edit the source and click \"Find\" to pick it from the list.";
                if (Has("I/O error") || Has("Could not run graph") || Has("Could not set video options"))
                    return "The camera could not be opened. Another program may be using it (Zoom, Teams, the browser…) or it is not active. For \"OBS Virtual Camera\", open OBS and click \"Start Virtual Camera\".";
                break;
            case SourceType.Screen:
                if (Has("I/O error") || Has("Can't find window"))
                    return "The screen or window could not be captured. A window must be open (not minimized) and keep the same title.";
                break;
            case SourceType.Rtsp:
                if (Has("401") || Has("Unauthorized"))
                    return "The camera asks for a username and password: put them in the URL, rtsp://user:password@ip:port/path";
                if (Has("Connection refused") || Has("timed out") || Has("No route to host"))
                    return "Cannot connect to that address. Check the IP, the port and that the camera is on.";
                if (Has("404") || Has("Not Found"))
                    return "The address exists but the stream path doesn't. Check the end of the URL.";
                break;
            case SourceType.Wall:
                if (Has("401") || Has("Unauthorized"))
                    return "The camera asks for a username and password: put them in the URL, rtsp://user:password@ip:port/path";
                break;
            case SourceType.Http:
                if (Has("Connection refused") || Has("timed out") || Has("No route to host"))
                    return "Cannot connect to that address. Check the IP, the port and that the camera is on.";
                if (Has("404") || Has("Not Found"))
                    return "The address exists but the stream path doesn't. Check the end of the URL.";
                break;
            case SourceType.Image:
                if (Has("No such file") || Has("does not exist"))
                    return "The image file can't be found. Edit the source and choose it again.";
                break;
        }
        // Type-specific matches above are checked first. A webcam source whose own camera fails
        // gets the webcam hint, not this one.
        if (_src.ActivePip.Any(p => p.Kind == "webcam")
            && (Has("Could not find video device") || Has("I/O error") || Has("Could not run graph")))
            return "A small picture's webcam could not be opened. Another program may be using it, or it is not active (for OBS Virtual Camera, click \"Start Virtual Camera\" in OBS). Tip: add the webcam as its own source and pick it in Picture in picture.";
        if (_src.ActivePip.Any(p => p.Kind is "source" or "webcam") && (Has("404") || Has("Not Found")))
            return "A small picture uses one of your sources that is turned off or not working yet. Turn that source on (or fix it) and this one starts by itself.";
        if (_src.ActivePip.Any(p => p.Kind == "image") && (Has("No such file") || Has("does not exist")))
            return "A small picture's image file can't be found. Edit the source and choose it again.";
        // Requires both an audio mention and the word "error", so normal output that names the
        // audio device doesn't trigger it.
        if (_src.HasAudio && (Has("Could not find audio") || Has("audio=")) && Has("error"))
            return "The microphone could not be opened. Check its name in the Audio tab or turn audio off.";
        return null;
    }

    private string VideoFilter(bool includeScale)
        => BaseFilter(includeScale) + ',' + TailFilter();
    // The text (if any) is drawn before the final conversion to yuv420p.
    private string TailFilter() => Overlay() is { } ov ? ov + ",format=yuv420p" : "format=yuv420p";

    private string BaseFilter(bool includeScale)
    {
        var f = new List<string>();
        switch (_src.Rotate)
        {
            // Only 90, 180 and 270 rotate; any other value leaves the picture as it is.
            case 90: f.Add("transpose=1"); break;
            case 180: f.Add("hflip,vflip"); break;
            case 270: f.Add("transpose=2"); break;
        }
        if (includeScale)
        {
            // Fits inside the canvas without stretching, then pads the rest. For example, 640x480
            // into 1280x720 becomes 960x720 with 160 black pixels on each side.
            f.Add($"scale={_src.Width}:{_src.Height}:force_original_aspect_ratio=decrease");
            f.Add($"pad={_src.Width}:{_src.Height}:(ow-iw)/2:(oh-ih)/2");
            f.Add("setsar=1");
        }
        // fps runs last so every path outputs the source's frame rate, whatever the device
        // delivered.
        f.Add($"fps={_src.Fps}");
        return string.Join(",", f);
    }

    // Text in the corner (clock or label), drawn into the frames themselves.
    private string? Overlay()
    {
        if (string.IsNullOrWhiteSpace(_src.Overlay)) return null;
        if (!Tools.HasDrawtext)
        {
            if (!_warnedNoDrawtext)
                _log.LogWarning("[{Id}] overlay skipped: this ffmpeg build has no drawtext filter " +
                  "(use the gyan.dev build from setup-tools.ps1)", _src.Id);
            _warnedNoDrawtext = true;
            return null;
        }
        // drawtext gets an explicit font file; the text goes in a UTF-8 file (textfile=)
        // so it needs no escaping inside the filter.
        string text = _src.Overlay.Replace("{name}", _src.DisplayName)
            .Replace("%", @"\%")
            .Replace("{time}", @"%{localtime:%Y-%m-%d %H\:%M\:%S}");
        string textfile = Path.Combine(_textDir, "overlay_" + _src.Id + ".txt");
        // Rewritten on every argument build, so each restart picks up the current text and name.
        File.WriteAllText(textfile, text);

        var (x, y) = _src.OverlayPosition.ToLowerInvariant() switch
        {
            "topright" => ("w-tw-12", "12"),
            "bottomleft" => ("12", "h-th-12"),
            "bottomright" => ("w-tw-12", "h-th-12"),
            _ => ("12", "12")
        };
        // For example, a height of 720 gives a 30-point font; never below 12.
        int fontSize = Math.Max(12, _src.Height / 24);
        return $"drawtext=fontfile='{FilterPath(FontFile())}':textfile='{FilterPath(textfile)}'" +
               $":fontsize={fontSize}:fontcolor=white:box=1:boxcolor=black@0.5:boxborderw=6:x={x}:y={y}";
    }

    private static string FontFile()
    {
        string[] candidates = OperatingSystem.IsWindows()
            ? [@"C:\Windows\Fonts\arial.ttf", @"C:\Windows\Fonts\segoeui.ttf"]
            : ["/System/Library/Fonts/Supplemental/Arial.ttf",
               "/System/Library/Fonts/Helvetica.ttc",
               "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"];
        // If no candidate exists, the first path is still returned.
        return candidates.FirstOrDefault(File.Exists) ?? candidates[0];
    }

    /// <summary>Escapes a path as a drawtext filter argument (':' and "'" mean options)</summary>
    private static string FilterPath(string p)
        => p.Replace('\\', '/').Replace(":", "\\:").Replace("'", "\\'");

    private IEnumerable<string> Encoder()
    {
        // The buffer is twice the rate: 2000 kbps gives -bufsize 4000k.
        int maxrate = _src.BitrateKbps;
        // GOP: a keyframe every N frames; minimum the same so that every GOP has the same size
        var gop = _src.EffectiveGop.ToString();
        // "-bf 0": no B-frames, so frames go out in display order and players don't wait for them.
        return ["-c:v", "libx264", "-preset", "veryfast", "-tune", "zerolatency", "-profile:v", "main",
                "-b:v", $"{maxrate}k", "-maxrate", $"{maxrate}k", "-bufsize", $"{maxrate * 2}k",
                "-g", gop, "-keyint_min", gop, "-sc_threshold", "0", "-bf", "0"];
    }

    private IEnumerable<string> Output()
        => ["-f", "rtsp", "-rtsp_transport", "tcp", Publish];

    private void BuildWall(List<string> a)
    {
        int wn = _src.Tiles.Count;   // one input per tile
        foreach (var tile in _src.Tiles)
            a.AddRange(["-rtsp_transport", "tcp", "-timeout", "10000000", "-i", Local(_rtspPort, tile)]);

        // 2 → side by side; otherwise a 2×2 grid.
        int layoutN = wn;
        int tw, th;
        string layout;
        // Two tiles sit side by side at full height. Any other count uses the 2×2 positions.
        if (wn == 2) { tw = _src.Width / 2; th = _src.Height; layout = "0_0|w0_0"; }
        else
        {
            tw = _src.Width / 2; th = _src.Height / 2;
            layout = "0_0|w0_0|0_h0|w0_h0";
        }
        // If wn==3 the fourth one gets a black tile so that the 2×2 mosaic doesn't lose a corner.
        if (wn == 3)
        {
            a.AddRange(["-f", "lavfi", "-i", $"color=black:size={tw}x{th}:rate={_src.Fps}"]);
            layoutN = 4;
        }
        // The black filler was created at the uneven size, but the loop below scales and pads
        // every input, filler included, to the even tw×th.
        tw -= tw % 2; th -= th % 2;   // even sizes for the codec

        var parts = new List<string>();
        for (int i = 0; i < layoutN; i++)
            parts.Add(
                $"[{i}:v]setpts=PTS-STARTPTS,scale={tw}:{th}:" +
                $"force_original_aspect_ratio=decrease,pad={tw}:{th}:(ow-iw)/2:(oh-ih)/2,setsar=1,fps={_src.Fps}[t{i}]");

        string xstack = string.Concat(Enumerable.Range(0, layoutN).Select(i => $"[t{i}]"))
                        + $"xstack=inputs={layoutN}:layout={layout}:fill=black";
        string tail = VideoFilter(includeScale: false);
        // The tiles can come out a few pixels short after rounding to even: a width of 1282 gives
        // tiles of 640 and a mosaic of 1280. The final scale restores the exact canvas.
        parts.Add($"{xstack},scale={_src.Width}:{_src.Height},{tail}[out]");

        int audioIndex = -1;
        // Audio follows every tile input, including the black filler. With 3 tiles plus the
        // filler, layoutN is 4, so the audio is input 4.
        if (_src.HasAudio) { a.AddRange(AudioInput()); audioIndex = layoutN; }

        a.AddRange(["-filter_complex", string.Join(";", parts), "-map", "[out]"]);
        a.AddRange(Encoder());
        a.AddRange(AudioOutput(audioIndex));
        a.AddRange(Output());
    }

    private void BuildPip(List<string> a)
    {
        int w = _src.Width, h = _src.Height, fps = _src.Fps;
        // Main source: its video only (no audio), scaled to the canvas.
        a.AddRange(["-rtsp_transport", "tcp", "-timeout", "10000000", "-i", Local(_rtspPort, _src.MainSource)]);
        foreach (var o in _src.Overlays)
            a.AddRange(["-rtsp_transport", "tcp", "-timeout", "10000000", "-i", Local(_rtspPort, o.Source)]);

        // For example, 1920 / 50 gives a 38-pixel margin; never less than 4.
        int margin = Math.Max(4, w / 50);
        int border = Math.Max(2, w / 400);
        // Like the wall: padded with black, not stretched.
        var parts = new List<string>
        {
            $"[0:v]setpts=PTS-STARTPTS,scale={w}:{h}:" +
            $"force_original_aspect_ratio=decrease,pad={w}:{h}:(ow-iw)/2:(oh-ih)/2:color=black," +
            $"setsar=1,fps={fps}[b0]"
        };

        for (int i = 0; i < _src.Overlays.Count; i++)
        {
            var o = _src.Overlays[i];
            // Integer division with no minimum, unlike the small pictures in PipFilter.
            int width = w * o.Size / 100;
            width -= width % 2;   // even, so the codec doesn't refuse it

            // Every overlay gets its own white border.
            parts.Add(
                $"[{i + 1}:v]setpts=PTS-STARTPTS,scale={width}:-2,setsar=1,fps={fps}," +
                $"pad=iw+{2 * border}:ih+{2 * border}:{border}:{border}:color=white[o{i}]");

            // Ordinal, case-sensitive matches. A position ending in "Right" goes right and one
            // starting with "bottom" goes down; anything else is top-left, 'margin' pixels in.
            string x = o.Position.EndsWith("Right", StringComparison.Ordinal) ? $"main_w-overlay_w-{margin}" : $"{margin}";
            string y = o.Position.StartsWith("bottom", StringComparison.Ordinal) ? $"main_h-overlay_h-{margin}" : $"{margin}";
            parts.Add($"[b{i}][o{i}]overlay=x={x}:y={y}:eof_action=pass[b{i + 1}]");
        }

        parts.Add($"[b{_src.Overlays.Count}]{VideoFilter(includeScale: false)}[out]");

        int audioIndex = -1;
        // Input 0 is the main source and the overlays are 1..Count, so the audio follows them.
        // With two overlays it is input 3.
        if (_src.HasAudio) { a.AddRange(AudioInput()); audioIndex = _src.Overlays.Count + 1; }

        a.AddRange(["-filter_complex", string.Join(";", parts), "-map", "[out]"]);
        a.AddRange(Encoder());
        a.AddRange(AudioOutput(audioIndex));
        a.AddRange(Output());
    }

    public void Dispose()
    {
        // The token is cancelled before the process is killed. That way WaitForExitAsync throws
        // and the loop breaks, instead of treating the kill as a crash and starting ffmpeg again.
        _cts?.Cancel();
        _watcher?.Dispose();
        Restart();
        _proc?.Dispose();
    }
}
