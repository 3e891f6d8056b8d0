using System.Threading;
using System.Threading.Tasks;
using SmartBrowse.Models;

namespace SmartBrowse.Services.Config;

/// <summary>
/// Data for the About panel, including user role and organisation.
/// </summary>
public interface IAboutInfoProvider
{
    /// <summary>Completa en segundo plano el slot de usuario; si falla o no hay sesión, deja Role/OrgName = null.</summary>
    Task<AboutInfo> GetAsync(CancellationToken ct = default);
}
