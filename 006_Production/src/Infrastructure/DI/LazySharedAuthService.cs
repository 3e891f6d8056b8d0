/*
 * Gives container-resolved consumers, such as the REST client, access probe, portfolio source and
 * check-in source, the same signed-in session that the BCF client and blob stores get straight
 * from SharedAuth.Service. Every member reads SharedAuth.Service at call time and forwards
 * unchanged, so this class holds no state and captures nothing when the container constructs it.
 */
using Lordador.Auth.Supabase;

namespace Production.Infrastructure.DI;

/// <summary>
/// Thin facade forwarding every <see cref="ISupabaseAuthService"/> call to the
/// process-wide <see cref="SharedAuth.Service"/> singleton.
/// Resolving <see cref="SharedAuth.Service"/> lazily keeps every auth call on the
/// shared session while DI construction stays side-effect free.
/// </summary>
internal sealed class LazySharedAuthService : ISupabaseAuthService
{
    public bool IsAuthenticated => SharedAuth.Service.IsAuthenticated;
    public bool HasPersistedSession => SharedAuth.Service.HasPersistedSession;
    public SupabaseUser CurrentUser => SharedAuth.Service.CurrentUser;

    /// <summary>
    /// Subscriptions land on the shared service's event, not on this object, so a handler added
    /// here stays attached until it is removed with the same delegate, even if this facade is
    /// discarded.
    /// </summary>
    public event EventHandler AuthStateChanged
    {
        add => SharedAuth.Service.AuthStateChanged += value;
        remove => SharedAuth.Service.AuthStateChanged -= value;
    }

    public event EventHandler SessionExpired
    {
        add => SharedAuth.Service.SessionExpired += value;
        remove => SharedAuth.Service.SessionExpired -= value;
    }

    /// <summary>
    /// Returns the shared service's task directly without awaiting it, so exceptions reach the
    /// caller unchanged.
    /// </summary>
    public Task<bool> TryRestoreSessionAsync(CancellationToken ct = default) =>
        SharedAuth.Service.TryRestoreSessionAsync(ct);

    public Task SignInAsync(string email, string password, CancellationToken ct = default) =>
        SharedAuth.Service.SignInAsync(email, password, ct);

    public Task SignUpAsync(string email, string password, IDictionary<string, object>? metadata = null,
        CancellationToken ct = default) =>
        SharedAuth.Service.SignUpAsync(email, password, metadata, ct);

    public Task SignInWithOAuthAsync(string provider, OAuthUiStrings uiStrings,
        CancellationToken ct = default) =>
        SharedAuth.Service.SignInWithOAuthAsync(provider, uiStrings, ct);

    public Task SignOutAsync(CancellationToken ct = default) =>
        SharedAuth.Service.SignOutAsync(ct);

    public Task<string> GetAccessTokenAsync(CancellationToken ct = default) =>
        SharedAuth.Service.GetAccessTokenAsync(ct);

    public Task<string> ForceRefreshAccessTokenAsync(string staleToken, CancellationToken ct = default) =>
        SharedAuth.Service.ForceRefreshAccessTokenAsync(staleToken, ct);
}
