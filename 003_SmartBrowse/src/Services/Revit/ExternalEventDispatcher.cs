using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using SmartBrowse.EventHandlers;

namespace SmartBrowse.Services.Revit
{
    /// <summary>
    /// Generic, type-safe dispatcher: callers personalize via TRequest/TResult only; the dispatcher picks the
    /// matching registered IRevitEventHandler by TRequest at runtime. One instance serves the whole app.
    /// DispatchAsync(TRequest) → TResult: dictionary lookup on typeof(TRequest), SetPending + Raise,
    /// await handler.Task with timeout-cancel.
    /// </summary>
    public sealed class ExternalEventDispatcher : IExternalEventDispatcher
    {
        private readonly IReadOnlyDictionary<Type, IRevitEventHandler> _handlers;
        private readonly ILogger _logger;

        public ExternalEventDispatcher(IEnumerable<IRevitEventHandler> handlers, ILogger logger)
        {
            // ToDictionary throws at construction if two handlers share a RequestType, so each
            // request type must map to exactly one handler.
            _handlers = handlers.ToDictionary(h => h.RequestType);
            _logger   = logger;
        }

        public async Task<TResult> DispatchAsync<TRequest, TResult>(TRequest request, CancellationToken ct = default, TimeSpan? timeout = null)
            where TRequest : class
            where TResult : class
        {
            if (!_handlers.TryGetValue(typeof(TRequest), out var handler))
                throw new InvalidOperationException($"No ExternalEventHandler registered for request type {typeof(TRequest).Name}");

            // RunContinuationsAsynchronously keeps the awaiting caller from resuming inline on the
            // Revit main thread when the handler completes the source.
            var tcs = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Hand the request and completion source to the handler thread
            handler.SetPendingRequest(request, tcs);

            // Raise the external event (queued for Revit main thread)
            handler.ExternalEvent.Raise();

            // Link the caller's cancellation token with overall timeout
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The default limit is 60 seconds. A request still queued behind other Revit work
            // counts against it, so long jobs pass their own timeout.
            linked.CancelAfter(timeout ?? TimeSpan.FromSeconds(60));

            try
            {
                // Race handler completion against overall timeout — must throw OCE on timeout.
                var delay = Task.Delay(Timeout.Infinite, linked.Token);
                var winner = await Task.WhenAny(tcs.Task, delay).ConfigureAwait(false);
                // Task.Delay with an infinite duration only finishes through cancellation, so
                // losing the race means the caller cancelled or the timeout fired.
                if (!ReferenceEquals(winner, tcs.Task))
                {
                    linked.Token.ThrowIfCancellationRequested();
                }

                // tcs.Task completed: rethrow preserved exceptions (e.g. SessionLockedException with msg text).
                return (TResult)await tcs.Task.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Logged as a timeout even when the caller's own token caused the cancellation.
                // The exception is rethrown unchanged.
                _logger.Warning("ExternalEvent timed out for {Type}", typeof(TRequest).Name);
                throw;
            }
        }
    }
}
