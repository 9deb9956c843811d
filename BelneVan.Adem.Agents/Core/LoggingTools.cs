namespace BelneVan.Adem.Agents.Core;

using Serilog;
using Serilog.Events;

/// <summary>
///     Configures the process-wide Serilog logger that the hosts use through UseSerilog().
/// </summary>
public static class LoggingTools
{
    /// <summary>
    ///     Logs to the console and to <paramref name="fileName" /> in the current directory, one file a day for a
    ///     week. Verbose logs debug events too; enhanced adds the source and the thread of each event.
    /// </summary>
    public static void Configure(string name, string fileName, bool verbose, bool enhanced)
    {
        var template = enhanced
            ? "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] [{ThreadId}] {SourceContext}: {Message:lj}{NewLine}{Exception}"
            : "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}";

        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Is(verbose ? LogEventLevel.Debug : LogEventLevel.Information)
            .Enrich.WithProperty("Application", name)
            .Enrich.WithProperty("ThreadId", Environment.CurrentManagedThreadId)
            .WriteTo.Console(outputTemplate: template)
            .WriteTo.File(fileName, outputTemplate: template, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 7, shared: true)
            .CreateLogger();
    }
}
