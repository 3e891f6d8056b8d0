using Newtonsoft.Json.Linq;
using Serilog;
using SmartBrowse.Services.Cloud;

namespace SmartBrowse.UI.Data;

/// <summary>Page-followed <c>browse-families</c> calls, merged into one body (backend cap 200/page).</summary>
internal static class BrowsePageLoop
{
    /// <summary>Safety valve: 50 pages ≈ 10k rows per source — beyond that, keep what's fetched.</summary>
    private const int MaxPages = 50;

    /// <summary>Fetch every page for <paramref name="bodyTemplate"/> (its <c>cursor</c> is
    /// managed by the loop) and concatenate <c>families</c>. The first page's
    /// other fields (<c>folders</c>, <c>total</c>, <c>brands</c>, <c>stats</c>) stand.
    /// Null when any page fails/unauthenticated.</summary>
    public static async Task<JObject?> FetchAllAsync(
        HttpClient http, Lordador.Auth.Supabase.ISupabaseAuthService auth,
        JObject bodyTemplate, ILogger logger, CancellationToken ct)
    {
        JObject? merged = null;
        string? cursor = null;
        for (var page = 0; page < MaxPages; page++)
        {
            // Clone per page so setting the cursor never mutates the caller's template; each
            // request starts from the same fields plus only this page's cursor.
            var body = (JObject)bodyTemplate.DeepClone();
            if (cursor != null) body["cursor"] = cursor;

            var json = await AuthorizedCloudCall.PostJsonAsync(
                    http, auth, "browse-families", body.ToString(Newtonsoft.Json.Formatting.None), logger, ct)
                .ConfigureAwait(false);
            // One failed page discards everything already fetched, so callers never see a silently
            // partial catalogue from a mid-loop failure.
            if (json == null) return null;

            var pageJson = JObject.Parse(json);
            if (merged == null)
            {
                // The first page becomes the result, so its folders, total, brands and stats are
                // the ones kept; later pages only contribute families.
                merged = pageJson;
            }
            else
            {
                // If the first page had no families array, later pages' families are dropped
                // rather than creating one.
                if (merged["families"] is JArray acc)
                    foreach (var f in pageJson["families"] as JArray ?? new JArray()) acc.Add(f);
            }

            cursor = (string?)pageJson["nextCursor"];
            // A missing, null or empty nextCursor ends the loop; an empty string counts as the
            // last page.
            if (string.IsNullOrEmpty(cursor)) return merged;
        }
        // Reached only when every one of the MaxPages pages returned a cursor; the merged result
        // is still returned, with the rest left unfetched.
        logger.Warning("browse-families: page cap {MaxPages} reached — catalogue truncated", MaxPages);
        return merged;
    }
}
