/*
 * Runs the auth client and session service against a freshly started local server in each test,
 * which is disposed when the test ends. Connect pairs one client with a service that persists its
 * session into an in-memory store, and passing the same store to a second Connect lets that
 * service restore the first one's session. The tests cover sign-up and sign-in agreeing on the
 * user id, tokens rotating on refresh, refusals carrying a status and error code, sign-out
 * revoking the token, and the one-time code exchange after a browser redirect.
 */
using System.Net;
using CloudStandIn;
using Lordador.Auth.Supabase;

namespace Lordador.Tests.CloudStandIn;

/// <summary>Sign-up, sign-in, refresh, sign-out and the browser code exchange, run through 007's
/// own client and service against the local stand-in.</summary>
public sealed class AuthJobsTests
{
    /// <summary>The DPAPI store cannot run off Windows; the service only needs somewhere to keep the session.</summary>
    internal sealed class MemoryStore : ISessionStore
    {
        /// <summary>
        /// Public so a test can read the last persisted session directly; Load returns it as is and
        /// Clear sets it back to null.
        /// </summary>
        public SupabaseSession? Saved;
        public SupabaseSession? Load() => Saved;
        public void Save(SupabaseSession session) => Saved = session;
        public void Clear() => Saved = null;
    }

    /// <summary>
    /// Creates a new store when none is passed. Handing in an existing store makes the new service
    /// see the session another service saved, as the restore step of the refresh test needs.
    /// </summary>
    internal static (SupabaseAuthClient Client, SupabaseAuthService Service, MemoryStore Store) Connect(string url, MemoryStore? store = null)
    {
        var client = new SupabaseAuthClient(new SupabaseAuthOptions { Url = url, PublishableKey = "test-publishable-key" });
        store ??= new MemoryStore();
        return (client, new SupabaseAuthService(client, store), store);
    }

    /// <summary>
    /// The GUID in N format (32 hex digits, no dashes) makes every address unique, so repeated
    /// sign-ups on one server never hit user_already_exists.
    /// </summary>
    internal static string NewEmail() => $"user-{Guid.NewGuid():N}@example.test";

    [Fact]
    public async Task SignUp_then_sign_in_gives_the_same_uuid_user_and_a_token_the_server_accepts()
    {
        await using var server = await CloudStandInServer.StartAsync();
        var (client, service, store) = Connect(server.BaseUrl);
        string email = NewEmail();

        // Signing up through the service saves the session into the store and sets CurrentUser,
        // whose DisplayName is expected to come from the full_name metadata.
        await service.SignUpAsync(email, "secret-1", new Dictionary<string, object?> { ["full_name"] = "Ann Example" });

        Assert.True(service.IsAuthenticated);
        Assert.True(Guid.TryParse(service.CurrentUser!.Id, out _));
        Assert.Equal("Ann Example", service.CurrentUser.DisplayName);
        // ExpiresAt is compared in Unix seconds, the unit the stored session uses here.
        Assert.True(store.Saved!.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds());

        // The second service has its own empty store, so it only holds a session after its own
        // SignInAsync.
        var (_, second, _) = Connect(server.BaseUrl);
        await second.SignInAsync(email, "secret-1");
        Assert.Equal(service.CurrentUser.Id, second.CurrentUser!.Id);
        // The raw client checks a token obtained by the second service, which shows the server
        // accepts it and maps it to the same account.
        var user = await client.GetUserAsync(await second.GetAccessTokenAsync());
        Assert.Equal(email, user!.Email);
    }

    [Fact]
    public async Task An_expiring_session_is_refreshed_on_use_and_on_restore_and_a_spent_refresh_token_is_refused()
    {
        await using var server = await CloudStandInServer.StartAsync();
        server.State.AccessTokenLifetime = TimeSpan.FromSeconds(30); // inside the client's 60 s skew
        var (client, service, store) = Connect(server.BaseUrl);
        await service.SignUpAsync(NewEmail(), "secret-1");
        var first = store.Saved!;

        // With a 30 s lifetime the saved session already counts as expiring, so this call
        // refreshes first: the returned access token is new and the stored refresh token is
        // rotated.
        string token = await service.GetAccessTokenAsync();

        Assert.NotEqual(first.AccessToken, token);
        Assert.NotEqual(first.RefreshToken, store.Saved!.RefreshToken);
        // The first refresh token was used up by that refresh, so using it again is refused with
        // refresh_token_not_found, which the exception reports as invalid credentials.
        var spent = await Assert.ThrowsAsync<SupabaseAuthException>(() => client.RefreshSessionAsync(first.RefreshToken!));
        Assert.Equal("refresh_token_not_found", spent.ErrorCode);
        Assert.True(spent.IsInvalidCredentials);

        // This service shares the store, so restoring picks up the rotated session. That session
        // is also inside the skew, so the next token request refreshes again and returns a token
        // different from the last one.
        var (_, restarted, _) = Connect(server.BaseUrl, store);
        Assert.True(await restarted.TryRestoreSessionAsync());
        Assert.NotEqual(token, await restarted.GetAccessTokenAsync());
    }

    [Theory]
    [InlineData("wrong-password", HttpStatusCode.BadRequest, "invalid_credentials")]
    [InlineData("taken-email", HttpStatusCode.UnprocessableEntity, "user_already_exists")]
    [InlineData("weak-password", HttpStatusCode.UnprocessableEntity, "weak_password")]
    [InlineData("bad-email", HttpStatusCode.BadRequest, "email_address_invalid")]
    public async Task Refusals_carry_the_status_and_code_the_callers_map(string kind, HttpStatusCode status, string code)
    {
        await using var server = await CloudStandInServer.StartAsync();
        var (client, _, _) = Connect(server.BaseUrl);
        string email = NewEmail();
        // Registers the account first, so the wrong-password and taken-email cases have an
        // existing user to collide with.
        await client.SignUpWithPasswordAsync(email, "secret-1");

        // The taken-email case signs up the same address in upper case, so the server must compare
        // addresses without regard to case. "123" is the weak password, and the default branch
        // sends an address with no @.
        var ex = await Assert.ThrowsAsync<SupabaseAuthException>(() => kind switch
        {
            "wrong-password" => client.SignInWithPasswordAsync(email, "secret-2"),
            "taken-email" => client.SignUpWithPasswordAsync(email.ToUpperInvariant(), "secret-1"),
            "weak-password" => client.SignUpWithPasswordAsync(NewEmail(), "123"),
            _ => client.SignUpWithPasswordAsync("no-at-sign", "secret-1"),
        });

        Assert.Equal(status, ex.StatusCode);
        Assert.Equal(code, ex.ErrorCode);
        Assert.False(string.IsNullOrEmpty(ex.Message));
    }

    [Fact]
    public async Task Sign_out_revokes_the_token_on_the_server()
    {
        await using var server = await CloudStandInServer.StartAsync();
        var (client, service, store) = Connect(server.BaseUrl);
        await service.SignUpAsync(NewEmail(), "secret-1");
        // The token is fetched before sign-out and kept, so the check below uses a token the
        // client no longer holds.
        string token = await service.GetAccessTokenAsync();

        await service.SignOutAsync();

        Assert.False(service.IsAuthenticated);
        Assert.Null(store.Saved);
        // Only the server can refuse this token, because the service has already dropped it, so
        // the 401 shows the sign-out reached the server.
        var ex = await Assert.ThrowsAsync<SupabaseAuthException>(() => client.GetUserAsync(token));
        Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
    }

    [Fact]
    public async Task Browser_sign_in_redirects_with_a_code_that_only_its_own_verifier_exchanges_once()
    {
        await using var server = await CloudStandInServer.StartAsync();
        var (client, _, _) = Connect(server.BaseUrl);
        string verifier = Pkce.CreateCodeVerifier();
        var callback = new Uri("http://127.0.0.1:50123/auth/callback");
        // Redirects are not followed, so the reply's Location header can be read instead of being
        // followed to the callback address.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        // The authorize URI carries the provider name, the callback and the S256 challenge
        // computed from the verifier, and the server answers it with a redirect.
        using var reply = await browser.GetAsync(client.BuildAuthorizeUri("azure", callback, Pkce.ComputeS256Challenge(verifier)));

        Assert.Equal(HttpStatusCode.Redirect, reply.StatusCode);
        var location = reply.Headers.Location!;
        Assert.Equal(callback.AbsolutePath, location.AbsolutePath);
        // Takes everything after the first "code=" and unescapes it, so this yields only the code
        // when code is the last query parameter.
        string code = Uri.UnescapeDataString(location.Query.Split("code=")[1]);
        // A fresh verifier does not match the challenge and is refused with bad_code_verifier. The
        // code stays usable after that refusal, because the exchange that follows succeeds.
        var wrong = await Assert.ThrowsAsync<SupabaseAuthException>(() => client.ExchangeCodeForSessionAsync(code, Pkce.CreateCodeVerifier()));
        Assert.Equal("bad_code_verifier", wrong.ErrorCode);
        var session = await client.ExchangeCodeForSessionAsync(code, verifier);
        Assert.True(session!.HasTokens && Guid.TryParse(session.User!.Id, out _) && session.ExpiresAt > 0);
        // A second exchange with the right verifier fails with flow_state_not_found, so a code can
        // be exchanged only once.
        var reused = await Assert.ThrowsAsync<SupabaseAuthException>(() => client.ExchangeCodeForSessionAsync(code, verifier));
        Assert.Equal("flow_state_not_found", reused.ErrorCode);
    }
}
