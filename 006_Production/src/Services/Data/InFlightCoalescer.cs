using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Production.Services.Data;

/// <summary>
/// Coalesces concurrent calls that want the same thing. When a call for
/// <typeparamref name="TKey"/> is already in flight, a second <see cref="GetOrStart"/>
/// joins that exact <see cref="Task"/> instead of starting another — so two callers
/// surfacing together pay for one network round trip, not two.
/// </summary>
/// <remarks>
/// <para>
/// This class deliberately carries no Supabase, HTTP or Revit type in its signature.
/// </para>
/// <para>
/// <b>Failure propagation.</b> Every joiner and the originator await the same task,
/// so a caller gets the exception a lone call would have thrown.
/// </para>
/// <para>
/// <b>Evicted after settling, not before.</b> See <see cref="GetOrStart"/>: evicting
/// on success as well as fault means a key is never stranded.
/// </para>
/// </remarks>
/// <typeparam name="TKey">What identifies work that is the same.</typeparam>
/// <typeparam name="TValue">The settled result. Void work passes a boolean true.</typeparam>
public sealed class InFlightCoalescer<TKey, TValue>
{
    private readonly Dictionary<TKey, Task<TValue>> _inFlight;
    private readonly object _gate = new();

    public InFlightCoalescer(IEqualityComparer<TKey>? comparer = null)
    {
        _inFlight = new Dictionary<TKey, Task<TValue>>(comparer ?? EqualityComparer<TKey>.Default);
    }

    /// <summary>How many keys have a call in flight right now (diagnostics and tests).</summary>
    public int InFlightCount { get { lock (_gate) return _inFlight.Count; } }

    /// <summary>
    /// Returns the task already running for <paramref name="key"/>, or starts one.
    /// <paramref name="start"/> runs exactly once per key per in-flight window; the
    /// result is handed to every joiner.
    ///
    /// <para><b>Eviction runs after the task settles, on success and fault alike.</b>
    /// The entry is removed by a continuation rather than when <paramref name="start"/>
    /// returns, which keeps a key joinable for the whole time its call is out.</para>
    ///
    /// <para>Late eviction must not evict a <i>later</i> call's task. Every eviction
    /// here is conditioned on the task it is evicting still being the one registered
    /// under the key, so a later call's entry survives an earlier call's settling.</para>
    ///
    /// <para>If <paramref name="start"/> throws synchronously, a faulted task carrying
    /// that exception is returned and nothing is registered.</para>
    ///
    /// <para>The continuation runs on <see cref="TaskScheduler.Default"/>, independent
    /// of the caller's <c>SynchronizationContext</c>.</para>
    /// </summary>
    public Task<TValue> GetOrStart(TKey key, Func<Task<TValue>> start)
    {
        if (start is null) throw new ArgumentNullException(nameof(start));

        // The whole check-start-add sequence is under one lock. Starting the
        // source task outside the lock would let two callers for the same key both
        // miss, both start, and both run it.
        lock (_gate)
        {
            // Only a task still in flight is found here. A settled key has already been removed,
            // so a later call starts fresh work instead of reusing an old result.
            if (_inFlight.TryGetValue(key, out var existing)) return existing;

            Task<TValue> started;
            // start runs inside the lock. It must only kick off work and return a task, never
            // block or call back into this coalescer, or every other key waits on it.
            try { started = start(); }
            catch (Exception ex) { return Task.FromException<TValue>(ex); }

            // The local is assigned by the time the continuation can run; the lambda
            // reads it for the identity check that stops a late eviction removing a
            // later call's entry.
            Task<TValue>? settled = null;

            // This is the task every caller gets back. The continuation returns t unchanged and
            // Unwrap flattens it, so callers see the original result or exception.
            settled = started.ContinueWith(
                t =>
                {
                    lock (_gate)
                    {
                        // Matching by reference and not just by key means that if this key was
                        // re-registered by a newer call, that newer entry is left alone.
                        if (_inFlight.TryGetValue(key, out var current) && ReferenceEquals(current, settled))
                            _inFlight.Remove(key);
                    }
                    return t;
                },
                TaskScheduler.Default).Unwrap();

            // Registration happens while the lock is still held. The continuation also takes the
            // lock, so it cannot run its removal before this entry exists.
            _inFlight[key] = settled;
            return settled;
        }
    }
}
