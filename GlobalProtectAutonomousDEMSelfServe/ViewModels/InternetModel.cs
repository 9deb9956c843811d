/*
 * Turns analytic measurement snapshots into the internet category's status, headline, detail text,
 * recommendations, tooltip row and a connection timeline chart. Only the internet connection state
 * sets the status. WiFi quality and WiFi state only change the wording. The chart draws each run
 * of measurements that share a connection state as a filled band, coloured by state. Each band
 * starts at the last point of the previous run in the same segment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using GlobalProtectAutonomousDEMSelfServe.Views;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using BelneVan.Adem.Agents.SelfServe.Models;
using MoreLinq;
using GlobalProtectAutonomousDEMSelfServe.Core;

namespace GlobalProtectAutonomousDEMSelfServe.ViewModels;

public sealed class InternetModel : CategoryModel
{
    private const double DateTimeTiny = 1e-7;

    /// <summary>
    /// Read from the running app's chart colour on every access. Falls back to transparent when
    /// there is no app instance, so series built then draw invisibly.
    /// </summary>
    private static OxyColor ColorConnected => App.Instance?.ColorConnectedChart.ToOxyColor() ?? OxyColors.Transparent;
    private static OxyColor ColorDisconnected => App.Instance?.ColorDisconnectedChart.ToOxyColor() ?? OxyColors.Transparent;

    protected override string Name => "internet-model";
    public override Uri TroubleShootingUri => new("https://docs.vendor.example/autonomous-dem/self-serve-application-experience-troubleshooting/user-notifications/internet-notifications");

    public InternetModel(ILogger<InternetModel> logger, SelfServePageModel selfServe)
        : base(logger, CategoryType.Internet, selfServe)
    {
        // Both legend entries are shown, matching the two band colours the chart uses.
        LegendConnectedVisible = true;
        LegendDisconnectedVisible = true;
    }

    /// <summary>
    /// Connected maps to Connected. Every other connection state, including any unexpected one,
    /// maps to Disconnected.
    /// </summary>
    private static StatusType DetermineStatus(AnalyticMeasurementSnapshot measurement) =>
        (measurement.InternetConnectionState == ConnectionStateType.Connected)
        ? StatusType.Connected
        : StatusType.Disconnected;

    protected override void EvaluateLatestMeasurement(AnalyticMeasurementSnapshot measurement, EvaluationModel evaluation)
    {
        evaluation.Status = DetermineStatus(measurement);
        evaluation.Title = "Internet";

        switch (evaluation.Status)
        {
            case StatusType.Connected:
                evaluation.Heading = "Connected";
                // Poor or Fair WiFi quality produces a warning sentence. Any other level is
                // reported neutrally, with the enum name inserted into the text.
                evaluation.Detail = ((measurement.WifiQualityMeasurement.Level == QualityLevelType.Poor) || (measurement.WifiQualityMeasurement.Level == QualityLevelType.Fair))
                    ? $"Although you are connected to the internet, your WiFi quality is {measurement.WifiQualityMeasurement.Level}. This may impact application performance."
                    : $"You are connected to the internet, and your WiFi quality is {measurement.WifiQualityMeasurement.Level}.";

                // Internet is up but WiFi is not connected, so the link is treated as wired and
                // the quality sentence built above is overwritten.
                if (measurement.WifiConnectionState != ConnectionStateType.Connected)
                {
                    evaluation.Detail = "You have a wired internet connection.";
                }
                // A connected result carries no recommendations, so any left from an earlier
                // evaluation are removed.
                evaluation.Recommendations.Clear();
                break;

            case StatusType.Disconnected:
                evaluation.Heading = "Disconnected";
                evaluation.Detail = $"You're not connected to the internet, and won't be able to access internet applications.";

                // Appends two tips chosen by WiFi state: a WiFi or router check, then contacting
                // the provider.
                evaluation.Recommendations.AddRange(Recommendation.GetDisconnectedInternet(measurement.WifiConnectionState));
                break;

            default:
                evaluation.Heading = "";
                evaluation.Recommendations.Clear();
                break;
        }
    }

    protected override void EvaluateHistoricalMeasurement(AnalyticMeasurementSnapshot measurement, EvaluationModel evaluation)
    {
        evaluation.Status = DetermineStatus(measurement);
        evaluation.Title = "Internet";
        // The long timestamp goes to the Timestamp property. The short one is embedded in the
        // past-tense sentences below.
        evaluation.Timestamp = FormatLongTimestamp(measurement.Timestamp);

        var timestamp = FormatShortTimestamp(measurement.Timestamp);

        switch (evaluation.Status)
        {
            case StatusType.Connected:
                evaluation.Heading = "Connected";
                // Same rules as the latest evaluation, in past tense: Poor or Fair warns, and no
                // WiFi connection means wired.
                evaluation.Detail = ((measurement.WifiQualityMeasurement.Level == QualityLevelType.Poor) || (measurement.WifiQualityMeasurement.Level == QualityLevelType.Fair))
                    ? $"Although you were connected to the internet at {timestamp}, your WiFi quality was {measurement.WifiQualityMeasurement.Level}. This may have impacted application performance."
                    : $"You were connected to the internet at {timestamp}, and your WiFi quality was {measurement.WifiQualityMeasurement.Level}.";

                if (measurement.WifiConnectionState != ConnectionStateType.Connected)
                {
                    evaluation.Detail = $"You had a wired internet connection at {timestamp}.";
                }
                evaluation.Recommendations.Clear();
                break;

            case StatusType.Disconnected:
                evaluation.Heading = "Disconnected";
                evaluation.Detail = $"You weren't connected to the internet at {timestamp}, and weren't able to access internet applications.";

                evaluation.Recommendations.AddRange(Recommendation.GetDisconnectedInternet(measurement.WifiConnectionState));
                break;

            default:
                evaluation.Heading = "";
                evaluation.Recommendations.Clear();
                break;
        }
    }

    protected override (DateTimeAxis dateTimeAxis, Axis verticalAxis) DoSetupChart(PlotModel plot)
    {
        plot.PlotAreaBorderColor = OxyColors.Transparent;
        // Vertical padding of 70 above and below leaves room around the thin status band.
        plot.Padding = new OxyThickness(0, 70, 0, 70);

        var now = DateTime.Now;

        // The x range ends now and reaches back by the configured chart duration, labelled in the
        // current culture's short time pattern. For example, a one-hour duration at 14:00 gives an
        // axis from 13:00 to 14:00.
        var xAxis = new DateTimeAxis
        {
            Position = AxisPosition.Bottom,
            Minimum = DateTimeAxis.ToDouble(now - SelfServe.Settings.ChartDuration),
            Maximum = DateTimeAxis.ToDouble(now),
            StringFormat = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern,
        };
        plot.Axes.Add(xAxis);

        // Hidden y axis fixed at 0 to 25, so bands drawn at height 20 fill four fifths of the
        // plot. The absolute limits of ±50 bound any zoom or pan.
        var yAxis = new LinearAxis
        {
            Position = AxisPosition.Left,
            Minimum = 0,
            Maximum = 25,
            AbsoluteMinimum = -50,
            AbsoluteMaximum = 50,
            IsAxisVisible = false,
        };
        plot.Axes.Add(yAxis);

        return (xAxis, yAxis);
    }

    protected override IEnumerable<(AnalyticNotification notification, double value)> GetCurrentNotificationValues()
    {
        // An empty sequence: this category supplies no notification values.
        return [];
    }

    protected override void DoRefreshChartData(OxyPlot.PlotModel plot)
    {
        var notifications = SelfServe.Notifications;

        // Segments are drawn independently. series1Head is reset for each segment, so no band
        // bridges the gap between two segments.
        foreach (var measurementSegment in SelfServe.MeasurementSegments)
        {
            var segmentArray = measurementSegment.ToArray();
            DataPoint[] series1Head = [];

            // Splits the segment into runs of equal connection state. For example, states C, C, D,
            // C give three runs and therefore three series.
            var groups = segmentArray.GroupAdjacent((measurement) => measurement.InternetConnectionState == ConnectionStateType.Connected);
            foreach (var group in groups)
            {
                var series = group.Key ? CreateConnectedSeries() : CreateDisconnectedSeries();
                // Timestamps are converted to local time to match the axis built from
                // DateTime.Now. Every point sits at height 20.
                var points = group.Select(measurement => new DataPoint(DateTimeAxis.ToDouble(measurement.Timestamp.ToLocalTime()), 20)).ToArray();

                // Prepending the previous run's last point makes this band start where the
                // previous one ended. For example, runs at t1, t2 | t3 make the second band span
                // t2 to t3.
                var pointsAll = series1Head.Concat(points).ToArray();
                var pointsAllFirst = pointsAll.First();
                var pointsAllLast = pointsAll.Last();

                // Zero-height points just before the first point and just after the last close the
                // area down to the baseline.
                var pointsZeroed = pointsAll.Prepend(new DataPoint(pointsAllFirst.X - DateTimeTiny, 0)).Append(new DataPoint(pointsAllLast.X + DateTimeTiny, 0));
                series.Points.AddRange(pointsZeroed);
                // Points2 is the area's lower boundary. Keeping it at zero fills each band from 0
                // up to 20.
                series.Points2.AddRange(pointsZeroed.Select(point => new DataPoint(point.X, 0)));

                plot.Series.Add(series);

                // Keeps this run's last point so the next run in the segment starts from it.
                if (points.Length > 0) {
                    series1Head = [points.Last()];
                }
            }
        }
    }

    protected override void DoBuildTooltip(AnalyticMeasurementSnapshot measurement, EvaluationModel evaluation, TooltipModel tooltip)
    {
        // The tooltip shows one row: the raw connection state name, tagged with the evaluated
        // status.
        tooltip.RowFirst.Valid = true;
        tooltip.RowFirst.Name = "Internet Status:";
        tooltip.RowFirst.Value = measurement.InternetConnectionState.ToString();
        tooltip.RowFirst.Status = evaluation.Status;
    }

    /// <summary>
    /// Fill and outline share one colour. The two factories differ only in which state colour they
    /// use.
    /// </summary>
    private static AreaSeries CreateConnectedSeries()
    {
        return new AreaSeries
        {
            Color = ColorConnected,
            Color2 = ColorConnected,
            MarkerType = MarkerType.None,
            IsVisible = true,
            StrokeThickness = 1,
        };
    }

    private static AreaSeries CreateDisconnectedSeries()
    {
        return new AreaSeries
        {
            Color = ColorDisconnected,
            Color2 = ColorDisconnected,
            MarkerType = MarkerType.None,
            IsVisible = true,
            StrokeThickness = 1,
        };
    }
}
