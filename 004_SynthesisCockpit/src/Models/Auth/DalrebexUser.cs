using Newtonsoft.Json;
using System;

namespace SynthesisCockpit.Models.Auth;

/// <summary>The signed-in identity kept by the Cockpit (session.bin holds it as JSON).</summary>
public class DalrebexUser
{
    public string Id { get; set; }
    public string DisplayName { get; set; }
    public string Email { get; set; }
    public string Initials { get; set; }
    public string Role { get; set; }
    public string Token { get; set; }
    public DateTime TokenExpiry { get; set; }

    [JsonIgnore]
    public bool IsTokenValid => !string.IsNullOrEmpty(Token) && TokenExpiry > DateTime.UtcNow;
}
