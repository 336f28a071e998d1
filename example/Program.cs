using BelreTia;
using BelreTia.Core;

namespace BelreTia.Example;

/// <summary>
/// The host's part where no platform shell exists (Linux): the control server with the default
/// shell, its link printed, the camera started when the preferences ask for it, until Ctrl+C.
/// </summary>
internal static class Program
{
    private static async Task Main()
    {
        Paths.UseDefaultDataDir();
        await using var server = new ControlServer(new DefaultShell());
        await server.StartAsync();
        Console.WriteLine("BelreTia control page: " + server.Url);

        if (server.Prefs.StartCameraOnLaunch && await server.StartCameraAsync() is { } error)
            Console.WriteLine("The camera did not start: " + error);

        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        await stop.Task;
    }
}
