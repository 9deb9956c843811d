/*
 * Turns device CPU and memory snapshots into status text, recommendations, chart series and
 * tooltip rows for the device category. The CPU and memory legend flags drive most of it: they
 * decide which series are drawn, which notification markers appear, which tooltip rows are filled
 * and how a normal current reading is titled. The constructor subscribes to the model's own
 * property changes so that toggling a legend rebuilds the chart and at least one of the two
 * legends stays checked. Navigating to a notification sets the legends to match that
 * notification's type. DetermineStatus is shared by the current and historical evaluations, so
 * both classify a snapshot the same way.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using BelneVan.Adem.Agents.SelfServe.Models;
using GlobalProtectAutonomousDEMSelfServe.Core;
using GlobalProtectAutonomousDEMSelfServe.Views;
using static System.Math;
using static BelneVan.Adem.Agents.SelfServe.Models.AnalyticNotificationType;
using static BelneVan.Adem.Agents.SelfServe.Models.UsageLevelType;

namespace GlobalProtectAutonomousDEMSelfServe.ViewModels
{
    public sealed class DeviceModel : CategoryModel
    {
        /// <summary>
        /// Resolved on every read, so series created after a theme change pick up the new color. If
        /// App.Instance is null, the color falls back to transparent.
        /// </summary>
        private static OxyColor ColorCpuUsage => App.Instance?.ColorPrimaryChart.ToOxyColor() ?? OxyColors.Transparent;

        private static OxyColor ColorMemoryUsage => App.Instance?.ColorSecondaryChart.ToOxyColor() ?? OxyColors.Transparent;

        /// <summary>
        /// Identifier string passed up through the CategoryModel override.
        /// </summary>
        protected override string Name => @"device-model";

        public override Uri TroubleShootingUri => new Uri(@"https://docs.vendor.example/autonomous-dem/self-serve-application-experience-troubleshooting/user-notifications/device-notifications");

        public DeviceModel(ILogger<DeviceModel> logger, SelfServePageModel selfServe) : base(logger, CategoryType.Device, selfServe)
        {
            // All three legend entries are shown from construction. Whether CPU and memory are
            // checked is handled separately through LegendCpuChecked and LegendMemoryChecked.
            LegendCpuVisible = true;
            LegendMemoryVisible = true;
            LegendNotificationsSentVisible = true;

            // The model listens to its own notifications, so any code that sets a legend flag,
            // including NavigateTo, goes through this handler.
            PropertyChanged += DeviceModel_PropertyChanged;
        }

        /// <summary>
        /// Keeps at least one of CPU and memory checked and rebuilds the chart whenever a legend
        /// flag changes.
        /// </summary>
        private void DeviceModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(LegendCpuChecked):
                    {
                        // Unchecking CPU while memory is already unchecked re-checks memory
                        // instead of rebuilding. If that change is reported, it arrives in the
                        // memory case below with memory now true, and that case does the rebuild,
                        // so the chart is rebuilt once.
                        if (!LegendCpuChecked && !LegendMemoryChecked)
                        {
                            LegendMemoryChecked = true; // at least one selected
                        }
                        else
                        {
                            RebuildChart();
                        }

                        break;
                    }
                case nameof(LegendMemoryChecked):
                    {
                        // The mirror of the CPU case. Clearing memory while CPU is clear forces
                        // CPU back on, and the rebuild happens when that change is handled.
                        if (!LegendMemoryChecked && !LegendCpuChecked)
                        {
                            LegendCpuChecked = true; // at least one selected
                        }
                        else
                        {
                            RebuildChart();
                        }

                        break;
                    }
            }
        }

        /// <summary>
        /// The checks are ordered by precedence. Both levels High gives the combined status. For
        /// example, CPU High and memory not High gives HighCpu. Any level other than High counts as
        /// normal.
        /// </summary>
        private static StatusType DetermineStatus(AnalyticMeasurementSnapshot measurement)
        {
            if (measurement.CpuUsageMeasurement.Level == High &&
                measurement.MemoryUsageMeasurement.Level == High)
                return StatusType.HighCpuAndMemory;
            if (measurement.CpuUsageMeasurement.Level == High)
                return StatusType.HighCpu;
            if (measurement.MemoryUsageMeasurement.Level == High)
                return StatusType.HighMemory;

            return StatusType.NormalCpuAndMemory;
        }

        /// <summary>
        /// Fills the evaluation for the newest snapshot, with the text in the present tense. High
        /// statuses add their recommendation lists. The normal status also reads the legend flags.
        /// </summary>
        protected override void EvaluateLatestMeasurement(AnalyticMeasurementSnapshot measurement, EvaluationModel evaluation)
        {
            evaluation.Status = DetermineStatus(measurement);

            switch (evaluation.Status)
            {
                case StatusType.HighCpuAndMemory:
                    {
                        evaluation.Heading = @"High";
                        evaluation.Title = @"CPU and Memory Usage";
                        evaluation.Detail = $@"Your device has used {measurement.MemoryUsageMeasurement.Usage}% of available memory and is working hard at {measurement.CpuUsageMeasurement.Usage}% capacity. This might impact application performance.";

                        evaluation.Recommendations.AddRange(Recommendation.HighMemory);

                        break;
                    }
                case StatusType.HighCpu:
                    {
                        evaluation.Heading = @"High";
                        evaluation.Title = @"CPU Usage";
                        evaluation.Detail = $@"Your device is working hard at {measurement.CpuUsageMeasurement.Usage}% capacity which might impact application performance.";

                        evaluation.Recommendations.AddRange(Recommendation.HighCpu);

                        break;
                    }
                case StatusType.HighMemory:
                    {
                        evaluation.Heading = @"High";
                        evaluation.Title = @"Memory Usage";
                        evaluation.Detail = $@"Your device has used {measurement.MemoryUsageMeasurement.Usage}% of available memory. This might impact application performance.";

                        evaluation.Recommendations.AddRange(Recommendation.HighMemory);

                        break;
                    }
                case StatusType.NormalCpuAndMemory:
                    {
                        evaluation.Heading = @"Normal";

                        // For a normal reading, the title and text cover only the checked metrics.
                        // For example, with only memory checked, the title is "Memory Usage" and
                        // only the memory percentage is quoted.
                        if (LegendCpuChecked)
                        {
                            if (LegendMemoryChecked)
                            {
                                evaluation.Title = @"CPU and Memory Usage";
                                evaluation.Detail = $@"Your device is working at {measurement.CpuUsageMeasurement.Usage}% capacity and has used {measurement.MemoryUsageMeasurement.Usage}% of available memory.";
                            }
                            else
                            {
                                evaluation.Title = @"CPU Usage";
                                evaluation.Detail = $@"Your device is working at {measurement.CpuUsageMeasurement.Usage}% capacity.";
                            }
                        }
                        else
                        {
                            if (LegendMemoryChecked)
                            {
                                evaluation.Title = @"Memory Usage";
                                evaluation.Detail = $@"Your device has used {measurement.MemoryUsageMeasurement.Usage}% of available memory.";
                            }
                            else
                            {
                                // Both legends are unchecked only briefly, because the property
                                // handler restores one. In that case the combined text is used.
                                evaluation.Title = @"CPU and Memory Usage";
                                evaluation.Detail = $@"Your device is working at {measurement.CpuUsageMeasurement.Usage}% capacity and has used {measurement.MemoryUsageMeasurement.Usage}% of available memory.";
                            }
                        }

                        break;
                    }
                default:
                    {
                        evaluation.Heading = @"";
                        evaluation.Title = @"CPU and Memory Usage";
                        evaluation.Detail = @"";

                        break;
                    }
            }
        }

        /// <summary>
        /// Fills an evaluation for a past snapshot. It stores a long timestamp for display and puts
        /// a short one into the text, written in the past tense. Unlike the latest evaluation, a
        /// normal reading always uses the combined CPU and memory text, whatever the legend state.
        /// </summary>
        protected override void EvaluateHistoricalMeasurement(AnalyticMeasurementSnapshot measurement, EvaluationModel evaluation)
        {
            evaluation.Status = DetermineStatus(measurement);

            evaluation.Timestamp = FormatLongTimestamp(measurement.Timestamp);

            string time = FormatShortTimestamp(measurement.Timestamp);

            switch (evaluation.Status)
            {
                case StatusType.HighCpuAndMemory:
                    {
                        evaluation.Heading = @"High";
                        evaluation.Title = @"CPU and Memory Usage";
                        evaluation.Detail = $@"Your device was using {measurement.MemoryUsageMeasurement.Usage}% of available memory and is working hard at {measurement.CpuUsageMeasurement.Usage}% capacity at {time}. This might have impacted application performance.";

                        evaluation.Recommendations.AddRange(Recommendation.HighMemory);

                        break;
                    }
                case StatusType.HighCpu:
                    {
                        evaluation.Heading = @"High";
                        evaluation.Title = @"CPU Usage";
                        evaluation.Detail = $@"Your device was working hard at {measurement.CpuUsageMeasurement.Usage}% capacity at {time} which might have impacted application performance.";

                        evaluation.Recommendations.AddRange(Recommendation.HighCpu);

                        break;
                    }
                case StatusType.HighMemory:
                    {
                        evaluation.Heading = @"High";
                        evaluation.Title = @"Memory Usage";
                        evaluation.Detail = $@"Your device was using {measurement.MemoryUsageMeasurement.Usage}% of available memory at {time}. This might have impacted application performance.";

                        evaluation.Recommendations.AddRange(Recommendation.HighMemory);

                        break;
                    }
                case StatusType.NormalCpuAndMemory:
                    {
                        evaluation.Heading = @"Normal";
                        evaluation.Title = @"CPU and Memory Usage";
                        evaluation.Detail = $@"Your device was working at {measurement.CpuUsageMeasurement.Usage}% capacity and had used {measurement.MemoryUsageMeasurement.Usage}% of available memory at {time}.";

                        break;
                    }
                default:
                    {
                        evaluation.Heading = @"";
                        evaluation.Title = @"CPU and Memory Usage";
                        evaluation.Detail = @"";

                        break;
                    }
            }
        }

        /// <summary>
        /// Memory-only notifications, paired with the memory usage as the marker's y value. When
        /// the memory legend is unchecked this yields nothing, so the markers hide with the series.
        /// </summary>
        private IEnumerable<(AnalyticNotification notification, double value)> GetMemoryNotificationValues()
        {
            return LegendMemoryChecked
                ? from n in SelfServe.Notifications
                  where n.Type == MemoryUsage
                  select (n, (double)n.Measurement.MemoryUsageMeasurement.Usage)
                : Array.Empty<(AnalyticNotification, double)>();
        }

        /// <summary>
        /// CPU-only notifications, paired with the CPU usage. This is empty while the CPU legend is
        /// unchecked.
        /// </summary>
        private IEnumerable<(AnalyticNotification notification, double value)> GetCpuNotificationValues()
        {
            return LegendCpuChecked
                ? from n in SelfServe.Notifications
                  where n.Type == CpuUsage
                  select (n, (double)n.Measurement.CpuUsageMeasurement.Usage)
                : Array.Empty<(AnalyticNotification, double)>();
        }

        /// <summary>
        /// Combined notifications are shown while either legend is checked. Their y value is the
        /// higher of the two usages, so the marker sits on the upper curve. For example, CPU 85 and
        /// memory 92 places it at 92.
        /// </summary>
        private IEnumerable<(AnalyticNotification notification, double value)> GetCpuMemoryNotificationValues()
        {
            return (LegendCpuChecked || LegendMemoryChecked)
                ? from n in SelfServe.Notifications
                  where n.Type == CpuMemoryUsage
                  select (n, Max((double)n.Measurement.CpuUsageMeasurement.Usage, (double)n.Measurement.MemoryUsageMeasurement.Usage))
                : Array.Empty<(AnalyticNotification, double)>();
        }

        /// <summary>
        /// Merges the three sources into one sequence ordered by notification time. The query is
        /// lazy, so the legend flags and SelfServe.Notifications are read each time the result is
        /// enumerated, not when this method is called.
        /// </summary>
        protected override IEnumerable<(AnalyticNotification notification, double value)> GetCurrentNotificationValues()
        {
            return GetMemoryNotificationValues().
                Concat(GetCpuNotificationValues()).
                Concat(GetCpuMemoryNotificationValues()).
                OrderBy(pair => pair.notification.Timestamp);
        }

        /// <summary>
        /// Builds the two chart axes and returns them for the base class.
        /// </summary>
        protected override (DateTimeAxis dateTimeAxis, Axis verticalAxis) DoSetupChart(PlotModel plot)
        {
            plot.PlotAreaBorderColor = OxyColors.Transparent;

            // The x window is fixed at setup time to the span from ChartDuration ago up to now, in
            // local time. It does not move until the chart is set up again.
            var dtNow = DateTime.Now;

            var xAxis = new DateTimeAxis
            {
                Position = AxisPosition.Bottom,
                Minimum = DateTimeAxis.ToDouble(dtNow - SelfServe.Settings.ChartDuration),
                Maximum = DateTimeAxis.ToDouble(dtNow),
                StringFormat = CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern
            };

            plot.Axes.Add(xAxis);

            // Usage is drawn from 0 to 100 percent. The absolute limits allow 10 points of slack
            // on each side when panning or zooming.
            var yAxis = new LinearAxis
            {
                Position = AxisPosition.Left,
                Minimum = 0,
                Maximum = 100,
                AbsoluteMinimum = -10,
                AbsoluteMaximum = +110,
                LabelFormatter = (usage) => $"{usage}%",
            };

            plot.Axes.Add(yAxis);

            return (xAxis, yAxis);
        }

        /// <summary>
        /// Adds usage areas and threshold lines for each measurement segment, then a single series
        /// of notification markers.
        /// </summary>
        protected override void DoRefreshChartData(PlotModel plot)
        {
            // Each segment gets its own series, so there is no line or fill across the gap between
            // two segments.
            foreach (var segment in SelfServe.MeasurementSegments)
            {
                // Materialized once because the same snapshots are projected for up to four
                // series.
                var measurements = segment.ToArray();

                // Memory series are added before the CPU series. Later series are drawn over
                // earlier ones, so where they overlap the CPU area is on top.
                if (LegendMemoryChecked)
                {
                    var points = measurements.
                        Select(measurement => new DataPoint(DateTimeAxis.ToDouble(measurement.Timestamp.ToLocalTime()), measurement.MemoryUsageMeasurement.Usage)).
                        ToArray();

                    var areaMemoryUsage = CreateMemoryUsageSeries();

                    areaMemoryUsage.Points.AddRange(points);
                    // Points2 gives the lower edge of the area at zero for every x, so the fill
                    // reaches the bottom of the axis.
                    areaMemoryUsage.Points2.AddRange(points.Select(point => new DataPoint(point.X, 0)));

                    plot.Series.Add(areaMemoryUsage);

                    var lineMemoryLimit = CreateThresholdSeries();

                    // The threshold is read from each snapshot, so a changing limit shows as a
                    // stepped line rather than a flat one.
                    lineMemoryLimit.Points.AddRange(
                        measurements.Select(m => new DataPoint(DateTimeAxis.ToDouble(m.Timestamp.ToLocalTime()), m.MemoryUsageMeasurement.Threshold)));

                    plot.Series.Add(lineMemoryLimit);
                }

                if (LegendCpuChecked)
                {
                    var points = measurements.
                        Select(measurement => new DataPoint(DateTimeAxis.ToDouble(measurement.Timestamp.ToLocalTime()), measurement.CpuUsageMeasurement.Usage)).
                        ToArray();

                    var areaCpuUsage = CreateCpuUsageSeries();

                    areaCpuUsage.Points.AddRange(points);
                    areaCpuUsage.Points2.AddRange(points.Select(point => new DataPoint(point.X, 0)));

                    plot.Series.Add(areaCpuUsage);

                    var lineCpuLimit = CreateThresholdSeries();

                    lineCpuLimit.Points.AddRange(
                        measurements.Select(m => new DataPoint(DateTimeAxis.ToDouble(m.Timestamp.ToLocalTime()), m.CpuUsageMeasurement.Threshold)));

                    plot.Series.Add(lineCpuLimit);
                }
            }

            // Enumerated once here, because the query is lazy and reads the current legend state.
            var notifications = GetCurrentNotificationValues().ToArray();

            // The marker series is only added when at least one marker exists, so no empty series
            // is left in the plot.
            if (notifications.Length > 0)
            {
                var notificationsValues = CreateNotificationSeries();

                notificationsValues.Points.AddRange(
                    notifications.Select(value => new DataPoint(DateTimeAxis.ToDouble(value.notification.Timestamp.ToLocalTime()), value.value)));

                plot.Series.Add(notificationsValues);
            }
        }

        /// <summary>
        /// Fills the tooltip rows only for the checked legends: CPU in the first row and memory in
        /// the second. Each row shows the usage and its limit as percentages.
        /// </summary>
        protected override void DoBuildTooltip(AnalyticMeasurementSnapshot measurement, EvaluationModel evaluation, TooltipModel tooltip)
        {
            if (LegendCpuChecked)
            {
                tooltip.RowFirst.Valid = true;
                tooltip.RowFirst.Name = @"CPU Usage:";
                tooltip.RowFirst.Value = $@"{measurement.CpuUsageMeasurement.Usage}%";
                tooltip.RowFirst.Description = $@"(Limit {measurement.CpuUsageMeasurement.Threshold}%)";
            }

            if (LegendMemoryChecked)
            {
                tooltip.RowSecond.Valid = true;
                tooltip.RowSecond.Name = @"Memory Usage:";
                tooltip.RowSecond.Value = $@"{measurement.MemoryUsageMeasurement.Usage}%";
                tooltip.RowSecond.Description = $@"(Limit {measurement.MemoryUsageMeasurement.Threshold}%)";
            }
        }

        /// <summary>
        /// After the base navigation, the legends are set to match the notification type. Types
        /// other than the three listed leave the legends unchanged.
        /// </summary>
        public override void NavigateTo(AnalyticNotification notification)
        {
            base.NavigateTo(notification);

            switch (notification.Type)
            {
                case CpuUsage:
                    {
                        // The flag being turned on is set first, so at least one legend stays true
                        // between the two assignments and the property handler never has to force
                        // one back on.
                        LegendCpuChecked = true;
                        LegendMemoryChecked = false;

                        break;
                    }
                case MemoryUsage:
                    {
                        LegendCpuChecked = false;
                        LegendMemoryChecked = true;

                        break;
                    }
                case CpuMemoryUsage:
                    {
                        LegendCpuChecked = true;
                        LegendMemoryChecked = true;

                        break;
                    }
            }
        }

        /// <summary>
        /// Creates a memory area series with no markers. Its color is read at creation, so a series
        /// keeps the color that was current when it was built.
        /// </summary>
        private static AreaSeries CreateMemoryUsageSeries()
        {
            return new AreaSeries
            {
                Color = ColorMemoryUsage,
                MarkerType = MarkerType.None,
                StrokeThickness = 1,
                IsVisible = true,
            };
        }

        /// <summary>
        /// Creates the CPU area series, configured the same way as the memory series but with the
        /// primary chart color.
        /// </summary>
        private static AreaSeries CreateCpuUsageSeries()
        {
            return new AreaSeries
            {
                Color = ColorCpuUsage,
                MarkerType = MarkerType.None,
                StrokeThickness = 1,
                IsVisible = true,
            };
        }
    }
}
