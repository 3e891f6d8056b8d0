using System;
using System.Net.Http;
using System.Threading.Tasks;
using SmartBrowse.Models;
using SmartBrowse.Services.Config;
using Serilog;

namespace SmartBrowse.Services.Config;

/// <summary>
/// Single source of the community "Edit profile" URL for the UI, read from the
/// server-driven app-config (key "about").
/// Resolves off-thread; returns an empty string on any failure.
/// </summary>
internal static class ProfileEditUrlSource
{
    /// <summary>
    /// Shared for the process lifetime; the 10s timeout bounds each about-config request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>Returns the trimmed community "Edit profile" URL, or empty when unavailable.</summary>
    public static async Task<string> GetAsync()
    {
        try
        {
            // An all-empty fallback makes a failed fetch yield an empty URL instead of baked text.
            var fallback = new AboutInfo(string.Empty, string.Empty, string.Empty,
                string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty)
            { ProfileEditUrl = string.Empty };
            // TrimEnd keeps the path from gaining a double slash when the base ends with one.
            string url   = Lordador.Auth.Supabase.CloudEndpoint.Resolve("https://project-ref.supabase.example").TrimEnd('/') + "/functions/v1";
            var    provider = new SupabaseAboutInfoProvider(Http, url, "YOUR_SUPABASE_ANON_KEY", fallback);
            var    info = await provider.GetAsync().ConfigureAwait(false);
            // Trimmed so whitespace-only values count as empty to callers.
            return (info?.ProfileEditUrl ?? string.Empty).Trim();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Community: reading profileEditUrl from app-config failed");
            return string.Empty;
        }
    }
}
