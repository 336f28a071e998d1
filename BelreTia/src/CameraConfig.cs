using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelreTia;

/// <summary>Advertised identity. The Name is what shows up in every NVR's device list.</summary>
public sealed class DeviceInfo
{
    public string Name { get; set; } = "BelreTia";
    public string Manufacturer { get; set; } = "BelreTia";
    public string Model { get; set; } = "BelreTia-1";
    public string FirmwareVersion { get; set; } = "1.0.0";
    public string Location { get; set; } = "office";
    public string SerialNumber { get; set; } = "";
    public string Uuid { get; set; } = "";
}

public sealed class NetworkSettings
{
    /// <summary>Optional IP to advertise if the camera's interface walk gets it wrong.</summary>
    public string AdvertiseIp { get; set; } = "";
    public int OnvifPort { get; set; } = 8080;
    public int RtspPort { get; set; } = 8554;
    /// <summary>False = do not answer WS-Discovery (locked-down networks).</summary>
    public bool Discovery { get; set; } = true;
}

public sealed class OnvifUser
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    /// <summary>Administrator | Operator | User - VMS clients gate features on this.</summary>
    public string Level { get; set; } = "Administrator";
}

/// <summary>The whole app's configuration.</summary>
public sealed class CameraConfig
{
    /// <summary>
    /// Each section starts filled in, so a file that leaves one out still loads with its defaults.
    /// </summary>
    public DeviceInfo Device { get; set; } = new();
    public SecurityConfig Security { get; set; } = new();
    public NetworkSettings Network { get; set; } = new();
    public List<OnvifUser> Users { get; set; } = new();
    public List<SourceConfig> Sources { get; set; } = new();
    
    /// <summary>
    /// Never written to the file. Load sets it, and Save writes to this path.
    /// </summary>
    [JsonIgnore]
    public string FilePath { get; private set; } = "";

    /// <summary>
    /// Shared by load, save, clone and the backup checks. It writes camelCase names and reads them
    /// in any case. It accepts comments and trailing commas from hand edits. Enums go out as
    /// camelCase strings, e.g. SourceType.Webcam as "webcam".
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    /// <summary>Deep copy of a source through JSON.</summary>
    public static SourceConfig Clone(SourceConfig s) =>
        JsonSerializer.Deserialize<SourceConfig>(JsonSerializer.Serialize(s, Json), Json)!;

    /// <summary>Writes to a different path, leaving the live config untouched.</summary>
    public void SaveAs(string path) =>
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));

    /// <summary>
    /// Creates the file with defaults when it is missing. Bad JSON, an invalid source or a
    /// duplicate id throws before anything is written back.
    /// </summary>
    public static CameraConfig Load(string path)
    {
        // A file that holds just "null" also gives the defaults.
        var cfg = File.Exists(path)
            ? JsonSerializer.Deserialize<CameraConfig>(File.ReadAllText(path), Json) ?? new()
            : new CameraConfig();
        cfg.FilePath = path;

        // A camera with no identity is a broken one. Generate once and keep it for good - every
        // NVR caches these, and losing the serial means it shows a brand new "device".
        bool changed = false;
        // Uuid is filled before the serial, because the serial is cut from it.
        if (string.IsNullOrWhiteSpace(cfg.Device.Uuid)) { cfg.Device.Uuid = Guid.NewGuid().ToString(); changed = true; }
        // The serial is the Uuid's first eight characters in upper case. For a generated Guid that
        // is its first hex group, so "3f2a9c1b" gives "3F2A9C1B".
        if (string.IsNullOrWhiteSpace(cfg.Device.SerialNumber))
        { cfg.Device.SerialNumber = cfg.Device.Uuid[..8].ToUpperInvariant(); changed = true; }
        // A config written by an earlier release must not keep that release's name, or every NVR that
        // cached it keeps showing a device the installer has replaced. The check is for those exact
        // values, never a rename check, so a name someone chooses is untouched.
        if (IsEarlierReleaseName(cfg.Device.Name))
        {
            cfg.Device.Name = "BelreTia";
            changed = true;
        }
        if (IsEarlierReleaseName(cfg.Device.Manufacturer))
        {
            cfg.Device.Manufacturer = "BelreTia";
            changed = true;
        }
        // Only the exact "-1" model is carried over; any other model string is kept.
        if (IsEarlierReleaseName(cfg.Device.Model, "-1"))
        {
            cfg.Device.Model = "BelreTia-1";
            changed = true;
        }

        // Validate also rewrites small-picture entries in place (lower-cased kind, clamped size
        // and position), so after loading the model can differ from the file.
        foreach (var s in cfg.Sources) s.Validate();
        // Ids are compared ignoring case, so "Desk" and "desk" count as duplicates.
        var dup = cfg.Sources.GroupBy(s => s.Id, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (dup != null) throw new InvalidOperationException(
            $"Duplicate source id '{dup.Key}' in {path}.");

        // Validation runs before this, so a file that fails it is never overwritten.
        if (changed || !File.Exists(path)) cfg.Save();
        return cfg;
    }

    /// <summary>
    /// The lock belongs to one instance: two CameraConfig objects for the same path do not block
    /// each other.
    /// </summary>
    private readonly object _saveLock = new();

    /// <summary>
    /// Matched by IsEarlierReleaseName along with MisspeltBrand, exactly and case included.
    /// </summary>
    internal const string Brand = "BelreTia";

    private const string MisspeltBrand = "CamBridge";

    /// <summary>
    /// Write-then-move so a crash mid-write can never leave a truncated file - truncation would look
    /// exactly like "no cameras configured" and silently wipe the device identity on the next start.
    /// The lock serialises saves that happen at once. They share one ".tmp", so without it one write could
    /// take the file out from under the other's move.
    /// </summary>
    public void Save()
    {
        lock (_saveLock)
        {
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            // The temp file sits beside the target, so the move never crosses volumes.
            File.Move(tmp, FilePath, overwrite: true);
        }
    }

    /// <summary>True when a config still carries a name an earlier release sent out - and so is being
    /// carried over, not chosen.</summary>
    internal static bool IsEarlierReleaseName(string v, string suffix = "") =>
        v == MisspeltBrand + suffix || v == Brand + suffix;
}
