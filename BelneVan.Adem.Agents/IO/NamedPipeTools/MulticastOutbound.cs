/*
 * Keeps a lock-guarded list of client connections and sends each call to all of them. Add
 * registers a connection and hooks its Completion, so a client that goes away removes itself.
 * Invoke calls a copy of the list and drops any connection whose call fails with anything but
 * cancellation. Run waits until the token is cancelled or Dispose is called; Dispose disposes
 * every connection still listed.
 */
namespace BelneVan.Adem.Agents.IO.NamedPipeTools;

using System.Linq.Expressions;
using Microsoft.Extensions.Logging;
using static Basic;

/// <summary>
///     The connections of every client of a server; a call goes to each of them. A connection leaves the set
///     when it ends or a call to it fails.
/// </summary>
public sealed class MulticastOutbound<T>(ILogger logger, string name) : IDisposable where T : class
{
    private readonly object outboundLock = new();
    private readonly List<Outbound<T>> outbounds = new();
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Run does not run inline on the thread
    /// that calls Dispose before that thread has disposed the connections.
    /// </summary>
    private readonly TaskCompletionSource<bool> disposed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public bool IsEmpty
    {
        get
        {
            lock (outboundLock)
            {
                return outbounds.Count == 0;
            }
        }
    }

    public void Add(Outbound<T> outbound)
    {
        lock (outboundLock)
        {
            outbounds.Add(outbound);
        }

        logger.LogInformation("{name} has a new client.", name);
        // This also fires for connections ended by Dispose; Remove then finds them gone and does
        // nothing.
        outbound.Completion.ContinueWith(_ => Remove(outbound, "disconnected"), TaskScheduler.Default);
    }

    public async Task Invoke(Expression<Action<T>> call, CancellationToken token)
    {
        Outbound<T>[] set;
        lock (outboundLock)
        {
            // The copy lets calls go out without holding the lock; connections added or removed
            // meanwhile do not change this round.
            set = outbounds.ToArray();
        }

        // Each failure is caught per connection, so one broken client does not fail the call for
        // the others; cancellation still propagates.
        await Task.WhenAll(set.Select(async outbound =>
        {
            try
            {
                await outbound.Invoke(call, token);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                logger.LogWarning(e, "{name} failed to call a client.", name);
                Remove(outbound, "failed");
            }
        }));
    }

    /// <summary>
    ///     Runs until cancelled or disposed; the connections look after themselves meanwhile.
    /// </summary>
    public Task Run(CancellationToken token) => disposed.Task.WaitAsync(token);

    public void Dispose()
    {
        disposed.TrySetResult(true);
        lock (outboundLock)
        {
            outbounds.ForEach(o => o.Dispose());
            outbounds.Clear();
        }
    }

    /// <summary>
    /// Only the caller that actually takes the connection out of the list logs and disposes it, so
    /// a connection that both fails and disconnects is handled once.
    /// </summary>
    private void Remove(Outbound<T> outbound, string reason)
    {
        bool removed;
        lock (outboundLock)
        {
            removed = outbounds.Remove(outbound);
        }

        if (removed)
        {
            logger.LogInformation("{name} drops a client that {reason}.", name, reason);
            outbound.Dispose();
        }
    }
}
