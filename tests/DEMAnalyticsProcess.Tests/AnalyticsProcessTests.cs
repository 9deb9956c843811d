/*
 * Runs the analytics engine and server together, wired the way the program wires them, with
 * FakeAgent standing in for the Windows Agent and TestClient on the server's pipe. Each test
 * instance gets its own temporary folder holding the database and the configuration cache, but all
 * tests share HKLM values, which the constructor resets. Work happens on other threads, so tests
 * poll with Until and add short delays where the effects that follow have no signal to wait for.
 * The process tests start the built executable under mono, and RuleTests check the notification
 * suppression set and configuration sanitising directly.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using BelneVan.Adem.Agents.Core;
using BelneVan.Adem.Agents.SelfServe;
using BelneVan.Adem.Agents.SelfServe.Analytics;
using BelneVan.Adem.Agents.SelfServe.Analytics.DataStore;
using BelneVan.Adem.Agents.SelfServe.Contracts;
using BelneVan.Adem.Agents.SelfServe.Models;
using DEMAnalyticsProcess;
using Xunit;

/// <summary>
///     The agent side of the engine: the test raises the agent's events and records its replies.
/// </summary>
internal sealed class FakeAgent : IWindowsAgentProxy
{
    /// <summary>
    /// Collects every reply to a notification request, so a test can count replies and read them.
    /// </summary>
    public readonly ConcurrentQueue<NotificationResponse> Replies = new();
    public event EventHandler<ConfigurationReceivedEventArgs>? ConfigurationReceived;
    public event EventHandler<AnalyticSampleReceivedEventArgs>? AnalyticSampleReceived;
    public event EventHandler<NotificationRequestReceivedEventArgs>? NotificationRequestReceived;
    public event EventHandler<ShutDownRequestReceivedEventArgs>? ShutDownRequestReceived;

    public Task ReplyNotificationRequest(NotificationResponse response)
    {
        Replies.Enqueue(response);
        return Task.CompletedTask;
    }

    public Task Run(CancellationToken stoppingToken) => Task.Delay(Timeout.Infinite, stoppingToken);
    /// <summary>
    /// Sanitises the configuration before raising the event. For example, a CPU threshold of 150
    /// reaches the engine, and its cache, as 100.
    /// </summary>
    public void Configure(SelfServeConfiguration c) => ConfigurationReceived?.Invoke(this, new(c.Sanitised()));
    public void Analyse(AnalyticSample s) => AnalyticSampleReceived?.Invoke(this, new(s));
    public void Request(NotificationRequest r) => NotificationRequestReceived?.Invoke(this, new(r));
    public void ShutDown() => ShutDownRequestReceived?.Invoke(this, new(new ShutDownRequest("test")));
}

internal sealed class TestClient() : AnalyticClient(NullLogger.Instance, "Test-Client")
{
    public readonly ConcurrentQueue<AnalyticNotification> Notifications = new();
    public readonly ConcurrentQueue<AnalyticMeasurementSnapshot> Measurements = new();
    /// <summary>
    /// Volatile, because OnExit sets it on a client thread while the test polls it from another.
    /// </summary>
    public volatile bool Exited;
    protected override void OnNotificationReceived(AnalyticNotification n) => Notifications.Enqueue(n);
    protected override void OnMeasurementSnapshotReceived(AnalyticMeasurementSnapshot m) => Measurements.Enqueue(m);
    protected override void OnExit() => Exited = true;
    /// <summary>
    /// Outbound stays null until the pipe connection is up, so Acknowledge, which dereferences it,
    /// must only be called after Connected is true.
    /// </summary>
    public bool Connected => Outbound != null;
    public Task Acknowledge(string uuid) => Outbound!(p => p.AcknowledgeNotification(uuid), CancellationToken.None);
    public Task<AnalyticMeasurementSnapshot[]> Load(DateTime from, DateTime to) =>
        Request(p => p.LoadMeasurements(from, to), CancellationToken.None);
}

/// <summary>
///     The engine and the server as the program joins them, with a client on the pipe "Analytic-Process".
/// </summary>
public sealed class AnalyticsProcessTests : IDisposable
{
    /// <summary>
    /// Fixed once, when the class is first used. Queries run from an hour before it to an hour
    /// after the current time, so they cover every record a test writes.
    /// </summary>
    private static readonly DateTime Now = DateTime.UtcNow;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own database file and
    /// configuration cache.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    private readonly RuntimeSettings settings;
    private readonly FakeAgent agent = new();
    private readonly AnalyticServer server;
    private readonly AnalyticEngine engine;
    private readonly CancellationTokenSource stop = new();

    public AnalyticsProcessTests()
    {
        Directory.CreateDirectory(folder);
        // The database is a.db and the configuration cache is configuration.json, both in the
        // per-test folder; the registry values are read from HKLM.
        settings = new RuntimeSettings(RegistryHive.LocalMachine, "Data Source=" + Path.Combine(folder, "a.db"), TimeSpan.FromDays(1),
                                       Path.Combine(folder, "configuration.json"));
        server = new AnalyticServer(NullLogger<AnalyticServer>.Instance, settings, new AnalyticServer.Options(AnalyticClient.PipeName));
        engine = NewEngine();
        // The baseline under which notifications are raised: self-serve on, a portal poll just
        // now, no tunnel status, and no suppression period. Theory cases override one value each.
        SetRegistry(("SelfServeEnabled", "1"), ("LastPollTime", DateTime.UtcNow.ToString("O")), ("TunnelStatus", null),
                    ("PortalConnectivitySuppressionPeriod", null));
    }

    public void Dispose()
    {
        stop.Cancel();
        server.ShutDown(CancellationToken.None).Wait();
    }

    /// <summary>
    /// Every engine built here subscribes to the same FakeAgent, so a second engine also receives
    /// every event the test raises.
    /// </summary>
    private AnalyticEngine NewEngine() => new(NullLogger<AnalyticEngine>.Instance, NullLoggerFactory.Instance, settings, agent, server,
        new SignificantEventMonitor(NullLogger<SignificantEventMonitor>.Instance, new SignificantEventMonitor.MonitorOptions()));

    private static void SetRegistry(params (string Name, string? Value)[] values)
    {
        foreach (var (name, value) in values)
        {
            // TunnelStatus is stored under the GlobalProtect key, and every other name under the
            // DEM key.
            var path = name == "TunnelStatus" ? RegistryStore.GlobalProtectKeyPath : RegistryStore.DemKeyPath;
            using var key = Registry.LocalMachine.CreateSubKey(path);
            // A null value removes the name; false keeps a missing name from being an error.
            if (value == null) key.DeleteValue(name, false);
            else key.SetValue(name, value);
        }
    }

    /// <summary>
    /// Memory is fixed at 30 and the SSID at Office; only CPU, WiFi state, quality and internet
    /// state vary.
    /// </summary>
    private static AnalyticSample Sample(int cpu = 10, ConnectionStateType wifi = ConnectionStateType.Connected, int quality = 75,
                                         ConnectionStateType internet = ConnectionStateType.Connected) =>
        new(DateTime.UtcNow, cpu, 30, wifi, "Office", quality, internet);

    /// <summary>
    /// Polls up to 400 times at 50 ms, about 20 seconds, then asserts the condition once more, so a
    /// timeout fails the test instead of hanging it.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 400 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>
    /// Opens a separate store on the same file. EnsureTableExists lets the read succeed before any
    /// notification has been written.
    /// </summary>
    private async Task<AnalyticNotification[]> StoredNotifications()
    {
        using var store = new DataStore(settings.DataStoreOptions);
        await store.Open(CancellationToken.None);
        await store.Notifications.EnsureTableExists(CancellationToken.None);
        return await store.Notifications.Read(DateTimeRange.Create(Now.AddHours(-1), DateTime.UtcNow.AddHours(1)), CancellationToken.None).ToArrayAsync();
    }

    /// <summary>
    /// The count is the total stored so far, so callers pass the running number of measurements
    /// they expect, including those from earlier samples.
    /// </summary>
    private async Task<AnalyticNotification[]> Analyse(AnalyticSample sample, int expectedMeasurements)
    {
        agent.Analyse(sample);
        await Until(() => server.LoadMeasurements(Now.AddHours(-1), DateTime.UtcNow.AddHours(1)).Length == expectedMeasurements);
        await Task.Delay(300); // notifications follow the stored measurement
        return await StoredNotifications();
    }

    /// <summary>
    /// The stored 100 comes from the sanitised 150, and the missing memory section is cached as the
    /// default. The restarted engine then reads its configuration back from the cache through
    /// Restore.
    /// </summary>
    [Fact]
    public async Task Configuration_IsCachedAndRestoredOnTheNextStart()
    {
        agent.Configure(new SelfServeConfiguration(new AnalyserConfiguration(true, TimeSpan.FromMinutes(5), 150), null, null, null, null));
        await Until(() => File.Exists(settings.SelfServeConfigurationCachePath));
        await Task.Delay(200);
        using (var cache = File.OpenRead(settings.SelfServeConfigurationCachePath))
        {
            var cached = await JsonTools.Deserialise<SelfServeConfiguration>(cache, CancellationToken.None);
            Assert.Equal(100, cached!.CpuUsage!.Threshold);
            Assert.Equal(SelfServeConfiguration.DefaultMemoryUsage, cached.MemoryUsage);
        }

        var restarted = NewEngine();
        await restarted.Restore(CancellationToken.None);
        // The single notification comes from a sample that was stored twice.
        Assert.Single(await Analyse(Sample(cpu: 100), 2)); // both engines listen: one measurement each
    }

    [Fact]
    public async Task Sample_IsStoredPublishedNotifiedAndAcknowledged_AndShutDownReachesClients()
    {
        // The server must be running before the client connects. The 300 ms pause gives the
        // connection time to settle before events start.
        var running = server.Run(stop.Token);
        var client = new TestClient();
        _ = client.Run(stop.Token);
        await Until(() => client.Connected);
        await Task.Delay(300);

        // An all-null configuration gives the defaults, under which a CPU of 95 raises one
        // CpuUsage notification.
        agent.Configure(new SelfServeConfiguration(null, null, null, null, null));
        await Until(() => File.Exists(settings.SelfServeConfigurationCachePath));
        await Task.Delay(300); // the analysers are built once the cache is written
        // This single sample should reach the client both as a measurement snapshot and as a
        // notification, and the client's Load should return that one stored measurement.
        var stored = await Analyse(Sample(cpu: 95), 1);

        var notification = Assert.Single(stored);
        Assert.Equal(AnalyticNotificationType.CpuUsage, notification.Type);
        await Until(() => client.Measurements.Count == 1 && client.Notifications.Count == 1);
        Assert.Equal(95, client.Measurements.Single().CpuUsageMeasurement.Usage);
        Assert.Equal(notification.Uuid, client.Notifications.Single().Uuid);
        Assert.Single(await client.Load(Now.AddHours(-1), DateTime.UtcNow.AddHours(1)));

        // within the interval the same type is suppressed; another type is not
        Assert.Equal(2, (await Analyse(Sample(cpu: 97, wifi: ConnectionStateType.Disconnected), 2)).Length);

        // Acknowledging through the client marks the stored notification with the Cancel
        // disposition.
        await client.Acknowledge(notification.Uuid);
        await Until(() => StoredNotifications().Result.Single(n => n.Uuid == notification.Uuid).Disposition == AnalyticNotificationDisposition.Cancel);

        // A shutdown request from the agent must reach the connected client and end with its
        // OnExit.
        agent.ShutDown();
        await Until(() => client.Exited);
    }

    /// <summary>
    /// Four notifications are stored, out of order: at end, start+10, start and start-1. The reply
    /// holds only start and start+10, oldest first. This shows the start is included, the end is
    /// excluded, and the reply is sorted whatever the insertion order.
    /// </summary>
    [Fact]
    public async Task NotificationRequest_RepliesTheHalfOpenRangeOldestFirst()
    {
        var start = DateTime.UtcNow.AddMinutes(-30);
        var end = start.AddMinutes(20);
        using (var store = new DataStore(settings.DataStoreOptions))
        {
            await store.Open(CancellationToken.None);
            await store.Notifications.EnsureTableExists(CancellationToken.None);
            foreach (var at in new[] { end, start.AddMinutes(10), start, start.AddMinutes(-1) })
            {
                var snapshot = AnalyticMeasurementSnapshot.Create(at);
                await store.Notifications.Add(AnalyticNotification.Create(AnalyticNotificationType.CpuUsage, AnalyticNotificationCategoryType.Device, "m", snapshot),
                                              CancellationToken.None);
            }
        }

        agent.Request(new NotificationRequest("r1", start, end));
        await Until(() => agent.Replies.Count == 1);
        var reply = agent.Replies.Single();
        Assert.Equal("r1", reply.RequestId);
        Assert.Equal(new[] { start, start.AddMinutes(10) }, reply.Notification.Select(n => n.Timestamp));
    }

    /// <summary>
    /// Each case sends one sample with CPU 99, WiFi quality 10 and internet disconnected, which can
    /// raise at most three notifications: CPU, WiFi quality and internet.
    /// </summary>
    [Theory]
    [InlineData("SelfServeEnabled", "0", null, 0)]          // self-serve disabled: samples ignored
    [InlineData("TunnelStatus", "Up", null, 1)]             // tunnel up: WiFi-quality and internet dropped, CPU kept
    [InlineData("TunnelStatus", "Connecting", null, 3)]     // other tunnel status: all kept
    [InlineData("LastPollTime", null, null, 0)]             // no last poll time: all dropped
    [InlineData("LastPollTime", "-2", null, 0)]             // portal lost beyond the default 30 minutes
    [InlineData("LastPollTime", "-2", "180", 3)]            // ... but within a registry period of 3 hours
    public async Task RaiseNotification_FollowsTheRegistryRules(string name, string? value, string? suppressionMinutes, int expected)
    {
        // The marker -2 becomes a poll time two hours ago, in round-trip format. That is outside
        // the default 30 minutes but inside a period of 180 minutes.
        if (value == "-2") value = DateTime.UtcNow.AddHours(-2).ToString("O");
        SetRegistry((name, value), ("PortalConnectivitySuppressionPeriod", suppressionMinutes));
        agent.Configure(new SelfServeConfiguration(null, null, null, null, null));
        await Until(() => File.Exists(settings.SelfServeConfigurationCachePath));
        await Task.Delay(200);

        agent.Analyse(Sample(cpu: 99, quality: 10, internet: ConnectionStateType.Disconnected));
        // When nothing should be stored there is no condition to poll for, so a flat 1.5 s is
        // waited. In every case a further 300 ms follows, so notifications beyond the expected
        // count would still be caught.
        await Task.Delay(expected == 0 ? 1500 : 0);
        if (expected > 0) await Until(() => StoredNotifications().Result.Length >= expected);
        await Task.Delay(300);
        Assert.Equal(expected, (await StoredNotifications()).Length);
    }

    /// <summary>
    /// HOME points at the test folder, so the program's working directory, and the analytics.db
    /// filled with plain text, are inside it. The test passes if the process is still alive 1.5 s
    /// after the client connects.
    /// </summary>
    [Fact]
    public async Task LatestMeasurementRequest_WithAnUnreadableStore_LeavesTheProcessRunning()
    {
        // The program itself, with its working directory under this folder as HOME.
        var workingDirectory = Path.Combine(folder, ".local", "share", "BelneVan", "DEM", "DEMAnalyticsProcess");
        Directory.CreateDirectory(workingDirectory);
        File.WriteAllText(Path.Combine(workingDirectory, "analytics.db"), "not a database");
        var start = new ProcessStartInfo("mono", Path.Combine(AppContext.BaseDirectory, "DEMAnalyticsProcess.exe"))
        {
            UseShellExecute = false, RedirectStandardOutput = true
        };
        start.EnvironmentVariables["HOME"] = folder;
        using var process = Process.Start(start)!;
        try
        {
            var client = new TestClient();
            client.Start(); // asks for the latest measurement on connecting, as the tray does
            _ = client.Run(stop.Token);
            await Until(() => client.Connected);
            await Task.Delay(1500);
            Assert.False(process.HasExited);
        }
        finally
        {
            // Kills the process only if it is still running, so a crash shows up in the assert
            // rather than as an error here.
            if (!process.HasExited) process.Kill();
        }
    }

    [Fact]
    public void EmptyStore_LoadsNothing()
    {
        Assert.Empty(server.LoadMeasurements(Now.AddDays(-1), Now));
        Assert.Empty(server.LoadNotifications(Now.AddDays(-1), Now));
    }
}

public sealed class RuleTests
{
    [Fact]
    public void NotificationTimeSet_AllowsOnlyAfterTheIntervalOfTheSharingTypes()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(folder);
        // The set opens its store through this factory. Load has to finish before the checks, or
        // earlier notification times would not be known.
        var set = new NotificationTimeSet(() => new DataStore(new Options("Data Source=" + Path.Combine(folder, "t.db"), TimeSpan.FromDays(1))));
        set.Load(CancellationToken.None).Wait();
        var t0 = new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);
        var interval = TimeSpan.FromMinutes(30);
        NotificationTimeSet.SuppressionReport? report = null;

        // With no history, the first CPU notification is allowed. After it is recorded at t0, a
        // check at t0+29 minutes is refused and reports t0+30 as RaiseAfter, while t0+30 itself is
        // allowed. MemoryUsage checked only against its own type is allowed, but when CpuUsage is
        // among the types it shares with, it is refused until t0+30.
        Assert.True(set.CanRaiseNotification(interval, AnalyticNotificationType.CpuUsage, t0, r => report = r, AnalyticNotificationType.CpuUsage));
        set.UpdateLastNotificationTime(AnalyticNotification.Create(AnalyticNotificationType.CpuUsage, AnalyticNotificationCategoryType.Device, "m",
                                                                   AnalyticMeasurementSnapshot.Create(t0)));

        Assert.False(set.CanRaiseNotification(interval, AnalyticNotificationType.CpuUsage, t0.AddMinutes(29), r => report = r, AnalyticNotificationType.CpuUsage));
        Assert.Equal(t0.AddMinutes(30), report!.RaiseAfter);
        Assert.True(set.CanRaiseNotification(interval, AnalyticNotificationType.CpuUsage, t0.AddMinutes(30), r => { }, AnalyticNotificationType.CpuUsage));
        Assert.True(set.CanRaiseNotification(interval, AnalyticNotificationType.MemoryUsage, t0.AddMinutes(1), r => { }, AnalyticNotificationType.MemoryUsage));
        Assert.False(set.CanRaiseNotification(interval, AnalyticNotificationType.MemoryUsage, t0.AddMinutes(1), r => { }, AnalyticNotificationType.CpuUsage));
    }

    [Fact]
    public void Configuration_IsSanitised()
    {
        // A negative threshold becomes 0 and an interval of 5 s becomes the minimum, while the
        // disabled flag is kept. A null WiFi section becomes the default, a valid internet section
        // is kept as it is, and sanitising twice changes nothing.
        var sanitised = new SelfServeConfiguration(new AnalyserConfiguration(false, TimeSpan.FromSeconds(5), -3), null, null, null,
                                                   new AnalyserConfiguration(true, TimeSpan.FromHours(1), 50)).Sanitised();
        Assert.Equal(new AnalyserConfiguration(false, AnalyserConfiguration.MinimumNotificationInterval, 0), sanitised.CpuUsage);
        Assert.Equal(SelfServeConfiguration.DefaultWifiQuality, sanitised.WifiQualityAnalyserConfiguration);
        Assert.Equal(new AnalyserConfiguration(true, TimeSpan.FromHours(1), 50), sanitised.InternetConnectionAnalyserConfiguration);
        Assert.Equal(sanitised, sanitised.Sanitised());
    }
}
