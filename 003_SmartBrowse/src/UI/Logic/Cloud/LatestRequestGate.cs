using System.Threading;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// Cancel-and-version guard for superseded async loads, so a slow response that
/// finishes late (search text changed, panel closed, or the request was cancelled)
/// cannot overwrite the UI with stale results. Not thread-safe: Begin / IsCurrent /
/// Invalidate are meant to be called from a single owner thread.
/// </summary>
public sealed class LatestRequestGate
{
    private int _generation;
    private CancellationTokenSource _cts;

    /// <summary>
    /// Starts a new request: cancels the previous one and hands out a fresh token
    /// plus its version.
    /// </summary>
    public CancellationToken Begin(out int generation)
    {
        // Cancelling before replacing means the previous load's token fires even though its source
        // is dropped; that source is not disposed here.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        // Pre-increment so the first request gets version 1 and a caller holding 0 is never
        // current.
        generation = ++_generation;
        return _cts.Token;
    }

    /// <summary>True when <paramref name="generation"/> is still the latest request.</summary>
    public bool IsCurrent(int generation) => generation == _generation;

    /// <summary>
    /// Cancels and supersedes any in-flight request without starting a new one,
    /// so a late response from a since-closed view cannot land.
    /// </summary>
    public void Invalidate()
    {
        // Bumping the version without handing it out makes every outstanding generation stale,
        // even if the load ignores its token.
        _generation++;
        _cts?.Cancel();
        _cts = null;
    }
}
