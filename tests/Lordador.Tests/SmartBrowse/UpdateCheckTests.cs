using System.Net;
using SmartBrowse.Services.Updates;

namespace Lordador.Tests.SmartBrowse;

/// <summary>
/// The start-up update check: the app-config reply is read, a newer release is announced, and once
/// marked as notified it stays quiet. The reply comes from an in-process handler (no network).
/// </summary>
[Collection("SmartBrowseRevit")]
public sealed class UpdateCheckTests : IDisposable
{
    private readonly string? _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public UpdateCheckTests() =>
        // A fresh per-user folder: the check is on by default and nothing was notified yet.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("sb-appdata-").FullName);

    public void Dispose() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);

    private sealed class AppConfig(string reply) : HttpMessageHandler
    {
        public List<(string Url, string Body)> Requests { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests.Add((request.RequestUri!.ToString(), await request.Content!.ReadAsStringAsync(ct)));
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(reply) };
        }
    }

    [Fact]
    public async Task A_newer_release_is_announced_once_then_stays_quiet()
    {
        var server = new AppConfig("""
            { "key": "release.smart-browse",
              "value": { "latest": { "version": "99.0.0", "releaseNotesUrl": "https://notes.example/99", "critical": false } } }
            """);
        var updates = new UpdateCheckService(new HttpClient(server), "http://127.0.0.1:54321/functions/v1/", "anon");

        var info = await updates.CheckAsync();

        Assert.NotNull(info);
        Assert.Equal(("99.0.0", "https://notes.example/99"), (info!.Version, info.NotesUrl));
        Assert.Equal("http://127.0.0.1:54321/functions/v1/app-config", server.Requests[0].Url);
        Assert.Contains("\"key\":\"release.smart-browse\"", server.Requests[0].Body);

        updates.MarkNotified(info.Version);
        Assert.Null(await updates.CheckAsync());
        Assert.True(updates.HasPendingUpdate);   // the About tab still shows it
    }
}
