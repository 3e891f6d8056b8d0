/*
 * Session contract: LoginAsync starts sign-in, Logout ends it, and the nullable properties
 * describe the current user and organization.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SmartBrowse.Services.DalrebexBrowse;

public interface IAuthService
{
    bool IsAuthenticated { get; }
    string? UserEmail { get; }
    string? UserName { get; }
    string? OrgName { get; }

    /// <summary>Lanza el flujo de inicio de sesión.</summary>
    Task LoginAsync(CancellationToken ct = default);

    void Logout();
}
