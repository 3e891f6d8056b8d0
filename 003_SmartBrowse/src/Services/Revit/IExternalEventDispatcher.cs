/*
 * Sends a typed request through the external event mechanism and awaits a typed result, with an
 * optional timeout and cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SmartBrowse.Services.Revit;

public interface IExternalEventDispatcher
{
    Task<TResult> DispatchAsync<TRequest, TResult>(
        TRequest request,
        CancellationToken ct = default,
        TimeSpan? timeout = null)
        where TRequest : class
        where TResult : class;
}
