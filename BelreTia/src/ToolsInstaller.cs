/*
 * Downloads the MediaMTX and ffmpeg zips into a per-run temp folder, extracts one executable from
 * each into Paths.ToolsDir, then deletes the temp folder. Progress shares one 0-100 scale:
 * MediaMTX covers 0-20, ffmpeg 20-95, extraction reports 96 and completion 100. The ffmpeg sources
 * are tried in order, and DownloadAsync gives up on a read that stalls for 60 seconds.
 */
using System.IO.Compression;
using System.Net.Http;

namespace BelreTia;

/// <summary>Fetches ffmpeg + MediaMTX for Windows into Paths.ToolsDir, reporting progress 0-100.</summary>
public static class ToolsInstaller
{
    public const string MediaMtxVersion = "v1.21.4";
    private static string MediaMtxUrl => $"https://github.com/bluenviron/mediamtx/releases/download/{MediaMtxVersion}/mediamtx_{MediaMtxVersion}_windows_amd64.zip";

    /// <summary>ffmpeg download sources, tried in order until one succeeds.</summary>
    private static readonly string[] FfmpegUrls =
    [
        "https://github.com/FFmpeg-Builds/FFmpeg-Builds/releases/download/latest/ffmpeg-n9.0-latest-win64-gpl-9.0.zip",
        "https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip",
    ];

    /// <summary>
    /// Throws on any platform other than Windows before touching the disk, because only Windows
    /// binaries are fetched.
    /// </summary>
    public static async Task InstallAsync(IProgress<(string Status, int Pct)> progress, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("The downloader fetches Windows builds.");

        Directory.CreateDirectory(Paths.ToolsDir);
        // A GUID-named folder keeps repeated or overlapping runs from colliding on the zip file
        // names.
        var tmp = Path.Combine(Path.GetTempPath(), "belretia-tools-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };   // large ffmpeg zips
        http.DefaultRequestHeaders.UserAgent.ParseAdd("BelreTia/1.1");
        try
        {
            var mtxZip = Path.Combine(tmp, "mediamtx.zip");
            // MediaMTX percent divided by 5 fills 0-20, e.g. 50% reports 10.
            await DownloadAsync(http, MediaMtxUrl, mtxZip,
                p => progress.Report(("Downloading MediaMTX " + MediaMtxVersion + "…", p / 5)), ct);
            ExtractOne(mtxZip, "mediamtx.exe");

            var ffZip = Path.Combine(tmp, "ffmpeg.zip");
            Exception? last = null;
            foreach (var url in FfmpegUrls)
            {
                try
                {
                    // ffmpeg percent maps onto 20-95 as 20 + p*75/100, e.g. 40% reports 50.
                    await DownloadAsync(http, url, ffZip,
                        p => progress.Report(("Downloading ffmpeg…", 20 + p * 75 / 100)), ct);
                    progress.Report(("Extracting ffmpeg…", 96));
                    ExtractOne(ffZip, "ffmpeg.exe");
                    // Clearing last means a success after an earlier failed source does not
                    // rethrow that failure.
                    last = null;
                    break;
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    // The filter lets a caller cancellation escape the loop. HTTP errors, stall
                    // timeouts, or a zip without ffmpeg.exe move on to the next URL, and
                    // File.Create overwrites any partial ffZip.
                    last = ex;
                    progress.Report(("That server failed, trying another one…", 20));
                }
            }
            if (last is not null) throw last;
            progress.Report(("Done", 100));
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the install result or its
            // exception.
            try { Directory.Delete(tmp, true); } catch { }
        }
    }

    private static async Task DownloadAsync(HttpClient http, string url, string file, Action<int> pct, CancellationToken ct)
    {
        // ResponseHeadersRead returns once the headers arrive, so the body streams to disk instead
        // of being buffered in memory.
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        // Without a Content-Length, total is -1 and every progress report is 0.
        var total = resp.Content.Headers.ContentLength ?? -1L;
        await using var src = await resp.Content.ReadAsStreamAsync(ct);
        await using var dst = File.Create(file);
        var buf = new byte[81920];
        long done = 0;
        int last = -1;
        while (true)
        {
            // A new linked source for each read restarts the 60-second window, so only one read
            // idle that long times out. A caller cancellation still surfaces as
            // OperationCanceledException.
            using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
            stall.CancelAfter(TimeSpan.FromSeconds(60));   // no bytes for a minute = dead connection, not a slow link
            int n;
            try { n = await src.ReadAsync(buf.AsMemory(0, buf.Length), stall.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException("The download stopped responding.");
            }
            if (n == 0) break;
            await dst.WriteAsync(buf.AsMemory(0, n), ct);
            done += n;
            // E.g. 5,000,000 of 20,000,000 bytes gives 25. pct is called only when the whole
            // percentage changes.
            var v = total > 0 ? (int)(done * 100 / total) : 0;
            if (v != last)
            {
                pct(v);
                last = v;
            }
        }
    }

    private static void ExtractOne(string zip, string fileName)
    {
        using var arc = ZipFile.OpenRead(zip);
        // The match uses the entry's file name regardless of its folder, ignoring case, and the
        // first match wins.
        var entry = arc.Entries.FirstOrDefault(e => e.Name.Equals(fileName, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException(fileName + " not found in the downloaded archive.");
        entry.ExtractToFile(Path.Combine(Paths.ToolsDir, fileName), overwrite: true);
    }
}
