using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using Production.Services.Data.Bcfzip;
using Serilog;

namespace Production.UI.ViewModels.Import;

/// <summary>The one import that carries an owner window.</summary>
internal sealed class ImportRequest
{
    public Window Owner { get; init; } = null!;
    public string FilePath { get; init; } = "";
    public BcfArchive Archive { get; init; } = new();
    public Guid OrgId { get; init; }
    /// <summary>The session the file is bound to, or the one just created when the file had none.</summary>
    public Guid BcfId { get; init; }
    /// <summary>
    /// True when BcfId was created for this file rather than read from it.
    /// </summary>
    public bool IsNewSession { get; init; }
    public Guid UserId { get; init; }
}

/// <summary>Whether the import ran to its end (even a stopped run) or never started writing.</summary>
internal enum ImportOutcomeKind
{
    /// <summary>Left before the run: the preview was cancelled, access was refused or the plan failed.</summary>
    Abandoned,
    /// <summary>The run took place and produced a report.</summary>
    Finished,
}

/// <summary>What a finished import did, handed back to the dialog layer along with the report.</summary>
internal sealed class ImportOutcome
{
    public ImportOutcomeKind Kind { get; init; }
    public BcfImportReport Report { get; init; } = null!;
    public bool SessionRemoved { get; init; }
}

/// <summary>What the mismatch review renders.</summary>
internal sealed class ReviewRequest
{
    public Window Owner { get; init; } = null!;
    public IReadOnlyList<HeaderDifference> Differences { get; init; } = new List<HeaderDifference>();
}

/// <summary>
/// Resumes a task for <c>Dispatcher.BeginInvoke</c>.
/// </summary>
internal readonly struct UiResume(Dispatcher dispatcher) : System.Runtime.CompilerServices.INotifyCompletion
{
    private readonly Dispatcher _dispatcher = dispatcher;
    public UiResume GetAwaiter() => this;
    /// <summary>
    /// Already on the dispatcher thread means the await finishes synchronously and OnCompleted is
    /// never called.
    /// </summary>
    public bool IsCompleted => _dispatcher.CheckAccess();
    public void OnCompleted(Action continuation)
    {
        var ran = 0; // 0 = not yet, 1 = ran; set by the thread that won
        Action once = () =>
        {
            // Exchange lets only the first caller through, so the dispatcher, the Aborted event
            // and the status check can all call once while the continuation runs a single time.
            if (Interlocked.Exchange(ref ran, 1) == 0) continuation();
        };
        // A dispatcher that is shutting down will not run queued work, so the continuation runs inline.
        if (_dispatcher.HasShutdownStarted)
        {
            once();
            return;
        }
        DispatcherOperation op;
        // Any exception other than these two propagates to the awaiting code instead of running
        // inline.
        try { op = _dispatcher.BeginInvoke(DispatcherPriority.Normal, once); }
        catch (Exception ex) when (ex is InvalidOperationException or TaskCanceledException)
        {
            Log.Warning(ex, "BCF import: the dispatcher refused a continuation; it runs inline");
            once();
            return;
        }
        // An abort that lands after BeginInvoke still leaves the continuation owed, so run it inline
        // rather than leave the import stranded on an operation that won't be serviced.
        op.Aborted += (_, _) => once();
        // The Aborted handler is attached after BeginInvoke returns, so an abort that happened
        // before attachment would never raise it; this status check covers that window, and the
        // once guard stops a double run.
        if (op.Status == DispatcherOperationStatus.Aborted) once();
    }
    public void GetResult() { }
}
