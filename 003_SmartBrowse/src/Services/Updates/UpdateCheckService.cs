using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json.Linq;
using Serilog;
using SmartBrowse.Infrastructure;
namespace SmartBrowse.Services.Updates;

/// <summary>
/// Update check against the app-config function, sending only the anon key:
/// 3 s timeout, single try, any error silently skipped. A version already
/// notified for stays quiet unless the release is flagged critical, so a
/// normal release reads as a gentle once-until-updated nudge, never a nag.
/// </summary>
public sealed class UpdateCheckService : IUpdateCheckService {
    private const string ConfigKey = "release.smart-browse";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);

    private readonly HttpClient _http;
    private readonly string _functionsUrl;
    private readonly string _anonKey;
    private readonly string? _statePath;

    public bool HasPendingUpdate { get; private set; }
    /// <summary>Release-notes url captured from the last successful fetch — for
    /// the About tab's line when the balloon is unavailable.</summary>
    public string PendingNotesUrl { get; private set; } = string.Empty;

    public UpdateCheckService(HttpClient http, string functionsUrl, string anonKey) {
        _http = http;
        // The trailing slash is trimmed, so joining "/app-config" never yields a double slash.
        _functionsUrl = functionsUrl.TrimEnd('/');
        _anonKey = anonKey;
        // If the state directory can't be created, the state path stays null; the throttle is then
        // skipped and the notice shows on every launch.
        try {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Lordador", "SmartBrowse");
            Directory.CreateDirectory(dir);
            _statePath = Path.Combine(dir, "update-state.json");
        } catch (Exception ex) {
            Log.Debug(ex, "Update state path setup failed");
            _statePath = null;
        }
    }

    public async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default) {
        if (!UpdatePreferences.CheckOnStartup) return null; // opt-out (About tab checkbox)
        try {
            string? body = await FetchAsync(ct).ConfigureAwait(false);
            if (body == null) return null;
            var latest = JObject.Parse(body)["value"]?["latest"] as JObject;
            UpdateInfo? info = UpdateDecision.Decide(latest, AppVersionInfo.Installed, InstallChannel.Current);
            if (info == null) return null; // not newer / malformed / no url
            // This is set before the throttle check, so the About tab still shows a pending update
            // even when the balloon stays silent.
            HasPendingUpdate = true;
            PendingNotesUrl = info.NotesUrl; // captured even while throttled silent
            // Once-per-version throttle: an already-notified, non-critical
            // release does not raise the notice again.
            if (!info.IsCritical && string.Equals(ReadLastNotified(), info.Version, StringComparison.Ordinal))
                return null;
            return info;
        } catch (Exception ex) {
            Log.Debug(ex, "Update check skipped");
            return null;
        }
    }

    /// <summary>Record that this version reached the user (balloon or About-tab
    /// line) so the next launches stay quiet. Best-effort local app-data state
    /// file; IsCritical is the sole re-nag override, and losing the file only
    /// re-shows one calm notice.</summary>
    public void MarkNotified(string version) {
        // Marking fails silently. The worst case is one repeated notice.
        if (_statePath == null) return;
        try {
            var state = new JObject { ["lastNotifiedVersion"] = version };
            File.WriteAllText(_statePath, state.ToString());
        } catch (Exception ex) {
            Log.Debug(ex, "Update state write failed");
        }
    }

    private async Task<string?> FetchAsync(CancellationToken ct) {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 3 s limit covers sending the request and receiving the headers. Content is read
        // afterwards without the token.
        cts.CancelAfter(Timeout);
        using var req = new HttpRequestMessage(HttpMethod.Post, _functionsUrl + "/app-config");
        req.Headers.TryAddWithoutValidation("apikey", _anonKey);
        req.Content = new StringContent(
            "{\"action\":\"get\",\"key\":\"" + ConfigKey + "\"}",
            System.Text.Encoding.UTF8, "application/json");
        using HttpResponseMessage resp = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
        // A non-success status is treated like no update; it is not an error.
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
    }

    private string? ReadLastNotified() {
        if (_statePath == null) return null;
        try {
            if (!File.Exists(_statePath)) return null;
            var state = JObject.Parse(File.ReadAllText(_statePath));
            // A non-string value such as a number is ignored, rather than converted to a string.
            return state["lastNotifiedVersion"]?.Type == JTokenType.String
                ? (string?)state["lastNotifiedVersion"] : null;
        } catch {
            return null; // unreadable state → treat as unnotified
        }
    }
}
