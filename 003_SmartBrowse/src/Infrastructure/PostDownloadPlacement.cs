using System;
using System.Threading.Tasks;
using Serilog;

namespace SmartBrowse.Infrastructure;

/// <summary>
/// Post-download placement: minimize the browser windows, await the placement,
/// then restore — also when the placement fails.
/// </summary>
internal static class PostDownloadPlacement
{
    /// <summary>
    /// Minimizes the open browser window(s), awaits <paramref name="placeAsync"/>,
    /// restores. Never throws: a placement failure is logged and the browser is
    /// still restored.
    /// </summary>
    public static async Task TryPlaceAsync(long typeId, Func<long, Task> placeAsync)
    {
        // No type to place, or nothing to place it with.
        if (typeId == 0 || placeAsync is null)
            return;

        // Read at call time, so a change takes effect on the next download.
        if (!PlacementPreferences.PlaceAfterDownload)
            return;

        // The using block restores the windows even when placement throws.
        using (BrowserWindowManager.MinimizeForPlacement())
        {
            try
            {
                // Resumes on the UI thread, needed because restoring window states is WPF UI work.
                await placeAsync(typeId).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // Logged, not rethrown, so callers never see placement failures.
                Log.Error(ex, "Post-download placement failed for type {TypeId}", typeId);
            }
        }
    }
}
