using System.Collections.Generic;
using Newtonsoft.Json;

namespace Lordador.Auth.Supabase
{
    /// <summary>
    /// The small subset of the Supabase auth.users row we actually read.
    /// user_metadata is where OAuth stores the display name and avatar
    /// URL, so DisplayName / AvatarUrl just surface those keys instead
    /// of exposing the raw dictionary everywhere.
    /// </summary>
    public sealed class SupabaseUser
    {
        [JsonProperty("id")]            public string Id { get; set; }
        [JsonProperty("email")]         public string Email { get; set; }
        [JsonProperty("user_metadata")] public Dictionary<string, object> UserMetadata { get; set; }
        [JsonProperty("app_metadata")]  public Dictionary<string, object> AppMetadata { get; set; }

        [JsonIgnore]
        public string DisplayName
        {
            get
            {
                // Without metadata the name falls back to the email, and to an empty string when
                // that is missing too, so callers never get null here.
                if (UserMetadata == null) return Email ?? string.Empty;
                // Keys are tried in this order and the first non-blank value wins, so full_name
                // beats name when both are set.
                foreach (var key in new[] { "full_name", "name", "display_name" })
                {
                    // Values are stored as object, so anything non-string is shown through its
                    // ToString text.
                    if (UserMetadata.TryGetValue(key, out var v) && v != null
                        && !string.IsNullOrWhiteSpace(v.ToString())) return v.ToString();
                }
                return Email ?? string.Empty;
            }
        }

        [JsonIgnore]
        public string AvatarUrl
        {
            get
            {
                // Unlike DisplayName there is no fallback, so callers must handle a null avatar.
                if (UserMetadata == null) return null;
                foreach (var key in new[] { "avatar_url", "picture" })
                {
                    if (UserMetadata.TryGetValue(key, out var v) && v != null
                        && !string.IsNullOrWhiteSpace(v.ToString())) return v.ToString();
                }
                return null;
            }
        }
    }
}
