namespace Dalnerix.OptimaSaaS.Installer;

/// <summary>Blokada, która nie pozwala uruchomić dwóch operacji naraz.</summary>
public sealed class OperationGate
{
    /// <summary>
    /// A plain flag with no locking, so Run must be called from one thread, such as the UI thread.
    /// </summary>
    public bool Busy { get; private set; }

    /// <summary>Wykonuje operację tylko wtedy, gdy żadna inna właśnie nie działa. Wraca, czy ruszyła.</summary>
    public async Task<bool> Run(Func<Task> operation)
    {
        // A second call while one is running returns false at once and is not queued.
        if (Busy)
        {
            return false;
        }

        Busy = true;
        try
        {
            await operation();
            return true;
        }
        finally
        {
            // Cleared even when the operation throws, so the gate never stays shut.
            Busy = false;
        }
    }
}
