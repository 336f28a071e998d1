using System.Diagnostics;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace BelreTia.App;

/// <summary>
/// The app's window: the control page in a WebView, a tray icon that keeps the camera reachable while
/// the window is hidden, and the desktop's part of the control server's events (motion notices,
/// update hand-over, the password prompt for locked tray actions, the heartbeat for the watchdog).
/// </summary>
internal sealed class ShellForm : Form
{
    private readonly ControlServer _server = new(new WindowsShell());
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    private readonly NotifyIcon _tray = new();
    private readonly ToolStripMenuItem _startStop = new("Start camera");
    /// <summary>A UI-thread timer, so a frozen window stops beating and the watchdog notices.</summary>
    private readonly System.Windows.Forms.Timer _beat = new() { Interval = 5000 };
    private readonly RegisteredWaitHandle _showWait;
    private bool _hidden, _exiting;

    public ShellForm(bool minimized, EventWaitHandle showEvent)
    {
        _hidden = minimized;
        Text = "BelreTia";
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application;
        ClientSize = new Size(1100, 760);
        Controls.Add(_web);

        var menu = new ContextMenuStrip();
        menu.Items.Add("Open BelreTia", null, (_, _) => ShowWindow());
        menu.Items.Add(_startStop);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => { if (Unlocked("exit")) ExitApp(); });
        _startStop.Click += async (_, _) =>
        {
            if (!_server.Running) { if (await _server.StartCameraAsync() is { } err) Notice(err, ToolTipIcon.Warning); }
            else if (Unlocked("stop the camera")) await _server.StopCameraAsync();
        };
        _tray.Icon = Icon;
        _tray.ContextMenuStrip = menu;
        _tray.Visible = true;
        _tray.DoubleClick += (_, _) => ShowWindow();

        // A second launch sets the event: show this window instead.
        _showWait = ThreadPool.RegisterWaitForSingleObject(showEvent, (_, _) => BeginInvoke(ShowWindow), null, -1, false);
        _server.StateChanged += () => { if (IsHandleCreated) BeginInvoke(UpdateTray); };
        _server.Motion += (s, on) =>
        {
            if (on && _server.Prefs.NotifyMotion) BeginInvoke(() => Notice("Motion on " + s.DisplayName, ToolTipIcon.Info));
        };
        _server.UpdateReady += OnUpdateReady;
        _beat.Tick += (_, _) => Heartbeat.Write("running");
        _ = StartAsync();
    }

    private async Task StartAsync()
    {
        try { await _server.StartAsync(); }
        catch (Exception ex)
        {
            MessageBox.Show("BelreTia could not start: " + ex.Message, "BelreTia", MessageBoxButtons.OK, MessageBoxIcon.Error);
            ExitApp();
            return;
        }
        _web.CreationProperties = new() { UserDataFolder = Path.Combine(Names.UserDir, "WebView2") };
        _web.Source = new Uri(_server.Url);
        UpdateTray();
        Heartbeat.Write("running");
        _beat.Start();
        if (_server.Prefs.Watchdog)
            try { Process.Start(Environment.ProcessPath!, "--watchdog"); } catch (Exception ex) { _server.AddLog(LogLevel.Warning, "The watchdog did not start: " + ex.Message); }
        if (_server.Prefs.StartCameraOnLaunch && await _server.StartCameraAsync() is { } err) Notice(err, ToolTipIcon.Warning);
    }

    /// <summary>Keeps the window hidden at the first show when started in the tray.</summary>
    protected override void SetVisibleCore(bool value)
    {
        if (_hidden && value)
        {
            _hidden = false;
            if (!IsHandleCreated) CreateHandle();
            value = false;
        }
        base.SetVisibleCore(value);
    }

    private void ShowWindow()
    {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    private void Notice(string text, ToolTipIcon icon) => _tray.ShowBalloonTip(5000, "BelreTia", text, icon);

    private void UpdateTray()
    {
        var name = _server.Config.Device.Name + (_server.Running ? " · camera on" : " · camera off");
        _tray.Text = name.Length > 127 ? name[..127] : name;
        _startStop.Text = _server.Running ? "Stop camera" : "Start camera";
    }

    /// <summary>True when the settings are unlocked, or the password given now is right.</summary>
    private bool Unlocked(string what)
    {
        if (!_server.IsLocked) return true;
        var password = PasswordPrompt.Ask(Visible ? this : null, $"Settings are locked. Enter the password to {what}.", Icon!);
        if (password == null) return false;
        if (_server.VerifyPassword(password)) return true;
        MessageBox.Show("Wrong password.", "BelreTia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
    }

    /// <summary>Starts the checked installer and closes the app; null means it has taken over.</summary>
    private Task<string?> OnUpdateReady(string setup)
    {
        try { Process.Start(new ProcessStartInfo(setup) { UseShellExecute = true }); }
        catch (Exception ex) { return Task.FromResult<string?>("The installer did not start: " + ex.Message); }
        BeginInvoke(ExitApp);
        return Task.FromResult<string?>(null);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!_exiting)
        {
            e.Cancel = true;
            if (e.CloseReason == CloseReason.UserClosing && _server.Prefs.MinimizeToTray) Hide();
            else ExitApp();
        }
        base.OnFormClosing(e);
    }

    /// <summary>Stops the camera and its helpers, leaves a closed beat so the watchdog ends, then quits.</summary>
    private async void ExitApp()
    {
        if (_exiting) return;
        _exiting = true;
        _beat.Stop();
        _tray.Visible = false;
        Hide();
        try { await _server.DisposeAsync(); } catch { /* closing anyway */ }
        Heartbeat.Write("closed");
        _showWait.Unregister(null);
        Application.Exit();
    }
}

/// <summary>The Windows side of IShell: the per-user autostart entry, Explorer, and the screens as gdigrab reads them.</summary>
internal sealed class WindowsShell : IShell
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public bool StartWithWindows
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue("BelreTia") != null;
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (value) key.SetValue("BelreTia", $"\"{Environment.ProcessPath}\" --minimized");
            else key.DeleteValue("BelreTia", throwOnMissingValue: false);
        }
    }

    public void OpenFolder(string path) => Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { path } });

    public IReadOnlyList<(string Name, string Preview)> Screens() =>
    [
        ("Full desktop", "desktop"),
        .. Screen.AllScreens.Select((s, i) => (
            $"Screen {i + 1}{(s.Primary ? " (primary)" : "")}, {s.Bounds.Width}×{s.Bounds.Height}",
            $"area:{s.Bounds.X},{s.Bounds.Y},{s.Bounds.Width},{s.Bounds.Height}")),
    ];
}
