namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>Latest-generation-wins coordination for catalogue loads: a step's results commit only
/// while their generation is still the newest.</summary>
public sealed class CatalogLoadGate
{
    private int _generation;
    private bool _running;
    private bool _pending;

    public int Generation => _generation;
    public bool IsRunning => _running;
    public bool IsPending => _pending;

    /// <summary>The catalogue's content changed — a fetch landed, the sign-in switched, the tab
    /// unloaded. Results in flight are superseded and any pending step is dropped.</summary>
    public void Invalidate()
    {
        _generation++;
        // Dropping the pending flag ensures a step queued for stale content is not rerun; the
        // running step sees the new generation through IsCurrent.
        _pending = false;
    }

    public bool IsCurrent(int generation) => generation == _generation;

    /// <summary>Take the single load slot: returns true when the caller should run a step now;
    /// otherwise marks one pending, which the active step picks up via <see cref="CompleteAndContinue"/>.</summary>
    public bool TryBegin()
    {
        // Only one step runs at a time; any number of requests made meanwhile collapse into a
        // single pending rerun.
        if (_running) { _pending = true; return false; }
        _running = true;
        _pending = false;
        return true;
    }

    /// <summary>The active step finished; returns true when another step should run now.</summary>
    public bool CompleteAndContinue()
    {
        // The slot stays taken when a pending request is handed over, so no other caller can begin
        // between the two steps.
        if (_pending) { _pending = false; return true; }
        _running = false;
        return false;
    }

    /// <summary>The active step could not continue (or was superseded and yielded): release the slot
    /// so a later step can run. The generation stays as it is.</summary>
    public void Abort()
    {
        // An abort never chains into another step itself, but a pending request stays recorded:
        // Invalidate already dropped any made for stale content, so it is for the current content
        // and the caller runs it once the slot is free (see IsPending).
        _running = false;
    }
}
