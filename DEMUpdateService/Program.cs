/*
 * Entry point that builds and runs the generic host for the update service. When running as a
 * Windows service, it first moves the working directory to the parent of the executable's folder.
 * The host reads settings only from a required JSON file next to the executable and logs through
 * Serilog. It registers WindowsBackgroundService as the worker along with the updater's
 * dependencies, and uses a console lifetime outside the service manager. Before running, it
 * resolves ExecutionEnvironment and logs a version and path banner.
 */
using System;
using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using BelneVan.Adem.Agents.Core;
using BelneVan.Adem.Agents.Updater;
using BelneVan.Adem.Agents.Windows;
using Serilog;
using Serilog.Core;
using Serilog.Debugging;

if (WindowsServiceHelpers.IsWindowsService())
{
    var baseDirectory = AppContext.BaseDirectory;
    // BaseDirectory ends with a separator, so dropping the last character makes GetParent return
    // the folder above it. For example, C:\A\B\ becomes C:\A\B, whose parent is C:\A.
    var trimmedBaseDirectory = baseDirectory.Substring(0, baseDirectory.Length - 1);
    Directory.SetCurrentDirectory((Directory.GetParent(trimmedBaseDirectory)
        ?? throw new Exception($"Failed to retrieve parent directory of base directory '{trimmedBaseDirectory}'.")).FullName);
}

IHost host = Host.CreateDefaultBuilder(args)
    .UseSerilog()
    .ConfigureAppConfiguration(
        (HostBuilderContext hostingContext, IConfigurationBuilder configuration) =>
        {
            configuration.SetBasePath(AppContext.BaseDirectory);

            // Clearing the sources drops the default environment-variable, command-line and
            // appsettings sources. Since the file is not optional, startup fails if it is missing.
            configuration.Sources.Clear();

            configuration.AddJsonFile(path: "DEMUpdateService.Settings.json", optional: false, reloadOnChange: true);
        })
    .ConfigureLogging((HostBuilderContext hostContext, ILoggingBuilder logging) =>
    {
        SelfLog.Enable(Console.Error);

        // Removing the default providers leaves Serilog, wired in by UseSerilog, as the only log
        // output.
        logging.ClearProviders();

        LoggingTools.Configure("DEMUpdateService", "belnevan_dem_update_service.log", AgentEnvironment.Type == AgentEnvironmentType.Production, System.Diagnostics.Debugger.IsAttached);
    })
    .UseWindowsService(options =>
    {
        options.ServiceName = "BelneVan ADEM Agent Update Service";
    })
    .ConfigureServices(services =>
    {
        services.AddHostedService<WindowsBackgroundService>();
        // This registration comes after UseWindowsService, so it is the IHostLifetime resolved
        // when running from a console.
        if (!WindowsServiceHelpers.IsWindowsService()) services.AddSingleton<IHostLifetime, ConsoleServiceLifetime>();
        services.AddSingleton(provider =>
        {
            return ExecutionEnvironment.FromConfiguration(provider.GetRequiredService<IConfiguration>());
        });
        services.AddTransient<AgentUpdater>();
        services.AddTransient<IInstallerLauncher, InstallerLauncher>();
        services.AddSingleton<IAgentTargetVersionProvider, AgentTargetVersionProvider>();
    })
    .Build();

// Resolving here runs the factory, so configuration errors surface before the host starts.
var env = host.Services.GetRequiredService<ExecutionEnvironment>();

LogInitialState(env);

await host.RunAsync();

static void LogInitialState(ExecutionEnvironment env)
{
    var asmName = System.Reflection.Assembly.GetExecutingAssembly()?.GetName()
        ?? throw new Exception("Failed to retrieve the assembly currently executing.");
    var whole = $"{asmName.Name} {asmName.Version}";
    var dash = new string('-', whole.Length);

    Log.Information(dash);
    Log.Information("{ServiceName} {version}", asmName.Name, asmName.Version?.ToString());
    Log.Information(dash);
    Log.Information("Current Directory: {currentDirectory}", Directory.GetCurrentDirectory());
    Log.Information("DEM Directory: {demDirectory}", env.DemDirectory);
    Log.Information("Bin Directory: {binDirectory}", env.BinDirectory);
    Log.Information("Registry Hive: {hive}", env.RegistryHive);
    Log.Information("Appcast URL: {appcastUrl}", env.UpdaterConfig.AppcastUrl);
}
