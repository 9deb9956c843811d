using System.Reflection;
using GlobalProtectAutonomousDEMSelfServe.Resources;
using GlobalProtectAutonomousDEMSelfServe.Services;
using GlobalProtectAutonomousDEMSelfServe.Views;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using BelneVan.Adem.Agents.Core;
using BelneVan.Adem.Agents.SelfServe;
using Serilog;
using Serilog.Debugging;
using Serilog.Extensions.Hosting;
using Serilog.Extensions.Logging;
using Window = Microsoft.UI.Xaml.Window;

namespace GlobalProtectAutonomousDEMSelfServe;

internal class Program
{
    #region Fields

    /// <summary>
    /// Every launch must use this same key for FindOrRegisterForKey to find the primary instance;
    /// changing it stops redirection to copies already running.
    /// </summary>
    private const string InstanceKey = "{5227A240-5EC7-49A0-9EAD-153D07CF35FD}";

    #endregion Fields

    #region Methods

    [STAThread]
    internal static async Task Main(string[] args)
    {
        // Must run before anything resolves relative paths against the current directory.
        ConfirmWorkingDirectory();

        var shouldRedirect = await DecideRedirection();

        // A null result means the instance check failed; neither branch runs and the process exits
        // without a window.
        if (shouldRedirect.HasValue)
        {
            if (!shouldRedirect.Value)
            {
                // Start the app prior to configuration so that if there is an exception while the DI container
                // is being built (service conflicts for instance), the app can still display something visible
                Application.Start(
                    p =>
                    {
                        var host = ConfigureBuilder().Build();

                        LogBanner(host.Services.GetRequiredService<ILoggerFactory>().CreateLogger<Program>(), host.Services, args);

                        // Lets async continuations resume on the UI thread's dispatcher.
                        SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));

                        // The following will cause the code below to get the current Application as app is already constructed
                        _ = new App(host);

                        // Only the first launch parses its own arguments here; later launches
                        // forward theirs instead.
                        if (args.Length > 0)
                        {
                            // Start the ArgumentServer within the event loop to avoid possible deadlock condition
                            var server = host.Services.GetRequiredService<ArgumentServer>();
                            server.ParseArguments(args);
                        }
                    });
            }
            else
            {
                try
                {
                    // Send the args to the primary instance and close this process
                    // Any exceptions are ignored as the only failure case is if
                    // communication is unable to be made with the primary window
                    // via the named pipes
                    await ArgumentServer.SendArguments(args);
                }
                catch (Exception) { }
            }
        }
    }

    private static IHostBuilder ConfigureBuilder()
    {
        // Passing no logger makes Microsoft logging write to the static Serilog Log.Logger; false
        // means the host does not dispose that logger on shutdown.
        return new HostBuilder().ConfigureAppConfiguration(
            (hostContext, configuration) =>
            {
                configuration.SetBasePath(AppContext.BaseDirectory);
                // Removing all sources leaves configuration empty; the settings come from
                // RuntimeSettings instead.
                configuration.Sources.Clear();
            }).UseSerilog((Serilog.ILogger?)null, false).ConfigureLogging(
            (hostContext, logging) =>
            {
                // Serilog's own internal errors, such as a sink failing, are written to stderr.
                SelfLog.Enable(Console.Error);

                logging.ClearProviders();

                LoggingTools.Configure(
                    "GlobalProtectAutonomousDEMSelfServe",
                    "contoso_systems_dem_self_serve.log",
                    false,
                    System.Diagnostics.Debugger.IsAttached);
            }).ConfigureServices(
            (hostContext, services) =>
            {
                services.AddHostedService<SelfServeService>();

                // This is evaluated while the host is built inside Application.Start, so it
                // captures the UI thread's dispatcher queue.
                services.AddSingleton(DispatcherQueue.GetForCurrentThread());

                // Configure DI container
                services.AddSingleton(_ => RuntimeSettings.Create());

                services.AddSingleton<SvgStore>();
                services.AddSingleton<ArgumentServer>();
                services.AddSingleton<AnalyticsProcessClient>();

                services.AddSingleton<SignificantEventMonitor>();
                // The monitor options take the hive from RuntimeSettings, so the monitor watches
                // the same hive the settings report.
                services.AddSingleton(
                    h =>
                    {
                        var settings = h.GetRequiredService<RuntimeSettings>();

                        return new SignificantEventMonitor.MonitorOptions { RegistryHive = settings.RegistryHive };
                    });

                services.AddSingleton<SelfServePageModel>();
            });
    }

    /// <summary>
    /// Ensure that we run out of the users local application data directory in production so that the any
    /// exception data or logs can be written to and gathered from a known location.
    /// <br />
    /// <br />
    /// In debug mode we can start from anywhere allowing for programs like FileSystemWatcher to
    /// tail the log within the project directory, which is not possible in production since the
    /// directory is outside of the main installation directory.
    /// </summary>
    private static void ConfirmWorkingDirectory()
    {
        if (!System.Diagnostics.Debugger.IsAttached)
        {
            try
            {
                var directory = Path.Join(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Contoso Systems",
                    "DEM",
                    "GlobalProtectAutonomousDEMSelfServe");

                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Any failure is swallowed and the process keeps its launch directory.
                Directory.SetCurrentDirectory(directory);
            }
            catch (Exception)
            {
            }
        }
    }

    private static void LogBanner(Microsoft.Extensions.Logging.ILogger logger, IServiceProvider services, string[] args)
    {
        var name = Assembly.GetExecutingAssembly()?.GetName() ?? throw new Exception("Failed to retrieve the assembly currently executing.");

        var header = $"{name.Name} {name.Version}";
        // The dash rule matches the header width, so a 24-character header gets 24 dashes.
        var line = new string('-', header.Length);

        logger.LogInformation(line);
        logger.LogInformation("{ProcessName} {version}", name.Name, name.Version?.ToString());
        logger.LogInformation(line);
        logger.LogInformation("Argument(s): {args}", string.Join(',', args));
        // A record's ToString lists every property, so all settings appear in the log.
        logger.LogInformation("Runtime Settings: {settings}", services.GetService<RuntimeSettings>());
    }

    /// <summary>
    /// Decide if this instance should redirect its activation to the primary instance of this
    /// application, indicating this instance should be shut down and the primary instance process
    /// the additional arguments (if any)
    /// </summary>
    /// <returns>
    /// <see langword="null"/> if an error occurs, <see langword="true"/> to redirect the activation and terminate, <see langword="false"/> to process normally
    /// </returns>
    private static async Task<bool?> DecideRedirection()
    {
        try
        {
            // The activation args are captured first so they can be forwarded unchanged to the
            // primary instance.
            var args = AppInstance.GetCurrent().GetActivatedEventArgs();

            var instance = AppInstance.FindOrRegisterForKey(InstanceKey);

            // Another process already owns the key; it receives this activation and this process
            // ends.
            if (!instance.IsCurrent)
            {
                await instance.RedirectActivationToAsync(args);

                return true;
            }
            else
            {
                instance.Activated += OnActivated;
            }

            return false;
        }
        catch (Exception)
        {
            // The default of bool? is null, which Main treats as doing nothing.
            return default;
        }
    }

    private static void OnActivated(object? sender, AppActivationArguments args)
    {
    }

    #endregion Methods
}
