using System.Text.Json.Serialization;
using System.Linq;

namespace BelreTia;

/// <summary>One stream = one source. Everything a source needs to exist is here,
/// so a new camera is a config edit, never a code release.</summary>
public sealed class SourceConfig
{
    /// <summary>
    /// Must be letters, digits, '-' or '_' and unique ignoring case. Validate and Load enforce
    /// this.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public SourceType Type { get; set; } = SourceType.Test;
    public bool Enabled { get; set; } = true;

    public bool Passthrough { get; set; } = true;

    /// <summary>Type=wall: the sources shown as tiles, two to four, in order.</summary>
    public List<string> Tiles { get; set; } = new();
    /// <summary>Type=pip: the picture the small windows are placed over.</summary>
    public string? MainSource { get; set; }
    /// <summary>Type=pip: the small windows placed over MainSource, one to three, each in its own
    /// corner.</summary>
    public List<PipOverlay> Overlays { get; set; } = new();

    /// <summary>Type=image, http, rtsp: where the picture comes from.</summary>
    public string? Url { get; set; }

    /// <summary>Type=webcam: the camera's device name. A webcam without one is rejected by Validate.</summary>
    public string? Device { get; set; }

    /// <summary>Text drawn on the picture. Empty = none.</summary>
    public string? Overlay { get; set; } = "";

    /// <summary>Where <see cref="Overlay"/> is drawn, on the frame itself.</summary>
    public string? OverlayPosition { get; set; } = "topLeft";

    /// <summary>Main output width.</summary>
    public int Width { get; set; } = 1280;
    /// <summary>
    /// Both must be even and at least 16: 1280x720 passes, 1281x720 does not.
    /// </summary>
    public int Height { get; set; } = 720;
    /// <summary>
    /// Fps is 1-60. With Gop 0 a key frame comes every two seconds, so Fps 15 gives 30.
    /// </summary>
    public int Fps { get; set; } = 15;

    /// <summary>Main output bitrate in kbps.</summary>
    public int BitrateKbps { get; set; } = 2000;

    /// <summary>Main output key-frame interval in frames. 0 = automatic, see <see cref="EffectiveGop"/>.</summary>
    public int Gop { get; set; } = 0;

    /// <summary>The key-frame interval actually used: Gop, or Fps*2 (at least 1) when Gop is 0.</summary>
    [JsonIgnore]
    public int EffectiveGop => Gop > 0 ? Gop : Math.Max(1, Fps * 2);

    /// <summary>Degrees the picture is turned: 0, 90, 180 or 270.</summary>
    public int Rotate { get; set; } = 0;

    /// <summary>The audio input shipped with this source. Empty = no audio.</summary>
    public string? Audio { get; set; }

    /// <summary>True when Audio names an input.</summary>
    [JsonIgnore]
    public bool HasAudio => !string.IsNullOrWhiteSpace(Audio);

    /// <summary>True when the audio goes out as G.711 PCMU rather than AAC.</summary>
    [JsonIgnore]
    public bool IsG711 => AudioCodec.Equals("g711", StringComparison.OrdinalIgnoreCase);

    /// <summary>"aac" or "g711".</summary>
    public string AudioCodec { get; set; } = "aac";
    /// <summary>
    /// 8-256.
    /// </summary>
    public int AudioBitrateKbps { get; set; } = 32;

    /// <summary>Motion detection, per source. Off by default - most sources are streamed, not watched.</summary>
    public MotionConfig Motion { get; set; } = new();

    /// <summary>Small pictures layered over this source's own, at most three.</summary>
    public List<PipItem> Pip { get; set; } = [];

    /// <summary>The name shown for this source: Name, or Id when no name is set.</summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Id : Name;

    /// <summary>True for a source built out of other sources (wall, picture-in-picture).</summary>
    [JsonIgnore]
    public bool IsComposite => Type is SourceType.Wall or SourceType.Pip;

    /// <summary>The small pictures that are actually on: <see cref="Pip"/>, except on a composite,
    /// which carries none.</summary>
    [JsonIgnore]
    public List<PipItem> ActivePip => !IsComposite ? Pip : new List<PipItem>();

    /// <summary>The sources a composite is built from: a wall's tiles, or a picture-in-picture's main
    /// source and its windows' sources.</summary>
    [JsonIgnore]
    public IEnumerable<string> Inputs => Type switch
    {
        SourceType.Wall => Tiles,
        SourceType.Pip => new[] { MainSource ?? "" }
            .Concat(Overlays.Select(o => o.Source))
            .Where(s => s.Length > 0),
        _ => Array.Empty<string>(),
    };

    /// <summary>Checks the settings up front and brings the small pictures into range.</summary>
    public void Validate()
    {
        // Checked first so every later message can name the source. char.IsLetterOrDigit accepts
        // any Unicode letter, not only ASCII.
        if (string.IsNullOrWhiteSpace(Id) || !Id.All(c => char.IsLetterOrDigit(c) || c is '-' or '_'))
            throw new InvalidOperationException(
                $"Source id '{Id}' must be letters, digits, '_' or '-'.");
        // No upper limit; odd sizes are refused.
        if (Width is < 16 || Height is < 16 || Width % 2 != 0 || Height % 2 != 0)
            throw new InvalidOperationException(
                $"Source '{Id}': width/height must be even and >= 16.");
        if (Fps is < 1 or > 60)
            throw new InvalidOperationException($"Source '{Id}': fps must be 1-60.");
        if (BitrateKbps is < 64 or > 50000)
            throw new InvalidOperationException(
                $"Source '{Id}': bitrateKbps must be 64-50000.");
        if (Rotate is not (0 or 90 or 180 or 270))
            throw new InvalidOperationException(
                $"Source '{Id}': rotate must be 0, 90, 180 or 270.");
        // Case is ignored here and AudioCodec is left as written; IsG711 also ignores case.
        if (AudioCodec.ToLowerInvariant() is not ("aac" or "g711"))
            throw new InvalidOperationException(
                $"Source '{Id}': audioCodec must be \"aac\" or \"g711\".");
        if (AudioBitrateKbps is < 8 or > 256)
            throw new InvalidOperationException(
                $"Source '{Id}': audioBitrateKbps must be 8-256.");
        Motion.Validate(Id);
        // The count is checked before the items, so a fourth item is an error on its own.
        if (Pip.Count > 3)
            throw new InvalidOperationException(
                $"Source '{Id}': at most 3 small pictures.");
        foreach (var p in Pip)
        {
            // Lower-cased in place and written out on the next save. A missing kind becomes "" and
            // fails the next check.
            p.Kind = (p.Kind ?? "").ToLowerInvariant();
            if (!PipItem.Kinds.Contains(p.Kind))
                throw new InvalidOperationException(
                    $"Source '{Id}': small picture type is not valid.");
            // "screen" needs nothing here; an empty Device passes for it.
            var empty = p.Kind switch
            {
                "webcam" => string.IsNullOrWhiteSpace(p.Device),
                "image" or "url" => string.IsNullOrWhiteSpace(p.Url),
                "source" => string.IsNullOrWhiteSpace(p.Source),
                _ => false,
            };
            if (empty) throw new InvalidOperationException(
                $"Source '{Id}': a small picture has nothing selected.");
            // Size is clamped before X because X's upper bound is 100 - Size. Size 30 with X 90
            // ends as X 70.
            p.Size = Math.Clamp(p.Size, 5, 80);
            p.X = Math.Clamp(p.X, 0, 100 - p.Size);
            // Out-of-range values are pulled in rather than refused, unlike the other checks.
            p.Y = Math.Clamp(p.Y, 0, 95);
        }
        // Screen and Test have no further requirement.
        switch (Type)
        {
            case SourceType.Webcam: if (string.IsNullOrWhiteSpace(Device))
                    throw new InvalidOperationException($"Source '{Id}': webcam needs \"device\"."); break;
            case SourceType.Rtsp:
            case SourceType.Http:
            case SourceType.Image: if (string.IsNullOrWhiteSpace(Url))
                    throw new InvalidOperationException($"Source '{Id}': {Type} needs \"url\"."); break;
            // Only the number of tiles is checked, and only on an enabled wall: one that lost a tile is
            // switched off and kept, to be fixed.
            case SourceType.Wall when Enabled: if (Tiles.Count is < 2 or > 4)
                    throw new InvalidOperationException($"Source '{Id}': wall needs 2-4 \"tiles\"."); break;
            case SourceType.Pip when Enabled:
                if (string.IsNullOrWhiteSpace(MainSource))
                    throw new InvalidOperationException(
                        $"Source '{Id}': picture-in-picture needs a main source.");
                if (Overlays.Count is < 1 or > 3)
                    throw new InvalidOperationException(
                        $"Source '{Id}': picture-in-picture needs 1-3 small windows.");
                foreach (var o in Overlays)
                {
                    if (string.IsNullOrWhiteSpace(o.Source))
                        throw new InvalidOperationException(
                            $"Source '{Id}': every small window needs a source.");
                    // Unlike small pictures, a window out of range is refused, not clamped.
                    if (o.Size is < 10 or > 50)
                        throw new InvalidOperationException(
                            $"Source '{Id}': small window size must be 10-50%.");
                    // Exact, case-sensitive match against PipOverlay.Positions.
                    if (!PipOverlay.Positions.Contains(o.Position))
                        throw new InvalidOperationException(
                            $"Source '{Id}': small window position is not valid.");
                }
                // Each window needs its own corner, so three windows take three of the four.
                if (Overlays.Select(o => o.Position).Distinct().Count() != Overlays.Count)
                    throw new InvalidOperationException(
                        $"Source '{Id}': two small windows are in the same corner.");
                break;
        }
    }
}
