/*
 * Drives the auth service's sign-in, expiry and sign-out against in-process HttpMessageHandler
 * fakes, with the session kept in a memory store so each test can inspect exactly what the service
 * saved. One test checks that a reply carrying only expires_in gets an absolute expiry fixed when
 * it arrives. Another checks that a deserialized session with only expires_in still runs out. The
 * last holds a refresh open with two TaskCompletionSources to show that a sign-out issued
 * mid-refresh is not undone when the refresh completes.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lordador.Auth.Supabase;

namespace Lordador.Tests.Shared;

/// <summary>Sign-in against a server that sends expires_in but no expires_at (the backend stand-in always
/// sends both, see CloudStandIn/AuthJobsTests).</summary>
public sealed class SupabaseAuthTests
{
    /// <summary>
    /// Holds one session in a field: Load returns null until Save runs, and Clear sets it back to
    /// null, which the sign-out test asserts.
    /// </summary>
    private sealed class MemoryStore : ISessionStore
    {
        public SupabaseSession Saved;
        public SupabaseSession Load() => Saved;
        public void Save(SupabaseSession session) => Saved = session;
        public void Clear() => Saved = null;
    }

    /// <summary>
    /// Answers every request, whatever its path, with the same 200 reply whose JSON has expires_in
    /// but no expires_at, so the expiry must be derived from the lifetime.
    /// </summary>
    private sealed class NoExpiresAtServer : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("{\"access_token\":\"at-1\",\"refresh_token\":\"rt-1\",\"expires_in\":3600," +
                    "\"user\":{\"id\":\"7d1f1c2e-0000-4000-8000-000000000001\",\"email\":\"ana@example.com\"}}",
                    Encoding.UTF8, "application/json")
            });
    }

    [Fact]
    public async Task A_session_without_expires_at_has_its_expiry_fixed_when_it_arrives()
    {
        var store = new MemoryStore();
        var client = new SupabaseAuthClient(new SupabaseAuthOptions { Url = "http://127.0.0.1:9", PublishableKey = "test-key" },
            new HttpClient(new NoExpiresAtServer()));

        // With expires_in at 3600, the saved ExpiresAt minus the current Unix time must lie
        // between 3590 and 3600; the ten seconds of slack absorb the time the sign-in itself
        // takes.
        await new SupabaseAuthService(client, store).SignInAsync("ana@example.com", "secret");

        // Pinned once, so the stored session expires; not recomputed as now + expires_in on every read.
        Assert.InRange(store.Saved.ExpiresAt - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 3590, 3600);
    }

    [Fact]
    public async Task A_stored_session_without_expires_at_expires_once_its_lifetime_has_passed()
    {
        // Only a one-second expires_in is given; after the 1.5 s delay, IsExpired with zero skew
        // must be true, which a reading of now plus expires_in on every call could never give.
        var session = Newtonsoft.Json.JsonConvert.DeserializeObject<SupabaseSession>(
            "{\"access_token\":\"at-1\",\"refresh_token\":\"rt-1\",\"expires_in\":1}");
        await Task.Delay(1500);
        Assert.True(session.IsExpired(0));
    }

    /// <summary>Holds the refresh until the test lets it go; sign-in and logout answer at once.</summary>
    private sealed class SlowRefreshServer : HttpMessageHandler
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting code from resuming inline on the thread
        /// that completes the source; RefreshStarted tells the test the refresh is in flight, and
        /// Release lets it finish.
        /// </summary>
        public readonly TaskCompletionSource RefreshStarted = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource Release = new(TaskCreationOptions.RunContinuationsAsynchronously);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            string uri = request.RequestUri!.ToString();
            // Any request whose URI contains refresh_token is parked here until the test completes
            // Release.
            if (uri.Contains("refresh_token")) { RefreshStarted.TrySetResult(); await Release.Task; }
            // expires_in 30 lies inside the 60 s skew, so the first use refreshes.
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(uri.Contains("logout") ? "{}" :
                    "{\"access_token\":\"at-" + (uri.Contains("refresh_token") ? "2" : "1") + "\",\"refresh_token\":\"rt\",\"expires_in\":30}",
                    Encoding.UTF8, "application/json")
            };
        }
    }

    [Fact]
    public async Task Sign_out_during_a_refresh_leaves_the_user_signed_out()
    {
        var store = new MemoryStore();
        var server = new SlowRefreshServer();
        var client = new SupabaseAuthClient(new SupabaseAuthOptions { Url = "http://127.0.0.1:9", PublishableKey = "test-key" },
            new HttpClient(server));
        var service = new SupabaseAuthService(client, store);
        await service.SignInAsync("ana@example.com", "secret");

        // Not awaited: the signed-in session's short lifetime makes this fetch refresh, and it
        // then waits inside the handler.
        Task<string> refresh = service.GetAccessTokenAsync();
        await server.RefreshStarted.Task;
        // Sign-out is asked for while the refresh is parked, and the refresh is released only
        // afterwards, so its reply arrives after the sign-out began.
        Task signOut = service.SignOutAsync();
        server.Release.SetResult();
        await refresh;
        await signOut;

        // Both the service and the store must stay signed out, so the late refresh reply with
        // token at-2 must not be saved.
        Assert.False(service.IsAuthenticated);
        Assert.Null(store.Saved);
    }
}
