using System.Text.Json.Serialization;

namespace BelreTia;

/// <summary>
/// Schnittstelle zwischen dem Core und der jeweiligen Oberfläche.
/// </summary>
public interface IShell
{
    IReadOnlyList<(string Name, string Ring)> Screens();

    bool StartWithWindows { get; set; }
    void OpenFolder(string path);
}

/// <summary>Quellentyp eines Setups.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SourceType
{
    /// <summary>
    /// Names are serialized as strings, so renaming a member changes the stored JSON.
    /// </summary>
    Webcam, Rtsp, Http, Image, Wall, Screen, Test, Pip
}
