using System.Threading;

namespace Production.Services.Data.Access;

/// <summary>
/// The whole decision as one function over category-named query outcomes.
/// </summary>
public static class ProductionAccessRules
{
    public static ProductionAccessKind Decide(
        bool isAuthenticated, ProbeListOutcome entitled, ProbeListOutcome? pending)
    {
        // Sign-in is checked first, so a signed-out user never reaches the probe outcomes.
        if (!isAuthenticated) return ProductionAccessKind.NotSignedIn;
        switch (entitled)
        {
            case ProbeListOutcome.NonEmpty:
                return ProductionAccessKind.Granted;
            case ProbeListOutcome.Unauthorized:
                // A rejected token means the session is stale and is treated like being signed
                // out.
                return ProductionAccessKind.NotSignedIn;
            case ProbeListOutcome.Unreachable:
                // Unreachable does not show the showcase, so the window opens when access cannot
                // be checked.
                return ProductionAccessKind.Unverified;
            default:
                // Only an empty or otherwise inconclusive entitlement consults the pending list;
                // null pending ends as NoAccess.
                if (pending == ProbeListOutcome.Unauthorized) return ProductionAccessKind.NotSignedIn;
                if (pending == ProbeListOutcome.NonEmpty) return ProductionAccessKind.PendingSetup;
                return ProductionAccessKind.NoAccess;
        }
    }

    /// <summary>Only the three states with no window worth showing surface the showcase.</summary>
    public static bool ShowsShowcase(ProductionAccessKind kind) =>
        kind == ProductionAccessKind.NotSignedIn ||
        kind == ProductionAccessKind.NoAccess ||
        kind == ProductionAccessKind.PendingSetup;
}

/// <summary>
/// Remembers the user last granted access; Forget() clears it.
/// </summary>
public sealed class ProductionAccessMemory
{
    private readonly object _gate = new();
    private string _grantedUserId;

    public bool IsGranted(string userId)
    {
        if (string.IsNullOrEmpty(userId)) return false;
        // Only a non-empty id can match, so a cleared memory never grants an empty id.
        lock (_gate) { return _grantedUserId == userId; }
    }

    public void RememberGranted(string userId)
    {
        if (string.IsNullOrEmpty(userId)) return;
        lock (_gate) { _grantedUserId = userId; }
    }

    public void Forget() { lock (_gate) { _grantedUserId = null; } }
}

/// <summary>
/// The single decision core both Production entry points go through. Host-free, taking
/// delegates; <c>post</c> dispatches the outcome back to the host.
/// </summary>
public sealed class ProductionEntryCoordinator : System.IDisposable
{
    private readonly IProductionAccessProbe _probe;
    private readonly IProductionEntrySurfaces _surfaces;
    private readonly System.Action<System.Action> _post;
    private readonly System.Threading.CancellationTokenSource _cts = new();
    private int _checking;
    private volatile bool _disposed;

    public ProductionEntryCoordinator(
        IProductionAccessProbe probe, IProductionEntrySurfaces surfaces,
        System.Action<System.Action> post)
    {
        _probe = probe ?? throw new System.ArgumentNullException(nameof(probe));
        _surfaces = surfaces ?? throw new System.ArgumentNullException(nameof(surfaces));
        _post = post ?? throw new System.ArgumentNullException(nameof(post));
    }

    public bool IsChecking => System.Threading.Volatile.Read(ref _checking) == 1;

    /// <summary>
    /// Check entitlement once, then (dispatched back) open the window or surface the showcase.
    /// A second request while one is in flight is absorbed; a probe exception is treated as
    /// Unverified; a cancellation after disposal is ignored.
    /// </summary>
    public async System.Threading.Tasks.Task RequestAsync(ProductionEntryPoint origin, bool fromShowcase = false)
    {
        if (_disposed) return;
        // The 0-to-1 swap lets only one check run at once; later calls return immediately instead
        // of queueing.
        if (System.Threading.Interlocked.CompareExchange(ref _checking, 1, 0) != 0) return;
        ProductionAccessKind kind;
        try
        {
            try { kind = await _probe.CheckAsync(_cts.Token).ConfigureAwait(false); }
            catch (System.OperationCanceledException) when (_disposed) { return; }
            catch (System.Exception ex)
            {
                Serilog.Log.Warning(ex, "Production entry: access probe failed; opening the window");
                // A failed probe maps to Unverified, which opens the window rather than blocking
                // the user.
                kind = ProductionAccessKind.Unverified;
            }
            if (_disposed) return;

            if (ProductionAccessRules.ShowsShowcase(kind))
            {
                // Disposal is checked again inside the posted action because it may happen before
                // the host runs it.
                _post(() => { if (!_disposed) _surfaces.ShowShowcase(origin, kind); });
                return;
            }
            _post(() =>
            {
                if (_disposed) return;
                // The showcase is closed only when the window actually opens; a showcase outcome
                // leaves it up.
                if (fromShowcase) _surfaces.CloseShowcase();
                _surfaces.OpenWindow(origin);
            });
        }
        finally
        {
            // Reset in finally so a failed or cancelled check never blocks later requests.
            System.Threading.Interlocked.Exchange(ref _checking, 0);
        }
    }

    public void Dispose()
    {
        _disposed = true;
        // Disposing cancels any running probe; its cancellation is then swallowed by the disposed
        // filter.
        try { _cts.Cancel(); } catch (System.ObjectDisposedException) { }
    }
}
