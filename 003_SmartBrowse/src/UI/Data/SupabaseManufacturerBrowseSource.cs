using Newtonsoft.Json.Linq;
using Lordador.Auth.Supabase;
using Serilog;
using SmartBrowse.Models;
using SmartBrowse.Models.Cloud;
using SmartBrowse.Services.Cloud;
using SmartBrowse.UI.Data.Cloud;

namespace SmartBrowse.UI.Data;

/// <summary>The "Markes" tab catalogue from Supabase — brands INDEPENDENT of family
/// visibility, because a brand with private/requested families would otherwise pop
/// out (255 with families vs 295 listed brands). Two reads, each guarded:
/// 1. <c>browse-families</c> scope=manufacturer → page-followed rows → per-brand
///    category folders + `has` visibility flags (private content non-viewable);
/// 2. <c>{"action":"brands"}</c> → the FULL listed directory, ALWAYS shown (authed —
///    member's own private content) even when families were filtered out.
/// Merge: <see cref="CloudJson.MergeBrandDirectory"/>; brands with families but absent
/// from the directory are not shown (info-logged). No directory → brands derived from
/// families only.</summary>
public sealed class SupabaseManufacturerBrowseSource(ISupabaseAuthService auth) : IManufacturerBrowseSource
{
    /// <summary>
    /// One HttpClient shared by all instances of this source, reused across calls rather than
    /// created per request.
    /// </summary>
    private static readonly HttpClient Http = new();
    private readonly ISupabaseAuthService _auth = auth ?? throw new ArgumentNullException(nameof(auth));
    private readonly ILogger _logger = Log.Logger;

    public async Task<IReadOnlyList<CloudManufacturer>> GetCatalogAsync(CancellationToken ct = default)
    {
        // Parallel: family fetch (visibility-filtered) + brand directory (guarded, full).
        var directoryTask = FetchBrandDirectoryAsync(ct);
        JObject? data;
        try
        {
            // The directory task is already running here, so the two reads overlap; any exit
            // before awaiting it must still observe it.
            data = await BrowsePageLoop.FetchAllAsync(
                    Http, _auth, new JObject { ["scope"] = "manufacturer" }, _logger, ct)
                .ConfigureAwait(false);
        }
        catch
        {
            // Observe the directory task before rethrowing so its fault, if any, is not left
            // unobserved when the family read fails.
            ObserveQuietly(directoryTask);
            throw;
        }
        if (data is null)
        {
            ObserveQuietly(directoryTask);
            // Unlike the directory, the family read is mandatory: without it there are no folders
            // to show, so the failure propagates.
            throw new InvalidOperationException("browse-families (manufacturer) unavailable");
        }

        var fromRows = CloudJson.GroupManufacturers(data, ManufacturerCategories.Vocabulary);
        // Awaited only after the family rows are grouped; a cancellation or session-expiry thrown
        // by the directory read surfaces here.
        var directory = await directoryTask.ConfigureAwait(false);
        if (directory is null)
        {
            // Degraded mode: brands listed only in the directory, with no families, are missing
            // from this result.
            _logger.Warning("browse-families brand directory unavailable — brands derived from families only");
            return fromRows;
        }

        var merged = CloudJson.MergeBrandDirectory(fromRows, directory);
        // Brands with families but missing from the directory are dropped from the tab.
        var kept = new HashSet<string>(merged.Select(m => m.Id), StringComparer.Ordinal);
        // Counts by Id with ordinal comparison, so ids differing only in case count as different
        // brands.
        var dropped = fromRows.Count(m => !kept.Contains(m.Id));
        if (dropped > 0)
            _logger.Information(
                "Manufacturer catalogue: {Dropped} brand(s) with families but absent from the directory (unlisted meanwhile) — not shown", dropped);
        return merged;
    }

    /// <summary>Brand directory read; null on any failure (warn-logged, never thrown).</summary>
    private async Task<JArray?> FetchBrandDirectoryAsync(CancellationToken ct)
    {
        try
        {
            var json = await AuthorizedCloudCall.PostJsonAsync(
                    Http, _auth, "browse-families", "{\"action\":\"brands\"}", _logger, ct)
                .ConfigureAwait(false);
            if (json is null) return null;
            // A reply without a brands array, or with a non-array value there, yields null and
            // takes the families-only path.
            return JObject.Parse(json)["brands"] as JArray;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (SupabaseSessionExpiredException) { throw; } // the VM's handler signs out
        catch (Exception ex)
        {
            _logger.Warning(ex, "browse-families brand directory failed");
            return null;
        }
    }

    /// <summary>Retrieve a losing task's exception (no unobserved-exception noise).</summary>
    private static void ObserveQuietly(Task t) => t.ContinueWith(
        static task => _ = task.Exception, TaskContinuationOptions.OnlyOnFaulted);
}
