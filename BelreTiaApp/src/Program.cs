/*
 * Dispatches one executable into three modes by argument: --service runs the camera host,
 * --watchdog hands off to Watchdog.Run, and anything else starts a single-instance window. The
 * data directory is set first, before any mode reads paths. Window mode uses a per-user named
 * mutex to detect a running instance and a named auto-reset event to ask that instance to show
 * itself. Names builds those per-user object names and the local folder for host metadata.
 */
using BelreTia.Core;

namespace BelreTia.App;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        Paths.UseDefaultDataDir();
        if (args.Contains("--service"))
            return RunService();
        if (args.Contains("--watchdog"))
            return Watchdog.Run();

        return RunWindow(args.Contains("--minimized"));
    }

    private static int RunWindow(bool minimized)
    {
        // first is true only when this call created the mutex; any later launch by the same user
        // gets false.
        var appMutex = new Mutex(initiallyOwned: true, Names.AppMutex, out bool first);
        try
        {
            using var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, Names.ShowEvent);
            // A second launch exits at once, signalling the running instance only when not started
            // with --minimized.
            if (!first)
            {
                // A second launch is the standard countermeasure to a frozen UI.
                if (!minimized)
                    showEvent.Set();
                return 0;
            }

            ApplicationConfiguration.Initialize();
            // Both handlers only append the exception to crash.log through Heartbeat.LogCrash.
            Application.ThreadException += (_, e) => Heartbeat.LogCrash(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (_, e) => Heartbeat.LogCrash(e.ExceptionObject as Exception);
            Application.Run(new ShellForm(minimized, showEvent));
            return 0;
        }
        finally { appMutex?.Dispose(); }
    }

    private static int RunService()
    {
        try
        {
            var host = new CameraHost(CameraConfig.Load(Paths.ConfigFile), windowsService: true);
            // These block in order: start the host, wait until shutdown is requested, then stop
            // it.
            host.StartAsync().GetAwaiter().GetResult();
            host.WaitForShutdownAsync().GetAwaiter().GetResult();
            host.StopAsync().GetAwaiter().GetResult();
            return 0;
        }
        catch (Exception ex)
        {
            // Failures anywhere, including config loading, are appended to service-error.log and
            // reported as exit code 1.
            File.AppendAllText(Path.Combine(Paths.DataDir, "service-error.log"),
                $"{DateTime.Now:u} {ex}\r\n");
            return 1;
        }
    }
}

/// The machine-level coordination surface: per-user names for the app mutex,
/// the show event and the watchdog mutex.
internal static class Names
{
    /// <summary>
    /// Backslashes are replaced because Windows treats a backslash in a kernel object name as a
    /// namespace separator.
    /// </summary>
    private static string User => Environment.UserName.Replace('\\', '_');
    public static string AppMutex => "BelreTiaApp-" + User;
    public static string ShowEvent => "BelreTiaShow-" + User;
    public static string WatchdogMutex => "BelreTiaWatchdog-" + User;
    /// Host metadata that must not roam with UserData\.
    public static string UserDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelreTia");
}
