using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lordador.Auth.Supabase
{
    /// <summary>
    /// The bare Supabase auth calls — no UI, no storage, just
    /// Task + CancellationToken.
    /// </summary>
    public interface ISupabaseAuthClient
    {
        /// <summary>
        /// Each call takes its own token so the caller decides cancellation; nothing here stores
        /// the returned session.
        /// </summary>
        Task<SupabaseSession> SignInWithPasswordAsync(string email, string password, CancellationToken ct = default(CancellationToken));
        Task<SupabaseSession> SignUpWithPasswordAsync(string email, string password, IDictionary<string, object> metadata = null, CancellationToken ct = default(CancellationToken));
        /// <summary>
        /// Takes the refresh token rather than a session, so the caller must keep it after sign-in.
        /// </summary>
        Task<SupabaseSession> RefreshSessionAsync(string refreshToken, CancellationToken ct = default(CancellationToken));
        Task<SupabaseUser>    GetUserAsync(string accessToken, CancellationToken ct = default(CancellationToken));
        /// <summary>
        /// Signs out the session behind the given access token; clearing local storage is up to the
        /// caller.
        /// </summary>
        Task                  SignOutAsync(string accessToken, CancellationToken ct = default(CancellationToken));

        /// <summary>
        /// Builds the provider's sign-in URL. codeChallenge carries the
        /// PKCE challenge; the verifier is only sent to
        /// ExchangeCodeForSessionAsync.
        /// </summary>
        Uri BuildAuthorizeUri(string provider, Uri redirectTo, string codeChallenge);

        /// <summary>
        /// PKCE token exchange.
        /// </summary>
        Task<SupabaseSession> ExchangeCodeForSessionAsync(string authCode, string codeVerifier, CancellationToken ct = default(CancellationToken));
    }
}
