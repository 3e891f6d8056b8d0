using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SmartBrowse.Models;
using SmartBrowse.Services.Config;

namespace SmartBrowse.Services.Config;

/// <summary>
/// Reads the "About → Contact & info" data from the Supabase <c>app-config</c> Edge Function (key
/// <c>"about"</c>) — server-driven, so contact details can change without shipping a plugin.
/// <para><b>Runs off the UI thread.</b></para>
/// <para><b>Failure-soft:</b> any network/parse/HTTP failure → last good cached JSON
/// (%APPDATA%\…\SmartBrowse\about-config.json) → the baked <c>fallback</c>. So there is ALWAYS valid data and the
/// About tab never shows an error/empty block. Caches the JSON as received, re-parsing each boot (cheap) so
/// there is a single parse path.</para>
/// </summary>
public sealed class SupabaseAboutInfoProvider : IAboutInfoProvider
{
    /// <summary>
    /// A cache file younger than this is used without contacting the server.
    /// </summary>
    private static readonly TimeSpan Ttl = TimeSpan.FromHours(24);

    private readonly HttpClient _http;
    private readonly string _functionsUrl;
    private readonly string _anonKey;
    private readonly AboutInfo _fallback;
    private readonly string _cachePath;

    public SupabaseAboutInfoProvider(HttpClient http, string functionsUrl, string anonKey, AboutInfo fallback)
    {
        _http        = http;
        _functionsUrl = functionsUrl.TrimEnd('/');
        _anonKey     = anonKey;
        _fallback    = fallback;
        var dir      = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                    "Lordador", "SmartBrowse");
        // Created up front so the later cache write never fails for a missing folder.
        Directory.CreateDirectory(dir);
        _cachePath   = Path.Combine(dir, "about-config.json");
    }

    public async Task<AboutInfo> GetAsync(CancellationToken ct = default)
    {
        try
        {
            // A fresh, parseable cache short-circuits the network entirely.
            if (TryReadFreshCache(out var cached))
                return cached;

            using var req = new HttpRequestMessage(HttpMethod.Post, _functionsUrl + "/app-config");
            req.Headers.TryAddWithoutValidation("apikey", _anonKey);
            req.Content = new StringContent("{\"action\":\"get\",\"key\":\"about\"}", Encoding.UTF8, "application/json");

            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return ReadCacheOrFallback();

            var raw  = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            var info = Parse(raw);
            if (info == null)
                return ReadCacheOrFallback();

            // Only responses that parse are cached, so a bad body never replaces the last good
            // copy.
            File.WriteAllText(_cachePath, raw);
            return info;
        }
        catch
        {
            // Network, cancellation and write errors all end in cached or baked data; this method
            // does not throw.
            return ReadCacheOrFallback();
        }
    }

    // ---- cache ---------------------------------------------------------------

    private bool TryReadFreshCache(out AboutInfo info)
    {
        info = _fallback;
        if (!File.Exists(_cachePath)) return false;
        // File age comes from the last write time, so every successful fetch restarts the 24h
        // window.
        if (DateTime.UtcNow - File.GetLastWriteTimeUtc(_cachePath) > Ttl) return false;
        var inf = Parse(File.ReadAllText(_cachePath));
        if (inf == null) return false;
        info = inf;
        return true;
    }

    private AboutInfo ReadCacheOrFallback()
    {
        try
        {
            if (File.Exists(_cachePath))
            {
                var inf = Parse(File.ReadAllText(_cachePath));
                if (inf != null) return inf;
            }
        }
        catch { /* ignore */ }
        return _fallback;
    }

    // ---- parse ---------------------------------------------------------------

    private AboutInfo? Parse(string raw)
    {
        try
        {
            var root  = JObject.Parse(raw);                       // { key, value, updated_at }
            // Anything other than an object under "value" makes the whole response invalid.
            var value = root["value"] as JObject;                 // the config blob

            // Returns the config field, or null when missing/null → that property falls back to baked.
            string? S(string name) => value?[name]?.Type == JTokenType.String ? (string)value[name]! : null;

            if (value == null) return null;
            return new AboutInfo(
                S("brandName")     ?? _fallback.BrandName,
                S("tagline")       ?? _fallback.Tagline,
                S("websiteUrl")    ?? _fallback.WebsiteUrl,
                S("supportEmail")  ?? _fallback.SupportEmail,
                S("contactEmail")  ?? _fallback.ContactEmail,
                S("linkedInUrl")   ?? _fallback.LinkedInUrl,
                S("address")       ?? _fallback.Address,
                S("copyright")     ?? _fallback.Copyright,
                S("privacyUrl")    ?? _fallback.PrivacyUrl)
            { SsoLandingUrl = S("ssoLandingUrl") ?? _fallback.SsoLandingUrl,
              ProfileEditUrl = S("profileEditUrl") ?? _fallback.ProfileEditUrl };
        }
        catch
        {
            return null;
        }
    }
}
