/*
 * Hosts the desktop application's startup, theme handling and command-line routing on top of a
 * service container passed in by the caller. The constructor pulls the logger, UI dispatcher queue
 * and SVG store from the container and subscribes to system colour changes. Launch loads the SVGs
 * with the current foreground and accent colours before choosing and showing a window, and any
 * later colour change reloads them on the dispatcher queue. Incoming arguments reactivate the
 * existing window and are turned into key/value pairs, of which only "uuid" currently drives
 * navigation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GlobalProtectAutonomousDEMSelfServe.Resources;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using OxyPlot;
using BelneVan.Adem.Agents.Core;

namespace GlobalProtectAutonomousDEMSelfServe
{
    public partial class App : Application, Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
    {
        private const string Name = "Self-Serve-Application";
        /// <summary>
        /// The cast throws if the current application object is not this class.
        /// </summary>
        public static App Instance => (App)Application.Current;
        public IServiceProvider Services => host.Services;
        private ILogger<App> Logger { get; }
        private readonly IHost host;
        private readonly DispatcherQueue queue;
        /// <summary>
        /// Kept in a field so one instance both supplies the colours read at launch and raises the
        /// ColorValuesChanged events subscribed to in the constructor.
        /// </summary>
        private readonly Windows.UI.ViewManagement.UISettings settings = new Windows.UI.ViewManagement.UISettings();
        public SvgStore Svgs { get; }
        private Window? window = null!;
        public App(IHost host)
        {
            InitializeComponent();

            this.host = host;
            var services = this.host.Services;
            // Every dependency is resolved with GetRequiredService, so construction throws if the
            // host did not register one of them.
            Logger = services.GetRequiredService<ILoggerFactory>().CreateLogger<App>();
            queue = services.GetRequiredService<DispatcherQueue>();
            Svgs = services.GetRequiredService<SvgStore>();

            var store = new BelneVan.Adem.Agents.SelfServe.RegistryStore(services.GetRequiredService<RuntimeSettings>().RegistryHive);
            this.settings.ColorValuesChanged += OnSettingsColorValuesChanged;
        }
        private void OnSettingsColorValuesChanged(Windows.UI.ViewManagement.UISettings sender, object args)
        {
            // The reload is handed to the dispatcher queue taken from the container rather than
            // run in the event handler itself.
            queue.TryEnqueue(async () =>
            {
                try
                {
                    var foregroundColor = sender.GetColorValue(Windows.UI.ViewManagement.UIColorType.Foreground);
                    var accentColor = sender.GetColorValue(Windows.UI.ViewManagement.UIColorType.Accent);
                    await Svgs.Load(foregroundColor, accentColor);
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "Error caught while handling theme/setting color change - ignored.");
                }
            });
        }
        /// <summary>
        /// Because this is async void, everything is inside the try; if loading the SVGs fails, the
        /// window is never created or activated and only a log entry remains.
        /// </summary>
        protected override async void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            Logger.LogInformation("{name} is launching...", Name);
            try
            {
                // SVGs are loaded before any window exists, so window content can use icons tinted
                // with the current foreground and accent colours.
                await Svgs.Load(settings.GetColorValue(Windows.UI.ViewManagement.UIColorType.Foreground),
                    settings.GetColorValue(Windows.UI.ViewManagement.UIColorType.Accent));
                // A window showing the self-serve features is built only when the event monitor
                // reports self-serve as enabled; otherwise a window stating that the capability is
                // missing is shown.
                window = host.Services.GetRequiredService<BelneVan.Adem.Agents.SelfServe.SignificantEventMonitor>().GetSelfServeEnabled() ? new MainWindow(host) : new NoSelfServeCapabilityWindow();
                window.Activate();
            }
            catch (Exception e)
            {
                Logger.LogError(e, "{name} caught error while launching.", Name);
            }
        }
        /// <summary>
        /// Can run before launch has created a window, in which case activation is skipped but the
        /// arguments are still processed.
        /// </summary>
        public void Parse(string[] arguments)
        {
            if (window is not null)
            {
                window.Activate();
            }

            var pairs = arguments.BatchAsKeyValuePair()
                .Where(pair => pair.Value is not null)
                .Select(pair => KeyValuePair.Create(pair.Key, pair.Value!))
                .ToArray();
            Parse(pairs);
        }
        private void Parse(KeyValuePair<string,string>[] pairs)
        {
            foreach (var pair in pairs)
            {
                // Keys are matched without regard to case, so "UUID" and "uuid" both navigate;
                // unknown keys are silently ignored.
                switch (pair.Key.ToLowerInvariant())
                {
                    case "uuid":
                        // The page model is resolved for each "uuid" pair, and repeated "uuid"
                        // arguments navigate in order, leaving the last one shown.
                        var page = host.Services.GetRequiredService<Views.SelfServePageModel>();
                        page.NavigateToNotification(pair.Value);
                        break;
                }
            }
        }
        #region --- Theme
        /// <summary>
        /// Each theme property looks its key up in the application resources on every read; a
        /// missing key or a value of another type makes the read throw.
        /// </summary>
        public Windows.UI.Color ColorChartTimelineSelection => (Windows.UI.Color)Resources["ColorChartTimelineSelection"];
        public Windows.UI.Color ColorDisabled => (Windows.UI.Color)Resources["ColorDisabled"];
        public Windows.UI.Color ColorConnectedChart => (Windows.UI.Color)Resources["ColorConnectedChart"];
        public Windows.UI.Color ColorConnectedChartFill => (Windows.UI.Color)Resources["ColorConnectedChartFill"];
        public Windows.UI.Color ColorDisabledChart => (Windows.UI.Color)Resources["ColorDisabledChart"];
        public Windows.UI.Color ColorDisabledChartFill => (Windows.UI.Color)Resources["ColorDisabledChartFill"];
        public Windows.UI.Color ColorDisconnectedChart => (Windows.UI.Color)Resources["ColorDisconnectedChart"];
        public Windows.UI.Color ColorDisconnectedChartFill => (Windows.UI.Color)Resources["ColorDisconnectedChartFill"];
        public Windows.UI.Color ColorFairStatus => (Windows.UI.Color)Resources["ColorFairStatus"];
        public Windows.UI.Color ColorGoodStatus => (Windows.UI.Color)Resources["ColorGoodStatus"];
        public Windows.UI.Color ColorNotification => (Windows.UI.Color)Resources["ColorNotification"];
        public Windows.UI.Color ColorNotificationFill => (Windows.UI.Color)Resources["ColorNotificationFill"];
        public Windows.UI.Color ColorPoorStatus => (Windows.UI.Color)Resources["ColorPoorStatus"];
        public Windows.UI.Color ColorPrimaryChart => (Windows.UI.Color)Resources["ColorPrimaryChart"];
        public Windows.UI.Color ColorPrimaryChartFill => (Windows.UI.Color)Resources["ColorPrimaryChartFill"];
        public Windows.UI.Color ColorSecondaryChart => (Windows.UI.Color)Resources["ColorSecondaryChart"];
        public Windows.UI.Color ColorSecondaryChartFill => (Windows.UI.Color)Resources["ColorSecondaryChartFill"];
        public Windows.UI.Color ColorThreshold => (Windows.UI.Color)Resources["ColorThreshold"];
        public Microsoft.UI.Xaml.Media.Brush BrushTransparent => (Microsoft.UI.Xaml.Media.Brush)Resources["BrushTransparent"];
        public Microsoft.UI.Xaml.Media.Brush BrushRed => (Microsoft.UI.Xaml.Media.Brush)Resources["BrushRed"];
        public Microsoft.UI.Xaml.Media.Brush BrushOrange => (Microsoft.UI.Xaml.Media.Brush)Resources["BrushOrange"];
        public Microsoft.UI.Xaml.Media.Brush BrushGreen => (Microsoft.UI.Xaml.Media.Brush)Resources["BrushGreen"];
        public Microsoft.UI.Xaml.Media.Brush BrushGrey => (Microsoft.UI.Xaml.Media.Brush)Resources["BrushGrey"];
        public Microsoft.UI.Xaml.Media.Brush BrushCpuUsage => (Microsoft.UI.Xaml.Media.Brush)Resources["BrushCpuUsage"];
        public Microsoft.UI.Xaml.Media.Brush BrushMemoryUsage => (Microsoft.UI.Xaml.Media.Brush)Resources["BrushMemoryUsage"];
        public Microsoft.UI.Xaml.Media.Brush BrushLegendDisconnectedWifi => (Microsoft.UI.Xaml.Media.Brush)Resources["BrushLegendDisconnectedWifi"];
        #endregion
    }
}
