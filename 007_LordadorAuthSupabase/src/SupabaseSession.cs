using System;
using Newtonsoft.Json;

namespace Lordador.Auth.Supabase
{
    public sealed class SupabaseSession
    {
        [JsonProperty("access_token")]
        public string? AccessToken { get; set; }

        [JsonProperty("refresh_token")]
        public string? RefreshToken { get; set; }

        [JsonProperty("token_type")]
        public string? TokenType { get; set; }

        /// <summary>Seconds until expiry, as returned by GoTrue.</summary>
        [JsonProperty("expires_in")]
        public long ExpiresIn { get; set; }

        /// <summary>Unix timestamp (seconds) of expiry. May be absent, so prefer <see cref="ExpiresAtUtc"/>.</summary>
        [JsonProperty("expires_at")]
        public long ExpiresAt { get; set; }

        [JsonProperty("user")]
        public SupabaseUser? User { get; set; }

        [JsonIgnore]
        private readonly DateTimeOffset _createdUtc = DateTimeOffset.UtcNow;

        [JsonIgnore]
        public DateTimeOffset ExpiresAtUtc =>
            ExpiresAt > 0
                ? DateTimeOffset.FromUnixTimeSeconds(ExpiresAt)
                : _createdUtc.AddSeconds(ExpiresIn);

        [JsonIgnore]
        public bool HasTokens => !string.IsNullOrEmpty(AccessToken) && !string.IsNullOrEmpty(RefreshToken);

        /// <summary>True when the session expires within the given skew (default 60s) and should be refreshed first.</summary>
        public bool IsExpired(int skewSeconds = 60) =>
            DateTimeOffset.UtcNow >= ExpiresAtUtc.AddSeconds(-skewSeconds);
    }
}
