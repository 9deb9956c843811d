namespace BelneVan.Adem.Agents.Windows;

using Microsoft.Extensions.Hosting;

/// <summary>
///     The lifetime of the service when it runs as a console program: Ctrl+C stops the host. Unlike the
///     .NET Framework console lifetime, it does not hold the process at exit until the host is disposed, so
///     the Environment.Exit of WindowsBackgroundService ends the process instead of waiting on the host.
/// </summary>
internal sealed class ConsoleServiceLifetime(IHostApplicationLifetime lifetime) : IHostLifetime
{
    public Task WaitForStartAsync(CancellationToken cancellationToken)
    {
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            lifetime.StopApplication();
        };
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
