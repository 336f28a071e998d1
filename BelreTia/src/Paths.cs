namespace BelreTia.Core;

/// <summary>
/// Where the app keeps its files. One place decides, so the portable copy, the installed app, the
/// service and the tests all agree on where camera.json, the tools and the generated files live.
/// </summary>
public static class Paths
{
    private static string _dataDir = UserDataDir;

    /// <summary>The per-user data folder, beside AppPrefs.FilePath (roaming, unlike Names.UserDir).</summary>
    private static string UserDataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "BelreTia");

    /// <summary>Settable so that tests and the Linux start can point it elsewhere; it exists when asked for.</summary>
    public static string DataDir
    {
        get { Directory.CreateDirectory(_dataDir); return _dataDir; }
        set => _dataDir = Path.GetFullPath(value);
    }

    public static string ConfigFile => Path.Combine(DataDir, "camera.json");

    /// <summary>Where ToolsInstaller puts ffmpeg and MediaMTX.</summary>
    public static string ToolsDir => Path.Combine(DataDir, "tools");

    /// <summary>Generated files (mediamtx.yml, overlay texts, the remembered helpers); they can be
    /// rebuilt at any time, so they stay apart from the configuration.</summary>
    public static string Runtime => Directory.CreateDirectory(Path.Combine(DataDir, "runtime")).FullName;

    /// <summary>ToolsDir first, then the program's own folder, then PATH: outside Windows ffmpeg comes
    /// from the system.</summary>
    public static IEnumerable<string> ToolDirs() =>
        new[] { ToolsDir, AppContext.BaseDirectory }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "")
                .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// The installed app (under Program Files) keeps its data per user; a copy run from anywhere else
    /// is the portable one and keeps its data in its own folder, as ControlServer.IsPortable reads it.
    /// </summary>
    public static void UseDefaultDataDir()
    {
        var exeDir = AppContext.BaseDirectory;
        var installed = new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(Environment.GetFolderPath)
            .Any(d => d.Length > 0 && exeDir.StartsWith(d, StringComparison.OrdinalIgnoreCase));
        DataDir = OperatingSystem.IsWindows() && !installed ? exeDir : UserDataDir;
    }
}
