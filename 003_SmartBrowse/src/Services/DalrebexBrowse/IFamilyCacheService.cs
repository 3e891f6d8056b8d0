using System.Threading;
using System.Threading.Tasks;

namespace SmartBrowse.Services.DalrebexBrowse;

public interface IFamilyCacheService
{
    /// <summary>Devuelve la ruta local de la familia, descargándola si es la primera vez (o si el archivo del caché se perdió).</summary>
    Task<string> EnsureCachedAsync(
        string familyId,
        string downloadUrl,
        CancellationToken ct = default);

    /// <summary>
    /// Size and file count of the local cache, used to display usage.
    /// </summary>
    long CacheSizeBytes { get; }
    int CachedFileCount { get; }
    void ClearCache();
}
