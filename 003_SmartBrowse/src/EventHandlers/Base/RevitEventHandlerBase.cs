using System.Collections.Concurrent;
using Autodesk.Revit.UI;
using SmartBrowse.Services.Revit;

namespace SmartBrowse.EventHandlers.Base;

/// <summary>
/// Base of every Revit external-event handler: the ExternalEvent is created with the handler, so
/// handlers must be built inside the Revit API context (at start-up). Requests handed over by the
/// dispatcher are queued, so two quick requests of the same type both run; Execute runs them on
/// Revit's thread and completes each caller's task with the result or the exception.
/// </summary>
public abstract class RevitEventHandlerBase<TRequest, TResult> : IRevitEventHandler, IExternalEventHandler
    where TRequest : class
    where TResult : class
{
    private readonly ConcurrentQueue<(TRequest Request, TaskCompletionSource<object> Tcs)> _pending = new();

    protected RevitEventHandlerBase()
    {
        ExternalEvent = ExternalEvent.Create(this);
    }

    public abstract Type RequestType { get; }

    public ExternalEvent ExternalEvent { get; }

    public abstract string GetName();

    public void SetPendingRequest(object request, TaskCompletionSource<object> tcs)
    {
        if (request is not TRequest typed)
        {
            tcs.TrySetException(new ArgumentException(
                $"{GetName()} expects {typeof(TRequest).Name}, got {request?.GetType().Name ?? "null"}."));
            return;
        }
        _pending.Enqueue((typed, tcs));
    }

    public void Execute(UIApplication app)
    {
        while (_pending.TryDequeue(out var item))
        {
            // A caller that already gave up (timeout or cancel) is not run.
            if (item.Tcs.Task.IsCompleted) continue;
            try
            {
                item.Tcs.TrySetResult(ExecuteCore(app, item.Request));
            }
            catch (Exception ex)
            {
                item.Tcs.TrySetException(ex);
            }
        }
    }

    protected abstract TResult ExecuteCore(UIApplication app, TRequest request);
}
