using Microsoft.Extensions.Hosting;
using BelneVan.Adem.Agents.Core;

namespace GlobalProtectAutonomousDEM;

/// <summary>
/// Owns the tray icon and runs the host on a background task; the static Instance lets the
/// analytics client close the app.
/// </summary>
internal class SystemTrayApplicationContext : ApplicationContext
{
    private readonly NotifyIcon trayIcon;
    private readonly CancellationTokenSource tokenSource;
    private readonly SynchronizationContext uiContext;
    public static SystemTrayApplicationContext? Instance;

    internal SystemTrayApplicationContext(IHost host)
    {
        // Built on the UI thread: the tray icon and Application.Exit must be used from it.
        uiContext = new WindowsFormsSynchronizationContext();
        tokenSource = new CancellationTokenSource();
        var stoppingToken = tokenSource.Token;

        var menu = new ContextMenuStrip()
        {
            Items =
            {
                new ToolStripMenuItem("Launch", null, OnLaunch),
                new ToolStripMenuItem("Exit", null, OnExit),
            }
        };

        trayIcon = new NotifyIcon
        {
            ContextMenuStrip = menu,
            Icon = Resource.AppIcon,
            Text = "GlobalProtect Autonomous DEM",
            Visible = true
        };

        // The host runs off the UI thread so that Application.Run keeps pumping messages; Instance
        // is set only after this, so an exit request that arrives earlier is ignored.
        Task.Run(async () => await Run(host, stoppingToken), stoppingToken);
        Instance = this;
    }

    private async Task Run(IHost host, CancellationToken stoppingToken)
    {
        try
        {
            await host.RunAsync(stoppingToken);
        }
        catch (Exception e)
        {
            // Nothing awaits this task: a failed host is logged here, and the tray ends with it.
            Serilog.Log.Error(e, "Host stopped forcibly by error '{message}' - system-tray exits.", e.Message);
            PostExit();
        }
    }

    private void OnLaunch(object? sender, EventArgs e)
    {
        // The environment is built again rather than taken from the host, which gives the same
        // path because the input is the same.
        var exe = ExecutionEnvironment.FromConfiguration();
        ShellExecutor.StartAndForget(exe.SelfServePath, Array.Empty<string>());
    }

    private void OnExit(object? sender, EventArgs e)
    {
        Exit();
    }

    /// <summary>
    /// Exit as the Exit menu runs it, on the UI thread, for a request that arrives on another thread.
    /// </summary>
    public void PostExit() => uiContext.Post(_ => Exit(), null);

    public void Exit()
    {
        // The icon is hidden first so it does not stay in the tray after the process ends.
        trayIcon.Visible = false;
        tokenSource.Cancel();
        // Blocks the calling thread for 2.5 s so the host can shut down before the token source is
        // disposed and the message loop ends.
        Thread.Sleep(2500);
        tokenSource.Dispose();
        Application.Exit();
    }
}
