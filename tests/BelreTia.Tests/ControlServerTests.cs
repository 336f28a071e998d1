/*
 * Drives the control page's HTTP API end to end through a Harness that starts a real ControlServer
 * over a fresh data folder. Each test sends the page's JSON bodies with Harness.Send, which checks
 * the status code and hands back the parsed reply. The test then checks the server's live Config,
 * the files a later start reads (camera.json, AppPrefs) or the log. Tests share process-wide paths
 * and environment variables, so they depend on the assembly's disabled parallelization.
 */
using System.Net;
using System.Text.Json;
using BelreTia.Core;

namespace BelreTia.Tests;

/// <summary>The control page's jobs through ControlServer's API, as the page calls it.</summary>
public class ControlServerTests
{
    /// <summary>
    /// Short aliases keep the many Send calls readable; they are the same static HttpMethod
    /// instances.
    /// </summary>
    private static readonly HttpMethod Get = HttpMethod.Get, Post = HttpMethod.Post, Put = HttpMethod.Put, Delete = HttpMethod.Delete;

    [Fact]
    public async Task TokenLinkOpensThePageAndGuardsTheApi()
    {
        // The harness client already holds the cookie from the token link, so every call on h.Http
        // is an authorized session.
        await using var h = await Harness.StartAsync();
        var page = await h.Http.GetStringAsync("/");
        Assert.Contains("/assets/app.js", page);
        foreach (var asset in new[] { "app.js", "app.css", "logo.png" })
            Assert.Equal(HttpStatusCode.OK, (await h.Http.GetAsync("/assets/" + asset)).StatusCode);

        // A second client on the same address has no cookie, which stands for anyone who reaches
        // the port without the token link.
        using var stranger = new HttpClient { BaseAddress = h.Http.BaseAddress };
        Assert.Contains("Open BelreTia from its icon", await stranger.GetStringAsync("/"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await stranger.GetAsync("/api/state")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await stranger.GetAsync("/api/state?token=wrong")).StatusCode);

        // This uses the authorized client, so the 403 comes from the Host header alone: a valid
        // session is refused when the request names another host.
        using var foreign = new HttpRequestMessage(HttpMethod.Get, "/api/state");
        foreign.Headers.Host = "evil.example";
        Assert.Equal(HttpStatusCode.Forbidden, (await h.Http.SendAsync(foreign)).StatusCode);
    }

    [Fact]
    public async Task SourcesAreAddedEditedReorderedAndDeletedWithTheirCompositesFollowing()
    {
        await using var h = await Harness.StartAsync();
        // An id with a space is refused with a 400 whose error text says ids take no spaces.
        var bad = await h.Send(Post, "/api/sources", new { id = "my cam", type = "test" }, HttpStatusCode.BadRequest);
        Assert.Contains("no spaces", bad.GetProperty("error").GetString());

        await h.Send(Post, "/api/sources", Harness.Test("a"));
        await h.Send(Post, "/api/sources", Harness.Test("b"));
        await h.Send(Post, "/api/sources", Harness.Test("c"));
        // "A" differs from the existing "a" only by letter case, and the server refuses it.
        await h.Send(Post, "/api/sources", new { id = "A", type = "test" }, HttpStatusCode.BadRequest);
        await h.Send(Post, "/api/sources", new { id = "wall", type = "wall", tiles = new[] { "a", "b", "nope" } });
        await h.Send(Post, "/api/sources", new
        {
            id = "pip", type = "pip", mainSource = "a",
            overlays = new[] { new { source = "b", position = "topRight", size = 25 }, new { source = "a", position = "topLeft", size = 25 } },
        });
        var cfg = h.Server.Config;
        Assert.Equal(["a", "b"], cfg.Sources.Single(s => s.Id == "wall").Tiles);
        Assert.Equal(["b"], cfg.Sources.Single(s => s.Id == "pip").Overlays.Select(o => o.Source));

        // Renaming "a" follows into the wall and the picture-in-picture.
        await h.Send(Put, "/api/sources/a", Harness.Test("front"));
        Assert.Equal(["front", "b"], cfg.Sources.Single(s => s.Id == "wall").Tiles);
        Assert.Equal("front", cfg.Sources.Single(s => s.Id == "pip").MainSource);
        // A rename also keeps the source's place: "front" stays at index 0, where "a" was.
        Assert.Equal(0, cfg.Sources.FindIndex(s => s.Id == "front"));

        await h.Send(Post, "/api/sources/b/toggle");
        Assert.False(cfg.Sources.Single(s => s.Id == "b").Enabled);
        // Each duplicate goes right after its original, so the second copy "b3" pushes the first
        // copy "b2" down: front, b, b3, b2, c.
        await h.Send(Post, "/api/sources/b/duplicate");
        await h.Send(Post, "/api/sources/b/duplicate");
        Assert.Equal(["front", "b", "b3", "b2", "c"], cfg.Sources.Take(5).Select(s => s.Id));
        await h.Send(Post, "/api/sources/c/move/-1");
        await h.Send(Post, "/api/sources/front/move/-1");
        Assert.Equal(["front", "b", "b3", "c", "b2"], cfg.Sources.Take(5).Select(s => s.Id));

        // Deleting "b" leaves the wall one tile short and the picture-in-picture without windows: both go off.
        await h.Send(Delete, "/api/sources/b");
        Assert.DoesNotContain(cfg.Sources, s => s.Id == "b");
        Assert.All(cfg.Sources.Where(s => s.IsComposite), s => Assert.False(s.Enabled));
        // Turning the one-tile wall back on is refused; the error names the two-tile minimum.
        var err = await h.Send(Post, "/api/sources/wall/toggle", expect: HttpStatusCode.BadRequest);
        Assert.Contains("at least 2", err.GetProperty("error").GetString());

        // What the page changed is what the next start reads.
        var saved = CameraConfig.Load(Paths.ConfigFile);
        Assert.Equal(cfg.Sources.Select(s => s.Id), saved.Sources.Select(s => s.Id));
    }

    [Fact]
    public async Task UsersAreReplacedKeepingBlankPasswordsAndAnAdministrator()
    {
        await using var h = await Harness.StartAsync();
        // Replaces the whole list with one administrator, so later blank passwords have a stored
        // one to keep.
        await h.Send(Put, "/api/users", new[] { new { username = "admin", password = "secret1", level = "administrator" } });
        await h.Send(Put, "/api/users", new[]
        {
            new { username = "root", password = "", level = "Administrator", originalUsername = "admin" },
            new { username = "view", password = "viewer", level = "user", originalUsername = (string?)null },
        });
        Assert.Equal([("root", "secret1", "Administrator"), ("view", "viewer", "User")],
            h.Server.Config.Users.Select(u => (u.Username, u.Password, u.Level)));

        // A list without any Administrator is refused.
        var noAdmin = await h.Send(Put, "/api/users", new[] { new { username = "view", password = "", level = "User" } }, HttpStatusCode.BadRequest);
        Assert.Contains("Administrator", noAdmin.GetProperty("error").GetString());
        // A new name with no originalUsername has no password to keep, so a blank one is refused.
        await h.Send(Put, "/api/users", new[] { new { username = "new", password = "", level = "Administrator" } }, HttpStatusCode.BadRequest);
        await h.Send(Put, "/api/users", new[] { new { username = "a b", password = "secret", level = "Administrator" } }, HttpStatusCode.BadRequest);
        var list = await h.Send(Get, "/api/users");
        Assert.Equal(2, list.GetArrayLength());
        // The listing leaves out the password property entirely.
        Assert.False(list[0].TryGetProperty("password", out _));
    }

    [Fact]
    public async Task SettingsAreSavedToTheConfigAndTheAppPreferences()
    {
        await using var h = await Harness.StartAsync();
        var body = new
        {
            device = new { name = " Porch ", manufacturer = "Me", model = "M1", location = "porch" },
            network = new { advertiseIp = "", onvifPort = 8181, rtspPort = 8555, discovery = false },
            app = new { startWithWindows = true, startCameraOnLaunch = false, minimizeToTray = false, notifyMotion = false, watchdog = false, autoUpdate = false },
        };
        await h.Send(Put, "/api/settings", body);
        var s = await h.Send(Get, "/api/settings");
        // The padded " Porch " comes back trimmed.
        Assert.Equal("Porch", s.GetProperty("device").GetProperty("name").GetString());
        Assert.Equal(8555, s.GetProperty("network").GetProperty("rtspPort").GetInt32());
        Assert.True(s.GetProperty("app").GetProperty("startWithWindows").GetBoolean());
        Assert.False(AppPrefs.Load().MinimizeToTray);
        Assert.Equal("Porch", CameraConfig.Load(Paths.ConfigFile).Device.Name);

        // ONVIF and RTSP on the same port 9000 are refused with an error asking for different
        // ports.
        var same = await h.Send(Put, "/api/settings", new { body.device, network = new { advertiseIp = "", onvifPort = 9000, rtspPort = 9000, discovery = true }, body.app },
            HttpStatusCode.BadRequest);
        Assert.Contains("different", same.GetProperty("error").GetString());
        // Port 0 is refused even though the two ports differ.
        await h.Send(Put, "/api/settings", new { body.device, network = new { advertiseIp = "", onvifPort = 0, rtspPort = 9000, discovery = true }, body.app },
            HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task PasswordLockRefusesChangesUntilUnlocked()
    {
        await using var h = await Harness.StartAsync();
        // "abc" is too short as a new password; "letmein" (7 characters) is accepted.
        await h.Send(Post, "/api/lock/password", new { newPassword = "abc" }, HttpStatusCode.BadRequest);
        var st = await h.Send(Post, "/api/lock/password", new { newPassword = "letmein" });
        Assert.True(st.GetProperty("security").GetProperty("enabled").GetBoolean());
        Assert.False(st.GetProperty("security").GetProperty("locked").GetBoolean());

        await h.Send(Post, "/api/lock/lock");
        Assert.True(h.Server.IsLocked);
        // While locked, changes get 423 with "locked": true in the body, and reading /api/state
        // still succeeds.
        var locked = await h.Send(Post, "/api/sources", Harness.Test("a"), (HttpStatusCode)423);
        Assert.True(locked.GetProperty("locked").GetBoolean());
        await h.Send(Get, "/api/state");
        await h.Send(Post, "/api/lock/unlock", new { password = "nope" }, HttpStatusCode.Forbidden);

        await h.Send(Post, "/api/lock/unlock", new { password = "letmein" });
        await h.Send(Post, "/api/sources", Harness.Test("a"));
        // Changing an existing password needs the current one; a wrong one gives 403 and leaves
        // "letmein" in place.
        await h.Send(Post, "/api/lock/password", new { password = "wrong", newPassword = "другой1" }, HttpStatusCode.Forbidden);
        await h.Send(Post, "/api/lock/password", new { password = "letmein", newPassword = "другой1" });
        Assert.True(h.Server.VerifyPassword("другой1"));
        // Removing the lock also needs the current password, after which Security.HasPassword is
        // false.
        await h.Send(Post, "/api/lock/remove", new { password = "другой1" });
        Assert.False(h.Server.Config.Security.HasPassword);
    }

    [Fact]
    public async Task LogIsReadAfterAGivenEntry()
    {
        await using var h = await Harness.StartAsync();
        var all = await h.Send(Get, "/api/logs");
        // seq of the newest entry is the cursor; "after" returns only entries with a later seq.
        var last = all[all.GetArrayLength() - 1].GetProperty("seq").GetInt64();
        await h.Send(Post, "/api/sources", Harness.Test("a"));
        var after = await h.Send(Get, "/api/logs?after=" + last);
        // Adding one source writes exactly one log entry, so the reply after the cursor holds a
        // single item.
        Assert.Equal("Source \"a\" added.", Assert.Single(after.EnumerateArray()).GetProperty("text").GetString());
    }

    [Fact]
    public async Task DevicesListTheShellsScreens()
    {
        await using var h = await Harness.StartAsync();
        var d = await h.Send(Get, "/api/devices");
        // DefaultShell's first screen reports "desktop" as its preview; cameras is an array even
        // when empty.
        Assert.Equal("desktop", d.GetProperty("screens")[0].GetProperty("preview").GetString());
        Assert.Equal(JsonValueKind.Array, d.GetProperty("cameras").ValueKind);

        // ffmpeg's listings: typed names (dshow), names under a header, and indexed names (avfoundation).
        var (cams, mics) = Tools.ParseDevices(string.Join("\n",
            "[dshow @ 0x1] \"HD Webcam\" (video)",
            "[dshow @ 0x1]   Alternative name \"@device_pnp_\\\\?\\usb\"",
            "[dshow @ 0x1] \"Mic (Realtek)\" (audio)",
            "[AVFoundation indev @ 0x2] AVFoundation video devices:",
            "[AVFoundation indev @ 0x2] [0] FaceTime HD Camera [uid:ABC]",
            "[AVFoundation indev @ 0x2] [1] Capture screen 0",
            "[AVFoundation indev @ 0x2] AVFoundation audio devices:",
            "[AVFoundation indev @ 0x2] [0] MacBook Microphone"));
        Assert.Equal(["HD Webcam", "FaceTime HD Camera"], cams);
        Assert.Equal(["Mic (Realtek)", "MacBook Microphone"], mics);
    }

    [Fact]
    public async Task ComponentDownloadSaysItFetchesWindowsBuilds()
    {
        await using var h = await Harness.StartAsync();
        // Install runs in the background, so the test polls /api/state for up to 10 seconds until
        // tools.error mentions Windows builds.
        await h.Send(Post, "/api/tools/install");
        Assert.True(await Harness.Eventually(async () =>
            (await h.State()).GetProperty("tools").GetProperty("error").GetString() is { } e && e.Contains("Windows builds"), 10));
    }
}
