using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SynthesisCockpit.Services.Avatars
{
    /// <summary>
    /// Coalesces concurrent lookups of the same key onto ONE in-flight task: the first caller starts the
    /// work, every overlapping caller awaits that same task, and the entry is removed once the work
    /// completes — so a successful result is afterwards served from whatever cache the factory itself
    /// writes, not duplicated here (callers MUST funnel successes through their cache; a faulted or
    /// cancelled task simply evicts, and the next caller retries cleanly).
    /// <para>Thread-safe.</para>
    /// </summary>
    public sealed class InFlightCoalescer<TKey, TValue>
    {
        private readonly object _gate = new object();
        private readonly Dictionary<TKey, Task<TValue>> _inFlight;

        public InFlightCoalescer(IEqualityComparer<TKey> comparer = null)
        {
            _inFlight = new Dictionary<TKey, Task<TValue>>(comparer ?? EqualityComparer<TKey>.Default);
        }

        /// <summary>Keys currently in flight — exposed so callers can assert they drain to zero.</summary>
        public int InFlightCount
        {
            get { lock (_gate) return _inFlight.Count; }
        }

        /// <summary>
        /// Returns the in-flight task for <paramref name="key"/> if one exists; otherwise calls
        /// <paramref name="start"/> exactly once and tracks its task until it settles.
        /// A factory that throws before returning a task is surfaced as a faulted task and never cached.
        /// </summary>
        public Task<TValue> GetOrStart(TKey key, Func<Task<TValue>> start)
        {
            if (start == null) throw new ArgumentNullException(nameof(start));

            lock (_gate)
            {
                // An overlapping caller gets the same wrapped task, so all of them observe one
                // result or one fault.
                if (_inFlight.TryGetValue(key, out var existing)) return existing;

                Task<TValue> startedTask;
                // The factory runs inside the lock, so it must only start work and return quickly;
                // it must not call back into this coalescer.
                try { startedTask = start(); }
                catch (Exception e) { return Task.FromException<TValue>(e); }

                // Declared before the continuation so it can evict ITS OWN entry: a completion
                // must never remove a DIFFERENT task that has since re-registered the key.
                Task<TValue> settled = null;
                // ContinueWith returns the original task, and Unwrap yields it, so callers see its
                // result or exception unchanged after eviction.
                settled = startedTask.ContinueWith(t =>
                {
                    lock (_gate)
                    {
                        // If a later caller re-registered the key after eviction, this check
                        // leaves that newer task in place.
                        if (_inFlight.TryGetValue(key, out var current) && ReferenceEquals(current, settled))
                            _inFlight.Remove(key);
                    }
                    return t;
                }, TaskScheduler.Default).Unwrap();

                // Registration happens under the same lock as the lookup, so two callers can never
                // both start the work.
                _inFlight[key] = settled;
                return settled;
            }
        }
    }
}
