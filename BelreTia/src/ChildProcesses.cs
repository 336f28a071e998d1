using System.Diagnostics;
using System.Text.RegularExpressions;

namespace BelreTia;

/// <summary>
/// Keeps the helper processes (ffmpeg, MediaMTX) from outliving the app. Tracked helpers are ended
/// when the app ends normally; remembered ones are written down, so that a run after a hard crash
/// can find and close the helpers that still hold the camera's ports.
/// </summary>
public static class ChildProcesses
{
    private static readonly List<Process> Tracked = new();
    private static readonly object Gate = new();
    private static string ListFile => Path.Combine(Paths.Runtime, "helpers.txt");

    static ChildProcesses() => AppDomain.CurrentDomain.ProcessExit += (_, _) =>
    {
        lock (Gate)
            foreach (var p in Tracked)
                try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { }
    };

    /// <summary>The helper ends when the app ends.</summary>
    public static void Track(Process p)
    {
        lock (Gate)
        {
            Tracked.RemoveAll(t => { try { return t.HasExited; } catch { return true; } });
            Tracked.Add(p);
        }
    }

    /// <summary>Notes the helper on disk (process id, start time, name), for KillOurLeftovers after a hard crash.</summary>
    public static void Remember(Process p)
    {
        try
        {
            var line = $"{p.Id}|{p.StartTime.ToUniversalTime().Ticks}|{p.ProcessName}";
            lock (Gate) File.AppendAllLines(ListFile, [line]);
        }
        catch { /* a helper that already ended needs no remembering */ }
    }

    /// <summary>
    /// Ends the remembered ffmpeg / MediaMTX helpers of an earlier run that still live: only a process
    /// with the same id, start time and name, so a reused process id is never touched. Forgets them
    /// and returns how many it ended.
    /// </summary>
    public static int KillOurLeftovers()
    {
        var ended = 0;
        lock (Gate)
        {
            string[] lines;
            try { lines = File.ReadAllLines(ListFile); } catch { return 0; }
            var ours = Tracked.Select(t => { try { return t.HasExited ? -1 : t.Id; } catch { return -1; } }).ToHashSet();
            var keep = new List<string>();
            foreach (var line in lines)
            {
                var f = line.Split('|');
                if (f.Length != 3 || !int.TryParse(f[0], out var pid) || !long.TryParse(f[1], out var ticks)) continue;
                if (ours.Contains(pid)) { keep.Add(line); continue; }
                if (f[2] is not ("ffmpeg" or "mediamtx")) continue;
                try
                {
                    using var p = Process.GetProcessById(pid);
                    // Start times are read back to the tick on Windows; elsewhere they can drift a little.
                    if (p.ProcessName != f[2] || Math.Abs(p.StartTime.ToUniversalTime().Ticks - ticks) > TimeSpan.TicksPerSecond)
                        continue;
                    p.Kill(entireProcessTree: true);
                    p.WaitForExit(3000);
                    ended++;
                }
                catch { /* gone already */ }
            }
            try { File.WriteAllLines(ListFile, keep); } catch { }
        }
        return ended;
    }

    /// <summary>The process that listens on this TCP port, or null when none is found.</summary>
    public static (string name, int pid)? PortOwner(int port)
    {
        try
        {
            var pid = OperatingSystem.IsWindows() ? WindowsListener(port) : LinuxListener(port);
            if (pid is not { } id) return null;
            using var p = Process.GetProcessById(id);
            return (p.ProcessName, id);
        }
        catch { return null; }
    }

    /// <summary>netstat -ano: a listening row has a foreign address of port 0.</summary>
    private static int? WindowsListener(int port)
    {
        var psi = new ProcessStartInfo("netstat", "-ano -p TCP") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
        using var p = Process.Start(psi)!;
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit(5000);
        var m = Regex.Match(text, $@"TCP\s+\S+:{port}\s+\S+:0\s+\S+\s+(\d+)");
        return m.Success ? int.Parse(m.Groups[1].Value) : null;
    }

    /// <summary>/proc/net/tcp{,6} gives the listening socket's inode; the process holding it has a
    /// descriptor that links to "socket:[inode]".</summary>
    private static int? LinuxListener(int port)
    {
        var inodes = new[] { "/proc/net/tcp", "/proc/net/tcp6" }.Where(File.Exists)
            .SelectMany(File.ReadLines).Skip(1)
            .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(f => f.Length > 9 && f[3] == "0A" && Convert.ToInt32(f[1].Split(':')[1], 16) == port)
            .Select(f => $"socket:[{f[9]}]").ToHashSet();
        if (inodes.Count == 0) return null;
        foreach (var dir in Directory.GetDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(dir), out var pid)) continue;
            try
            {
                if (Directory.GetFiles(Path.Combine(dir, "fd")).Any(fd => inodes.Contains(new FileInfo(fd).LinkTarget ?? "")))
                    return pid;
            }
            catch { /* another user's process, or gone */ }
        }
        return null;
    }
}
