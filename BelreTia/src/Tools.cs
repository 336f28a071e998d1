using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace BelreTia;

/// <summary>Resolves ffmpeg / mediamtx in the tool directories.</summary>
public static class Tools
{
    public static string Ffmpeg => Find("ffmpeg");
    public static string MediaMtx => Find("mediamtx");

    private static string Exe(string name) =>
        OperatingSystem.IsWindows() ? name + ".exe" : name;

    private static string? TryFind(string name) =>
        Paths.ToolDirs().Select(d => Path.Combine(d, Exe(name))).FirstOrDefault(File.Exists);

    private static string Find(string name)
    {
        var found = TryFind(name);
        if (found is not null) return found;
        throw new FileNotFoundException(
            Exe(name) + " not found. Use Tools > Download ffmpeg and MediaMTX, run setup-tools.ps1, or put it in " + Paths.ToolsDir + ".");
    }

    /// <summary>Both binaries resolve somewhere.</summary>
    public static bool Installed => TryFind("ffmpeg") is not null && TryFind("mediamtx") is not null;

    private static readonly Lazy<bool> _drawtext = new(() =>
    {
        try { return Run("-hide_banner -filters").Contains(" drawtext ", StringComparison.Ordinal); }
        catch { return false; }
    });

    /// <summary>True when this ffmpeg build carries the drawtext overlay filter. The answer is kept
    /// only once ffmpeg is there, so a download made later is still probed.</summary>
    public static bool HasDrawtext => TryFind("ffmpeg") is not null && _drawtext.Value;

    private static string Run(string args)
    {
        var psi = new ProcessStartInfo(Ffmpeg, args)
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,   // own console otherwise — enumeration windows flashing open
        };
        using var p = Process.Start(psi)!;
        ChildProcesses.Track(p);
        ChildProcesses.Remember(p);
        var readErr = p.StandardError.ReadToEndAsync();   // drain both pipes or we deadlock
        var stdout = p.StandardOutput.ReadToEndAsync();   // …and neither blocks before the timeout
        if (!p.WaitForExit(15000))
            try { p.Kill(true); } catch { }
        return readErr.Result + stdout.Result;
    }

    /// <summary>Runs ffmpeg once and returns its device-listing output.</summary>
    public static string ListWebcams() =>
        Run(OperatingSystem.IsWindows()
            ? "-hide_banner -list_devices true -f dshow -i dummy"
            : OperatingSystem.IsMacOS()
                ? "-hide_banner -list_devices true -f avfoundation -i \"\""
                : "-hide_banner -sources v4l2");

    public static (List<string> Cameras, List<string> Microphones) ListDevices() => ParseDevices(ListWebcams());

    /// <summary>Splits the output into capture cameras (left) and recording devices (right). Screen-capture
    /// inputs listed as video devices are filtered out.</summary>
    public static (List<string> Cameras, List<string> Microphones) ParseDevices(string text)
    {
        var v = new List<string>();
        var a = new List<string>();
        var mode = ""; // "video" | "audio"
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Contains("Alternative name", StringComparison.OrdinalIgnoreCase)) continue;
            if (line.Contains("video devices", StringComparison.OrdinalIgnoreCase)) { mode = "video"; continue; }
            if (line.Contains("audio devices", StringComparison.OrdinalIgnoreCase)) { mode = "audio"; continue; }

            // Names that carry their own type: "Name" (video)
            var m = Regex.Match(line, "\"(.+?)\"\\s*\\((video|audio|none)\\)");
            if (m.Success)
            {
                (m.Groups[2].Value == "audio" ? a : v).Add(m.Groups[1].Value);
                continue;
            }

            // Quoted names after a "video devices"/"audio devices" header: [...] "Name"
            m = Regex.Match(line, "\\]\\s+\"(.+?)\"\\s*$");
            if (m.Success && mode != "")
            {
                (mode == "audio" ? a : v).Add(m.Groups[1].Value);
                continue;
            }

            // Indexed names after a header: [...] [0] Name
            m = Regex.Match(line, "\\]\\s+\\[(\\d+)\\]\\s+(.+)$");
            if (m.Success && mode != "")
            {
                var label = Regex.Replace(m.Groups[2].Value, "\\s*\\[uid:.*\\]$", "").Trim();
                if (mode == "video" && (label.StartsWith("Capture screen", StringComparison.Ordinal)))
                    continue; // screen grab, not a camera
                (mode == "audio" ? a : v).Add(label);
            }
        }
        return (v.Distinct().ToList(), a.Distinct().ToList());
    }
}
