namespace BelreTia;

/// <summary>
/// The interface between the core and whichever user interface hosts it.
/// </summary>
public interface IShell
{
    IReadOnlyList<(string Name, string Preview)> Screens();

    bool StartWithWindows { get; set; }
    void OpenFolder(string path);
}
