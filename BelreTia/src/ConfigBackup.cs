using System.Text.Json;

namespace BelreTia;

/// <summary>
/// Snapshots of the configuration, so a replaced or damaged file costs a restore rather than every source
/// that was set up. Copies the file as it is on disk rather than the live model on purpose: the reason a copy
/// is wanted is that the model may not be worth trusting. A snapshot is taken on request and otherwise once a
/// day; an empty file is never copied, and only a copy with content counts as the newest good one.
/// </summary>
public static class ConfigBackup
{
    public static string Dir => Path.Combine(Paths.DataDir, "backups");

    /// <remarks>
    /// Kept this high because the downside of too few is irreversible: by the time a replaced configuration is
    /// noticed the copies from before it may already be gone. A few hundred KiB of JSON is not a number to
    /// economise on.
    /// </remarks>
    const int Keep = 20;

    /// <summary>
    /// Returns the copy's path, or null when there is no file, the file is empty or anything fails.
    /// </summary>
    public static string? Snapshot(string reason)
    {
        try
        {
            if (!File.Exists(Paths.ConfigFile) || new FileInfo(Paths.ConfigFile).Length == 0) return null;
            Directory.CreateDirectory(Dir);
            // Local time to the second. The reason becomes part of the file name, so it must be
            // valid there. A second snapshot with the same reason in the same second replaces the
            // first.
            var path = Path.Combine(Dir, $"camera-{DateTime.Now:yyyyMMdd-HHmmss}-{reason}.json");
            File.Copy(Paths.ConfigFile, path, overwrite: true);
            // Runs after the copy, so the new file counts toward Keep.
            Prune();
            return path;
        }
        catch { return null; }
    }

    /// <summary>Once a day.</summary>
    public static void DailySnapshot()
    {
        try
        {
            // Any snapshot dated today counts, so an on-request one also stands in for the daily
            // one.
            if (Directory.Exists(Dir) &&
                Directory.GetFiles(Dir, $"camera-{DateTime.Now:yyyyMMdd}-*.json").Length > 0) return;
        }
        catch { /* a backup failing must never stop the camera from starting */ }
        // Snapshot catches its own failures.
        Snapshot("daily");
    }

    public static string? Newest()
    {
        try
        {
            // Picks the newest copy by last write time among those that are non-empty, parse and
            // hold a source or a user. Returns null when none does.
            return Directory.Exists(Dir)
                ? Directory.GetFiles(Dir, "camera-*.json").Select(f => new FileInfo(f))
                    .Where(f => f.Length > 0)
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .Select(f => f.FullName)
                    .FirstOrDefault(HasContent)
                : null;
        }
        catch { return null; }
    }

    private static bool HasContent(string file)
    {
        try
        {
            var cfg = JsonSerializer.Deserialize<CameraConfig>(File.ReadAllText(file), CameraConfig.Json);
            // A file with only device or security settings does not count as good.
            return cfg != null && (cfg.Sources.Count > 0 || cfg.Users.Count > 0);
        }
        catch { return false; }
    }

    private static void Prune()
    {
        foreach (var f in Directory.GetFiles(Dir, "camera-*.json")
            .Select(f => new FileInfo(f))
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Skip(Keep))
        {
            // A copy that cannot be deleted stays and is tried again on the next prune.
            try { f.Delete(); } catch { }
        }
    }
}
