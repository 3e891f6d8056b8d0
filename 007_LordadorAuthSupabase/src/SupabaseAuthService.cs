/*
 * Holds the signed-in session in memory, writes every change to the ISessionStore and announces it
 * through AuthStateChanged. Password sign-in, sign-up and browser OAuth with PKCE over a loopback
 * listener each get a session from the client and pass it to Persist. TryRestoreSessionAsync
 * reloads a stored session and refreshes it if it is near expiry. GetAccessTokenAsync,
 * ForceRefreshAccessTokenAsync and SignOutAsync serialize refreshing and clearing through a
 * one-slot semaphore. A refresh the server rejects clears the session and raises SessionExpired,
 * while a network failure leaves the session in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Lordador.Auth.Supabase
{
    public sealed class SupabaseAuthService : ISupabaseAuthService
    {
        private readonly ISupabaseAuthClient _client;
        private readonly ISessionStore _store;
        /// <summary>
        /// Only GetAccessTokenAsync, ForceRefreshAccessTokenAsync and SignOutAsync take this gate;
        /// restore and sign-in write _session without it.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Null when signed out. The properties and the fast path of GetAccessTokenAsync read it
        /// without the gate.
        /// </summary>
        private SupabaseSession? _session;

        public SupabaseAuthService(ISupabaseAuthClient client, ISessionStore store)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _store = store ?? throw new ArgumentNullException(nameof(store));
        }

        /// <summary>
        /// Checks for tokens only, not expiry, so an expired but refreshable session still counts
        /// as authenticated.
        /// </summary>
        public bool IsAuthenticated => _session?.HasTokens == true;

        /// <summary>True when an encrypted session can be loaded from the store.</summary>
        public bool HasPersistedSession => _store.Load() != null;

        public SupabaseUser? CurrentUser => _session?.User;

        public event EventHandler? AuthStateChanged;

        public event EventHandler? SessionExpired;

        public async Task<bool> TryRestoreSessionAsync(CancellationToken ct = default)
        {
            SupabaseSession? saved = _store.Load();
            // A stored session that lacks either token is ignored but left on disk.
            if (saved == null || !saved.HasTokens) return false;

            // IsExpired applies a 60-second skew by default, so a session within a minute of
            // expiry is refreshed here instead of being reused.
            if (!saved.IsExpired())
            {
                _session = saved; // trust the cached expiry: no round-trip on every Revit launch
                RaiseChanged();
                return true;
            }

            try
            {
                SupabaseSession? refreshed = await _client.RefreshSessionAsync(saved.RefreshToken, ct).ConfigureAwait(false);
                // Replaces the in-memory session and rewrites the file with the rotated tokens.
                Persist(refreshed);
                RaiseChanged();
                return true;
            }
            catch (SupabaseAuthException ex) when (ex.IsNetwork)
            {
                // Offline: keep the persisted session on disk and retry on the next launch.
                return false;
            }
            catch (SupabaseAuthException)
            {
                // Any non-network auth error, such as a rejected refresh token, deletes the stored
                // session and raises both events.
                ClearDeadSession();
                return false;
            }
        }

        public async Task SignInAsync(string email, string password, CancellationToken ct = default)
        {
            // Client exceptions propagate unchanged and leave the current session as it was,
            // because Persist only runs after success.
            SupabaseSession? session = await _client.SignInWithPasswordAsync(email, password, ct).ConfigureAwait(false);
            Persist(session);
            RaiseChanged();
        }

        public async Task SignUpAsync(string email, string password, IDictionary<string, object?>? metadata = null, CancellationToken ct = default)
        {
            SupabaseSession? session = await _client.SignUpWithPasswordAsync(email, password, metadata, ct).ConfigureAwait(false);
            Persist(session);
            RaiseChanged();
        }

        public async Task SignInWithOAuthAsync(string provider, OAuthUiStrings uiStrings, CancellationToken ct = default)
        {
            if (uiStrings is null) throw new ArgumentNullException(nameof(uiStrings));

            // The listener must exist first because the redirect URI sent to the server names its
            // port. Disposing it on every exit closes any browser request left unanswered.
            using (OAuthLoopbackListener listener = OAuthLoopbackListener.Start())
            {
                // A new verifier is made for each attempt. Only its S256 hash goes out in the
                // browser URL; the verifier itself is sent later, with the code.
                string verifier = Pkce.CreateCodeVerifier();
                string challenge = Pkce.ComputeS256Challenge(verifier);

                Uri url = _client.BuildAuthorizeUri(provider, listener.RedirectUri, challenge);
                // If the browser cannot start, OpenBrowser throws and the using block closes the
                // listener.
                OpenBrowser(url);

                // There is no built-in timeout; only ct ends the wait early, by throwing
                // OperationCanceledException.
                OAuthCallbackResult cb = await listener.WaitForCallbackAsync(ct).ConfigureAwait(false);

                // An error, or a callback with no code, gets the error page before the throw, so
                // the browser tab does not hang. Status 401 makes IsInvalidCredentials true for
                // callers.
                if (!string.IsNullOrEmpty(cb.Error) || string.IsNullOrEmpty(cb.Code))
                {
                    await listener.RespondAsync(false, uiStrings).ConfigureAwait(false);
                    throw new SupabaseAuthException(
                        cb.ErrorDescription ?? "Browser sign-in failed.",
                        System.Net.HttpStatusCode.Unauthorized,
                        cb.Error ?? "oauth_failed");
                }

                SupabaseSession? session;
                try
                {
                    session = await _client.ExchangeCodeForSessionAsync(cb.Code!, verifier, ct).ConfigureAwait(false);
                }
                catch
                {
                    // Exchange failures also get the error page, and the original exception is
                    // then rethrown unchanged.
                    await listener.RespondAsync(false, uiStrings).ConfigureAwait(false);
                    throw;
                }

                // The browser is answered with the success page before the session is stored and
                // the event is raised.
                await listener.RespondAsync(true, uiStrings).ConfigureAwait(false);
                Persist(session);
                RaiseChanged();
            }
        }

        private static void OpenBrowser(Uri url)
        {
            try
            {
                // UseShellExecute passes the URL to the shell, which opens the user's default
                // browser.
                Process.Start(new ProcessStartInfo { FileName = url.AbsoluteUri, UseShellExecute = true });
            }
            catch (Exception)
            {
                // Caller gets a clear error instead of a silently hung login window.
                throw new SupabaseAuthException("Could not open the system browser.", 0, "browser_launch_failed");
            }
        }

        public async Task SignOutAsync(CancellationToken ct = default)
        {
            // Waits for any refresh in flight, so it cannot restore the session after clearing.
            await _gate.WaitAsync().ConfigureAwait(false);
            string? token;
            try
            {
                // The token is captured before clearing, so server revocation can still run after
                // local state is gone.
                token = _session?.AccessToken;

                // Drop local state first: sign-out must never leave the user "stuck" authenticated.
                _session = null;
                _store.Clear();
            }
            finally
            {
                _gate.Release();
            }
            // Raised after the gate is released, so a handler that calls SignOutAsync or a refresh
            // does not wait on it forever.
            RaiseChanged();

            // Server logout runs last. SupabaseAuthClient swallows HttpRequestException here, and
            // any other failure reaches the caller only after local sign-out is complete.
            if (!string.IsNullOrEmpty(token))
                await _client.SignOutAsync(token, ct).ConfigureAwait(false);
        }

        public async Task<string> GetAccessTokenAsync(CancellationToken ct = default)
        {
            // Lock-free fast path: a token that is still valid is returned without waiting on the
            // gate.
            SupabaseSession? current = _session;
            if (current == null || !current.HasTokens) throw new InvalidOperationException("Not authenticated.");

            if (!current.IsExpired()) return current.AccessToken!;

            // Only callers holding an expired token queue here, so several concurrent callers
            // produce a single refresh.
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Re-check inside the lock: another thread may have refreshed already.
                current = _session;
                if (current == null || !current.HasTokens) throw new InvalidOperationException("Not authenticated.");
                if (!current.IsExpired()) return current.AccessToken!;

                try
                {
                    SupabaseSession? refreshed = await _client.RefreshSessionAsync(current.RefreshToken, ct).ConfigureAwait(false);
                    Persist(refreshed);
                    return refreshed.AccessToken!;
                }
                catch (SupabaseAuthException ex)
                {
                    // A network error is rethrown and keeps the session for a later retry; any
                    // other auth error means the refresh token is no longer usable.
                    if (ex.IsNetwork) throw;
                    ClearDeadSession();
                    throw new SupabaseSessionExpiredException();
                }
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Refreshes unconditionally, for the post-401 retry path: revoked tokens can keep a
        /// still-valid local expiry. If another thread already rotated past <paramref name="staleToken"/>,
        /// the fresh token is returned without a second exchange.
        /// </summary>
        public async Task<string> ForceRefreshAccessTokenAsync(string? staleToken, CancellationToken ct = default)
        {
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                SupabaseSession? current = _session;
                // With no session, this throws SupabaseSessionExpiredException, whereas
                // GetAccessTokenAsync throws a plain InvalidOperationException in that case.
                if (current == null || !current.HasTokens) throw new SupabaseSessionExpiredException();

                // Suppose two requests both got a 401 with token A. The first rotates it to B; the
                // second sees that B differs from A and returns B without another exchange. A null
                // or empty staleToken always forces the exchange.
                if (!string.IsNullOrEmpty(staleToken) && current.AccessToken != staleToken)
                    return current.AccessToken!;

                try
                {
                    SupabaseSession? refreshed = await _client.RefreshSessionAsync(current.RefreshToken, ct).ConfigureAwait(false);
                    Persist(refreshed);
                    return refreshed.AccessToken!;
                }
                catch (SupabaseAuthException ex)
                {
                    // Same outcome as in GetAccessTokenAsync: a network error keeps the session,
                    // any other error ends it.
                    if (ex.IsNetwork) throw;
                    ClearDeadSession();
                    throw new SupabaseSessionExpiredException();
                }
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Store and memory are cleared before the events fire, so handlers already see the
        /// signed-out state.
        /// </summary>
        private void ClearDeadSession()
        {
            _store.Clear();
            _session = null;
            RaiseChanged();
            SessionExpired?.Invoke(this, EventArgs.Empty); // host re-prompts only when a session actually died
        }

        /// <summary>
        /// Receives the client's result, which SupabaseAuthClient never returns as null.
        /// </summary>
        private void Persist(SupabaseSession? session)
        {
            _session = session;
            try { _store.Save(session); } catch { /* in-memory session still usable for this launch */ }
        }

        private void RaiseChanged()
        {
            // Handlers run synchronously on the thread that finished the operation, which after
            // ConfigureAwait(false) is often a thread-pool thread.
            AuthStateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
