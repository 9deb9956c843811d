/*
 * Starts the system-tray process. It keeps a single instance through a named mutex, moves to a
 * per-user working directory and builds a generic host with Serilog logging and the analytics
 * services. It quits at once when self-serve is disabled. Otherwise it hooks toast activation, so
 * a clicked notification is first acknowledged and then opens the self-serve UI with the toast's
 * arguments. Finally it runs the Windows Forms message loop with a tray context, which runs the
 * host on a background task.
 */
using System.Diagnostics;
using System.Reflection;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using BelneVan.Adem.Agents.Core;
using BelneVan.Adem.Agents.SelfServe;

using Windows.UI.Notifications;

using Serilog;

using Microsoft.Toolkit.Uwp.Notifications;

using Console = System.Console;

namespace GlobalProtectAutonomousDEM;

internal static class Program
{
    /// <summary>
    /// Initial ownership is requested; the fixed name lets a second launch find the mutex already
    /// held.
    /// </summary>
    private static readonly Mutex SingleInstanceLock = new(true, "{05BB7766-F7BB-46F6-9954-B68FA8D0844F}");

    [STAThread]
    static void Main()
    {
        // A zero wait returns at once; when another process owns the mutex, this one exits without
        // doing anything.
        if (!SingleInstanceLock.WaitOne(TimeSpan.Zero, true))
        {
            return;
        }

        ConfirmWorkingDirectory();

        ApplicationConfiguration.Initialize();

        var builder = ConfigureBuilder();

        var host = builder.Build();
        var logger = host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Program");

        var selfServeMonitor = host.Services.GetRequiredService<SignificantEventMonitor>();
        // Checking here, before any toast hook or tray icon exists, keeps the tray from appearing
        // at all when the feature is off.
        if (!selfServeMonitor.GetSelfServeEnabled())
        {
            logger.LogInformation("self-serve is not enabled - system-tray exits gracefully.");
            return;
        }

        ToastNotificationManagerCompat.OnActivated += async toastArgs =>
        {
            try
            {
                // Flattens the toast's key/value pairs into one array, e.g. the argument Uuid=abc
                // becomes ["Uuid","abc"], the layout AcknowledgeNotification reads and the
                // self-serve process receives as its arguments.
                var args = ToastArguments.Parse(toastArgs.Argument).SelectMany(pair => new[] { pair.Key, pair.Value }).ToArray();

                logger.LogInformation("Notification is activated with arguments: {arguments}.", toastArgs.Argument);

                // The acknowledgement is awaited before launch; a timeout or other failure lands
                // in the catch below, and the UI is then not started.
                await AcknowledgeNotification(host, args);

                var exe = host.Services.GetRequiredService<ExecutionEnvironment>();
                ShellExecutor.StartAndForget(exe.SelfServePath, args);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Error caught while launching Self-Serve UI.");
            }
        };

        LogBanner(logger);

        Application.Run(new SystemTrayApplicationContext(host));
    }

    private static async Task AcknowledgeNotification(IHost host, string[] args)
    {
        // Needs at least a key and a value; shorter or null arrays are ignored.
        if (args is not { Length: > 1 })
        {
            return;
        }

        // Only a Uuid in the first position is acknowledged; other argument orders still reach the
        // self-serve launch without an acknowledgement.
        if (args[0] == "Uuid")
        {
            var uuid = args[1];
            var client = host.Services.GetService<AnalyticsProcessClient>();
            if (client is null)
            {
                return;
            }

            await client.AcknowledgeNotification(uuid);
        }
    }

    private static IHostBuilder ConfigureBuilder()
    {
        return new HostBuilder()
            .ConfigureAppConfiguration(((hostContext, configuration) =>
            {
                configuration.SetBasePath(AppContext.BaseDirectory);
                // Removing every source leaves the host with no configuration files or environment
                // variables.
                configuration.Sources.Clear();
            }))
            .UseSerilog()
            .ConfigureLogging((hostContext, logging) =>
            {
                Serilog.Debugging.SelfLog.Enable(Console.Error);
                logging.ClearProviders();
                // Debugger sessions get enhanced logging.
                LoggingTools.Configure(nameof(GlobalProtectAutonomousDEM), "belnevan_dem_tray.log",
                    verbose: false,
                    enhanced: Debugger.IsAttached);
            })
            .ConfigureServices(services =>
            {
                services.AddHostedService<TrayService>();
                // The factory runs on the first resolve, so the path is computed once for the
                // host's lifetime.
                services.AddSingleton(_ => ExecutionEnvironment.FromConfiguration());
                services.AddSingleton<AnalyticsProcessClient>();
                services.AddSingleton<SignificantEventMonitor>();
                // Registered so that whatever consumes MonitorOptions reads the same registry hive
                // as the execution environment.
                services.AddSingleton(sp =>
                {
                    var exe = sp.GetRequiredService<ExecutionEnvironment>();
                    return new SignificantEventMonitor.MonitorOptions
                    {
                        RegistryHive = exe.RegistryHive,
                    };
                });
            });
    }

    private static void ConfirmWorkingDirectory()
    {
        // If we are running as debug, do not change the current directory.
        if (!Debugger.IsAttached)
        {
            // Failures to create or enter the folder are swallowed, leaving the process in its
            // starting directory.
            try
            {
                var workingDir = Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelneVan", "DEM", "GlobalProtectAutonomousDEM");
                if (!Directory.Exists(workingDir))
                {
                    Directory.CreateDirectory(workingDir);
                }

                Directory.SetCurrentDirectory(workingDir);
            }
            catch (Exception)
            { }
        }
    }

    private static void LogBanner(ILogger logger)
    {
        var assembly = Assembly.GetExecutingAssembly()?.GetName() ?? throw new Exception("Failed to retrieve the assembly currently executing.");
        var banner = $"{assembly.Name} {assembly.Version}";
        // The dash line matches the length of the name-and-version text, so it frames the version
        // line above and below.
        var line = new string('-', banner.Length);

        logger.LogInformation(line);
        logger.LogInformation("{ProcessName} {version}", assembly.Name, assembly.Version?.ToString());
        logger.LogInformation(line);
        logger.LogInformation("Current Directory: {currentDirectory}", Directory.GetCurrentDirectory());
    }
}
