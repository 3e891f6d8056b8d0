/*
 * Adapts the shared Supabase session to the SmartBrowse auth interface. State and user fields are
 * read live from the core service, and a missing user shows as empty strings. Sign-in is never
 * started from here.
 */
using Serilog;
using Lordador.Auth.Supabase;

namespace SmartBrowse.Services.DalrebexBrowse;

/// <summary>
/// Thin adapter that satisfies the SmartBrowse <see cref="IAuthService"/>
/// contract over the shared Lordador.Auth.Supabase token store.
/// </summary>
public sealed class SupabaseAuthService : IAuthService
{
    private static readonly ILogger _logger = Serilog.Log.Logger;
    private readonly ISupabaseAuthService _core;

    public SupabaseAuthService(ISupabaseAuthService core) => _core = core;

    public bool IsAuthenticated => _core.IsAuthenticated;
    public string UserEmail => _core.CurrentUser?.Email ?? string.Empty;
    public string UserName => _core.CurrentUser?.DisplayName ?? string.Empty;
    public string OrgName => string.Empty;

    public Task LoginAsync(CancellationToken ct = default) => Task.CompletedTask;

    public void Logout()
    {
        try
        {
            // Blocks the calling thread until sign-out finishes. Any failure is logged instead of
            // propagated.
            _core.SignOutAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger?.Warning(ex, "DalrebexBrowse logout failed");
        }
    }
}
