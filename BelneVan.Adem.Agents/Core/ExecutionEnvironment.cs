namespace BelneVan.Adem.Agents.Core;

using Microsoft.Extensions.Configuration;
using Microsoft.Win32;

/// <summary>
///     Where the agent lives and what the updater reads, from the service's settings file.
/// </summary>
public sealed class ExecutionEnvironment(string demDirectory, string binDirectory, RegistryHive registryHive, ExecutionEnvironment.Updater updaterConfig)
{
    public string DemDirectory { get; } = demDirectory;

    public string BinDirectory { get; } = binDirectory;

    public RegistryHive RegistryHive { get; } = registryHive;

    public Updater UpdaterConfig { get; } = updaterConfig;

    /// <summary>
    ///     The appcast to read, how long to wait between checks, and after a failed one.
    /// </summary>
    public sealed record Updater(Uri AppcastUrl, TimeSpan CheckInterval, TimeSpan RetryDelay);

    /// <summary>
    ///     Reads DemDirectory, BinDirectory (relative to the current directory), RegistryHive and the Updater
    ///     section; a missing or invalid AppcastUrl fails here.
    /// </summary>
    public static ExecutionEnvironment FromConfiguration(IConfiguration configuration)
    {
        var updater = configuration.GetSection("Updater");
        var appcastUrl = updater["AppcastUrl"];
        if (!Uri.TryCreate(appcastUrl, UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException($"The setting Updater:AppcastUrl '{appcastUrl}' is not an absolute URL.");
        }

        static TimeSpan Period(string? value, TimeSpan fallback) => TimeSpan.TryParse(value, out var period) ? period : fallback;

        return new ExecutionEnvironment(
            Path.GetFullPath(configuration["DemDirectory"] ?? "."),
            Path.GetFullPath(configuration["BinDirectory"] ?? "bin"),
            Enum.TryParse<RegistryHive>(configuration["RegistryHive"], out var hive) ? hive : RegistryHive.LocalMachine,
            new Updater(uri, Period(updater["CheckInterval"], TimeSpan.FromHours(1)), Period(updater["RetryDelay"], TimeSpan.FromMinutes(5))));
    }
}
