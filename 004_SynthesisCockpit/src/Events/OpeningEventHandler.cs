/*
 * Queues actions and runs them on the Revit API thread when Revit raises the external event.
 * Execute drains the queue until it is empty, including actions added while it runs, and logs a
 * failing action without stopping the rest. Null actions are dropped at Enqueue.
 */
using System;
using System.Collections.Concurrent;
using Autodesk.Revit.UI;
using SynthesisCockpit.Services;

namespace SynthesisCockpit.Events
{
    // ------------------------------------------------------------
    //  IExternalEventHandler — exécute les actions mises en file sur le thread API Revit.
    // ------------------------------------------------------------
    public class OpeningEventHandler : IExternalEventHandler
    {
        private readonly ConcurrentQueue<Action<UIApplication>> _queue = new();

        public void Enqueue(Action<UIApplication> action)
        {
            if (action != null) _queue.Enqueue(action);
        }

        public void Execute(UIApplication app)
        {
            while (_queue.TryDequeue(out var action))
            {
                try { action(app); }
                catch (Exception ex) { LogService.Error(ex, "OpeningEventHandler: queued action failed"); }
            }
        }

        public string GetName() => "SynthesisCockpit.ExternalEvent";
    }
}
