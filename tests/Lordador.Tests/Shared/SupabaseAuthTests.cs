using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lordador.Auth.Supabase;

namespace Lordador.Tests.Shared;

/// <summary>Email/password sign-in and token refresh against a GoTrue-shaped server on 127.0.0.1.</summary>
public sealed class SupabaseAuthTests : IDisposable
{
    private sealed class MemoryStore : ISessionStore
    {
        public SupabaseSession Saved;
        public SupabaseSession Load() => Saved;
        public void Save(SupabaseSession session) => Saved = session;
        public void Clear() => Saved = null;
    }

    private readonly HttpListener _listener = new();
    private readonly string _url;
    private int _refreshes;

    public SupabaseAuthTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _url = "http://127.0.0.1:" + port + "/";
        _listener.Prefixes.Add(_url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            string query = ctx.Request.Url!.Query;
            int status = 200;
            string reply;
            if (query.Contains("grant_type=password") && body.Contains("\"right\""))
                // No expires_at, and an expiry inside the client's 60 s refresh margin.
                reply = "{\"access_token\":\"at-1\",\"refresh_token\":\"rt-1\",\"expires_in\":30,\"user\":{\"id\":\"7d1f1c2e-0000-4000-8000-000000000001\",\"email\":\"ana@example.com\"}}";
            else if (query.Contains("grant_type=refresh_token") && body.Contains("rt-1"))
            {
                Interlocked.Increment(ref _refreshes);
                reply = "{\"access_token\":\"at-2\",\"refresh_token\":\"rt-2\",\"expires_in\":3600,\"user\":{\"id\":\"7d1f1c2e-0000-4000-8000-000000000001\",\"email\":\"ana@example.com\"}}";
            }
            else
            {
                status = 400;
                reply = "{\"error_code\":\"invalid_credentials\",\"msg\":\"Invalid login credentials\"}";
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    [Fact]
    public async Task Sign_in_stores_the_session_and_a_near_expiry_token_is_refreshed_once()
    {
        var store = new MemoryStore();
        var auth = new SupabaseAuthService(
            new SupabaseAuthClient(new SupabaseAuthOptions { Url = _url, PublishableKey = "test-key" }), store);

        var bad = await Assert.ThrowsAsync<SupabaseAuthException>(() => auth.SignInAsync("ana@example.com", "wrong"));
        Assert.True(bad.IsInvalidCredentials);
        Assert.False(auth.IsAuthenticated);

        await auth.SignInAsync("ana@example.com", "right");
        Assert.True(auth.IsAuthenticated);
        Assert.Equal("ana@example.com", auth.CurrentUser!.Email);
        // The expiry is pinned when the session arrives, not recomputed on every read.
        Assert.InRange(store.Saved.ExpiresAt - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 25, 31);

        Assert.Equal("at-2", await auth.GetAccessTokenAsync());
        Assert.Equal("at-2", await auth.GetAccessTokenAsync());
        Assert.Equal(1, _refreshes);
        Assert.Equal("rt-2", store.Saved.RefreshToken);
    }
}
