using System.Threading;
using System.Threading.Tasks;

namespace SmartBrowse.Services.Updates;

public interface IUpdateCheckService
{
    /// <summary>Comprueba si hay una versión nueva disponible.</summary>
    Task<UpdateInfo> CheckAsync(CancellationToken ct = default);

    /// <summary>Marca la versión como ya notificada.</summary>
    void MarkNotified(string version);

    bool HasPendingUpdate { get; }

    /// <summary>URL de las release notes de la versión disponible.</summary>
    string? PendingNotesUrl { get; }
}
