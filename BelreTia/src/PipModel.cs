namespace BelreTia;

/// <summary>What kind of input a source is. Pip and Wall are composites built out of other sources.</summary>
public enum SourceType
{
    /// <summary>
    /// Saved as camelCase names ("pip", "wall"), so renaming a member breaks existing files.
    /// </summary>
    Screen, Webcam, Http, Rtsp, Test, Image, Pip, Wall
}

/// <summary>
/// One small window on a picture-in-picture source, showing another source.
/// </summary>
public sealed class PipOverlay
{
    /// <summary>
    /// SourceConfig.Validate matches these case-sensitively, so "TopLeft" is rejected, and no two
    /// windows may share one.
    /// </summary>
    public static readonly string[] Positions = { "topLeft", "topRight", "bottomLeft", "bottomRight" };

    /// <summary>The picture this window is a window onto.</summary>
    public string Source { get; set; } = "";

    public string Position { get; set; } = "bottomRight";

    /// <summary>Percent of the main picture's width.</summary>
    public int Size { get; set; } = 25;
}

/// <summary>One small picture. What carries it is what Kind says:
/// <c>webcam</c> - a camera: Device, its device name;
/// <c>screen</c> - a screen: Device names it (<c>desktop</c>, <c>primary</c>, or the screen's ordinal);
/// <c>image</c> / <c>url</c> - a file or a web address: Url;
/// <c>source</c> - another camera's picture: Source, that camera's id.</summary>
public sealed class PipItem
{
    /// <summary>
    /// Validate lower-cases Kind before matching, so case in the file does not matter.
    /// </summary>
    public static readonly string[] Kinds = { "webcam", "screen", "image", "url", "source" };

    public string Kind { get; set; } = "webcam";
    public string? Device { get; set; }
    public string? Url { get; set; }
    public string? Source { get; set; }

    /// <summary>Where the picture sits, and how big it is, in percent of the main picture - the same
    /// percentages motion regions are measured in, so a saved layout is not tied to a resolution.</summary>
    public double X { get; set; } = 72;
    /// <summary>
    /// Validate keeps Y within 0-95 whatever the size, while X is held to 100 minus Size.
    /// </summary>
    public double Y { get; set; } = 68;
    /// <summary>
    /// Validate clamps this to 5-80. The defaults stay inside the frame: 72 + 25 = 97.
    /// </summary>
    public double Size { get; set; } = 25;
    /// <summary>Whether a border is drawn around this picture.</summary>
    public bool Border { get; set; } = true;
}
