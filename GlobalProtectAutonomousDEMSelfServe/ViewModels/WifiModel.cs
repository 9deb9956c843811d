/*
 * Turns WiFi measurement snapshots into a status, user-facing text, a chart and tooltips for the
 * WiFi category of the self-serve page. DetermineStatus grades a snapshot from its connection
 * state and then its quality level, and both Evaluate methods build on that grade: one writes
 * present-tense text for the latest snapshot, the other past-tense text with timestamps for
 * history. For poor quality, FindPreviousGoodWifi searches the shared SelfServe.Measurements for a
 * recent, different network that met its threshold, and the detail text and tooltip both use the
 * result. DoSetupChart creates a time axis and a 0–100 quality axis, and DoRefreshChartData then
 * fills the plot with quality areas, disconnected bands, threshold lines and notification markers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using GlobalProtectAutonomousDEMSelfServe.Core;
using GlobalProtectAutonomousDEMSelfServe.Views;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using MoreLinq;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Axis = OxyPlot.Axes.Axis;
using DateTimeAxis = OxyPlot.Axes.DateTimeAxis;
using System;
using BelneVan.Adem.Agents.SelfServe;
using BelneVan.Adem.Agents.SelfServe.Models;

namespace GlobalProtectAutonomousDEMSelfServe.ViewModels;

public sealed class WifiModel : CategoryModel
{
    /// <summary>
    /// Both colors are read from App.Instance on every access; when there is no app instance they
    /// fall back to transparent instead of throwing, so series still build but draw nothing
    /// visible.
    /// </summary>
    private static OxyColor ColorWifiQuality => App.Instance?.ColorConnectedChart.ToOxyColor() ?? OxyColors.Transparent;

    private static OxyColor ColorDisconnectedWifi => App.Instance?.ColorDisabledChart.ToOxyColor() ?? OxyColors.Transparent;

    protected override string Name => @"wifi-model";

    public override Uri TroubleShootingUri => new("https://docs.vendor.example/autonomous-dem/self-serve-application-experience-troubleshooting/user-notifications/wifi-notifications");

    /// <summary>
    /// All three legend entries are switched on because DoRefreshChartData can draw quality areas,
    /// disconnected bands and notification markers.
    /// </summary>
    public WifiModel(ILogger<WifiModel> logger, SelfServePageModel selfServe) : base(logger, CategoryType.WiFi, selfServe)
    {
        LegendDisconnectedWifiVisible = true;
        LegendNotificationsSentVisible = true;
        LegendWifiQualityVisible = true;
    }

    /// <summary>
    /// Only Disconnected, Off and NotDetected end the grading early. Any other connection state,
    /// Connected included, is graded by quality level, and any level other than Excellent, Good or
    /// Fair becomes Poor. For example, a Connected snapshot with level Fair yields Fair, and one
    /// with an unlisted level yields Poor.
    /// </summary>
    private static StatusType DetermineStatus(AnalyticMeasurementSnapshot measurement)
    {
        switch (measurement.WifiConnectionState)
        {
            case ConnectionStateType.Disconnected:
                return StatusType.Disconnected;
            case ConnectionStateType.Off:
                return StatusType.Disabled;
            case ConnectionStateType.NotDetected:
                return StatusType.NotDetected;
            default:
                return measurement.WifiQualityMeasurement.Level switch
                {
                    QualityLevelType.Excellent => StatusType.Excellent,
                    QualityLevelType.Good => StatusType.Good,
                    QualityLevelType.Fair => StatusType.Fair,
                    _ => StatusType.Poor,
                };
        }
    }

    /// <summary>
    /// Fills the evaluation for the current snapshot. Each status sets a heading, then picks a
    /// detail sentence by whether the internet is reachable, so a working wired or other link
    /// changes the message. The Poor branch may then replace that detail with styled markup naming
    /// two networks.
    /// </summary>
    protected override void EvaluateLatestMeasurement(AnalyticMeasurementSnapshot measurement, EvaluationModel evaluation)
    {
        evaluation.Status = DetermineStatus(measurement);
        evaluation.Title = @"WiFi Connection";

        switch (evaluation.Status)
        {
            case StatusType.Disconnected:
                evaluation.Heading = @"Disconnected";
                // WiFi is down but the internet is reachable, so the user has a wired path and no
                // recommendations are offered.
                if (measurement.InternetConnectionState == ConnectionStateType.Connected)
                {
                    evaluation.Detail = @"You're not connected to WiFi, but you have a wired internet connection.";
                    evaluation.Recommendations.Clear();
                }
                else
                {
                    evaluation.Detail = @"You're not connected to WiFi, and won't be able to access internet applications.";
                    evaluation.Recommendations.AddRange(Recommendation.DisconnectedWifi);
                }
                break;
            case StatusType.Disabled:
                evaluation.Heading = @"Disabled";
                if (measurement.InternetConnectionState == ConnectionStateType.Connected)
                {
                    evaluation.Detail = @"You're not connected to WiFi, but you have a wired internet connection.";
                    evaluation.Recommendations.Clear();
                }
                else
                {
                    evaluation.Detail = @"You're not connected to WiFi, and won't be able to access internet applications.";
                    evaluation.Recommendations.Clear();
                }
                break;
            case StatusType.Excellent:
                evaluation.Heading = @"Excellent";
                evaluation.Detail = measurement.InternetConnectionState == ConnectionStateType.Connected
                    ? @"You are connected to the internet, and your WiFi quality is excellent."
                    : @"Even though your WiFi quality is excellent, you're not connected to the internet. You won't be able to access internet applications.";
                evaluation.Recommendations.Clear();
                break;
            case StatusType.Good:
                evaluation.Heading = @"Good";
                evaluation.Detail = measurement.InternetConnectionState == ConnectionStateType.Connected
                    ? @"You are connected to the internet, and your WiFi quality is good."
                    : @"Even though your WiFi quality is good, you're not connected to the internet. You won't be able to access internet applications.";
                evaluation.Recommendations.Clear();
                break;
            case StatusType.Fair:
                evaluation.Heading = @"Fair";
                evaluation.Detail = measurement.InternetConnectionState == ConnectionStateType.Connected
                    ? @"Although you are connected to the internet, your WiFi quality is fair. This may impact application performance."
                    : @"Even though your WiFi quality is fair, you're not connected to the internet. Internet applications will be unavailable.";
                evaluation.Recommendations.AddRange(Recommendation.FairWifi);
                break;
            case StatusType.Poor:
                evaluation.Heading = @"Poor";
                evaluation.Detail = measurement.InternetConnectionState == ConnectionStateType.Connected
                    ? @"Although you are connected to the internet, your WiFi quality is poor. This may impact application performance."
                    : @"Your WiFi quality is poor, and you're not connected to the internet. Internet applications will be unavailable.";

                // This returns null unless WiFi is connected, quality is below its threshold and
                // the SSID is not blank. A Poor grade whose quality still meets the threshold
                // therefore gets the generic PoorWifi recommendations.
                var previous = FindPreviousGoodWifi(measurement);
                if (previous != null)
                {
                    // The SSIDs are escaped with SecurityElement.Escape because they sit inside
                    // Styled and Bold markup; a network name containing characters such as < or &
                    // would otherwise break that markup. This replaces the detail set a few lines
                    // above.
                    evaluation.Detail = $"<Styled>The WiFi network you are connected to, <Bold>{System.Security.SecurityElement.Escape(measurement.WifiQualityMeasurement.Ssid)}</Bold>, has poorer connection quality than a WiFi network you were previously connected to,  <Bold>{System.Security.SecurityElement.Escape(previous.WifiQualityMeasurement.Ssid)}</Bold>. This might impact application performance.</Styled>";
                    // The recommendations are built around the earlier network's raw SSID, which
                    // points the user back to the network that last met its threshold.
                    evaluation.Recommendations.AddRange(Recommendation.GetPreviousGoodWifi(previous.WifiQualityMeasurement.Ssid));
                }
                else
                {
                    evaluation.Recommendations.AddRange(Recommendation.PoorWifi);
                }
                break;
            // NotDetected is the only other status DetermineStatus produces, so it lands here with
            // a blank heading and detail and no recommendations.
            default:
                evaluation.Heading = string.Empty;
                evaluation.Detail = string.Empty;
                evaluation.Recommendations.Clear();
                break;
        }
    }

    /// <summary>
    /// Mirrors EvaluateLatestMeasurement in past tense for a chart point. The long timestamp goes
    /// in the evaluation's own field, and the short form is placed inside each detail sentence.
    /// </summary>
    protected override void EvaluateHistoricalMeasurement(AnalyticMeasurementSnapshot measurement, EvaluationModel evaluation)
    {
        evaluation.Status = DetermineStatus(measurement);
        evaluation.Title = @"WiFi Connection";
        evaluation.Timestamp = FormatLongTimestamp(measurement.Timestamp);
        var shortTimestamp = FormatShortTimestamp(measurement.Timestamp);

        switch (evaluation.Status)
        {
            case StatusType.Disconnected:
                evaluation.Heading = @"Disconnected";
                if (measurement.InternetConnectionState == ConnectionStateType.Connected)
                {
                    evaluation.Detail = $"You weren't connected to WiFi at {shortTimestamp}, but you had a wired internet connection.";
                    evaluation.Recommendations.Clear();
                }
                else
                {
                    evaluation.Detail = $"You weren't connected to WiFi at {shortTimestamp}, and weren't able to access internet applications.";
                    evaluation.Recommendations.AddRange(Recommendation.DisconnectedWifi);
                }
                break;
            case StatusType.Disabled:
                evaluation.Heading = @"Disabled";
                if (measurement.InternetConnectionState == ConnectionStateType.Connected)
                {
                    evaluation.Detail = $"You weren't connected to WiFi at {shortTimestamp}, but you had a wired internet connection.";
                    evaluation.Recommendations.Clear();
                }
                else
                {
                    evaluation.Detail = $"You weren't connected to WiFi at {shortTimestamp}, and weren't able to access internet applications.";
                    evaluation.Recommendations.Clear();
                }
                break;
            case StatusType.Excellent:
                evaluation.Heading = @"Excellent";
                evaluation.Detail = measurement.InternetConnectionState == ConnectionStateType.Connected
                    ? $"You were connected to the internet at {shortTimestamp}, and your WiFi quality was excellent."
                    : $"Even though your WiFi quality was excellent at {shortTimestamp}, you weren't connected to the internet. You weren't able to access internet applications.";
                evaluation.Recommendations.Clear();
                break;
            case StatusType.Good:
                evaluation.Heading = @"Good";
                evaluation.Detail = measurement.InternetConnectionState == ConnectionStateType.Connected
                    ? $"You were connected to the internet at {shortTimestamp}, and your WiFi quality was good."
                    : $"Even though your WiFi quality was good at {shortTimestamp}, you weren't connected to the internet. You weren't able to access internet applications.";
                evaluation.Recommendations.Clear();
                break;
            case StatusType.Fair:
                evaluation.Heading = @"Fair";
                evaluation.Detail = measurement.InternetConnectionState == ConnectionStateType.Connected
                    ? $"Although you were connected to the internet at {shortTimestamp}, your WiFi quality was fair. This may have impacted application performance."
                    : $"Even though your WiFi quality was fair at {shortTimestamp}, you weren't connected to the internet. Internet applications were unavailable.";
                evaluation.Recommendations.AddRange(Recommendation.FairWifi);
                break;
            case StatusType.Poor:
                evaluation.Heading = @"Poor";
                evaluation.Detail = measurement.InternetConnectionState == ConnectionStateType.Connected
                    ? $"Although you were connected to the internet at {shortTimestamp}, your WiFi quality was poor. This may have impacted application performance."
                    : $"Your WiFi quality was poor at {shortTimestamp}, and you weren't connected to the internet. Internet applications were unavailable.";

                // The search window is measured back from this historical snapshot's own
                // timestamp, not from the current time, so older points find networks that were
                // previous at that moment.
                var previous = FindPreviousGoodWifi(measurement);
                if (previous != null)
                {
                    evaluation.Detail = $"<Styled>The WiFi network you were connected to, <Bold>{System.Security.SecurityElement.Escape(measurement.WifiQualityMeasurement.Ssid)}</Bold>, had poorer connection quality than a WiFi network you were previously connected to,  <Bold>{System.Security.SecurityElement.Escape(previous.WifiQualityMeasurement.Ssid)}</Bold>. This might have impacted application performance.</Styled>";
                    evaluation.Recommendations.AddRange(Recommendation.GetPreviousGoodWifi(previous.WifiQualityMeasurement.Ssid));
                }
                else
                {
                    evaluation.Recommendations.AddRange(Recommendation.PoorWifi);
                }
                break;
            // As in the latest evaluation, NotDetected reaches this branch and gets blank text.
            default:
                evaluation.Heading = string.Empty;
                evaluation.Detail = string.Empty;
                evaluation.Recommendations.Clear();
                break;
        }
    }

    /// <summary>
    /// The X axis spans the configured ChartDuration ending now. For example, a one-hour duration
    /// at 14:00 gives 13:00 to 14:00, labelled with the culture's short time pattern. Both axes are
    /// returned so the caller can work with them.
    /// </summary>
    protected override (DateTimeAxis, Axis) DoSetupChart(PlotModel plot)
    {
        plot.PlotAreaBorderColor = OxyColors.Transparent;

        // Local time is used here because DoRefreshChartData converts every timestamp with
        // ToLocalTime, so axis limits and points share one clock.
        var now = DateTime.Now;
        var axisX = new DateTimeAxis
        {
            Position = AxisPosition.Bottom,
            Minimum = DateTimeAxis.ToDouble(now - SelfServe.Settings.ChartDuration),
            Maximum = DateTimeAxis.ToDouble(now),
            StringFormat = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern,
        };
        plot.Axes.Add(axisX);

        // AbsoluteMinimum and AbsoluteMaximum pin the quality axis to 0–100, so zooming or panning
        // cannot move past that range. Labels get a percent sign appended, so 50 shows as "50%".
        var axisY = new LinearAxis
        {
            Position = AxisPosition.Left,
            Minimum = 0,
            Maximum = 100.0,
            AbsoluteMinimum = 0,
            AbsoluteMaximum = 100.0,
            LabelFormatter = usage => $@"{usage}%",
            Title = @"WiFi Quality",
        };
        plot.Axes.Add(axisY);

        return (axisX, axisY);
    }

    /// <summary>
    /// Only WiFi-category notifications are kept. Each is paired with the quality stored in its
    /// measurement, so its marker sits at the height of the quality curve at that moment.
    /// </summary>
    protected override IEnumerable<(AnalyticNotification notification, double value)> GetCurrentNotificationValues()
    {
        return SelfServe.Notifications.Where(notification => notification.Category == AnalyticNotificationCategoryType.Wifi).Select(n => (n, (double)n.Measurement.WifiQualityMeasurement.Quality));
    }

    /// <summary>
    /// Each measurement segment is drawn with its own series, so points from different segments are
    /// never placed in the same series. Notification markers are added once, after all segments
    /// have been drawn.
    /// </summary>
    protected override void DoRefreshChartData(PlotModel plot)
    {
        foreach (var measurements in SelfServe.MeasurementSegments)
        {
            var measurementArr = measurements.ToArray();
            // GroupAdjacent splits the segment into consecutive runs keyed true for Connected and
            // false otherwise, so Off, NotDetected and Disconnected snapshots share the
            // non-connected runs. Each run is numbered so its successor can be looked up.
            var groups = measurementArr.GroupAdjacent(measurement => measurement.WifiConnectionState == ConnectionStateType.Connected)
                .Select((group, index) => (group, index)).ToArray();
            foreach (var (group, index) in groups)
            {
                var measurementList = group.ToList();
                var connected = group.Key;
                // Every run except the last gets one extra point: a copy of its last measurement
                // stamped with the next run's first timestamp. This stretches each area to where
                // the next one begins, leaving no gap. For example, connected points at 10:00 and
                // 10:05 followed by a disconnected point at 10:10 produce a connected area
                // reaching 10:10.
                if (index != groups.Length - 1)
                {
                    var start = groups[index + 1].group.First().Timestamp;
                    measurementList.Add(measurementList.Last() with {Timestamp =  start});
                }

                if (connected)
                {
                    var series = CreateWifiQualitySeries();
                    var points = measurementList.Select(m => new DataPoint(DateTimeAxis.ToDouble(m.Timestamp.ToLocalTime()), m.WifiQualityMeasurement.Quality)).ToArray();
                    series.Points.AddRange(points);
                    // The second point list sits at zero on the same X values, so the area fills
                    // from the quality line down to the axis.
                    series.Points2.AddRange(points.Select(pt => new DataPoint(pt.X, 0)));
                    plot.Series.Add(series);
                }
                else
                {
                    var series = CreateDisconnectedWifiSeries();
                    // A disconnected run is drawn as a full-height band at 100, with no quality
                    // value, so it marks the time span only.
                    var points = measurementList.Select(m => new DataPoint(DateTimeAxis.ToDouble(m.Timestamp.ToLocalTime()), 100)).ToArray();
                    series.Points.AddRange(points);
                    series.Points2.AddRange(points.Select(pt => new DataPoint(pt.X, 0)));
                    plot.Series.Add(series);
                }
            }
            // The threshold line uses the segment's original measurements, not the padded runs, so
            // it follows each snapshot's own threshold across the whole segment.
            var thresholdSeries = CreateThresholdSeries();
            thresholdSeries.Points.AddRange(measurementArr.Select(m => new DataPoint(DateTimeAxis.ToDouble(m.Timestamp.ToLocalTime()), m.WifiQualityMeasurement.Threshold)));
            plot.Series.Add(thresholdSeries);
        }

        var values = GetCurrentNotificationValues().ToArray();
        // The notification series is only created when at least one WiFi notification exists,
        // which keeps an empty series out of the plot.
        if (values.Length > 0)
        {
            var series = CreateNotificationSeries();
            series.Points.AddRange(values.Select(value => new DataPoint(DateTimeAxis.ToDouble(value.notification.Timestamp.ToLocalTime()), value.value)));
            plot.Series.Add(series);
        }
    }

    /// <summary>
    /// Builds the tooltip according to the connection state. A connected point shows its grade and
    /// SSID, plus a third "Past WiFi" row only when FindPreviousGoodWifi finds one. Off and
    /// NotDetected get their own warning messages, and every other state, Disconnected included,
    /// falls to the default warning row.
    /// </summary>
    protected override void DoBuildTooltip(AnalyticMeasurementSnapshot measurement, EvaluationModel evaluation, TooltipModel tooltip)
    {
        switch (measurement.WifiConnectionState)
        {
            case ConnectionStateType.Connected:
                tooltip.RowFirst.Valid = true;
                tooltip.RowFirst.Name = @"WiFi Quality:";
                // The row shows the enum name of the grade, for example "Good", and the same grade
                // drives the row's status styling.
                tooltip.RowFirst.Value = evaluation.Status.ToString();
                tooltip.RowFirst.Status = evaluation.Status;
                tooltip.RowSecond.Valid = true;
                tooltip.RowSecond.Name = @"WiFi Name:";
                tooltip.RowSecond.Value = measurement.WifiQualityMeasurement.Ssid;
                var previous = FindPreviousGoodWifi(measurement);
                if (previous != null)
                {
                    tooltip.RowThird.Valid = true;
                    tooltip.RowThird.Name = @"Past WiFi:";
                    tooltip.RowThird.Value = previous.WifiQualityMeasurement.Ssid;
                }
                break;
            case ConnectionStateType.Off:
                tooltip.Severity = SeverityType.Warning;
                tooltip.RowFirst.Valid = true;
                tooltip.RowFirst.Name = @"Your WiFi is disabled.";
                tooltip.RowFirst.Value = string.Empty;
                tooltip.RowFirst.Status = StatusType.NotAvailable;
                break;
            case ConnectionStateType.NotDetected:
                tooltip.Severity = SeverityType.Warning;
                tooltip.RowFirst.Valid = true;
                tooltip.RowFirst.Name = @"Unable to detect WiFi.";
                tooltip.RowFirst.Value = string.Empty;
                tooltip.RowFirst.Status = StatusType.NotAvailable;
                break;
            default:
                tooltip.Severity = SeverityType.Warning;
                tooltip.RowFirst.Valid = true;
                tooltip.RowFirst.Name = @"You are not connected to the WiFi.";
                tooltip.RowFirst.Value = string.Empty;
                tooltip.RowFirst.Status = StatusType.NotAvailable;
                break;
        }
    }

    /// <summary>
    /// Returns the most recent earlier snapshot on a different, named network whose quality met its
    /// own threshold. The search only runs for a connected snapshot that is below its threshold and
    /// has a non-blank SSID; otherwise the result is null.
    /// </summary>
    private AnalyticMeasurementSnapshot? FindPreviousGoodWifi(AnalyticMeasurementSnapshot measurement)
    {
        // Only retrieve for bad wifi signals.
        if (measurement.WifiConnectionState != ConnectionStateType.Connected)
        {
            return null;
        }

        var wifi = measurement.WifiQualityMeasurement;
        if (wifi.Quality >= wifi.Threshold)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(wifi.Ssid))
        {
            return null;
        }

        // The window runs from SsidChangeWindow before the snapshot up to, but not including, the
        // snapshot itself. For example, with a 12:00 snapshot and a 30-minute window, measurements
        // from 11:30 up to just before 12:00 qualify. Sorting newest first makes FirstOrDefault
        // return the latest match, or null if none qualifies.
        var limit = measurement.Timestamp - wifi.SsidChangeWindow;
        var candidates = SelfServe.Measurements.Where(m => m.Timestamp >= limit && m.Timestamp < measurement.Timestamp).OrderByDescending(m => m.Timestamp).ToArray();
        return candidates.FirstOrDefault(m => m.WifiQualityMeasurement.Quality >= m.WifiQualityMeasurement.Threshold && m.WifiQualityMeasurement.Ssid != measurement.WifiQualityMeasurement.Ssid && !string.IsNullOrWhiteSpace(m.WifiQualityMeasurement.Ssid));
    }

    /// <summary>
    /// A one-pixel outline traces the quality curve over its fill.
    /// </summary>
    private static AreaSeries CreateWifiQualitySeries()
    {
        return new AreaSeries
        {
            Color = ColorWifiQuality,
            MarkerType = MarkerType.None,
            StrokeThickness = 1,
            IsVisible = true,
        };
    }

    /// <summary>
    /// Zero stroke thickness leaves the disconnected band as a plain fill with no outline at its
    /// 100 edge.
    /// </summary>
    private static AreaSeries CreateDisconnectedWifiSeries()
    {
        return new AreaSeries
        {
            Color = ColorDisconnectedWifi,
            MarkerType = MarkerType.None,
            StrokeThickness = 0,
            IsVisible = true,
        };
    }
}
