using System.Linq;

namespace BelreTia;

/// <summary>Motion detection settings for one source.</summary>
public sealed class MotionConfig
{
    public bool Enabled { get; set; }
    /// <summary>1 (needs a lot of change) to 100 (the smallest change counts).</summary>
    public int Sensitivity { get; set; } = 50;
    /// <summary>How many seconds after the scene calms down before motion is no longer reported,
    /// 1 to 600.</summary>
    public int HoldSeconds { get; set; } = 5;
    /// <summary>The part of the picture that counts, as [x, y, width, height] in percent of
    /// the full frame. Empty = the whole picture. Use it to mask out the bits that always
    /// move - a clock, a ticker, a flag.</summary>
    public List<double> Region { get; set; } = new();

    public void Validate(string id)
    {
        // Both ends are inclusive; 0 and 101 are rejected.
        if (Sensitivity is < 1 or > 100) throw new InvalidOperationException(
            $"Source '{id}': motion.sensitivity must be 1-100.");
        if (HoldSeconds is < 1 or > 600) throw new InvalidOperationException(
            $"Source '{id}': motion.holdSeconds must be 1-600.");
        // Empty means the whole frame. Otherwise it needs exactly four values, each 0-100, with
        // width and height above zero. For example, [10, 0, 20, 15] is a 20% by 15% box starting
        // 10% from the left.
        if (Region.Count != 0 && (Region.Count != 4
            || Region.Any(v => v < 0 || v > 100) || Region[2] <= 0 || Region[3] <= 0))
            throw new InvalidOperationException(
                $"Source '{id}': motion.region must be [x, y, width, height] in percent.");
    }
}
