namespace BelreTia;

/// <summary>The shell used when no platform-specific one is supplied: one full-desktop screen, an
/// autostart flag that is only remembered, and no folder opening.</summary>
public sealed class DefaultShell : IShell
{
    /// <remarks>One full-desktop entry.</remarks>
    public IReadOnlyList<(string Name, string Preview)> Screens() =>
        new[] { ("Full desktop", "desktop") };

    /// <summary>
    /// Only held in memory; nothing is registered with the system.
    /// </summary>
    public bool StartWithWindows { get; set; }

    /// <summary>
    /// Does nothing; callers get no folder and no error.
    /// </summary>
    public void OpenFolder(string path)
    {
    }
}
