namespace BelneVan.Adem.Agents.Core;

/// <summary>
///     The dispose pattern: DoDisposeManagedResource runs once, on the first Dispose.
/// </summary>
public abstract class DisposableObject : IDisposable
{
    public bool IsDisposed { get; private set; }

    public void Dispose()
    {
        if (IsDisposed)
        {
            return;
        }

        IsDisposed = true;
        DoDisposeManagedResource();
        GC.SuppressFinalize(this);
    }

    protected virtual void DoDisposeManagedResource()
    {
    }
}
