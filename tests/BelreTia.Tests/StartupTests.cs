/*
 * Checks what ControlServer does at start: creating a device identity, restoring a deleted
 * camera.json from its backup, setting a damaged one aside, closing helper processes left by an
 * earlier run, and reading the update feed. Tests that reuse a data folder point Paths.DataDir at
 * it, or let a first Harness create it, and then start with keepDataDir so the server finds what
 * was left there. The update test swaps the feed address through an environment variable and
 * restores the unreachable default at the end.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using BelreTia.Core;

namespace BelreTia.Tests;

/// <summary>What happens when the host starts: the configuration, leftover helpers, the update feed.</summary>
public class StartupTests
{
    [Fact]
    public async Task FirstRunCreatesAnIdentityAndAMissingConfigComesBackFromTheBackup()
    {
        await using (var first = await Harness.StartAsync())
        {
            var device = first.Server.Config.Device;
            // The serial number is the first 8 characters of the UUID in upper case.
            Assert.Equal(device.Uuid[..8].ToUpperInvariant(), device.SerialNumber);
            await first.Send(HttpMethod.Post, "/api/sources", Harness.Test("kept"));
        }
        // Snapshot must return a backup for the saved config; then camera.json is deleted to force
        // a restore.
        Assert.NotNull(ConfigBackup.Snapshot("test"));
        File.Delete(Paths.ConfigFile);

        // keepDataDir reuses the folder the first harness created, so the server starts with only
        // the backup and the log records the restore.
        await using var again = await Harness.StartAsync(keepDataDir: true);
        Assert.Equal("kept", Assert.Single(again.Server.Config.Sources).Id);
        var log = await again.Send(HttpMethod.Get, "/api/logs");
        Assert.Contains(log.EnumerateArray(), l => l.GetProperty("text").GetString()!.Contains("restored from the backup"));
    }

    [Fact]
    public async Task ADamagedConfigIsKeptAsideAndANewOneMade()
    {
        Paths.DataDir = Directory.CreateTempSubdirectory("belretia-data").FullName;
        // The id with a space makes the file invalid; the server keeps it as camera.json.broken-*
        // and writes a new config with a fresh UUID.
        File.WriteAllText(Paths.ConfigFile, "{ \"sources\": [ { \"id\": \"bad id\" } ] }");
        await using var h = await Harness.StartAsync(keepDataDir: true);
        Assert.Empty(h.Server.Config.Sources);
        var broken = Assert.Single(Directory.GetFiles(Paths.DataDir, "camera.json.broken-*"));
        Assert.Contains("bad id", File.ReadAllText(broken));
        Assert.False(string.IsNullOrEmpty(CameraConfig.Load(Paths.ConfigFile).Device.Uuid));
    }

    [Fact]
    public async Task LeftoverHelpersOfACrashedRunAreClosedAtStart()
    {
        Paths.DataDir = Directory.CreateTempSubdirectory("belretia-data").FullName;
        // -re and the endless test source keep this ffmpeg running until it is killed, imitating a
        // helper orphaned by a crash.
        var psi = new ProcessStartInfo(Tools.Ffmpeg, "-hide_banner -loglevel quiet -nostdin -re -f lavfi -i testsrc2 -f null -")
            { UseShellExecute = false, RedirectStandardError = true };
        using var leftover = Process.Start(psi)!;
        // Remember records the process as a child, which is how the next start knows to close it.
        ChildProcesses.Remember(leftover);

        await using var h = await Harness.StartAsync(keepDataDir: true);
        // Start must end the process within 5 seconds, and the log counts one closed helper.
        Assert.True(leftover.WaitForExit(5000));
        var log = await h.Send(HttpMethod.Get, "/api/logs");
        Assert.Contains(log.EnumerateArray(), l => l.GetProperty("text").GetString() == "Closed 1 leftover helper process(es) from a previous run.");
    }

    [Fact]
    public async Task UpdateCheckReadsTheFeedAndThePortableCopyRefusesToInstall()
    {
        using var feed = new HttpListener();
        var port = Harness.FreePort();
        feed.Prefixes.Add($"http://127.0.0.1:{port}/");
        feed.Start();
        // The listener answers /bad.json with a non-numeric version and any other path with a
        // valid feed entry.
        var answers = Task.Run(async () =>
        {
            while (feed.IsListening)
            {
                var ctx = await feed.GetContextAsync();
                var json = ctx.Request.Url!.AbsolutePath == "/bad.json" ? "{\"version\":\"x\"}"
                    : "{\"version\":\"99.1\",\"url\":\"https://download.belretia.com/s.exe\",\"sha256\":\"" + new string('a', 64) + "\",\"notes\":\"New things\"}";
                await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(json));
                ctx.Response.Close();
            }
        });
        try
        {
            await using var h = await Harness.StartAsync();
            Environment.SetEnvironmentVariable("BELRETIA_UPDATE_FEED", $"http://127.0.0.1:{port}/bad.json");
            var bad = await h.Send(HttpMethod.Post, "/api/update/check");
            Assert.Contains("wrong version number", bad.GetProperty("update").GetProperty("error").GetString());

            Environment.SetEnvironmentVariable("BELRETIA_UPDATE_FEED", $"http://127.0.0.1:{port}/feed.json");
            var st = await h.Send(HttpMethod.Post, "/api/update/check");
            // The feed's "99.1" is reported as three parts, "99.1.0".
            Assert.Equal("99.1.0", st.GetProperty("update").GetProperty("available").GetString());
            Assert.Equal("New things", st.GetProperty("update").GetProperty("notes").GetString());
            // The test build runs as a portable copy, so installing the found update is refused
            // with a 400.
            var refused = await h.Send(HttpMethod.Post, "/api/update/install", expect: HttpStatusCode.BadRequest);
            Assert.Contains("portable copy", refused.GetProperty("error").GetString());
        }
        finally
        {
            // In finally, the feed goes back to the unreachable address Harness set, so later
            // tests never call the stopped listener.
            Environment.SetEnvironmentVariable("BELRETIA_UPDATE_FEED", "http://127.0.0.1:9/none.json");
            feed.Stop();
        }
    }
}
