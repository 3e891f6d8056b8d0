using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json.Linq;
using Serilog;

namespace SmartBrowse.Services.Updates;

/// <summary>
/// Pure version/channel math. Channel-aware: site reads releaseNotesUrl,
/// store reads store.* — the wrong-channel URL key resolves to nothing.
/// </summary>
public static class UpdateDecision {
    /// <summary>
    /// A null payload from a malformed response means no update.
    /// </summary>
    public static UpdateInfo? Decide(JObject? latest, Version installed, UpdateChannel channel) {
        if (latest == null) return null;
        return channel == UpdateChannel.Store
            ? DecideStore(latest, installed)
            : DecideSite(latest, installed);
    }

    private static UpdateInfo? DecideSite(JObject latest, Version installed) {
        string? version = ParseVersion(latest["version"], installed);
        if (version == null) return null;
        // Only a JSON string counts; a number or an object under this key yields no notice.
        string? url = latest["releaseNotesUrl"]?.Type == JTokenType.String
            ? (string?)latest["releaseNotesUrl"] : null;
        if (string.IsNullOrWhiteSpace(url)) return null; // no notes page → nothing to open
        // Critical is true only for a JSON boolean true; a string "true" counts as false.
        bool critical = latest["critical"]?.Type == JTokenType.Boolean
            && (bool)latest["critical"]!;
        return new UpdateInfo(version, url, critical);
    }

    private static UpdateInfo? DecideStore(JObject latest, Version installed) {
        // The store channel reads only the nested store object, so a site-only payload gives store
        // installs no notice.
        var store = latest["store"] as JObject;
        if (store == null) return null;
        string? version = ParseVersion(store["version"], installed);
        if (version == null) return null;
        string? url = store["url"]?.Type == JTokenType.String ? (string?)store["url"] : null;
        if (string.IsNullOrWhiteSpace(url)) return null; // the store url IS the notes link
        bool critical = store["critical"]?.Type == JTokenType.Boolean
            && (bool)store["critical"]!;
        return new UpdateInfo(version, url, critical);
    }

    /// <summary>A version that does not parse strictly, or is not newer than
    /// installed, is skipped.</summary>
    private static string? ParseVersion(JToken? token, Version installed) {
        string? raw = token?.Type == JTokenType.String ? (string?)token : null;
        if (raw == null || raw.Split('.').Length != 3) return null;
        if (!Version.TryParse(raw, out Version? v)) return null;
        v = AppVersionInfo.Normalize(v!);
        if (v <= AppVersionInfo.Normalize(installed)) return null;
        // The raw string is returned, not the normalized one, because it is what the throttle
        // compares and the title shows.
        return raw;
    }
}

/// <summary>A one-way "an update exists" notice — never anything that downloads,
/// installs, or relaunches the host.</summary>
public sealed class UpdateInfo {
    public UpdateInfo(string version, string notesUrl, bool isCritical) {
        Version = version;
        NotesUrl = notesUrl;
        IsCritical = isCritical;
    }

    public string Version { get; }
    public string NotesUrl { get; }
    public bool IsCritical { get; }
}
