using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lordador.Auth.Supabase
{
    public interface ISupabaseAuthService
    {
        /// <summary>
        /// Reflects the in-memory session; HasPersistedSession is the separate check for a stored
        /// one.
        /// </summary>
        bool IsAuthenticated  { get; }

        bool HasPersistedSession { get; }

        SupabaseUser CurrentUser { get; }

        /// <summary>
        /// Raised on sign-in and sign-out changes; SessionExpired is kept separate so listeners can
        /// tell a lost session from a deliberate one.
        /// </summary>
        event EventHandler AuthStateChanged;

        event EventHandler SessionExpired;

        /// <summary>
        /// Restores a persisted session, refreshing it if needed. Returns
        /// whether a usable session exists afterward.
        /// </summary>
        Task<bool> TryRestoreSessionAsync(CancellationToken ct = default(CancellationToken));

        Task SignInAsync(string email, string password, CancellationToken ct = default(CancellationToken));
        Task SignUpAsync(string email, string password, IDictionary<string, object> metadata = null, CancellationToken ct = default(CancellationToken));

        Task   SignInWithOAuthAsync(string provider, OAuthUiStrings uiStrings, CancellationToken ct = default(CancellationToken));
        Task   SignOutAsync(CancellationToken ct = default(CancellationToken));

        /// <summary>
        /// Returns the current access token, or null if no usable session
        /// exists.
        /// </summary>
        Task<string> GetAccessTokenAsync(CancellationToken ct = default(CancellationToken));

        /// <summary>
        /// Takes the token the caller saw fail, so an implementation can tell whether another call
        /// has already replaced it.
        /// </summary>
        Task<string> ForceRefreshAccessTokenAsync(string staleToken, CancellationToken ct = default(CancellationToken));
    }
}
