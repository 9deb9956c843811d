/*
 * Hosts the analytics process as a Windows service. It moves into its own folder under the local
 * application data, routes all logging through Serilog and registers its settings and components
 * as singletons. AnalyticService is the one hosted service, and it runs until the host stops.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using BelneVan.Adem.Agents.Core;
using BelneVan.Adem.Agents.SelfServe;
using DEMAnalyticsProcess;
using Serilog;

// The analytics process keeps its log, data store and configuration cache in its own folder.
var workingDirectory = Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelneVan", "DEM", "DEMAnalyticsProcess");
// The folder must exist before it can become the current directory; from then on, relative paths
// resolve inside it.
Directory.CreateDirectory(workingDirectory);
Directory.SetCurrentDirectory(workingDirectory);

var host = Host.CreateDefaultBuilder(args)
    .UseSerilog()
    .ConfigureLogging((_, logging) =>
    {
        // Serilog reports its own internal failures on standard error, since they cannot reach the
        // log that failed.
        Serilog.Debugging.SelfLog.Enable(Console.Error);
        logging.ClearProviders();
        LoggingTools.Configure("DEMAnalyticsProcess", "belnevan_dem_analytics_process.log", verbose: false,
            enhanced: System.Diagnostics.Debugger.IsAttached);
    })
    .UseWindowsService(options => options.ServiceName = "BelneVan ADEM Analytics Process")
    .ConfigureServices(services =>
    {
        services.AddSingleton(new RuntimeSettings(
            RegistryHive.LocalMachine,
            "Data Source=" + Path.Join(workingDirectory, "analytics.db"),
            TimeSpan.FromDays(1),
            Path.Join(workingDirectory, "self-serve-configuration.json")));
        services.AddSingleton(new WindowsAgentProxy.Options("DEM-Windows-Agent"));
        services.AddSingleton<WindowsAgentProxy>();
        // The interface resolves to the concrete singleton, so both share one instance; the
        // analytic server is registered the same way.
        services.AddSingleton<IWindowsAgentProxy>(provider => provider.GetRequiredService<WindowsAgentProxy>());
        services.AddSingleton(new AnalyticServer.Options("Analytic-Process"));
        services.AddSingleton<AnalyticServer>();
        services.AddSingleton<IAnalyticServer>(provider => provider.GetRequiredService<AnalyticServer>());
        services.AddSingleton(new SignificantEventMonitor.MonitorOptions { RegistryHive = RegistryHive.LocalMachine });
        services.AddSingleton<SignificantEventMonitor>();
        services.AddSingleton<AnalyticEngine>();
        services.AddHostedService<AnalyticService>();
    })
    .Build();

// Runs until the service is stopped or, when started from a console, until Ctrl+C.
await host.RunAsync();
