/*
 * Tests the tray program's host built the way Program builds it, connected to an analytics server
 * that each test runs in its own temporary folder, which also becomes the current directory so the
 * tray's log file appears there. Toasts are forms on one shared static UI thread. Tests store
 * notifications in the data store and acknowledge them through Program's non-public
 * AcknowledgeNotification. Other tests raise notifications through the client with a registry-set
 * expiry, or start the tray executable and end it through the server's shutdown request.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using BelneVan.Adem.Agents.Core;
using BelneVan.Adem.Agents.SelfServe;
using BelneVan.Adem.Agents.SelfServe.Analytics;
using BelneVan.Adem.Agents.SelfServe.Models;
using DEMAnalyticsProcess;
using GlobalProtectAutonomousDEM;
using Xunit;

/// <summary>
///     The tray's host as Program builds it, its client connected to an analytics server on "Analytic-Process".
/// </summary>
public sealed class TrayTests : IDisposable
{
    /// <summary>
    ///     The UI thread, as in the program: toasts are shown there; the test calls in from other threads.
    /// </summary>
    private static readonly Control Ui = StartUiThread();
    /// <summary>
    /// Program is not public, so its type is looked up by name in the client's assembly and its
    /// members are reached through reflection.
    /// </summary>
    private static readonly Type ProgramType = typeof(AnalyticsProcessClient).Assembly.GetType("GlobalProtectAutonomousDEM.Program")!;
    /// <summary>
    /// Each test instance gets its own folder, which holds that test's database and tray log.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    /// <summary>
    /// Cancelling this token in Dispose stops both the server and the client loops.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    private readonly RuntimeSettings settings;
    private readonly AnalyticServer server;
    private readonly IHost host;
    private readonly AnalyticsProcessClient client;

    public TrayTests()
    {
        Directory.CreateDirectory(folder);
        // The current directory is process-wide; the log file read in the expiry test is found in
        // this folder.
        Directory.SetCurrentDirectory(folder);
        settings = new RuntimeSettings(RegistryHive.LocalMachine, "Data Source=" + Path.Combine(folder, "a.db"), TimeSpan.FromDays(1), "c.json");
        // The server listens on the client's pipe name, so the client built by the host connects
        // to it.
        server = new AnalyticServer(NullLogger<AnalyticServer>.Instance, settings, new AnalyticServer.Options(AnalyticClient.PipeName));
        _ = server.Run(stop.Token);

        // ConfigureBuilder is called with no arguments and its builder is built, which gives the
        // same service registrations the program uses.
        host = ((IHostBuilder)ProgramType.GetMethod("ConfigureBuilder", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!).Build();
        client = host.Services.GetRequiredService<AnalyticsProcessClient>();
        // The client connects in the background, which is why later steps poll instead of acting
        // at once.
        _ = client.Run(stop.Token);
    }

    public void Dispose() => stop.Cancel();

    private static Control StartUiThread()
    {
        Control? control = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            // (no static member of this class here: its type initializer is waiting for this thread)
            Microsoft.Toolkit.Uwp.Notifications.ToastNotificationManagerCompat.OnActivated += _ => { };
            control = new Control();
            // CreateControl forces a window handle on this thread, so BeginInvoke from other
            // threads runs here. The ready event is set only after the handle exists.
            control.CreateControl();
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        // WinForms needs an STA thread, and Application.Run pumps its messages for the rest of the
        // process.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return control!;
    }

    private static string[] ShownToasts()
    {
        // The forms are read on the UI thread. The text of each form's first child control is
        // taken as that toast's text.
        var shown = Ui.BeginInvoke(new Func<string[]>(() => Application.OpenForms.Cast<Form>().Select(f => f.Controls[0].Text).ToArray()));
        Assert.True(shown.AsyncWaitHandle.WaitOne(5000), "The UI thread does not answer.");
        return (string[])Ui.EndInvoke(shown);
    }

    /// <summary>
    /// The condition is polled up to 200 times at 50 ms intervals (about 10 s), and is checked once
    /// more for the assertion.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
        {
            await Task.Delay(50);
        }
        Assert.True(condition());
    }

    private async Task<AnalyticNotification> Store(AnalyticNotification notification)
    {
        using var store = new DataStore(settings.DataStoreOptions);
        await store.Open(CancellationToken.None);
        // The table is created if it is missing before the notification is added.
        await store.Notifications.EnsureTableExists(CancellationToken.None);
        await store.Notifications.Add(notification, CancellationToken.None);
        return notification;
    }

    private async Task<AnalyticNotificationDisposition> Disposition(string uuid)
    {
        using var store = new DataStore(settings.DataStoreOptions);
        await store.Open(CancellationToken.None);
        // A window of one hour on each side of now covers notifications created during the test.
        // Single fails if the uuid is missing or appears twice.
        var all = await store.Notifications.Read(DateTimeRange.Create(DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1)), CancellationToken.None).ToArrayAsync();
        return all.Single(n => n.Uuid == uuid).Disposition;
    }

    private static AnalyticNotification Notification() =>
        AnalyticNotification.Create(AnalyticNotificationType.CpuUsage, AnalyticNotificationCategoryType.Device, "CPU is high",
                                    AnalyticMeasurementSnapshot.Create(DateTime.UtcNow));

    [Fact]
    public async Task ToastClick_AcknowledgesOnlyArgumentsThatStartWithTheUuid()
    {
        var acknowledged = await Store(Notification());
        var other = await Store(Notification());
        var acknowledge = ProgramType.GetMethod("AcknowledgeNotification", BindingFlags.NonPublic | BindingFlags.Static)!;
        Task Acknowledge(params string[] args) => (Task)acknowledge.Invoke(null, new object[] { host, args })!;

        // until the client is connected, a click is not acknowledged
        await Until(() =>
        {
            // The acknowledgement is sent again until the first notification's disposition becomes
            // Cancel, because a click made before the client connects changes nothing.
            Acknowledge("Uuid", acknowledged.Uuid).Wait(5000);
            return Disposition(acknowledged.Uuid).Result == AnalyticNotificationDisposition.Cancel;
        });

        // Neither these arguments nor a lone "Uuid" start with "Uuid" followed by the other
        // notification's id. After half a second, that notification must still be Active.
        await Acknowledge("Kind", "x", "Uuid", other.Uuid);
        await Acknowledge("Uuid");
        await Task.Delay(500);
        Assert.Equal(AnalyticNotificationDisposition.Active, await Disposition(other.Uuid));
    }

    /// <summary>
    /// The rows cover three cases. With the value deleted, the expiry is three hours. With "1", it
    /// is one minute. With "0", it is zero and nothing is shown.
    /// </summary>
    [Theory]
    [InlineData(null, "03:00:00", true)]
    [InlineData("1", "00:01:00", true)]
    [InlineData("0", "00:00:00", false)]   // expired at once: never shown
    public async Task Toast_ExpiresAfterTheRegistryPeriodOrThreeHours(string? minutes, string period, bool shown)
    {
        using (var key = Registry.LocalMachine.CreateSubKey(RegistryStore.DemKeyPath))
        {
            if (minutes == null) key.DeleteValue("NotificationExpirationPeriod", false);
            else key.SetValue("NotificationExpirationPeriod", minutes);
        }
        // Forms left open by earlier tests are closed first, so the count below covers only this
        // toast.
        Assert.True(Ui.BeginInvoke(new Action(() => { foreach (var form in Application.OpenForms.Cast<Form>().ToArray()) form.Close(); })).AsyncWaitHandle.WaitOne(5000));

        var notification = Notification();
        client.RaiseNotification(notification);

        await Task.Delay(500);
        // Quotes are stripped before matching, so the period matches whether or not the log quoted
        // it.
        await Until(() => File.ReadAllText(Directory.GetFiles(folder, "belnevan_dem_tray*.log").Single()).Replace("\"", "")
                              .Contains($"toast-notification[{notification.Uuid}] that will expire in {period}"));
        if (shown) await Until(() => ShownToasts().Length == 1);
        Assert.Equal(shown ? new[] { "CPU is high" } : [], ShownToasts());
    }

    [Fact]
    public async Task ShutDownOfTheAnalyticsProcess_EndsTheTrayProgram()
    {
        using (var key = Registry.LocalMachine.CreateSubKey(RegistryStore.DemKeyPath)) key.SetValue("SelfServeEnabled", "1");
        // The tray executable runs under mono as a separate process, after SelfServeEnabled has
        // been set to "1".
        using var tray = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppContext.BaseDirectory, "GlobalProtectAutonomousDEM.exe")) { UseShellExecute = false })!;
        try
        {
            // sent again until the tray has connected; each request must be answered (the analytics process logs a failure otherwise)
            for (var i = 0; i < 60 && !tray.WaitForExit(500); i++)
            {
                var shutDown = server.ShutDown(CancellationToken.None);
                Assert.Same(shutDown, await Task.WhenAny(shutDown, Task.Delay(5000)));
                await shutDown;
            }
            Assert.True(tray.WaitForExit(5000), "the tray still runs");
        }
        finally
        {
            // The tray is killed only if it is still running, so a failed test leaves no process
            // behind.
            if (!tray.HasExited) tray.Kill();
        }
    }
}
