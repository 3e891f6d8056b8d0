using System.Collections.Generic;
using System.Linq;
using Lordador.Licensing.Core;

namespace SmartBrowse.Services.Licensing;

/// <summary>
/// Whether a browser is locked for the current licence: each browser is one module slug of the
/// entitlement, and a browser is locked when the resolved entitlement does not list its slug.
/// </summary>
public sealed class BrowserAccessService
{
    /// <summary>
    /// Browsers the Free floor lists. Asset Browser, Community and Organisation are the restricted
    /// ones (they have an upgrade pitch), so they are not free.
    /// </summary>
    private static readonly IReadOnlyList<BrowserId> FreeBrowsers = new[]
    {
        BrowserId.InternalFamilies,
        BrowserId.ProjectFamilies,
        BrowserId.ManufacturerBrowse
    };

    private readonly ILicenseService _license;

    public BrowserAccessService(ILicenseService license)
    {
        _license = license;
    }

    public bool IsLocked(BrowserId browser) => !_license.IsModuleEntitled(SlugFor(browser));

    /// <summary>Module slug of a browser; the organisation library is the team-governance module.</summary>
    private static string SlugFor(BrowserId browser) => browser switch
    {
        BrowserId.InternalFamilies => "smartbrowse.internal_families",
        BrowserId.AssetBrowser => "smartbrowse.asset_browser",
        BrowserId.ProjectFamilies => "smartbrowse.project_families",
        BrowserId.DalrebexBrowse => "smartbrowse.dalrebex_browse",
        BrowserId.ManufacturerBrowse => "smartbrowse.manufacturer_browse",
        BrowserId.CommunityBrowse => "smartbrowse.community_browse",
        BrowserId.OrgBrowse => "smartbrowse.team_governance",
        _ => string.Empty
    };

    /// <summary>The slugs of <see cref="FreeBrowsers"/>.</summary>
    public static IReadOnlyList<string> FreeModuleSlugs => FreeBrowsers.Select(SlugFor).ToList();
}
