using System.Diagnostics;

namespace BelreTia.App;

/// <summary>
/// The --watchdog mode: restarts the app when it crashed (its beat stops without a closed state) or
/// froze (its beat stays the same for a minute while the process lives). One per user.
/// </summary>
internal static class Watchdog
{
    private static readonly TimeSpan Frozen = TimeSpan.FromMinutes(1);

    public static int Run()
    {
        using var mutex = new Mutex(true, Names.WatchdogMutex, out var first);
        if (!first) return 0;
        Heartbeat.Beat? last = null;
        var since = DateTime.UtcNow;
        while (AppPrefs.Load().Watchdog)
        {
            Thread.Sleep(5000);
            var beat = Heartbeat.Read();
            if (beat == null) continue;
            if (beat.State == "closed") return 0;
            if (beat != last) { (last, since) = (beat, DateTime.UtcNow); }

            using var app = Alive(beat.Pid);
            if (app != null && DateTime.UtcNow - since < Frozen) continue;
            if (app != null)
                try { app.Kill(); app.WaitForExit(5000); } catch { /* gone meanwhile */ }
            Heartbeat.LogCrash(new Exception(app == null ? "The app stopped without closing; restarting it." : "The app froze; restarting it."));
            try { Process.Start(Environment.ProcessPath!, "--minimized"); } catch (Exception ex) { Heartbeat.LogCrash(ex); return 1; }
            // The new instance gets time to start and beat before it is judged.
            Thread.Sleep(30000);
            (last, since) = (Heartbeat.Read(), DateTime.UtcNow);
        }
        return 0;
    }

    private static Process? Alive(int pid)
    {
        try
        {
            var p = Process.GetProcessById(pid);
            if (!p.HasExited) return p;
            p.Dispose();
        }
        catch (ArgumentException) { /* no such process */ }
        return null;
    }
}
