using Newtonsoft.Json.Linq;
using Lordador.Auth.Supabase;
using Serilog;
using SmartBrowse.Models.Cloud;
using SmartBrowse.Services.Cloud;
using SmartBrowse.UI.Data.Cloud;

namespace SmartBrowse.UI.Data;

/// <summary>The expert community catalogue from Supabase via the <c>browse-families</c>
/// Edge Function (scope=community, <c>public.families</c>). Authed read; unavailable →
/// <see cref="InvalidOperationException"/>.
/// Page-followed in one call — the community tab must show ALL entries (backend page
/// size 200, enforced server-side).</summary>
public sealed class SupabaseDalrebexBrowseSource(ISupabaseAuthService auth) : IDalrebexBrowseSource
{
    private static readonly HttpClient Http = new();
    private readonly ISupabaseAuthService _auth = auth ?? throw new ArgumentNullException(nameof(auth));
    private readonly ILogger _logger = Log.Logger;

    public async Task<IReadOnlyList<CloudFamilyItem>> GetCatalogAsync(CancellationToken ct = default)
    {
        // A failed page makes the whole call throw rather than return a partial list, since the
        // tab must show all entries.
        var data = await BrowsePageLoop.FetchAllAsync(
                Http, _auth, new JObject { ["scope"] = "community" }, _logger, ct)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException("browse-families (community) unavailable");

        return (data["families"] as JArray ?? new JArray())
            .Select(t => CloudJson.ParseFamilyRow(t)!)
            .Where(f => f is not null && !string.IsNullOrEmpty(f.Id))
            .ToList();
    }
}
