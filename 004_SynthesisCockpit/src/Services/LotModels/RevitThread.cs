using Autodesk.Revit.UI;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SynthesisCockpit.Services.LotModels
{
    /// <summary>
    /// Marshals a callback onto the Revit main thread and awaits its result,
    /// giving up when Revit does not start the work in time.
    /// </summary>
    internal static class RevitThread
    {
        /// <summary>Bounds the wait for main-thread availability without changing each caller.</summary>
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(2);

        public static Task<T> RunAsync<T>(Func<UIApplication, T> work) => RunAsync(work, DefaultTimeout);

        public static Task<T> RunAsync<T>(Func<UIApplication, T> work, TimeSpan timeout)
        {
            if (work == null) throw new ArgumentNullException(nameof(work));
            // Task.Delay rejects spans above int.MaxValue milliseconds, so they are refused here
            // rather than later on the timer.
            if (timeout <= TimeSpan.Zero || timeout == Timeout.InfiniteTimeSpan || timeout.TotalMilliseconds > int.MaxValue)
                throw new ArgumentOutOfRangeException(
                    nameof(timeout), timeout, "A finite, positive timeout is required.");

            // Continuations run asynchronously so awaiting code never resumes inline on the Revit
            // main thread.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!RevitContextService.IsReady)
            {
                tcs.SetException(new InvalidOperationException("Revit thread bridge is not ready."));
                return tcs.Task;
            }

            // 0 = pending, 1 = running, 2 = given up. Interlocked makes the
            // handover single: whichever side moves the state first wins, the
            // other backs off.
            int state = 0;
            try
            {
                RevitContextService.InvokeOnRevitThread(app =>
                {
                    // Only the transition from pending runs the work; if the timeout already
                    // claimed the state, late work is skipped.
                    if (Interlocked.CompareExchange(ref state, 1, 0) != 0) return;
                    try { tcs.TrySetResult(work(app)); }
                    catch (Exception ex) { tcs.TrySetException(ex); }
                });
            }
            catch (Exception ex)
            {
                // Marking given up keeps a callback that was queued despite the exception from
                // running.
                Interlocked.Exchange(ref state, 2);
                LogService.Warning("RevitThread: could not queue work ({Message})", ex.Message);
                tcs.TrySetException(ex);
                return tcs.Task;
            }

            // The timeout covers only the wait for the work to start; once running it is never cut
            // short.
            Task.Delay(timeout).ContinueWith(_ =>
            {
                // If the work already started, the timeout does nothing and the task waits for the
                // work's own result.
                if (Interlocked.CompareExchange(ref state, 2, 0) != 0) return;
                LogService.Warning("RevitThread: work not started after {Seconds}s — dropped or Revit busy", (int)timeout.TotalSeconds);
                tcs.TrySetException(new TimeoutException("Revit did not run the queued work in time."));
            }, TaskScheduler.Default);

            return tcs.Task;
        }
    }
}
