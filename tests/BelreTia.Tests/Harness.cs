using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BelreTia.Core;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BelreTia.Tests;

/// <summary>
/// Starts ControlServer as its host does (DefaultShell, StartAsync, the token link and its cookie)
/// over a fresh data folder, with loopback ports and no discovery or update traffic.
/// </summary>
public sealed class Harness : IAsyncDisposable
{
    public ControlServer Server { get; }
    public HttpClient Http { get; }

    static Harness()
    {
        // AppPrefs lives in the user's config folder: a private one keeps app-settings.json out of $HOME.
        var home = Directory.CreateTempSubdirectory("belretia-home").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        Environment.SetEnvironmentVariable("BELRETIA_UPDATE_FEED", "http://127.0.0.1:9/none.json");
        new AppPrefs { AutoUpdateCheck = false, StartCameraOnLaunch = false }.Save();
    }

    private Harness(ControlServer server, HttpClient http) { Server = server; Http = http; }

    /// <summary>A new data folder; <paramref name="setup"/> may write camera.json before the server reads it.</summary>
    public static async Task<Harness> StartAsync(Action<CameraConfig>? setup = null, bool keepDataDir = false)
    {
        if (!keepDataDir) Paths.DataDir = Directory.CreateTempSubdirectory("belretia-data").FullName;
        if (setup != null)
        {
            var cfg = CameraConfig.Load(Paths.ConfigFile);
            cfg.Network.AdvertiseIp = "127.0.0.1";
            cfg.Network.Discovery = false;
            cfg.Network.OnvifPort = FreePort();
            cfg.Network.RtspPort = FreePort();
            setup(cfg);
            cfg.Save();
        }
        var server = new ControlServer(new DefaultShell());
        await server.StartAsync();
        var http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() })
        {
            BaseAddress = new Uri($"http://127.0.0.1:{server.Port}"),
            Timeout = TimeSpan.FromSeconds(60),
        };
        (await http.GetAsync(server.Url)).EnsureSuccessStatusCode();
        return new Harness(server, http);
    }

    public static int FreePort() => MediaServer.FreeLoopbackPort();

    public static SourceConfig Test(string id, bool motion = false) => new()
    {
        Id = id, Type = SourceType.Test, Width = 320, Height = 240, Fps = 10, BitrateKbps = 300,
        Motion = new MotionConfig { Enabled = motion, Sensitivity = 100, HoldSeconds = 1 },
    };

    public async Task<JsonElement> Send(HttpMethod method, string path, object? body = null, HttpStatusCode expect = HttpStatusCode.OK)
    {
        using var req = new HttpRequestMessage(method, path);
        if (body != null) req.Content = JsonContent.Create(body, options: CameraConfig.Json);
        using var resp = await Http.SendAsync(req);
        var text = await resp.Content.ReadAsStringAsync();
        Assert.True(expect == resp.StatusCode, $"{method} {path}: {(int)resp.StatusCode} {text}");
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    public Task<JsonElement> State() => Send(HttpMethod.Get, "/api/state");

    /// <summary>Polls until the condition holds, for up to <paramref name="seconds"/>.</summary>
    public static async Task<bool> Eventually(Func<Task<bool>> condition, int seconds = 40)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            if (await condition()) return true;
            await Task.Delay(500);
        }
        return false;
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await Server.DisposeAsync();
    }
}
