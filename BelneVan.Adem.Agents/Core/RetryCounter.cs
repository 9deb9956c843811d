namespace BelneVan.Adem.Agents.Core;

/// <summary>
///     Counts failed attempts; before the next attempt, CheckDelay waits the delay when at least one failure
///     was counted since the last reset.
/// </summary>
public sealed class RetryCounter
{
    private readonly TimeSpan delay;

    private RetryCounter(TimeSpan delay) => this.delay = delay;

    public int Count { get; private set; }

    public static RetryCounter Constant(TimeSpan delay) => new(delay);

    public void Increment() => Count++;

    public void Reset() => Count = 0;

    public Task CheckDelay(CancellationToken token) => Count == 0 ? Task.CompletedTask : Task.Delay(delay, token);
}
