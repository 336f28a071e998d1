/*
 * Runs a web server on the loopback address that serves an embedded control page and a JSON API
 * for a virtual ONVIF camera, and owns that camera's lifetime. Every request passes through Guard,
 * which turns the one-time token in Url into a cookie, refuses foreign host names and, while a
 * settings password is locked, refuses changing API calls. Handlers edit the shared Config and
 * then call ChangedAsync, which saves it and, when the camera is running, restarts it in the
 * background. StartCameraAsync and StopCameraAsync are serialized by the _op semaphore. Most
 * handlers answer with State(), and StateChanged tells the desktop shell to refresh.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace BelreTia;

/// <summary>
/// The local server: serves the web page and manages the camera.
/// It listens only on 127.0.0.1 (never on the network) and requires a token.
/// The camera (ffmpeg, MediaMTX, ONVIF) only exists while the camera is on.
/// </summary>
public sealed class ControlServer : IAsyncDisposable
{
    // Embedded web page.
    internal static IResult EmbeddedFile(string name, string type)
    {
        // Resources are looked up under the "ui/" prefix, so "app.js" must be embedded as
        // "ui/app.js". A missing resource gives a 404 rather than an exception.
        var s = Asm.GetManifestResourceStream("ui/" + name);
        return s == null ? Results.NotFound() : Results.Stream(s, type);
    }

    /// <summary>
    /// Cached so EmbeddedFile does not resolve the assembly again on each request.
    /// </summary>
    private static readonly System.Reflection.Assembly Asm = typeof(ControlServer).Assembly;
    /// <summary>
    /// 16 random bytes become a 32-character lowercase hex string. A new one is made on each start,
    /// so a cookie left over from an earlier run no longer matches.
    /// </summary>
    private readonly string _token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    private readonly IShell _shell;
    /// <summary>
    /// Allows one camera start or stop at a time. A restart queued by ChangedAsync waits here until
    /// any running start or stop has finished.
    /// </summary>
    private readonly SemaphoreSlim _op = new(1, 1);
    private readonly ConcurrentQueue<LogEntry> _logs = new();
    private readonly ToolsState _tools = new();
    private readonly UpdateState _update = new();
    /// <summary>
    /// Cancelled first in DisposeAsync. This ends the hourly update loop and any update check or
    /// download that was handed this token.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// Length of an unlock. Each non-GET request made while unlocked pushes the end forward by this
    /// much again.
    /// </summary>
    private static readonly TimeSpan UnlockIdle = TimeSpan.FromMinutes(10);
    /// <summary>
    /// UTC moment until which the settings stay open even when Config.Security.Locked is set.
    /// MinValue means there is no open unlock period.
    /// </summary>
    private DateTime _unlockedUntil = DateTime.MinValue;
    /// <summary>
    /// Keeps manual and automatic update checks from overlapping. It is taken with a zero timeout,
    /// so a second caller returns at once instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _checkLock = new(1, 1);

    public ControlServer(IShell shell)
    {
        // Prefs and Config are loaded here, before StartAsync, so State() and Settings() have data
        // as soon as the first request comes in.
        _shell = shell;
        Prefs = AppPrefs.Load();
        Config = LoadConfig();
        // Every log line the stream creates is copied to our log.
        EventLoggerProvider.Line += (lvl, _, msg) => AddLog(lvl, msg);
    }

    /// <summary>
    /// Replaced only by LoadConfig. Handlers change this object in place and then save it.
    /// </summary>
    public CameraConfig Config { get; private set; }
    public AppPrefs Prefs { get; }
    public CameraHost? Host => _host;
    /// <summary>
    /// True once a started host has been stored. StopCameraAsync clears _host before it stops the
    /// host, so this turns false at the start of a stop.
    /// </summary>
    public bool Running => _host != null;
    public int Port { get; private set; }
    /// <summary>
    /// The address the shell opens. Guard swaps the query token for an HttpOnly cookie and
    /// redirects "/" to drop the token from the address bar.
    /// </summary>
    public string Url => $"http://127.0.0.1:{Port}/?token={_token}";

    /// <summary>
    /// Raised by OnMotion for each MotionChanged event of the running host's manager.
    /// </summary>
    public event Action<SourceConfig, bool>? Motion;
    public event Action? StateChanged;
    /// <summary>Called with the downloaded file once it has checked out: shuts down and hands over to the installer.</summary>
    public event Func<string, Task<string?>>? UpdateReady;

    // ---------- Config ----------
    /// <summary>True when not on Windows, or when the data folder is the app's own folder (the portable exe).</summary>
    public static bool IsPortable =>
        !OperatingSystem.IsWindows() || string.Equals(
            Path.GetFullPath(Paths.DataDir).TrimEnd('\\', '/'),
            Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('\\', '/'),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Works out which file to use: the existing file, the newest backup when the file is missing,
    /// or a fresh config when the file can't be read. It saves only when no usable file was found,
    /// then takes the daily snapshot.
    /// </summary>
    private CameraConfig LoadConfig()
    {
        // A missing file means there is no usable config yet, so the result must be saved unless a
        // backup takes its place below.
        var save = !File.Exists(Paths.ConfigFile);
        string? restoredFrom = null;
        if (save)
        {
            // Didn't exist: the first run, OR somebody deleted the file.
            var backup = ConfigBackup.Newest();
            if (backup != null)
            {
                // A copied backup already exists on disk, so save turns false. restoredFrom is
                // only set when the copy succeeds, so the warning below is only logged after a
                // real restore.
                try { File.Copy(backup, Paths.ConfigFile); save = false; restoredFrom = backup; }
                catch (Exception ex) { AddLog(LogLevel.Error, "Could not restore the settings backup: " + ex.Message); }
            }
        }

        CameraConfig cfg;
        try
        {
            // Reads whichever file is now at the path, either the user's own file or the restored
            // backup.
            cfg = CameraConfig.Load(Paths.ConfigFile);
        }
        catch (Exception ex)
        {
            // Corrupt file: instead of giving up, save it as .broken and start a new one.
            var broken = Paths.ConfigFile + ".broken-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // The broken file is moved aside with a local timestamp in the yyyyMMdd-HHmmss
            // pattern, so repeated failures don't overwrite each other. After the move nothing is
            // at ConfigFile, so the next Load reads from an empty path.
            File.Move(Paths.ConfigFile, broken);
            AddLog(LogLevel.Error, $"The configuration was not valid ({ex.Message}). It was saved as {broken} and a new one was created.");
            // Forces a save so the newly made config replaces the one that was moved aside.
            save = true;
            cfg = CameraConfig.Load(Paths.ConfigFile);
        }
        // After a successful restore this is skipped and the backup copy stays as it is on disk.
        if (save) cfg.Save();

        if (restoredFrom != null)
            AddLog(LogLevel.Warning, "The settings file was missing. Your sources, users and settings were restored from the backup " + Path.GetFileName(restoredFrom) + ".");

        // A per-day snapshot, before anything changes.
        ConfigBackup.DailySnapshot();
        // The daily snapshot above runs on every load, also after a restore or a reset.
        return cfg;
    }

    // ---------- Life cycle ----------
    public async Task StartAsync()
    {
        // Left-over helpers from a previous run (we only touch ffmpeg/MediaMTX that we started).
        var closed = ChildProcesses.KillOurLeftovers();
        // The count comes from ChildProcesses and is only logged when at least one process was
        // closed.
        if (closed > 0)
            AddLog(LogLevel.Information, $"Closed {closed} leftover helper process(es) from a previous run.");

        // The slim builder with ContentRootPath set to the exe's folder. The UI comes from
        // embedded resources, not from files under this path.
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        // Framework logging is turned off. This class's own log comes from AddLog and the
        // EventLoggerProvider hook in the constructor.
        builder.Logging.ClearProviders();
        // Port 0 lets the operating system choose a free port. Port is read back from app.Urls
        // after the start.
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0)); // 127.0.0.1, no fixed port

        var app = builder.Build();
        // Added before the endpoints are mapped, so Guard runs for every request, including the
        // page and its assets.
        app.Use(Guard);
        MapUi(app);
        MapApi(app);

        await app.StartAsync();
        // Only after StartAsync does app.Urls hold the real port, so Url is only valid from this
        // point on.
        Port = new Uri(app.Urls.First()).Port;
        _app = app;
        AddLog(LogLevel.Information, "BelreTia " + Version + " · data in " + Paths.DataDir);

        // Background update check (if enabled in the settings).
        _ = AutoUpdateLoopAsync(_stopping.Token);
    }

    /// <summary>Version of this running executable.</summary>
    public static string Version => typeof(ControlServer).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// Order matters: cancel the background work first, then stop the camera (its helper
    /// processes), then shut the web server down last.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _stopping.Cancel();
        // Does nothing when the camera is already off. Otherwise it waits for _op, like any other
        // stop.
        await StopCameraAsync();
        if (_app != null)
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
            _app = null;
        }
    }

    /// <summary>
    /// Set by StartAsync once the server is listening and cleared in DisposeAsync, so disposing
    /// twice does not stop it twice.
    /// </summary>
    private WebApplication? _app;
    private CameraHost? _host;
    /// <summary>
    /// Progress text shown in State() while a start or stop runs. Volatile because request threads
    /// read it while the camera thread writes it.
    /// </summary>
    private volatile string? _busy;
    /// <summary>
    /// Message of the last failed start. It is cleared by the next successful start, and a stop
    /// leaves it as it is.
    /// </summary>
    private volatile string? _lastError;

    // ---------- Security: every request needs the token ----------
    private async Task Guard(HttpContext ctx, Func<Task> next)
    {
        // Only us (DNS-rebinding protection)
        var hostName = ctx.Request.Host.Host;
        if (hostName != "127.0.0.1" && hostName != "localhost")
        {
            ctx.Response.StatusCode = 403;
            return;
        }

        // 1) A first load with ?token=... (from the desktop's WebView or from our icon): set the cookie.
        if (ctx.Request.Query.TryGetValue("token", out var given) && given == _token)
        {
            // Strict SameSite and HttpOnly keep the cookie out of cross-site requests and out of
            // page scripts. The cookie only counts from the next request on.
            ctx.Response.Cookies.Append("cb_token", _token, new CookieOptions
            {
                HttpOnly = true, SameSite = SameSiteMode.Strict, Path = "/",
            });
            // We hide the token from the address bar.
            if (ctx.Request.Path == "/")
            {
                // Only "/" is redirected. The browser then asks for "/" again with the new cookie
                // and without the query.
                ctx.Response.Redirect("/");
                return;
            }
        }

        // Access below depends on the cookie alone. A query token on this same request has not set
        // it yet.
        var hasCookie = ctx.Request.Cookies.TryGetValue("cb_token", out var c) && c == _token;
        var path = ctx.Request.Path.Value ?? "/";

        // 2) Without the cookie only the page and its assets are reachable, and the page
        //    only shows a hint; everything else (including /api/state) is refused.
        var isUiFile = path == "/" || path == "/index.html" || path.StartsWith("/assets/", StringComparison.Ordinal);
        // Example: /api/state without the cookie gets 401, and /assets/app.js without the cookie
        // is passed on to the endpoint.
        if (!hasCookie && !isUiFile)
        {
            ctx.Response.StatusCode = 401;
            return;
        }
        // Without the cookie the page itself is replaced by this short notice, so the full UI is
        // never sent to a visitor who has no token.
        if (!hasCookie && (path == "/" || path == "/index.html"))
        {
            ctx.Response.ContentType = "text/html; charset=utf-8";
            await ctx.Response.WriteAsync("<p style='font:16px system-ui;padding:40px'>Open BelreTia from its icon to use this page.</p>");
            return;
        }

        // Stops the browser from caching pages, assets and JSON state.
        ctx.Response.Headers.CacheControl = "no-store";

        // While locked, reads still work and only changing API calls are blocked. The lock routes,
        // opening the data folder and the update check stay open so the page can still unlock.
        if (IsLocked && path.StartsWith("/api/", StringComparison.Ordinal)
                     && !HttpMethods.IsGet(ctx.Request.Method)
                     && !path.StartsWith("/api/lock/", StringComparison.Ordinal)
                     && path != "/api/shell/open-folder"
                     && path != "/api/update/check")
        {
            // 423 together with locked = true lets the page tell a lock apart from other errors.
            ctx.Response.StatusCode = 423; // Locked
            await ctx.Response.WriteAsJsonAsync(new { error = "Settings are locked. Enter the password to make changes.", locked = true });
            return;
        }

        // Every action resets the 10 min timer (only actions count: the page re-reads its state every few seconds).
        if (!IsLocked && Config.Security.HasPassword && !HttpMethods.IsGet(ctx.Request.Method)) TouchUnlock();

        // Only reached after all the checks above have passed.
        await next();
    }

    // ---------- Password lock ----------
    public bool IsLocked => Config.Security.HasPassword && Config.Security.Locked && DateTime.UtcNow > _unlockedUntil;

    /// <summary>
    /// Checks the password without unlocking and without changing the timer.
    /// </summary>
    public bool VerifyPassword(string? password) => Config.Security.Verify(password);

    /// <summary>
    /// Unlocking opens a window of time and leaves Config.Security.Locked as it is. Once
    /// _unlockedUntil has passed, IsLocked is true again without any extra step.
    /// </summary>
    public bool Unlock(string? password)
    {
        if (!Config.Security.Verify(password)) return false;
        // Example: an unlock at 12:00 UTC stays open until 12:10. A POST at 12:07 pushes this to
        // 12:17.
        _unlockedUntil = DateTime.UtcNow + UnlockIdle;
        AddLog(LogLevel.Information, "Settings unlocked.");
        StateChanged?.Invoke();
        return true;
    }

    /// <summary>Extends the unlock period while it is still running.</summary>
    private void TouchUnlock()
    {
        // Has no effect once the period has already run out, so a request that arrives later can't
        // revive an expired unlock.
        if (_unlockedUntil > DateTime.UtcNow)
            _unlockedUntil = DateTime.UtcNow + UnlockIdle;
    }

    /// <summary>
    /// Without a password there is nothing to lock, so the request is ignored.
    /// </summary>
    public void LockNow()
    {
        if (!Config.Security.HasPassword) return;
        Config.Security.Locked = true;
        Config.Save();
        // Ends any open unlock period at once.
        _unlockedUntil = DateTime.MinValue;
        AddLog(LogLevel.Information, "Settings locked.");
        StateChanged?.Invoke();
    }

    /// <summary>
    /// The lock routes are the only changing API calls that Guard lets through while locked.
    /// </summary>
    private void MapLock(WebApplication app)
    {
        app.MapPost("/api/lock/unlock", async (HttpRequest req) =>
        {
            // A missing or empty body gives a null p. The null password then fails Verify.
            var p = await req.ReadFromJsonAsync<LockDto>(CameraConfig.Json);
            if (!Unlock(p?.Password))
            {
                // The 800 ms delay on each wrong password slows down repeated guessing.
                await Task.Delay(800); // brute force
                return Error("Wrong password.", 403);
            }
            return Json(State());
        });

        app.MapPost("/api/lock/lock", () => { LockNow(); return Json(State()); });

        // Set a new password (or change the current one if it already has one).
        app.MapPost("/api/lock/password", async (HttpRequest req) =>
        {
            var p = await req.ReadFromJsonAsync<LockDto>(CameraConfig.Json);
            // Changing an existing password needs the current one. The first password can be set
            // without one.
            if (Config.Security.HasPassword)
            {
                if (!Config.Security.Verify(p?.Password))
                {
                    await Task.Delay(800);
                    return Error("The current password is wrong.", 403);
                }
            }
            // Example: "abc" is refused with 400 and "abcd" is accepted.
            if (string.IsNullOrEmpty(p?.NewPassword) || p!.NewPassword!.Length < 4)
                return Error("The new password must have at least 4 characters.", 400);

            // Saved before the change so the log can tell setting a password apart from changing
            // it.
            var first = !Config.Security.HasPassword;
            Config.Security.SetPassword(p.NewPassword!);
            // Setting a password turns the lock on, but the unlock period below keeps the user who
            // set it inside for 10 more minutes.
            Config.Security.Locked = true;
            Config.Save();
            _unlockedUntil = DateTime.UtcNow + UnlockIdle;
            AddLog(LogLevel.Information, first ? "Settings password set: settings are now protected." : "Settings password changed.");
            StateChanged?.Invoke();
            return Json(State());
        });

        // Remove the password (but the current one must be given).
        app.MapPost("/api/lock/remove", async (HttpRequest req) =>
        {
            var p = await req.ReadFromJsonAsync<LockDto>(CameraConfig.Json);
            // Needs the current password even though Guard already lets this route through while
            // locked.
            if (!Config.Security.Verify(p?.Password))
            {
                await Task.Delay(800);
                return Error("Wrong password.", 403);
            }
            // Only the password is cleared here, and _unlockedUntil keeps its value. IsLocked
            // already returns false once HasPassword is false.
            Config.Security.ClearPassword();
            Config.Save();
            AddLog(LogLevel.Information, "Settings password removed: settings are no longer protected.");
            StateChanged?.Invoke();
            return Json(State());
        });
    }

    private static void MapUi(WebApplication app)
    {
        // Only "/" is mapped. "/index.html" passes Guard but has no endpoint here.
        app.MapGet("/", () => EmbeddedFile("index.html", "text/html; charset=utf-8"));
        // Only these three file names are served, so the path can't reach any other embedded
        // resource.
        app.MapGet("/assets/{file}", (string file) => file switch
        {
            "app.css" => EmbeddedFile("app.css", "text/css; charset=utf-8"),
            "app.js" => EmbeddedFile("app.js", "text/javascript; charset=utf-8"),
            "logo.png" => EmbeddedFile("logo.png", "image/png"),
            _ => Results.NotFound(),
        });
    }

    /// <summary>
    /// Uses the same JSON options as the config file, so property names match on reading and
    /// writing.
    /// </summary>
    private static IResult Json(object o) => Results.Json(o, CameraConfig.Json);
    private static IResult Error(string msg, int status = 400) =>
        Results.Json(new { error = msg }, CameraConfig.Json, statusCode: status);

    // ---------- API ----------
    private void MapApi(WebApplication app)
    {
        // Reading is allowed even while locked, because Guard only blocks non-GET calls.
        app.MapGet("/api/state", () => Json(State()));
        MapLock(app);

        // Bring the camera up/down
        app.MapPost("/api/camera/start", async () =>
        {
            // A null error means the camera runs or was already running. Otherwise the message
            // goes back as a 400.
            var err = await StartCameraAsync();
            return err == null ? Json(State()) : Error(err);
        });
        // Stop always answers with the state, also when the camera was already off.
        app.MapPost("/api/camera/stop", async () => { await StopCameraAsync(); return Json(State()); });
        app.MapPost("/api/camera/restart", async () =>
        {
            // Each call waits for _op on its own, so another start or stop can run between the
            // stop and the start.
            await StopCameraAsync();
            var err = await StartCameraAsync();
            return err == null ? Json(State()) : Error(err);
        });

        // Preview: the picture as it leaves the camera (404 if it is off)
        app.MapGet("/api/sources/{id}/snapshot.jpg", async (string id, CancellationToken ct) =>
        {
            // _host is read once, so a stop that happens during the call doesn't change which
            // manager is used.
            var mgr = _host?.Manager;
            var s = Config.Sources.FirstOrDefault(x => x.Id == id);
            // 404 covers three cases: camera off, unknown id and disabled source. A null JPEG from
            // a running camera gives 503.
            if (mgr == null || s == null || !s.Enabled) return Results.NotFound();
            var jpg = await mgr.SnapshotAsync(s, ct);
            return jpg == null ? Results.StatusCode(503) : Results.File(jpg, "image/jpeg");
        });

        // ---------- Sources ----------
        app.MapPost("/api/sources", async (HttpRequest req) =>
        {
            // ReadSource has already trimmed the id and checked the rules for composite sources
            // before the duplicate check.
            var (src, err) = await ReadSource(req);
            if (err != null) return Error(err);
            // Ids are compared without regard to case, so "Cam" can't be added next to "cam".
            if (Config.Sources.Any(o => o.Id.Equals(src!.Id, StringComparison.OrdinalIgnoreCase)))
                return Error("A source with ID \"" + src!.Id + "\" already exists.");
            Config.Sources.Add(src!);
            await ChangedAsync("Source \"" + src!.DisplayName + "\" added");
            return Json(State());
        });

        // The route id must match exactly. Only the duplicate check ignores case.
        app.MapPut("/api/sources/{id}", async (string id, HttpRequest req) =>
        {
            var old = Config.Sources.FirstOrDefault(x => x.Id == id);
            if (old == null) return Error("That source no longer exists.", 404);
            var (src, err) = await ReadSource(req);
            if (err != null) return Error(err);
            // The edited source is skipped, so keeping its own id, or changing only its case, is
            // allowed.
            if (Config.Sources.Any(o => !ReferenceEquals(o, old) && o.Id.Equals(src!.Id, StringComparison.OrdinalIgnoreCase)))
                return Error("Another source with ID \"" + src!.Id + "\" already exists.");

            // Composite sources are pointed at the new id before the swap, so walls and combined
            // pictures keep working.
            if (src!.Id != old.Id) RenameReferences(old.Id, src.Id);
            // The new object goes into the old one's position, so the list order stays the same.
            Config.Sources[Config.Sources.IndexOf(old)] = src;
            await ChangedAsync("Source \"" + src.DisplayName + "\" changed");
            return Json(State());
        });

        app.MapDelete("/api/sources/{id}", async (string id) =>
        {
            var s = Config.Sources.FirstOrDefault(x => x.Id == id);
            if (s == null) return Error("That source no longer exists.", 404);
            // References are removed first. Composite sources that fall below their minimum are
            // turned off instead of deleted.
            RemoveReferences(id);
            Config.Sources.Remove(s);
            await ChangedAsync("Source \"" + s.DisplayName + "\" deleted");
            return Json(State());
        });

        app.MapPost("/api/sources/{id}/toggle", async (string id) =>
        {
            var s = Config.Sources.FirstOrDefault(x => x.Id == id);
            if (s == null) return Error("That source no longer exists.", 404);
            // Only turning a source on is checked. Turning one off is always allowed.
            if (!s.Enabled && s.Type == SourceType.Wall && s.Tiles.Count < 2)
                return Error("The wall needs at least 2 sources. Edit it first.");
            if (!s.Enabled && s.Type == SourceType.Pip && (string.IsNullOrEmpty(s.MainSource) || s.Overlays.Count == 0))
                return Error("The combined picture needs a main source and at least one small window. Edit it first.");
            s.Enabled = !s.Enabled;
            await ChangedAsync("Source \"" + s.DisplayName + "\" " + (s.Enabled ? "enabled" : "disabled"));
            return Json(State());
        });

        // Duplicate a source: same settings, new id, placed right after the original.
        app.MapPost("/api/sources/{id}/duplicate", async (string id) =>
        {
            var s = Config.Sources.FirstOrDefault(x => x.Id == id);
            if (s == null) return Error("That source no longer exists.", 404);
            // Clone is used so the copy doesn't share lists such as Tiles or Overlays with the
            // original.
            var copy = CameraConfig.Clone(s);
            // Suffixes start at 2 and go up until a free id is found. Example: with "cam" and
            // "cam2" present, the copy becomes "cam3".
            var n = 2;
            while (Config.Sources.Any(x => x.Id.Equals($"{s.Id}{n}", StringComparison.OrdinalIgnoreCase))) n++;
            copy.Id = $"{s.Id}{n}";
            copy.Name = s.DisplayName + " (copy)";
            Config.Sources.Insert(Config.Sources.IndexOf(s) + 1, copy);
            await ChangedAsync("Source \"" + copy.Name + "\" created");
            return Json(State());
        });

        // Reorder: change a source's position in the list and the camera serves them in that order.
        app.MapPost("/api/sources/{id}/move/{dir:int}", async (string id, int dir) =>
        {
            // Only the sign of dir counts, so 5 moves one step down the same as 1 does.
            var i = Config.Sources.FindIndex(x => x.Id == id);
            var j = i + Math.Sign(dir);
            // An unknown id, or a move past either end, returns the state without saving or
            // restarting.
            if (i < 0 || j < 0 || j >= Config.Sources.Count) return Json(State());
            (Config.Sources[i], Config.Sources[j]) = (Config.Sources[j], Config.Sources[i]);
            await ChangedAsync("Source order changed");
            return Json(State());
        });

        // Devices to choose a source from
        app.MapGet("/api/devices", async () =>
        {
            // Device listing needs the downloaded components, so it fails early with a hint
            // instead.
            if (!Tools.Installed) return Error("Download the components (ffmpeg and MediaMTX) first.");
            // Runs on the thread pool so the request thread is not held while devices are listed.
            var (cams, mics) = await Task.Run(Tools.ListDevices);
            return Json(new
            {
                cameras = cams,
                microphones = mics,
                screens = _shell.Screens().Select(s => new { name = s.Name, preview = s.Preview }),
            });
        });

        // ---------- Users ----------
        app.MapGet("/api/users", () =>
            Json(Config.Users.Select(u => new { username = u.Username, level = u.Level })));

        // Replaces the whole user list. A user who is not in the request is removed.
        app.MapPut("/api/users", async (HttpRequest req) =>
        {
            // A missing body becomes an empty list. An empty list passes every check below and
            // clears all users.
            var list = await req.ReadFromJsonAsync<List<UserDto>>(CameraConfig.Json) ?? [];
            var users = new List<OnvifUser>();
            foreach (var u in list)
            {
                var name = (u.Username ?? "").Trim();
                // A colon is refused along with empty names and whitespace.
                if (name.Length == 0 || name.Any(char.IsWhiteSpace) || name.Contains(':'))
                    return Error("Usernames can't be empty or contain spaces or \":\".");
                // The duplicate check compares names exactly, with case.
                if (users.Any(r => r.Username == name))
                    return Error("User \"" + name + "\" appears twice.");
                // OriginalUsername finds the stored user even after a rename, so an empty password
                // keeps that user's old one.
                var cur = Config.Users.FirstOrDefault(x => x.Username == (u.OriginalUsername ?? name));
                var pass = !string.IsNullOrEmpty(u.Password) ? u.Password : cur?.Password;
                if (string.IsNullOrEmpty(pass)) return Error("Enter a password for \"" + name + "\".");
                if (pass!.Length < 4) return Error("Passwords must have at least 4 characters.");
                // Any level other than "operator" or "user" becomes Administrator, and so does an
                // empty level.
                var level = (u.Level ?? "").ToLowerInvariant() switch
                {
                    "operator" => "Operator",
                    "user" => "User",
                    _ => "Administrator",
                };
                users.Add(new OnvifUser { Username = name, Password = pass, Level = level });
            }
            // Only a non-empty list needs an Administrator.
            if (users.Count > 0 && users.All(r => r.Level != "Administrator"))
                return Error("There must be at least one Administrator.");
            Config.Users = users;
            await ChangedAsync("ONVIF users updated");
            return Json(State());
        });

        // ---------- Settings ----------
        app.MapGet("/api/settings", () => Json(Settings()));
        // Device and network changes restart the camera. App preferences are only stored.
        app.MapPut("/api/settings", async (HttpRequest req) =>
        {
            var p = await req.ReadFromJsonAsync<SettingsDto>(CameraConfig.Json);
            // All three parts must be present. A body that can't be parsed throws here instead of
            // giving this message.
            if (p?.Device == null || p.Network == null || p.App == null) return Error("Incomplete data.");
            var n = p.Network;
            // Each port must be in 1–65535, and the two ports must differ.
            if (n.OnvifPort is < 1 or > 65535 || n.RtspPort is < 1 or > 65535)
                return Error("Ports must be between 1 and 65535.");
            if (n.OnvifPort == n.RtspPort) return Error("The ONVIF and RTSP ports must be different.");
            if (string.IsNullOrWhiteSpace(p.Device.Name)) return Error("Enter a name for the camera.");

            var before = Config.Device;
            var bn = Config.Network;
            // Compared before anything is assigned, using the same trimmed values the code below
            // stores. An empty AdvertiseIp counts the same as a missing one.
            var restart =
                before.Name != p.Device.Name.Trim() ||
                before.Manufacturer != p.Device.Manufacturer?.Trim() ||
                before.Model != p.Device.Model?.Trim() ||
                before.Location != p.Device.Location?.Trim() ||
                bn.AdvertiseIp != (n.AdvertiseIp ?? "") ||
                bn.OnvifPort != n.OnvifPort ||
                bn.RtspPort != n.RtspPort ||
                bn.Discovery != n.Discovery;

            before.Name = p.Device.Name.Trim();
            // A missing manufacturer, model or location keeps the stored value.
            before.Manufacturer = p.Device.Manufacturer?.Trim() ?? before.Manufacturer;
            before.Model = p.Device.Model?.Trim() ?? before.Model;
            before.Location = p.Device.Location?.Trim() ?? before.Location;
            bn.AdvertiseIp = n.AdvertiseIp ?? "";
            bn.OnvifPort = n.OnvifPort;
            bn.RtspPort = n.RtspPort;
            bn.Discovery = n.Discovery;

            Prefs.StartCameraOnLaunch = p.App.StartCameraOnLaunch;
            Prefs.MinimizeToTray = p.App.MinimizeToTray;
            Prefs.NotifyMotion = p.App.NotifyMotion;
            Prefs.Watchdog = p.App.Watchdog;
            Prefs.AutoUpdateCheck = p.App.AutoUpdate;
            // Prefs are saved to their own file here. Config is only saved through ChangedAsync
            // when a restart is needed.
            Prefs.Save();

            // The shell is only touched when the value differs. A failure is logged and does not
            // fail the request.
            try { if (_shell.StartWithWindows != p.App.StartWithWindows) _shell.StartWithWindows = p.App.StartWithWindows; }
            catch (Exception ex) { AddLog(LogLevel.Warning, "Could not change start with Windows: " + ex.Message); }

            if (restart) await ChangedAsync("Camera settings changed");
            else StateChanged?.Invoke();
            return Json(State());
        });

        // ---------- Logs ----------
        app.MapGet("/api/logs", (long? after) =>
            Json(_logs.Where(l => l.Seq > (after ?? 0))
                      .TakeLast(500)
                      .Select(l => new { seq = l.Seq, time = l.Time.ToString("HH:mm:ss"), level = l.Level, text = l.Text })));

        // Who is connected right now (to the stream, or just looking through ONVIF).
        app.MapGet("/api/connections", async () =>
        {
            // _host is read once so a stop in the middle of the request doesn't mix two hosts.
            var host = _host;
            // With the camera off, both lists are empty instead of null.
            var rtsp = host?.Media == null ? new List<MediaServer.RtspClient>() : await host.Media.ClientsAsync();
            // ONVIF clients: those that have asked for something in the last 10 minutes.
            var onvif = host?.Onvif?.Clients.Values
                .Where(c => DateTime.UtcNow - c.LastSeenUtc < TimeSpan.FromMinutes(10))
                .OrderByDescending(c => c.LastSeenUtc).ToList()
                ?? new List<OnvifService.OnvifClient>();
            // Bytes are turned into MiB rounded to one decimal. Example: 5,767,168 bytes give 5.5.
            return Json(new
            {
                stream = rtsp.Select(c => new
                {
                    ip = c.RemoteAddr, path = c.Path, transport = c.Transport,
                    since = c.Since, megabytes = Math.Round(c.BytesSent / 1048576.0, 1),
                }),
                onvif = onvif.Select(c => new
                {
                    ip = c.Ip, lastSeen = c.LastSeenUtc, action = c.LastAction, userAgent = c.UserAgent,
                }),
                ffmpegProcesses = host?.Events?.Count ?? 0,
            });
        });

        // ---------- Components ----------
        app.MapPost("/api/tools/install", () =>
        {
            // A second press while a download runs only returns the state.
            if (_tools.Installing) return Json(State());
            _tools.Installing = true;
            _tools.Error = null;
            _tools.Step = "Preparing…";
            _tools.Pct = 0;
            // The download runs in the background and its progress is written into _tools, which
            // the page reads through /api/state.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Every progress report overwrites Step and Pct. Cancellation is not possible
                    // because CancellationToken.None is passed.
                    await ToolsInstaller.InstallAsync(new Progress<(string, int)>(x => { _tools.Step = x.Item1; _tools.Pct = x.Item2; }), CancellationToken.None);
                    AddLog(LogLevel.Information, "Components installed in " + Paths.ToolsDir + ".");
                }
                catch (Exception ex)
                {
                    _tools.Error = ex.Message;
                    AddLog(LogLevel.Error, "Component download failed: " + ex.Message);
                }
                finally
                {
                    // Cleared in finally, so a failure still lets the user try again.
                    _tools.Installing = false;
                    StateChanged?.Invoke();
                }
            });
            return Json(State());
        });

        // ---------- Updates ----------
        // "Check now": errors are shown on the page, not only in the log.
        app.MapPost("/api/update/check", async () => { await CheckForUpdateAsync(manual: true); return Json(State()); });

        // "Install and restart": downloads the new version and hands it to UpdateReady,
        // which closes the app and runs the installer.
        app.MapPost("/api/update/install", () =>
        {
            // Read once so the background task below keeps using the same release even if a new
            // check replaces Available.
            var rel = _update.Available;
            if (rel == null) return Error("There is no new version to install. Check for updates first.");
            // The portable copy never runs an installer. It only points to the website.
            if (IsPortable) return Error("This is the portable copy: download the new version from " + Updater.WebsiteUrl);
            // A second press while a download runs only returns the state.
            if (_update.Downloading) return Json(State());
            _update.Downloading = true;
            _update.Error = null;
            _update.Pct = 0;
            _ = Task.Run(async () =>
            {
                try
                {
                    AddLog(LogLevel.Information, "Downloading BelreTia " + rel.Version + "…");
                    // Uses the shutdown token, so closing the app cancels the download. That
                    // cancellation is swallowed below without an error; a timeout is not.
                    var path = await Updater.DownloadAsync(rel, p => _update.Pct = p, _stopping.Token);
                    AddLog(LogLevel.Information, "BelreTia " + rel.Version + " downloaded and checked. Starting the installer…");

                    // Keep a snapshot of the user's settings before handing over.
                    var snap = ConfigBackup.Snapshot("before-update-" + rel.Version);
                    if (snap != null) AddLog(LogLevel.Information, "Settings backup saved: " + snap);

                    // UpdateReady returns null once the handover has started, or an error message
                    // that is thrown below and recorded.
                    var err = UpdateReady == null ? "The updater is not available in this mode." : await UpdateReady.Invoke(path);
                    if (err != null) throw new InvalidOperationException(err);
                    // No error: the program is closing itself and running the installer.
                }
                catch (OperationCanceledException) when (_stopping.IsCancellationRequested) { }
                catch (Exception ex)
                {
                    // The message ends up in State().update.error for the page to show.
                    _update.Error = ex.Message;
                    AddLog(LogLevel.Error, "Update failed: " + ex.Message);
                }
                finally { _update.Downloading = false; StateChanged?.Invoke(); }
            });
            return Json(State());
        });

        // Allowed while locked, because Guard excludes this path from the lock.
        app.MapPost("/api/shell/open-folder", () => { _shell.OpenFolder(Paths.DataDir); return Results.Ok(); });
    }

    /// <summary>Reads a source from the request and checks its rules.</summary>
    private async Task<(SourceConfig? Src, string? Err)> ReadSource(HttpRequest req)
    {
        // Parses the body, trims id and name, checks the sources that composite types refer to,
        // and then runs the source's own Validate. Messages are reworded for people.
        SourceConfig? src;
        // Only JsonException is turned into a message. Other read errors reach the framework.
        try { src = await req.ReadFromJsonAsync<SourceConfig>(CameraConfig.Json); }
        catch (JsonException ex) { return (null, "Invalid data: " + ex.Message); }
        if (src == null) return (null, "Missing data.");

        // A null id or name becomes an empty string, which Validate then checks.
        src.Id = (src.Id ?? "").Trim();
        src.Name = (src.Name ?? "").Trim();

        // Sources that make up a combined source must exist and be real (not combined themselves).
        bool Real(string? id) =>
            id != null && Config.Sources.Any(o => o.Id.Equals(id, StringComparison.OrdinalIgnoreCase) && !o.IsComposite);

        // Invalid or duplicate tiles are dropped before the count check. Example:
        // ["a","a","b","wall1"] with wall1 composite becomes ["a","b"], which is 2 tiles and is
        // accepted.
        if (src.Type == SourceType.Wall)
        {
            src.Tiles = src.Tiles.Where(Real).Distinct().ToList();
            if (src.Tiles.Count is < 2 or > 4) return (null, "Pick 2 to 4 sources for the wall.");
        }
        if (src.Type == SourceType.Pip)
        {
            if (!Real(src.MainSource)) return (null, "Pick the main source (the big picture).");
            // Overlays that repeat the main source, or that aren't a real source, are dropped
            // silently. Then 1–3 must remain.
            src.Overlays = src.Overlays.Where(o => Real(o.Source) && !o.Source.Equals(src.MainSource, StringComparison.OrdinalIgnoreCase)).ToList();
            if (src.Overlays.Count is < 1 or > 3) return (null, "Add 1 to 3 small windows, different from the main one.");
        }
        // Only entries whose Kind is "source" (any case) must name a real source other than this
        // one.
        foreach (var it in src.Pip.Where(p => (p.Kind ?? "").ToLowerInvariant() == "source"))
            if (it.Source == null || it.Source.Equals(src.Id, StringComparison.OrdinalIgnoreCase) || !Real(it.Source))
                return (null, "A small picture uses a source that doesn't exist (or is this same source). Pick another one.");

        // The source's own rules run last. Their message is reworded by Friendly.
        try { src.Validate(); }
        catch (InvalidOperationException ex) { return (null, Friendly(ex.Message)); }
        return (src, null);
    }

    /// <summary>
    /// Changes every reference in composite sources from oldId to newId, ignoring case, and changes
    /// tiles in place.
    /// </summary>
    private void RenameReferences(string oldId, string newId)
    {
        foreach (var s in Config.Sources.Where(x => x.IsComposite))
        {
            for (var i = 0; i < s.Tiles.Count; i++)
                if (s.Tiles[i].Equals(oldId, StringComparison.OrdinalIgnoreCase)) s.Tiles[i] = newId;
            if (oldId.Equals(s.MainSource, StringComparison.OrdinalIgnoreCase)) s.MainSource = newId;
            foreach (var o in s.Overlays)
                if (o.Source.Equals(oldId, StringComparison.OrdinalIgnoreCase)) o.Source = newId;
        }
    }

    /// <summary>
    /// Removes every reference to id, ignoring case, from all composite sources. Composites that no
    /// longer meet their minimum are turned off.
    /// </summary>
    private void RemoveReferences(string id)
    {
        foreach (var s in Config.Sources.Where(x => x.IsComposite))
        {
            s.Tiles.RemoveAll(t => t.Equals(id, StringComparison.OrdinalIgnoreCase));
            s.Overlays.RemoveAll(o => o.Source.Equals(id, StringComparison.OrdinalIgnoreCase));
            if (id.Equals(s.MainSource, StringComparison.OrdinalIgnoreCase)) s.MainSource = null;
            // Fell below the required number of sources: we switch it off (it stays there, to be fixed).
            if ((s.Type == SourceType.Wall && s.Tiles.Count < 2)
                || (s.Type == SourceType.Pip && (s.MainSource == null || s.Overlays.Count == 0)))
                s.Enabled = false;
        }
    }

    /// <summary>
    /// Rewrites known parts of Validate messages into the page's wording. Unknown messages pass
    /// through as they are.
    /// </summary>
    private static string Friendly(string msg) => msg
        .Replace("must be letters, digits, '_' or '-'", "can only have letters, digits, \"_\" or \"-\" (no spaces)")
        .Replace("webcam needs \"device\"", "choose a camera from the list")
        .Replace("needs \"url\"", "needs an address or a file")
        .Replace("width/height must be even and >= 16", "the resolution must be at least 16×16")
        .Replace("Source '", "Source \"").Replace("':", "\":");

    // ---------- Camera life cycle ----------
    public async Task<string?> StartCameraAsync()
    {
        // Everything below, up to the finally, runs while no other start or stop can run.
        await _op.WaitAsync();
        try
        {
            // Already running counts as success, so the restart from ChangedAsync is harmless when
            // the camera is already up.
            if (_host != null) return null;
            if (!Tools.Installed) return "The ffmpeg and MediaMTX components are missing. Download them first.";
            if (!Config.Sources.Any(s => s.Enabled))
                return "There are no sources yet. Click \"Add source\" to add your screen, a webcam or a camera.";

            _busy = "Starting the camera…";
            StateChanged?.Invoke();

            // The host only becomes _host after StartAsync succeeds. A failed start is disposed
            // and never shows up as running.
            var host = new CameraHost(Config, false);
            try
            {
                await host.StartAsync();
                // The manager is expected to exist after a successful start. The handler is
                // attached before the host is published.
                host.Manager!.MotionChanged += OnMotion;
                _host = host;
                _lastError = null;
                AddLog(LogLevel.Information, "Camera started.");
                return null;
            }
            catch (Exception ex)
            {
                await host.DisposeAsync();
                _lastError = ex.Message;
                AddLog(LogLevel.Error, "The camera could not start: " + ex.Message);
                return ex.Message;
            }
        }
        finally
        {
            // The busy text is always cleared and the shell is always told, whether the start
            // succeeded, failed or returned early.
            _busy = null;
            _op.Release();
            StateChanged?.Invoke();
        }
    }

    public async Task StopCameraAsync()
    {
        await _op.WaitAsync();
        try
        {
            // Copied and then cleared before the stop, so State() and Running show the camera as
            // off while the stop runs.
            var h = _host;
            if (h == null) return;
            _busy = "Stopping the camera…";
            StateChanged?.Invoke();
            // Drop the motion handler before stopping the host.
            if (h.Manager != null) h.Manager.MotionChanged -= OnMotion;
            _host = null;
            // A failed stop is only a warning. The host stays dropped either way.
            try { await h.StopAsync(); }
            catch (Exception ex) { AddLog(LogLevel.Warning, "Error while stopping: " + ex.Message); }
            AddLog(LogLevel.Information, "Camera stopped.");
        }
        finally
        {
            _busy = null;
            _op.Release();
            StateChanged?.Invoke();
        }
    }

    /// <summary>
    /// Passes the manager's event on to this class's Motion event.
    /// </summary>
    private void OnMotion(SourceConfig s, bool on) => Motion?.Invoke(s, on);

    /// <summary>Saves the config and, if the camera is on, restarts it so it takes effect.</summary>
    private async Task ChangedAsync(string what)
    {
        // Always saves first, so the change is kept even if the restart fails.
        Config.Save();
        if (_host != null)
        {
            AddLog(LogLevel.Information, what + ": restarting the camera to apply it…");
            // The restart goes in the background so as not to block this request.
            _ = Task.Run(async () => { await StopCameraAsync(); await StartCameraAsync(); });
        }
        else AddLog(LogLevel.Information, what + ".");
        // An already finished task, so this method does no real waiting before StateChanged is
        // raised.
        await Task.CompletedTask;
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Prefers the address of the running camera's adapter. When the camera is off it uses
    /// NetUtil's choice for the configured AdvertiseIp.
    /// </summary>
    private string Ip => _host?.Manager?.Adapter.Ip ?? NetUtil.Pick(Config.Network.AdvertiseIp).Ip;

    // ---------- State ----------
    private object State()
    {
        var cam = _host?.Manager;
        var version = Version;
        // minutesLeft is rounded up. Example: 4.2 minutes left shows 5. It is 0 while locked or
        // when there is no password.
        var sec = new
        {
            enabled = Config.Security.HasPassword,
            locked = IsLocked,
            // How long until it locks itself again (only when it is unlocked and has a password).
            minutesLeft = IsLocked || !Config.Security.HasPassword
                ? 0 : (int)Math.Ceiling(Math.Max(0, (_unlockedUntil - DateTime.UtcNow).TotalMinutes)),
        };
        return new
        {
            version,
            security = sec,
            running = _host != null,
            busy = _busy,
            error = _lastError,
            device = Config.Device.Name,
            ip = Ip,
            onvif = $"http://{Ip}:{Config.Network.OnvifPort}/onvif/device_service",
            rtspPort = Config.Network.RtspPort,
            onvifPort = Config.Network.OnvifPort,
            users = Config.Users.Count,
            defaultUser = Config.Users.FirstOrDefault()?.Username,
            ffmpegProcesses = _host?.Events?.Count ?? 0,
            dataDir = Paths.DataDir,
            portable = Tools.Installed && Tools.HasDrawtext,
            update = new
            {
                version,
                available = _update.Available?.Version,
                notes = _update.Available?.Notes,
                checking = _update.Checking,
                downloading = _update.Downloading,
                pct = _update.Pct,
                error = _update.Error,
                lastCheck = _update.LastCheck?.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                portable = IsPortable,
                url = Updater.WebsiteUrl,
            },
            tools = new { installed = Tools.Installed, installing = _tools.Installing, step = _tools.Step, pct = _tools.Pct, error = _tools.Error },
            sources = Config.Sources.Select(s =>
            {
                // The detector exists right away (stopped until the source streams), but its values only count once it is on.
                var det = cam?.Motion(s);
                // A source can be enabled while no runner exists for it, for example a composite
                // whose sources are off.
                var runner = cam != null && cam.Runners.TryGetValue(s.Id, out var r) ? r : null;
                // "disabled" comes first, then "stopped" while the camera is off, then the
                // runner's own state.
                var state = !s.Enabled ? "disabled" : cam == null ? "stopped" : runner?.State ?? "stopped";
                // Why it isn't on yet (for example a wall or combined picture whose sources don't start).
                var note = !s.Enabled || cam == null ? null
                    : runner == null ? "Not started: it uses sources that are missing or disabled. Turn them on or edit this source."
                    : runner.State == "streaming" ? null : runner.Problem;
                // change is the detector's last value times 100, rounded to one decimal. Example:
                // 0.0537 becomes 5.4.
                return new
                {
                    source = s,
                    rtspUrl = $"rtsp://{Ip}:{Config.Network.RtspPort}/{s.Id}",
                    state,
                    note,
                    motion = det?.Motion ?? false,
                    change = det == null ? null : (double?)Math.Round(det.LastChange * 100, 1),
                };
            }),
        };
    }

    /// <summary>
    /// Everything the settings page edits, plus the local IPv4 addresses offered for AdvertiseIp.
    /// </summary>
    private object Settings() => new
    {
        device = new { name = Config.Device.Name, manufacturer = Config.Device.Manufacturer, model = Config.Device.Model, location = Config.Device.Location, serial = Config.Device.SerialNumber },
        network = new { advertiseIp = Config.Network.AdvertiseIp, onvifPort = Config.Network.OnvifPort, rtspPort = Config.Network.RtspPort, discovery = Config.Network.Discovery },
        app = new
        {
            startWithWindows = SafeStartWithWindows(), startCameraOnLaunch = Prefs.StartCameraOnLaunch,
            minimizeToTray = Prefs.MinimizeToTray, notifyMotion = Prefs.NotifyMotion, watchdog = Prefs.Watchdog,
            autoUpdate = Prefs.AutoUpdateCheck,
        },
        ips = NetUtil.AllIPv4().Select(x => new { ip = x.Ip, label = x.Label }),
        dataDir = Paths.DataDir,
    };

    // ---------- Automatic update check ----------
    /// <summary>
    /// Asks belretia.com if there is a new version. "manual" (button) = errors shown;
    /// automatic = errors in the log only and only once a day (AutoUpdateLoopAsync).
    /// </summary>
    private async Task CheckForUpdateAsync(bool manual)
    {
        // The zero timeout returns at once when another check holds the lock.
        if (!await _checkLock.WaitAsync(0)) return; // a check is already under way; don't pile them up
        _update.Checking = true;
        // Only a manual check clears the shown error. An automatic check leaves the previous one
        // as it is.
        if (manual) _update.Error = null;
        StateChanged?.Invoke();
        try
        {
            // A null result means no newer release. It also clears Available below.
            var rel = await Updater.CheckAsync(_stopping.Token);
            _update.LastCheck = DateTime.UtcNow;
            // The message is logged only when the offered version differs, so hourly loops don't
            // repeat it.
            var changed = rel != null && rel.Version != _update.Available?.Version;
            _update.Available = rel;

            if (changed) AddLog(LogLevel.Information, "A new version is available: BelreTia " + rel!.Version + ".");
            else if (manual && rel == null) AddLog(LogLevel.Information, "BelreTia " + Version + " is up to date.");
        }
        catch (OperationCanceledException) when (_stopping.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Network failures and timeouts get one plain message. Other errors keep their own
            // text.
            var msg = ex is HttpRequestException or TaskCanceledException
                ? "Could not reach belretia.com. Check the Internet connection." : ex.Message;
            // Automatic checks only log their errors, at Information level, and don't show them on
            // the page.
            if (manual) _update.Error = msg;
            AddLog(manual ? LogLevel.Warning : LogLevel.Information, "Update check: " + msg);
        }
        finally
        {
            // The flag and the lock are always released, so a failed check never blocks the next
            // one.
            _update.Checking = false;
            _checkLock.Release();
            StateChanged?.Invoke();
        }
    }

    /// <summary>Checks on start (a minute later) and every day, while the app is alive and "Check for updates" is on.</summary>
    private async Task AutoUpdateLoopAsync(CancellationToken ct)
    {
        // The first check comes one minute after start. After that the loop wakes every hour and
        // checks only when 24 hours have passed since the last check, manual checks included.
        try
        {
            await Task.Delay(TimeSpan.FromMinutes(1), ct);
            while (!ct.IsCancellationRequested)
            {
                // Turning the preference off pauses the checks without ending the loop.
                if (Prefs.AutoUpdateCheck && (_update.LastCheck == null || DateTime.UtcNow - _update.LastCheck > TimeSpan.FromHours(24)))
                    await CheckForUpdateAsync(manual: false);
                await Task.Delay(TimeSpan.FromHours(1), ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Reading this setting may throw. The settings page then shows false instead of failing.
    /// </summary>
    private bool SafeStartWithWindows()
    {
        try { return _shell.StartWithWindows; } catch { return false; }
    }

    // ---------- Logs ----------
    private long _logSeq;
    /// <summary>
    /// Seq rises by one for each entry, so /api/logs can ask for entries newer than a given number.
    /// </summary>
    public sealed record LogEntry(long Seq, DateTime Time, string Level, string Text);

    /// <summary>
    /// Download progress for the components. Written by the background task and read by State().
    /// </summary>
    private sealed class ToolsState
    {
        public volatile bool Installing;
        public volatile int Pct;
        public volatile string? Error;
        public volatile string Step = "";
    }

    /// <summary>
    /// Update check and download status, written by background tasks and read by State().
    /// </summary>
    private sealed class UpdateState
    {
        public volatile bool Checking, Downloading;
        public volatile int Pct;
        public volatile string? Error;
        public volatile Updater.Release? Available;
        public DateTime? LastCheck;
    }

    /// <summary>
    /// Any level from Error up becomes "error", Warning becomes "warn", and everything else "info".
    /// </summary>
    public void AddLog(LogLevel level, string text)
    {
        var lvl = level >= LogLevel.Error ? "error" : level == LogLevel.Warning ? "warn" : "info";
        // Interlocked gives each entry its own sequence number even when several threads log at
        // once. The queue is trimmed to the newest 2000 entries.
        _logs.Enqueue(new LogEntry(Interlocked.Increment(ref _logSeq), DateTime.Now, lvl, text));
        while (_logs.Count > 2000) _logs.TryDequeue(out _);
    }

    /// <summary>
    /// Password is the current one. NewPassword is only read by /api/lock/password.
    /// </summary>
    private sealed record LockDto(string? Password, string? NewPassword);
    /// <summary>
    /// An empty Password keeps the stored one. OriginalUsername finds the stored user after a
    /// rename.
    /// </summary>
    private sealed record UserDto(string? Username, string? Password, string? Level, string? OriginalUsername);
    private sealed record DeviceDto(string? Name, string? Manufacturer, string? Model, string? Location);
    /// <summary>
    /// The ports are plain ints, so a missing port reads as 0 and fails the 1–65535 check.
    /// </summary>
    private sealed record NetworkDto(string? AdvertiseIp, int OnvifPort, int RtspPort, bool Discovery);
    /// <summary>
    /// AutoUpdate defaults to true, so a request that omits it keeps automatic update checks on.
    /// </summary>
    private sealed record AppDto(bool StartWithWindows, bool StartCameraOnLaunch, bool MinimizeToTray,
                                 bool NotifyMotion, bool Watchdog, bool AutoUpdate = true);
    /// <summary>
    /// Each part may be missing from the body. The PUT handler rejects the request when any part is
    /// null.
    /// </summary>
    private sealed record SettingsDto(DeviceDto? Device, NetworkDto? Network, AppDto? App);
}
