/*
 * Base view model for one diagnostic category, shown as an OxyPlot chart with status text,
 * recommendations and a tooltip. Subclasses supply the axes, series data, notification marker
 * positions and the evaluation of single measurements. The base class builds the plot, rebuilds it
 * on demand, and copies the evaluation of the selected or latest measurement into observable
 * properties. Mouse events on the plot are hit-tested against notifications and then measurements
 * to drive selection and the tooltip. A change to SelectedMeasurement feeds back into a rebuild
 * through the model's own PropertyChanged handler.
 */
namespace GlobalProtectAutonomousDEMSelfServe.ViewModels;

public abstract partial class CategoryModel : ObservableObject
{
    /// <summary>
    /// Marker size in screen units, shared by the notification series and by HitTest, which uses
    /// half of it (2.75) as the pointer tolerance in each direction.
    /// </summary>
    public const double NotificationMarkerSize = 5.5;

    /// <summary>
    /// Scratch result that subclass evaluation methods fill in, then copied into the observable
    /// properties or the tooltip; a new instance is made per evaluation, so recommendations never
    /// carry over.
    /// </summary>
    protected sealed record EvaluationModel
    {
        public string Timestamp { get; set; } = string.Empty;
        public StatusType Status { get; set; }
        public string Detail { get; set; } = string.Empty;
        public string Heading { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public List<Recommendation> Recommendations { get; } = new();
    }

    /// <summary>
    /// Outcome of mapping a screen point onto chart content; a notification hit also carries the
    /// measurement it belongs to, so clicking a marker selects that measurement.
    /// </summary>
    private sealed record HitTestResult
    {
        /// <summary>
        /// Returned when there is no plot, no axes, or nothing under the pointer.
        /// </summary>
        public static HitTestResult Nothing = new()
        {
            Object = HitTestObjectType.Nothing,
            Measurement = null,
            Notification = null
        };

        public HitTestObjectType Object { get; init; }
        public AnalyticMeasurementSnapshot? Measurement { get; init; }
        public AnalyticNotification? Notification { get; init; }
    }

    private enum HitTestObjectType
    {
        Unknown,
        Nothing,
        Notification,
        Measurement
    }

    /// <summary>
    /// Backing field for Plot, whose setter moves the mouse handlers between plots.
    /// </summary>
    private PlotModel? plotModel;

    // <members>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Visible))]
    private StatusType lastStatus = StatusType.NotDetected;

    /// <summary>
    /// Status follows whichever measurement is shown, selected or latest, while LastStatus above
    /// changes only with the latest measurement or on activation, so Visible ignores historical
    /// selections.
    /// </summary>
    [ObservableProperty]
    private StatusType status = StatusType.NotDetected;

    [ObservableProperty]
    private string heading = string.Empty;

    [ObservableProperty]
    private string title = string.Empty;

    [ObservableProperty]
    private string timestamp = string.Empty;

    [ObservableProperty]
    private string detail = string.Empty;

    [ObservableProperty]
    private bool isLearnMoreExpanded;

    [ObservableProperty]
    private bool legendMemoryChecked = true;

    [ObservableProperty]
    private bool legendCpuChecked = true;

    /// <summary>
    /// Null means the latest measurement is shown; once a plot exists, every change triggers
    /// RebuildChart through CategoryModel_PropertyChanged.
    /// </summary>
    [ObservableProperty]
    private AnalyticMeasurementSnapshot? selectedMeasurement;

    /// <summary>
    /// Measurement under the pointer; null over empty chart space or after the pointer leaves the
    /// plot.
    /// </summary>
    [ObservableProperty]
    private AnalyticMeasurementSnapshot? toolTipMeasurement;

    /// <summary>
    /// Horizontal screen position of the last pointer move over the plot.
    /// </summary>
    [ObservableProperty]
    private double mouseLeft;
    // </members>

    protected abstract string Name { get; }

    public abstract Uri TroubleShootingUri { get; }

    // <ctor>
    protected CategoryModel(ILogger logger, CategoryType category, SelfServePageModel selfServe)
    {
        Category = category;
        Logger = logger;
        SelfServe = selfServe;
        // Dereferences App.Instance directly, so construction requires an application instance,
        // unlike the color properties below, which fall back to transparent.
        Svgs = App.Instance.Svgs;
        Tooltip = new TooltipModel();
        Recommendations = new ObservableCollection<Recommendation>();

        // Publisher and handler are the same object, so this subscription lasts as long as the
        // model and turns selection changes into chart rebuilds.
        PropertyChanged += CategoryModel_PropertyChanged;
    }
    // </ctor>

    [JetBrains.Annotations.Pure]
    protected abstract IEnumerable<(AnalyticNotification notification, double value)> GetCurrentNotificationValues();

    /// <summary>
    /// Implementations add their axes to the given plot and return the time axis and value axis;
    /// the base class keeps both for hit testing, cursor placement and sliding the time window.
    /// </summary>
    [JetBrains.Annotations.Pure]
    protected abstract (DateTimeAxis dateTimeAxis, Axis verticalAxis) DoSetupChart(PlotModel plot);

    /// <summary>
    /// Called on a plot whose series and annotations are empty, either freshly created or just
    /// cleared, so implementations only add.
    /// </summary>
    [JetBrains.Annotations.Pure]
    protected abstract void DoRefreshChartData(PlotModel plot);

    /// <summary>
    /// Used for the newest measurement; its status also becomes LastStatus.
    /// </summary>
    [JetBrains.Annotations.Pure]
    protected abstract void EvaluateLatestMeasurement(AnalyticMeasurementSnapshot measurement, EvaluationModel evaluation);

    /// <summary>
    /// Used for a selected or hovered measurement; it never affects LastStatus.
    /// </summary>
    [JetBrains.Annotations.Pure]
    protected abstract void EvaluateHistoricalMeasurement(AnalyticMeasurementSnapshot measurement, EvaluationModel evaluation);

    [JetBrains.Annotations.Pure]
    protected abstract void DoBuildTooltip(AnalyticMeasurementSnapshot measurement, EvaluationModel evaluation, TooltipModel tooltip);

    protected ILogger Logger { get; }

    /// <summary>
    /// Reassigned by every CreateChart, so it always belongs to the most recently created plot.
    /// </summary>
    protected DateTimeAxis? DateTimeAxis { get; private set; }

    protected Axis? VerticalAxis { get; private set; }

    public CategoryType Category { get; }

    public SelfServePageModel SelfServe { get; }

    public SvgStore Svgs { get; }

    public TooltipModel Tooltip { get; }

    /// <summary>
    /// The setter detaches handlers from the old plot before attaching them to the new one, so a
    /// replaced plot no longer drives selection or the tooltip.
    /// </summary>
    public PlotModel? Plot
    {
        get => plotModel;

        private set
        {
            if (plotModel is not null)
            {
                plotModel.MouseDown -= OnMouseDown;
                plotModel.MouseMove -= OnMouseMove;
                plotModel.MouseLeave -= OnMouseLeave;

                plotModel = null;
            }

            plotModel = value;

            if (plotModel is not null)
            {
                plotModel.MouseDown += OnMouseDown;
                plotModel.MouseMove += OnMouseMove;
                plotModel.MouseLeave += OnMouseLeave;
            }
        }
    }

    // <display>
    public string CategoryName => Category.ToString();

    // <chart>
    public bool LegendDisconnectedWifiVisible { get; protected set; }

    public bool LegendCpuVisible { get; protected set; }

    public bool LegendMemoryVisible { get; protected set; }

    public bool LegendNotificationsSentVisible { get; protected set; }

    public bool LegendWifiQualityVisible { get; protected set; }

    public bool LegendConnectedVisible { get; protected set; }

    public bool LegendDisconnectedVisible { get; protected set; }

    public ObservableCollection<Recommendation> Recommendations { get; }

    public bool Visible => LastStatus != StatusType.NotDetected;

    /// <summary>
    /// Only SelectedMeasurement triggers a rebuild; the properties the rebuild itself sets, such as
    /// Status and Detail, fall through, so there is no recursion.
    /// </summary>
    private void CategoryModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (Plot is null)
            return;

        if (e.PropertyName == nameof(SelectedMeasurement))
            RebuildChart();
    }

    /// <summary>
    /// Subclass errors are logged and swallowed, so the caller continues even if the model is left
    /// partly updated.
    /// </summary>
    public void Activate()
    {
        try
        {
            DoActivate();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, $"{{name}} caught error while activating model - ignored.", Name);
        }
    }

    public void Deactivate()
    {
        try
        {
            DoDeactivate();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, $"{{name}} caught error while deactivating model - ignored.", Name);
        }
    }

    /// <remarks>Must be called from GUI thread.</remarks>
    public void RenewChart()
    {
        // Unlike RebuildChart, this creates new axes, so any zoom or pan is replaced by what
        // DoSetupChart sets up, and errors are not caught here.
        Plot = CreateChart();
        DoRefreshChartData(Plot);
        DoRefreshDetailsFromSelection(Plot);
        Plot.InvalidatePlot(true);
    }

    /// <summary>
    /// Rebuild chart to current data.
    /// </summary>
    public void RebuildChart()
    {
        if (Plot is null)
            return;

        Logger.LogDebug("{name} rebuilds chart with {countMeasurement} measurements and {countNotification} notifications.", Name, SelfServe.Measurements.Count, SelfServe.Notifications.Count);

        try
        {
            // DoRefreshChartData only adds, so without clearing, series would duplicate on each
            // rebuild; clearing annotations also removes the old cursor line.
            Plot.Series.Clear();
            Plot.Annotations.Clear();

            DoRefreshChartData(Plot);
            DoRefreshDetailsFromSelection(Plot);

            // Slides the visible window to end at now while keeping its width. For example, with
            // 24 hours retention and 10:00 to 12:00 shown at a 13:00 rebuild, the limits become
            // 13:00 yesterday to 13:00 today, and the view becomes 11:00 to 13:00.
            if (DateTimeAxis is not null)
            {
                var now = DateTime.Now;
                DateTimeAxis.AbsoluteMaximum = DateTimeAxis.ToDouble(now);
                DateTimeAxis.AbsoluteMinimum = DateTimeAxis.ToDouble(now - SelfServe.Settings.RetentionPeriod);

                // The width must be read before Maximum is moved, or the new window would
                // collapse.
                var displayTimeRange = DateTimeAxis.Maximum - DateTimeAxis.Minimum;

                DateTimeAxis.Maximum = DateTimeAxis.AbsoluteMaximum;
                DateTimeAxis.Minimum = DateTimeAxis.Maximum - displayTimeRange;
            }

            Plot.InvalidatePlot(true);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, $"{{name}} caught error while rebuilding the chart - ignored.", Name);
        }
    }

    public void AppendMeasurement(AnalyticMeasurementSnapshot e)
    {
        // A selection is kept only while it lies within the retention period measured from UTC
        // now.
        if (SelectedMeasurement is not null)
        {
            var now = DateTime.UtcNow;

            // For example, with a 7-day retention period, a measurement taken 8 days ago expires
            // one day later than its own age allows, so it is deselected, which itself triggers a
            // rebuild.
            if (SelectedMeasurement.Timestamp + SelfServe.Settings.RetentionPeriod < now)
            {
                // Deselect if current selection expired.
                SelectedMeasurement = null;
            }
        }

        RebuildChart();
    }

    public virtual void NavigateTo(AnalyticNotification? notification) { }

    /// <summary>
    /// The selected measurement takes precedence over the latest. With neither a selection nor any
    /// measurement, nothing changes and no cursor is drawn, so the activation placeholder text
    /// stays.
    /// </summary>
    private void DoRefreshDetailsFromSelection(PlotModel plot)
    {
        var selectedMeasurement = SelectedMeasurement;

        if (selectedMeasurement is not null)
        {
            var evaluation = new EvaluationModel();

            EvaluateHistoricalMeasurement(selectedMeasurement, evaluation);

            {
                // Historical view shows its own timestamp but leaves LastStatus, and therefore
                // Visible, untouched.
                Status = evaluation.Status;
                Detail = evaluation.Detail;
                Heading = evaluation.Heading;
                Title = evaluation.Title;

                Timestamp = evaluation.Timestamp;

                Recommendations.Assign(evaluation.Recommendations);
            }

            // With no vertical axis, the cursor spans the 0 to 100 fallback range.
            plot.Annotations.Add(CreateChartCursor(VerticalAxis, selectedMeasurement));

            return;
        }

        // The latest measurement is taken to be the last element of Measurements.
        var lastMeasurement = SelfServe.Measurements.LastOrDefault();

        if (lastMeasurement is not null)
        {
            var evaluation = new EvaluationModel();

            EvaluateLatestMeasurement(lastMeasurement, evaluation);

            {
                LastStatus = evaluation.Status;
                Status = evaluation.Status;
                Detail = evaluation.Detail;
                Heading = evaluation.Heading;
                Title = evaluation.Title;

                // The latest view shows no timestamp, unlike a selection.
                Timestamp = string.Empty;

                Recommendations.Assign(evaluation.Recommendations);
            }

            plot.Annotations.Add(CreateChartCursor(VerticalAxis, lastMeasurement));
        }
    }

    /// <summary>
    /// A null measurement marks the tooltip invalid; when Prepare returns false, the tooltip is
    /// left as it is and nothing is re-evaluated.
    /// </summary>
    private void BuildToolTip(AnalyticMeasurementSnapshot? measurement, TooltipModel toolTip)
    {
        if (measurement is null)
        {
            Tooltip.Valid = false;
            return;
        }

        if (!Tooltip.Prepare(measurement))
            return;

        var evaluation = new EvaluationModel();
        EvaluateHistoricalMeasurement(measurement, evaluation);

        DoBuildTooltip(measurement, evaluation, toolTip);

        toolTip.Valid = true;
    }

    /// <summary>
    /// Left click toggles selection: empty space clears it, clicking the already selected
    /// measurement (matched by timestamp) clears it, and anything else selects it; each change
    /// rebuilds the chart.
    /// </summary>
    private void OnMouseDown(object? sender, OxyMouseDownEventArgs e)
    {
        if (e.Handled)
            return;

        if (e.ChangedButton != OxyMouseButton.Left)
            return;

        // Marking the event handled stops OxyPlot's default controller from also acting on this
        // click.
        e.Handled = true;

        var hitTest = HitTest(e.Position);

        if (hitTest.Measurement is null)
        {
            SelectedMeasurement = null;
            return;
        }

        if (SelectedMeasurement is not null && SelectedMeasurement.Timestamp == hitTest.Measurement.Timestamp)
        {
            SelectedMeasurement = null;
            return;
        }

        SelectedMeasurement = hitTest.Measurement;
    }

    /// <summary>
    /// Every move re-runs the hit test and rebuilds the tooltip for whatever lies under the
    /// pointer.
    /// </summary>
    private void OnMouseMove(object? sender, OxyMouseEventArgs e)
    {
        if (e.Handled)
            return;

        e.Handled = true;

        var hitTest = HitTest(e.Position);

        Logger.LogDebug("{name} detects object {obj} at {position}.", Name, hitTest.Object, e.Position);

        ToolTipMeasurement = hitTest.Measurement;
        BuildToolTip(ToolTipMeasurement, Tooltip);

        MouseLeft = e.Position.X;
    }

    /// <summary>
    /// Only the hovered measurement is cleared; the tooltip's Valid flag is left as it was.
    /// </summary>
    private void OnMouseLeave(object? sender, OxyMouseEventArgs e)
    {
        ToolTipMeasurement = null;
    }

    /// <remarks>Must be called from GUI thread.</remarks>
    public double? FromDateTime(DateTime dateTime)
    {
        if (Plot is null)
            return null;

        if (DateTimeAxis is null)
            return null;

        return DateTimeAxis.Transform(DateTimeAxis.ToDouble(dateTime.ToLocalTime()));
    }

    /// <remarks>Must be called from GUI thread.</remarks>
    private HitTestResult HitTest(ScreenPoint point)
    {
        if (Plot is null)
            return HitTestResult.Nothing;

        if (DateTimeAxis is null || VerticalAxis is null)
            return HitTestResult.Nothing;

        // Screen point to data coordinates, with X in the time axis's local-time units.
        var data = Axis.InverseTransform(point, DateTimeAxis, VerticalAxis);

        // Axis time is local, while measurements are compared in UTC, so the kind is set to Local
        // before conversion.
        var utcTimestamp = DateTime.SpecifyKind(DateTimeAxis.ToDateTime(data.X), DateTimeKind.Local).ToUniversalTime();

        var notifications = GetCurrentNotificationValues().ToArray();

        // Detect notifications.
        if (notifications.Length > 0)
        {
            // A square of plus or minus R screen units around the pointer is mapped to data space;
            // left uses Y+R and right uses Y-R, so left.Y is the lower value on a normal upward
            // axis.
            const double R = NotificationMarkerSize / 2;

            var left = Axis.InverseTransform(
                new ScreenPoint(point.X - R, point.Y + R),
                DateTimeAxis,
                VerticalAxis);

            var right = Axis.InverseTransform(
                new ScreenPoint(point.X + R, point.Y - R),
                DateTimeAxis,
                VerticalAxis);

            // The time width of 2R screen units, applied on each side of a notification. For
            // example, if one screen unit is one minute, a marker counts within plus or minus 5.5
            // minutes.
            var span = DateTimeAxis.ToDateTime(right.X) - DateTimeAxis.ToDateTime(left.X);

            foreach (var pair in notifications)
            {
                var notification = pair.notification;
                var value = pair.value;

                if (value < left.Y || value > right.Y)
                    continue;

                // The first notification passing both checks wins, so the order from
                // GetCurrentNotificationValues decides overlaps; notifications are tested before
                // measurements, so markers take precedence.
                if (!DateTimeRange.CreateValid(notification.Measurement.Timestamp - span, notification.Measurement.Timestamp + span).ContainsInclusively(utcTimestamp))
                    continue;

                return new HitTestResult()
                {
                    Object = HitTestObjectType.Notification,
                    Notification = notification,
                    Measurement = notification.Measurement
                };
            }
        }

        // Detect measurements.
        foreach (var segmentEnumerable in SelfServe.MeasurementSegments)
        {
            // The pointer must fall between a segment's first and last timestamps, so gaps between
            // segments hit nothing. The match snaps forward: with measurements at 10:00 and 10:05,
            // a pointer at 10:02 picks 10:05.
            var segment = segmentEnumerable.ToArray();

            if (segment.Length == 0)
                continue;

            if (DateTimeRange.CreateValid(segment.First().Timestamp, segment.Last().Timestamp).ContainsInclusively(utcTimestamp))
            {
                // ReSharper disable once InvertIf
                if (segment.FirstOrDefault(measurement => measurement.Timestamp >= utcTimestamp) is { } matched)
                {
                    return new HitTestResult()
                    {
                        Object = HitTestObjectType.Measurement,
                        Notification = null,
                        Measurement = matched
                    };
                }
            }
        }

        return HitTestResult.Nothing;
    }

    /// <summary>
    /// Shows placeholder text with a Detected status, so Visible is true until the first rebuild
    /// evaluates real data, and builds a new plot.
    /// </summary>
    private protected virtual void DoActivate()
    {
        Status = LastStatus = StatusType.Detected;
        Recommendations.Clear();
        Heading = "Nothing";
        Title = "to display";
        Detail = "Nothing to display, please check back in sometime while we generate insights";
        Plot = CreateChart();
    }

    /// <summary>
    /// NotDetected hides the category through Visible; a new, empty plot still replaces the old
    /// one.
    /// </summary>
    protected virtual void DoDeactivate()
    {
        Status = LastStatus = StatusType.NotDetected;
        Recommendations.Clear();
        Heading = "Nothing";
        Title = "to display";
        Detail = "ADEM self-serve is disabled.";
        Plot = CreateChart();
    }

    /// <summary>
    /// As a side effect, this sets DateTimeAxis and VerticalAxis, so callers must assign the result
    /// to Plot to keep the axes and the plot matched.
    /// </summary>
    private PlotModel CreateChart()
    {
        var plot = new PlotModel()
        {
            PlotAreaBorderColor = OxyColors.Transparent,
            ClipTitle = false,
            EdgeRenderingMode = EdgeRenderingMode.PreferSharpness
        };

        (DateTimeAxis, VerticalAxis) = DoSetupChart(plot);

        return plot;
    }

    /// <summary>
    /// X is converted to local time to match the time axis; clipping is off so the dotted line
    /// spans the full vertical range.
    /// </summary>
    private static Annotation CreateChartCursor(Axis? verticalAxis, AnalyticMeasurementSnapshot measurement)
    {
        var annotation = new LineAnnotation()
        {
            Type = LineAnnotationType.Vertical,
            X = DateTimeAxis.ToDouble(measurement.Timestamp.ToLocalTime()),
            MaximumY = verticalAxis?.AbsoluteMaximum ?? 100.0,
            MinimumY = verticalAxis?.AbsoluteMinimum ?? 0.0,
            ClipByXAxis = false,
            ClipByYAxis = false,
            Color = ColorChartCursor,
            StrokeThickness = 2,
            LineStyle = LineStyle.Dot
        };

        return annotation;
    }

    /// <summary>
    /// Factory for subclasses' dotted threshold line, colored from application resources.
    /// </summary>
    protected static LineSeries CreateThresholdSeries()
    {
        var series = new LineSeries()
        {
            Color = ColorThreshold,
            MarkerType = MarkerType.None,
            LineStyle = LineStyle.Dot,
            StrokeThickness = 2,
            IsVisible = true
        };

        return series;
    }

    /// <summary>
    /// Markers only, no connecting line, sized to match the hit-test tolerance used for
    /// notifications.
    /// </summary>
    protected static LineSeries CreateNotificationSeries()
    {
        var series = new LineSeries()
        {
            LineStyle = LineStyle.None,
            MarkerType = MarkerType.Circle,
            MarkerFill = ColorNotificationFill,
            MarkerStroke = ColorNotificationBorder,
            MarkerStrokeThickness = 3,
            MarkerSize = NotificationMarkerSize,
            IsVisible = true
        };

        return series;
    }

    /// <summary>
    /// "f" is the culture's long date with short time, and "t" is short time only, both in local
    /// time.
    /// </summary>
    protected static string FormatLongTimestamp(DateTime timestamp) => timestamp.ToLocalTime().ToString("f");

    protected static string FormatShortTimestamp(DateTime timestamp) => timestamp.ToLocalTime().ToString("t");

    /// <summary>
    /// Read on every access, so series created later pick up the current application colors, or
    /// transparent without an application instance.
    /// </summary>
    private static OxyColor ColorThreshold => App.Instance?.ColorThreshold.ToOxyColor() ?? OxyColors.Transparent;

    private static OxyColor ColorNotificationBorder => App.Instance?.ColorNotification.ToOxyColor() ?? OxyColors.Transparent;

    private static OxyColor ColorNotificationFill => App.Instance?.ColorNotificationFill.ToOxyColor() ?? OxyColors.Transparent;

    private static OxyColor ColorChartCursor => App.Instance?.ColorChartTimelineSelection.ToOxyColor() ?? OxyColors.Transparent;
}
