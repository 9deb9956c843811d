using GlobalProtectAutonomousDEMSelfServe.Core;
using GlobalProtectAutonomousDEMSelfServe.Services;

namespace GlobalProtectAutonomousDEMSelfServe.Views;

/// <summary>
/// The model of the self-serve page: the measurements and notifications of the retention period
/// (past ones loaded from the analytics process, new ones as they arrive), the categories that
/// report on them, the category shown, and navigation to a notification.
/// </summary>
public sealed partial class SelfServePageModel : ObservableObject, IDisposable
{
    private const string Name = "Self-Serve-Page-Model";

    /// <summary>A gap longer than this between two measurements starts a new segment of the chart.</summary>
    private static readonly TimeSpan SegmentGap = TimeSpan.FromMinutes(5);

    private static readonly TimeSpan LoadTimeout = TimeSpan.FromSeconds(10);

    private readonly AnalyticsProcessClient analytics;
    private bool loadRequested;
    private string? pendingNotificationUuid;

    [ObservableProperty]
    private CategoryModel? current;

    public SelfServePageModel(ILogger<SelfServePageModel> logger, ILoggerFactory loggerFactory, RuntimeSettings settings, AnalyticsProcessClient analytics)
    {
        Logger = logger;
        Settings = settings;
        this.analytics = analytics;

        Categories = new CategoryModel[]
        {
            new DeviceModel(loggerFactory.CreateLogger<DeviceModel>(), this),
            new WifiModel(loggerFactory.CreateLogger<WifiModel>(), this),
            new InternetModel(loggerFactory.CreateLogger<InternetModel>(), this),
        };

        foreach (var category in Categories)
        {
            category.PropertyChanged += OnCategoryPropertyChanged;
            category.Activate();
        }

        UpdateVisibleCategories();

        analytics.MeasurementSnapshotReceived += OnMeasurementSnapshotReceived;
        analytics.NotificationReceived += OnNotificationReceived;
    }

    private ILogger Logger { get; }

    public RuntimeSettings Settings { get; }

    public SelfServePage? Page { get; set; }

    public IReadOnlyList<CategoryModel> Categories { get; }

    /// <summary>The categories with something to show, in the order of the list.</summary>
    public ObservableCollection<CategoryModel> VisibleCategories { get; } = new();

    /// <summary>The measurements of the retention period, oldest first.</summary>
    public List<AnalyticMeasurementSnapshot> Measurements { get; } = new();

    /// <summary>The notifications of the retention period, oldest first.</summary>
    public List<AnalyticNotification> Notifications { get; } = new();

    /// <summary>The measurements in runs without gaps longer than five minutes.</summary>
    public IEnumerable<IEnumerable<AnalyticMeasurementSnapshot>> MeasurementSegments
    {
        get
        {
            var segment = new List<AnalyticMeasurementSnapshot>();
            foreach (var measurement in Measurements)
            {
                if (segment.Count > 0 && measurement.Timestamp - segment[^1].Timestamp > SegmentGap)
                {
                    yield return segment;
                    segment = new List<AnalyticMeasurementSnapshot>();
                }
                segment.Add(measurement);
            }

            if (segment.Count > 0)
            {
                yield return segment;
            }
        }
    }

    public int ModelToIndex(CategoryModel? model) => model is null ? -1 : VisibleCategories.IndexOf(model);

    /// <summary>The category at the index of the list, which becomes the current one; null for none.</summary>
    public CategoryModel? IndexToModel(int index)
    {
        Current = index >= 0 && index < VisibleCategories.Count ? VisibleCategories[index] : null;
        return Current;
    }

    /// <summary>Shows the category of the notification with its measurement selected.</summary>
    public void NavigateToNotification(string uuid)
    {
        var notification = Notifications.LastOrDefault(n => n.Uuid == uuid);
        if (notification is null)
        {
            // Not loaded yet: navigates once the past notifications arrive.
            Logger.LogInformation("{name} will navigate to notification[{uuid}] once it is loaded.", Name, uuid);
            pendingNotificationUuid = uuid;
            RequestLoad();
            return;
        }

        pendingNotificationUuid = null;
        var model = Categories.First(c => c.Category == CategoryOf(notification));
        Current = model;
        model.SelectedMeasurement = notification.Measurement;
        model.NavigateTo(notification);
        Page?.Refresh();
    }

    public void Dispose()
    {
        analytics.MeasurementSnapshotReceived -= OnMeasurementSnapshotReceived;
        analytics.NotificationReceived -= OnNotificationReceived;
        foreach (var category in Categories)
        {
            category.PropertyChanged -= OnCategoryPropertyChanged;
            category.Deactivate();
        }
    }

    private static CategoryType CategoryOf(AnalyticNotification notification) => notification.Category switch
    {
        AnalyticNotificationCategoryType.Device => CategoryType.Device,
        AnalyticNotificationCategoryType.InternetConnection => CategoryType.Internet,
        _ => CategoryType.WiFi
    };

    private void OnMeasurementSnapshotReceived(object? sender, MeasurementSnapshotReceivedArgs e)
    {
        RequestLoad();
        Add(Measurements, e.Measurement, m => m.Timestamp);
        foreach (var category in Categories)
        {
            category.AppendMeasurement(e.Measurement);
        }
    }

    private void OnNotificationReceived(object? sender, NotificationReceivedArgs e)
    {
        RequestLoad();
        Add(Notifications, e.Notification, n => n.Timestamp);
        foreach (var category in Categories)
        {
            category.RebuildChart();
        }
    }

    /// <summary>Adds in time order and drops what has left the retention period.</summary>
    private void Add<T>(List<T> list, T item, Func<T, DateTime> timestamp)
    {
        var index = list.FindLastIndex(x => timestamp(x) <= timestamp(item)) + 1;
        list.Insert(index, item);
        var oldest = DateTime.UtcNow - Settings.RetentionPeriod;
        list.RemoveAll(x => timestamp(x) < oldest);
    }

    /// <summary>
    /// Loads the measurements and notifications of the retention period once the analytics process
    /// has been reached (it has when it sends something); what arrived meanwhile is kept.
    /// </summary>
    private async void RequestLoad()
    {
        if (loadRequested)
        {
            return;
        }

        loadRequested = true;
        var to = DateTime.UtcNow;
        var from = to - Settings.RetentionPeriod;
        try
        {
            using var cts = new CancellationTokenSource(LoadTimeout);
            var measurements = await analytics.Request(p => p.LoadMeasurements(from, to), cts.Token);
            var notifications = await analytics.Request(p => p.LoadNotifications(from, to), cts.Token);

            Logger.LogInformation("{name} loads {measurements} measurement(s) and {notifications} notification(s).", Name, measurements.Length, notifications.Length);
            foreach (var m in measurements.Where(m => Measurements.All(x => x.Timestamp != m.Timestamp)))
            {
                Add(Measurements, m, x => x.Timestamp);
            }
            foreach (var n in notifications.Where(n => Notifications.All(x => x.Uuid != n.Uuid)))
            {
                Add(Notifications, n, x => x.Timestamp);
            }

            foreach (var category in Categories)
            {
                category.RebuildChart();
            }

            if (pendingNotificationUuid is { } uuid && Notifications.Any(n => n.Uuid == uuid))
            {
                NavigateToNotification(uuid);
            }
        }
        catch (Exception ex)
        {
            // Tried again with the next measurement that arrives.
            loadRequested = false;
            Logger.LogError(ex, "{name} failed to load the past measurements and notifications - retries later.", Name);
        }
    }

    private void OnCategoryPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CategoryModel.Visible))
        {
            UpdateVisibleCategories();
        }
    }

    private void UpdateVisibleCategories()
    {
        var current = Current;
        VisibleCategories.Assign(Categories.Where(c => c.Visible));
        if (current is not null && !VisibleCategories.Contains(current))
        {
            Current = null;
        }
    }
}
