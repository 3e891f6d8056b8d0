using System.Threading;
using System.Threading.Tasks;
using SmartBrowse.Models.Cloud;

namespace SmartBrowse.Services.Cloud;

/// <summary>Strip de uso del vault (proyecto o team). Infra compartida: la consumen Community/Mis carpetas.</summary>
public interface IAccountOverviewClient
{
    /// <summary>Error de transporte -> Offline. Si no hay org -> OrgRequired. Sesión sin ningún acceso (403) -> AccessDenied.</summary>
    Task<CloudResult<AccountOverview>> GetAsync(CancellationToken ct = default);
}
