using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Serilog;

namespace Production.Services.Revit;

/// <summary>
/// Revit main-thread handler for Production: queues actions and runs them when Revit raises
/// the external event.
/// </summary>
internal sealed class ProductionEventHandler : IExternalEventHandler
{
    // Tagged so a pending caller can be told WHY its action did not run: a teardown must surface
    // as a bridge fault, not a silent hang.
    private readonly ConcurrentQueue<QueuedAction> _queue = new();

    /// <summary>
    /// Each entry carries its own fault hook, so teardown can fail exactly the callers that asked
    /// to hear about it.
    /// </summary>
    private readonly struct QueuedAction
    {
        public QueuedAction(Action<UIApplication> run, Action<Exception>? fail)
        {
            Run = run;
            Fail = fail;
        }

        public Action<UIApplication> Run { get; }
        public Action<Exception>? Fail { get; }
    }

    public void Enqueue(Action<UIApplication> action)
    {
        // A null action is skipped rather than thrown at the caller.
        if (action is not null) _queue.Enqueue(new QueuedAction(action, null));
    }

    /// <summary>
    /// Enqueues <paramref name="run"/> paired with an optional <paramref name="fail"/> handler that
    /// receives any exception meant for the awaiting caller (<see cref="RevitBridge.RunAsync{T}(Func{UIApplication, T}, CancellationToken)"/>
    /// routes this to TrySetException).
    /// </summary>
    internal void Enqueue(Action<UIApplication> run, Action<Exception>? fail)
    {
        if (run is not null) _queue.Enqueue(new QueuedAction(run, fail));
    }

    public void Execute(UIApplication app)
    {
        // Drains to empty, including actions queued while earlier ones run, so one raise can serve
        // many enqueues.
        while (_queue.TryDequeue(out var item))
        {
            try { item.Run(app); }
            catch (Exception ex)
            {
                // Exceptions are swallowed here so one failing action cannot stop the rest of the
                // batch; RunAsync callers receive their own exception through the task instead.
                Log.Warning(ex, "Production Revit action failed");
            }
        }
    }

    /// <summary>
    /// Faults and drains everything still queued during teardown — so a caller awaiting
    /// <see cref="RevitBridge.RunAsync{T}(Func{UIApplication, T}, CancellationToken)"/> is told why,
    /// instead of waiting on a handler that will never run.
    /// </summary>
    public void FailPending(Exception ex)
    {
        while (_queue.TryDequeue(out var item))
        {
            // Plain Enqueue entries have no fault hook and are dropped silently here.
            try { item.Fail?.Invoke(ex); }
            catch (Exception e) { Log.Warning(e, "Production Revit pending-fault handler failed"); }
        }
    }

    public string GetName() => "Lordador.Production.ExternalEvent";
}

/// <summary>
/// The single point for talking to Revit from off-thread code. Backed by one
/// <see cref="ExternalEvent"/>. Until <see cref="Initialize"/> runs this is "not ready".
/// </summary>
internal static class RevitBridge
{
    private static volatile ProductionEventHandler? _handler;
    private static volatile ExternalEvent? _event;
    private static volatile Dispatcher? _wpfDispatcher;

    public static bool IsReady => _event is not null;

    public static Dispatcher WpfDispatch =>
        _wpfDispatcher ?? throw new BridgeNotReadyException();

    public static void Initialize()
    {
        // Captures the dispatcher of the calling thread, so this must run on the thread that owns
        // the WPF UI.
        _wpfDispatcher = Dispatcher.CurrentDispatcher;
        _handler = new ProductionEventHandler();
        // ExternalEvent.Create must be called from a valid Revit API context such as startup.
        _event = ExternalEvent.Create(_handler);
        Log.Information("Production Revit bridge initialised.");
    }

    /// <summary>
    /// Tears the bridge down and fails every caller still waiting on
    /// <see cref="RunAsync{T}(Func{UIApplication, T}, CancellationToken)"/> with
    /// <see cref="BridgeNotReadyException"/>. Without this a pending task is awaited by a handler
    /// that will never run.
    /// </summary>
    public static void Dispose()
    {
        var handler = _handler;
        var ev = _event;
        // Fields are cleared before the sweep so new calls see "not ready" instead of queuing
        // behind a dead handler.
        _handler = null;
        _event = null;
        // Pending callers are swept first.
        try { handler?.FailPending(new BridgeNotReadyException()); }
        catch (Exception ex) { Log.Debug(ex, "Production Revit bridge pending-fault sweep failed"); }
        try { ev?.Dispose(); }
        catch (Exception ex) { Log.Debug(ex, "Production Revit bridge dispose failed"); }
    }

    public static bool Invoke(Action<UIApplication> action)
    {
        // Locals snapshot the volatile fields so a concurrent Dispose cannot null them between the
        // check and the use.
        var h = _handler;
        var ev = _event;
        if (h is null || ev is null || action is null) return false;
        h.Enqueue(action);
        // Raise only requests execution; the action runs later, on Revit's next idle cycle.
        ev.Raise();
        return true;
    }

    /// <summary>
    /// Runs <paramref name="work"/> on Revit's thread from off-thread code and resolves with its
    /// result. Cancellation is advisory: it completes the awaiting task promptly, but work that has
    /// been enqueued is not withdrawn.
    /// </summary>
    public static Task<T> RunAsync<T>(Func<UIApplication, T> work, CancellationToken ct)
    {
        if (work is null) throw new ArgumentNullException(nameof(work));

        // Continuations run asynchronously so an awaiter's code never runs inline on Revit's
        // thread inside the handler.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

        var h = _handler;
        var ev = _event;
        if (h is null || ev is null)
        {
            tcs.TrySetException(new BridgeNotReadyException());
            return tcs.Task;
        }

        // Advisory: an already-raised ExternalEvent request isn't withdrawn, but cancelling the
        // caller's wait must complete the task promptly rather than leaving it pending until Revit
        // eventually executes.
        var registration = default(CancellationTokenRegistration);
        if (ct.CanBeCanceled)
            registration = ct.Register(() => tcs.TrySetCanceled());

        // Pass a fault handler so a pending request failed by Dispose completes the awaiter
        // instead of orphaning it.
        h.Enqueue(
            app =>
            {
                // A cancelled task skips the work, so a cancelled request usually causes no model
                // change even though it stays queued.
                if (tcs.Task.IsCompleted) return; // already completed or cancelled
                try
                { tcs.TrySetResult(work(app)); }
                catch (Exception ex)
                { tcs.TrySetException(ex); }
                finally
                { registration.Dispose(); }
            },
            // Teardown / fault hook — releases the registration off the happy path too.
            ex =>
            {
                try
                { tcs.TrySetException(ex); }
                finally
                { registration.Dispose(); }
            });
        ev.Raise();
        return tcs.Task;
    }

    /// <summary>
    /// Like <see cref="RunAsync{T}(Func{UIApplication, T}, CancellationToken)"/> but yields
    /// <paramref name="notReadyValue"/> instead of faulting when the bridge is down — for callers
    /// that should fall back rather than treat a not-yet-ready bridge as an error.
    /// </summary>
    public static Task<T> RunAsync<T>(Func<UIApplication, T> work, T notReadyValue, CancellationToken ct)
    {
        var h = _handler;
        var ev = _event;
        if (h is null || ev is null)
            return Task.FromResult(notReadyValue);

        // A race with Dispose after this check still yields a BridgeNotReadyException rather than
        // the fallback value.
        return RunAsync(work, ct);
    }
}
