namespace BelreTia;

/// <summary>
/// Schnittstelle zwischen dem Core und der jeweiligen Oberfläche.
/// </summary>
public interface IShell
{
    IReadOnlyList<(string Name, string Preview)> Screens();

    bool StartWithWindows { get; set; }
    void OpenFolder(string path);
}
