using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SmartBrowse.Models;

namespace SmartBrowse.UI.Data;

/// <summary>Abstracción local sobre el origen de assets del Asset Browser: las fuentes configuradas, su indexado y la extracción de archivos.</summary>
public interface IAssetLibrarySource
{
    /// <summary>
    /// Raised when sources are added, removed or toggled.
    /// </summary>
    event EventHandler? SourcesChanged;

    Task<IReadOnlyList<AssetRecord>> GetAssetsAsync(CancellationToken ct = default);

    Task<IReadOnlyList<LibrarySource>> GetSourcesAsync(CancellationToken ct = default);

    /// <summary>
    /// The result reports whether the folder could be added as a source.
    /// </summary>
    Task<SourceMutationResult> AddSourceAsync(string folderPath, CancellationToken ct = default);

    Task<SourceMutationResult> ReindexSourceAsync(string sourceId, CancellationToken ct = default);

    Task RemoveSourceAsync(string sourceId, CancellationToken ct = default);

    /// <summary>
    /// Returns the new enabled state of the source.
    /// </summary>
    Task<bool> ToggleSourceAsync(string sourceId, CancellationToken ct = default);

    /// <summary>
    /// Copies the asset file out of its source; false when that did not happen.
    /// </summary>
    Task<bool> ExtractFileAsync(AssetRecord record, CancellationToken ct = default);

    /// <summary>
    /// Index cache folder; its size is measured by GetCacheSizeBytes.
    /// </summary>
    string GetCacheDirectory();

    /// <summary>Tamaño del caché local, en bytes.</summary>
    long GetCacheSizeBytes();

    /// <summary>
    /// Clears the local index cache.
    /// </summary>
    Task ClearIndexCacheAsync(CancellationToken ct = default);
}
