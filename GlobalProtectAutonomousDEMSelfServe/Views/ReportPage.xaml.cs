/*
 * The code-behind for a WinUI page that shows one CategoryModel, received as the navigation
 * parameter, as a report with an OxyPlot chart, legend checkboxes and a hover tooltip. The
 * constructor removes the chart's default input handling and keeps ChartWidth in step with the
 * canvas size. The legend handlers flip flags on the model. Public static helpers turn statuses,
 * severities, booleans, counts and timestamps into visibilities, glyphs, brushes, URIs and text.
 * TooltipLeft places the tooltip beside the pointer and moves it to the pointer's left near the
 * plot's right edge.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using GlobalProtectAutonomousDEMSelfServe.Resources;
using GlobalProtectAutonomousDEMSelfServe.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using OxyPlot;

namespace GlobalProtectAutonomousDEMSelfServe.Views
{
    /// <summary>
    /// ReportPage.
    /// </summary>
    [INotifyPropertyChanged]
    public sealed partial class ReportPage : Page
    {
        /// <summary>
        /// TooltipLeft returns this left offset when the tooltip should not show, which moves it
        /// far to the left of the visible area.
        /// </summary>
        private const double TooltipInvisibleOffset = -1000d;

        /// <summary>
        /// The generated Model property raises change notifications. It stays null when navigation
        /// passes something other than a CategoryModel.
        /// </summary>
        [ObservableProperty]
        private CategoryModel model;

        [ObservableProperty]
        private double chartWidth;

        private ILogger Logger { get; }

        public ReportPage()
        {
            InitializeComponent();
            Logger = App.Instance.Services.GetRequiredService<ILoggerFactory>().CreateLogger<ReportPage>();
            PlotController controller = new PlotController();
            // Removing every default binding turns off OxyPlot's built-in mouse, touch and
            // keyboard actions, such as panning and zooming, on this chart.
            controller.UnbindAll();
            plotView.Controller = controller;
            chartCanvas.SizeChanged += ChartCanvas_SizeChanged;
        }

        private void ChartCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ChartWidth = e.NewSize.Width;
        }

        private void CheckboxCpu_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            if (Model != null)
            {
                // Each press flips the flag once. Without a model the press does nothing.
                Model.LegendCpuChecked = !Model.LegendCpuChecked;
            }
        }

        private void CheckboxMemory_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            if (Model != null)
            {
                Model.LegendMemoryChecked = !Model.LegendMemoryChecked;
            }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // The `as` cast gives null for a missing or different parameter, and the handlers and
            // TooltipLeft check for that.
            Model = e.Parameter as CategoryModel;
        }

        public static Visibility BooleanToVisibility(bool visible)
        {
            return visible ? Visibility.Visible : Visibility.Collapsed;
        }

        public static Visibility NotBooleanToVisibility(bool visible)
        {
            return visible ? Visibility.Collapsed : Visibility.Visible;
        }

        public static Visibility NothingToDisplayVisibility(StatusType status)
        {
            // This returns the opposite of ChartVisibility and LearnMoreVisibility for the same
            // status.
            return status == StatusType.NotAvailable || status == StatusType.Unknown
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        public static Uri ToUri(SvgStore.ResourceKey key)
        {
            return App.Instance.Svgs.ToUri(key);
        }

        public static Visibility LearnMoreVisibility(StatusType status)
        {
            return status == StatusType.NotAvailable || status == StatusType.Unknown
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        public static Visibility RecommendationsVisibility(int count)
        {
            // Only zero hides the recommendations, so a negative count would also show them.
            return count != 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        public static Visibility ChartVisibility(StatusType status)
        {
            return status == StatusType.NotAvailable || status == StatusType.Unknown
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        public static string BooleanToCheckboxGlyph(bool isChecked)
        {
            return isChecked ? "\uE73D" : "\uE739";
        }

        public static string ToTooltipDateTime(DateTime timestamp)
        {
            // ToLocalTime treats an Unspecified kind as UTC and leaves a Local value unchanged.
            // The result uses the current culture, with a 12-hour clock and an AM/PM designator.
            DateTime local = timestamp.ToLocalTime();
            string date = local.ToString("d MMMM yyyy");
            string time = local.ToString("hh:mm:ss tt");
            return date + " at " + time;
        }

        public static Brush TooltipStatusToBrush(StatusType status)
        {
            // Only NotAvailable uses grey. Every other status, including Unknown, takes its brush
            // from CategoryTabView.
            if (status != StatusType.NotAvailable)
            {
                return CategoryTabView.StatusBrush(status);
            }
            return App.Instance.BrushGrey;
        }

        public static Visibility SeverityToVisibility(SeverityType severity)
        {
            return severity == SeverityType.Warning ? Visibility.Visible : Visibility.Collapsed;
        }

        public static string SeverityToGlyph(SeverityType severity)
        {
            return severity == SeverityType.Warning ? "\uE7BA" : string.Empty;
        }

        public static Brush SeverityToBrush(SeverityType severity)
        {
            return severity == SeverityType.Warning ? App.Instance.BrushRed : App.Instance.BrushGrey;
        }

        public double TooltipLeft(double mouseLeft)
        {
            // By default the tooltip starts 16 pixels to the right of the pointer.
            double left = mouseLeft + 16d;
            if (Model == null || Model.Plot == null)
            {
                return TooltipInvisibleOffset;
            }
            if (chartTooltip.Visibility == Visibility.Collapsed)
            {
                return TooltipInvisibleOffset;
            }
            // A width under 50 is taken to mean the tooltip has not been measured yet.
            // UpdateLayout forces a layout pass, and the width is checked a second time before the
            // tooltip is hidden.
            if (chartTooltip.ActualWidth < 50d)
            {
                chartTooltip.UpdateLayout();
            }
            if (chartTooltip.ActualWidth < 50d)
            {
                Logger.LogDebug("Tooltip.ActualWidth={width}, Tooltip.Valid={valid}, Tooltip.Row1.Value={value}",
                    chartTooltip.ActualWidth, Model.Tooltip.Valid, Model.Tooltip.RowFirst.Value);
                return TooltipInvisibleOffset;
            }
            // Example: mouseLeft 500, tooltip width 200, plot right edge 650. The left edge would
            // be 516, and 516 + 200 reaches past 650, so the method returns 500 − 200 − 10 = 290,
            // which puts the tooltip's right edge 10 pixels left of the pointer.
            if (left + chartTooltip.ActualWidth >= Model.Plot.PlotArea.Right)
            {
                return mouseLeft - chartTooltip.ActualWidth - 10d;
            }
            return left;
        }

        private void plotView_ActualThemeChanged(FrameworkElement sender, object args)
        {
            // After a theme change the plot is redrawn with its current data. Passing false skips
            // updating the data.
            Model?.Plot?.InvalidatePlot(false);
        }
    }
}
