using System.Text.Json;

namespace BelreTia.App;

/// World's smallest IPC: the app process atomically rewrites a tiny file every few
/// seconds; the watchdog reads it to tell a live but frozen app from a healthy one. Also the
/// home of the crash logger for the WinForms app.
internal static class Heartbeat
{
    private static string BeatFile => System.IO.Path.Combine(Names.UserDir, "heartbeat.json");

    public sealed record Beat(int Pid, DateTime Utc, string State);

    /// Best-effort: metadata must never break the app.
    public static void Write(string state)
    {
        try
        {
            Directory.CreateDirectory(Names.UserDir);
            var tmp = BeatFile + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(new Beat(Environment.ProcessId, DateTime.UtcNow, state)));
            File.Move(tmp, BeatFile, overwrite: true);
        }
        catch { /* metadata never takes the app down */ }
    }

    public static Beat? Read()
    {
        try { return JsonSerializer.Deserialize<Beat>(File.ReadAllText(BeatFile)); } catch { return null; }
    }

    public static void LogCrash(Exception? ex)
    {
        try
        {
            Directory.CreateDirectory(Names.UserDir);
            File.AppendAllText(System.IO.Path.Combine(Names.UserDir, "crash.log"),
                $"{DateTime.Now:u} {ex}\r\n\r\n");
        }
        catch { }
    }
}
