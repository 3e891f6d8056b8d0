/*
 * Stub asset search: SearchAsync writes the query and folder path to the debug log, then returns a
 * completed task holding an empty list.
 */
using Serilog;
using SmartBrowse.Models;
using SmartBrowse.Models.Enums;

namespace SmartBrowse.Services.Search;

/// <summary>
/// Asset search that logs the query and returns empty results.
/// </summary>
public sealed class AssetSearchService : IAssetSearchService {
    private readonly ILogger _logger;

    public AssetSearchService(ILogger logger) {
        _logger = logger;
    }

    public Task<IReadOnlyList<AssetRecord>> SearchAsync(string query, string? folderPath = null,
        Discipline? discipline = null, string? sourceId = null, CancellationToken ct = default) {
        _logger.Debug("AssetSearch: query={Q} folder={F}", query, folderPath);
        // A new list is built on each call, so every caller gets its own empty result.
        return Task.FromResult<IReadOnlyList<AssetRecord>>(new List<AssetRecord>());
    }
}
