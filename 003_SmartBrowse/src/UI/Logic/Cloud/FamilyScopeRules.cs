using System.Collections.Generic;
using System.Linq;
using SmartBrowse.Models.Cloud;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// What a family's scope (community or manufacturer, see <see cref="FamilyScope.Resolve"/>)
/// allows in the detail panel: whose name is shown, who gets the Manage button, which window
/// may open it and which similar families sit beside it.
/// </summary>
public static class FamilyScopeRules
{
    /// <summary>A community family names its creator; a manufacturer family speaks for the brand.</summary>
    public static bool ShowsPublisher(CloudFamilyItem? family) =>
        family is not null && family.IsCommunity;

    /// <summary>
    /// Manage is offered on the caller's own community family, and only where the host can take
    /// the caller to its management page.
    /// </summary>
    public static bool CanManage(CloudFamilyItem? family, bool hostCanManage) =>
        hostCanManage && family is not null && family.IsMine && family.IsCommunity;

    /// <summary>A host with a scope shows only families of that scope; a host without one shows any.</summary>
    public static bool HostAccepts(string? hostScope, CloudFamilyItem? family)
    {
        if (family is null) return false;
        var host = (hostScope ?? string.Empty).Trim().ToLowerInvariant();
        return host.Length == 0 || family.EffectiveScope == host;
    }

    /// <summary>Similar families of the open family's scope, without the open family itself.</summary>
    public static IEnumerable<CloudFamilyItem> FilterSimilar(IEnumerable<CloudFamilyItem>? similar, CloudFamilyItem? open)
    {
        if (similar is null) return Enumerable.Empty<CloudFamilyItem>();
        if (open is null) return similar.Where(s => s is not null);
        string scope = open.EffectiveScope;
        return similar.Where(s => s is not null
                                  && s.Id != open.Id
                                  && s.EffectiveScope == scope);
    }
}
