using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace BelreTia;

/// <summary>
/// Software update: checks the current version file on the server and downloads the setup file
/// when needed. The address and the checksum are checked before and after the download.
/// </summary>
public static class Updater
{
    public const string WebsiteUrl = "https://belretia.com/";

    /// <summary>
    /// Source of the version number. The environment variable `BELRETIA_UPDATE_FEED`
    /// overrides it; when that is empty, the default address applies.
    /// </summary>
    public static string FeedUrl
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("BELRETIA_UPDATE_FEED");
            return string.IsNullOrEmpty(env)
                ? "https://belretia.com/wp-content/uploads/belretia-version.json"
                : env;
        }
    }

    private static HttpClient NewClient(TimeSpan timeout)
    {
        var c = new HttpClient { Timeout = timeout };
        c.DefaultRequestHeaders.UserAgent.ParseAdd($"BelreTia/{ControlServer.Version}");
        return c;
    }

    /// <summary>Asks for the current version. null = already up to date. Throws on network errors or an invalid format.</summary>
    public static async Task<Release?> CheckAsync(CancellationToken ct)
    {
        using var http = NewClient(TimeSpan.FromSeconds(20));
        // The tick value makes each request address unique, so a cached feed copy is not reused.
        var json = await http.GetStringAsync(FeedUrl + "?v=" + ControlServer.Version + "&t=" + DateTime.UtcNow.Ticks, ct);
        var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
        var dto = JsonSerializer.Deserialize<Release>(json, opts) ?? throw new InvalidDataException("The update information is empty.");
        if (!Version.TryParse(dto.Version, out var latest))
            throw new InvalidDataException($"The update information has a wrong version number (\"{dto.Version}\").");
        if (!IsTrustedUrl(dto.Url))
            throw new InvalidDataException("The update download address is not on belretia.com (https).");
        // Exactly 64 hex digits, matching a 32-byte SHA-256 value.
        if (dto.Sha256 is not { Length: 64 } || !dto.Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("The update information has no valid SHA-256 checksum.");
        // Also returns null when the running version does not parse.
        if (!IsNewer(latest, ControlServer.Version)) return null;
        // Three parts only, because this string becomes part of the setup file name.
        return dto with { Version = Normalize(latest).ToString(3) };
    }

    /// <summary>The details of a published version.</summary>
    public sealed record Release(string Version, string Url, string Sha256, string Notes);

    public static bool IsNewer(Version latest, string current)
        => Version.TryParse(current, out var c) && Normalize(latest) > Normalize(c);

    private static Version Normalize(Version v) => new(v.Major, Math.Max(v.Minor, 0), Math.Max(v.Build, 0));

    /// <summary>
    /// The leading dot admits only subdomains, so a host like "xbelretia.com" fails.
    /// </summary>
    private static bool IsTrustedUrl(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) &&
           u.Scheme == Uri.UriSchemeHttps &&
           (u.Host.Equals("belretia.com", StringComparison.OrdinalIgnoreCase) ||
            u.Host.EndsWith(".belretia.com", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Downloads the setup file into a temp folder; the file name carries the version. The final
    /// address after redirects is checked against the allowlist; SHA-256 is computed while
    /// writing.
    /// </summary>
    public static async Task<string> DownloadAsync(Release r, Action<int> pct, CancellationToken ct)
    {
        var dir = Path.Combine(Path.GetTempPath(), "BelreTia-update");
        Directory.CreateDirectory(dir);
        // Files still in use stay and are skipped silently.
        foreach (var old in Directory.GetFiles(dir))
            try { File.Delete(old); } catch { } // old leftovers go first
        var file = Path.Combine(dir, "BelreTia-Setup-" + r.Version + ".exe");
        using var http = NewClient(TimeSpan.FromMinutes(30));
        using var resp = await http.GetAsync(r.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        // Redirects are followed automatically, so the final address is checked once headers
        // arrive and before any body is written.
        if (resp.RequestMessage?.RequestUri is { } finalUrl && !IsTrustedUrl(finalUrl.ToString()))
            throw new InvalidDataException("The download was redirected outside belretia.com.");
        var total = resp.Content.Headers.ContentLength ?? -1;
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var src = await resp.Content.ReadAsStreamAsync(ct))
        await using (var dst = File.Create(file))
        {
            var buf = new byte[81920];
            long done = 0;
            int last = -1;
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                sha.AppendData(buf, 0, n);
                done += n;
                // Example: 5,000,000 of 20,000,000 bytes gives 25. Without Content-Length progress
                // stays 0.
                var p = total > 0 ? (int)(done * 100 / total) : 0;
                // Reports only on change, so at most 101 calls on a known length.
                if (p != last) { pct(p); last = p; }
            }
        }
        // On mismatch the file is deleted, so no unverified setup file is left behind.
        if (!Convert.ToHexString(sha.GetHashAndReset()).Equals(r.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            try { File.Delete(file); } catch { }
            throw new InvalidDataException("The downloaded file is damaged or was changed (checksum does not match). Try again later.");
        }
        return file;
    }
}
