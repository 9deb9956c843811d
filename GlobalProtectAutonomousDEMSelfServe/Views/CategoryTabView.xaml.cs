/*
 * Code-behind for a tab control that shows one category's status and icon. Its static helpers turn
 * a StatusType into a progress-ring visibility, an indicator visibility, a label and a brush. The
 * observable Model supplies the category that picks the SVG icon URI. A logger taken from the
 * app's service container records whether each SVG loads or fails.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using GlobalProtectAutonomousDEMSelfServe.Resources;
using GlobalProtectAutonomousDEMSelfServe.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace GlobalProtectAutonomousDEMSelfServe.Views
{
    [INotifyPropertyChanged]
    public sealed partial class CategoryTabView : UserControl
    {
        /// <summary>
        /// The progress ring is visible only while the status is FetchingStatus.
        /// </summary>
        public static Visibility ProgressRingVisibility(StatusType status)
        {
            return status is StatusType.FetchingStatus ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// This is the exact complement of ProgressRingVisibility: the indicator shows for every
        /// status except FetchingStatus, so one of the two is always visible and never both.
        /// </summary>
        public static Visibility IndicatorVisibility(StatusType status)
        {
            return ProgressRingVisibility(status) == Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Any status not listed, such as an added enum value, gives an empty label.
        /// </summary>
        public static string StatusText(StatusType status)
        {
            return status switch
            {
                StatusType.NotAvailable => "Not Available",
                StatusType.FetchingStatus => "Fetching Status",
                StatusType.Connected => "Connected",
                StatusType.Disconnected => "Disconnected",
                StatusType.Disabled => "Disabled",
                StatusType.NotDetected => "Not Detected",
                StatusType.NormalCpuAndMemory => "Normal Usage",
                StatusType.HighCpu => "High CPU Usage",
                StatusType.HighMemory => "High Memory Usage",
                StatusType.HighCpuAndMemory => "High CPU and Memory Usage",
                StatusType.Poor => "Poor Connection",
                StatusType.Fair => "Fair Connection",
                StatusType.Good => "Good Connection",
                StatusType.Excellent => "Excellent Connection",
                _ => string.Empty
            };
        }

        /// <summary>
        /// Healthy states map to green, Fair to orange, problem states to red, and pending, unknown
        /// or unlisted states to grey. Each call reads the brush from App.Instance.
        /// </summary>
        public static Brush StatusBrush(StatusType status)
        {
            return status switch
            {
                StatusType.NotAvailable => App.Instance.BrushGrey,
                StatusType.FetchingStatus => App.Instance.BrushGrey,
                StatusType.Connected => App.Instance.BrushGreen,
                StatusType.Disconnected => App.Instance.BrushRed,
                StatusType.Disabled => App.Instance.BrushRed,
                StatusType.NotDetected => App.Instance.BrushGrey,
                StatusType.NormalCpuAndMemory => App.Instance.BrushGreen,
                StatusType.HighCpu => App.Instance.BrushRed,
                StatusType.HighMemory => App.Instance.BrushRed,
                StatusType.HighCpuAndMemory => App.Instance.BrushRed,
                StatusType.Poor => App.Instance.BrushRed,
                StatusType.Fair => App.Instance.BrushOrange,
                StatusType.Good => App.Instance.BrushGreen,
                StatusType.Excellent => App.Instance.BrushGreen,
                _ => App.Instance.BrushGrey
            };
        }

        private ILogger Logger { get; }

        /// <summary>
        /// The toolkit generates a public Model property from this field, and setting it raises
        /// PropertyChanged through the implementation that the class-level attribute generates.
        /// </summary>
        [ObservableProperty]
        private CategoryModel? model;

        public CategoryTabView()
        {
            InitializeComponent();

            // GetRequiredService throws if no ILoggerFactory is registered in
            // App.Instance.Services, so that registration must exist before any instance is built.
            Logger = App.Instance.Services.GetRequiredService<ILoggerFactory>().CreateLogger<CategoryTabView>();
        }

        private void SvgImageSource_Opened(SvgImageSource sender, SvgImageSourceOpenedEventArgs args)
        {
            Logger.LogDebug("{name} opens SVG {uri} successfully.", nameof(CategoryTabView), sender.UriSource);
        }

        private void SvgImageSource_OpenFailed(SvgImageSource sender, SvgImageSourceFailedEventArgs args)
        {
            Logger.LogError("{name} failed to open SVG {uri} with status {status}.", nameof(CategoryTabView), sender.UriSource, args.Status);
        }

        /// <summary>
        /// The int argument is ignored, and only Model.Category decides the result. A null Model or
        /// any category other than Device, WiFi or Internet gives null.
        /// </summary>
        public Uri? SvgPathFromCategory(int _)
        {
            return Model?.Category switch
            {
                CategoryType.Device => App.Instance.Svgs.SvgDeviceUri,
                CategoryType.WiFi => App.Instance.Svgs.SvgWifiUri,
                CategoryType.Internet => App.Instance.Svgs.SvgInternetUri,
                _ => null
            };
        }
    }
}
