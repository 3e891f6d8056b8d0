using SmartBrowse.Models.Cloud;

namespace SmartBrowse.UI.Data;

/// <summary>Signed out / no manifest: manufacturer tab stays empty. The catalogue is the
/// Bureau <c>manufacturers</c> (guarded, click-to-pull), never the device's coworker files.</summary>
public sealed class EmptyManufacturerBrowseSource : IManufacturerBrowseSource
{
    /// <summary>
    /// Returns a fresh empty list on every call, completing synchronously with no network or auth
    /// access.
    /// </summary>
    public Task<IReadOnlyList<CloudManufacturer>> GetCatalogAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<CloudManufacturer>>([]);
}

/// <summary>Not signed in: community tab stays empty (no fiction).</summary>
public sealed class EmptyDalrebexBrowseSource : IDalrebexBrowseSource
{
    /// <summary>
    /// Same empty, already-completed result as the manufacturer stub, so the community tab renders
    /// with zero rows rather than an error.
    /// </summary>
    public Task<IReadOnlyList<CloudFamilyItem>> GetCatalogAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<CloudFamilyItem>>([]);
}
