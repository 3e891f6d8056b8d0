using Newtonsoft.Json;

namespace SynthesisCockpit.Models;

/// <summary>A project member as stored in the .opn <c>users</c> list.</summary>
public class UserProfile
{
    /// <summary>
    /// JSON keys are fixed by JsonProperty, so renaming properties keeps existing .opn files
    /// readable, while changing a key string stops them being read into this field.
    /// </summary>
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("email")]
    public string Email { get; set; }

    [JsonProperty("initials")]
    public string Initials { get; set; }

    /// <summary>SYN, STR, CET, SITE, MOE (PermissionService vocabulary).</summary>
    [JsonProperty("role")]
    public string Role { get; set; }

    [JsonProperty("lot")]
    public string Lot { get; set; }

    [JsonProperty("company")]
    public string Company { get; set; }

    [JsonProperty("avatar_color")]
    public string AvatarColor { get; set; }

    [JsonProperty("avatar_url")]
    public string AvatarUrl { get; set; }

    [JsonProperty("dalrebex_username")]
    public string DalrebexUsername { get; set; }

    [JsonProperty("revit_username")]
    public string RevitUsername { get; set; }

    /// <summary>
    /// When the key is absent, the bool flags read as false.
    /// </summary>
    [JsonProperty("is_pending_invite")]
    public bool IsPendingInvite { get; set; }

    [JsonProperty("is_project_admin")]
    public bool IsProjectAdmin { get; set; }
}
