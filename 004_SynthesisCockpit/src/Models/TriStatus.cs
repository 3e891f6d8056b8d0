using Newtonsoft.Json;

namespace SynthesisCockpit.Models;

/// <summary>
/// TRI status of a reservation: the BE, SYN and STR sides, each decided separately.
/// </summary>
public class TriStatus
{
    [JsonProperty("be")]
    public BeStatus Be { get; set; } = BeStatus.Active;

    [JsonProperty("syn")]
    public SynStatus Syn { get; set; } = SynStatus.Pending;

    [JsonProperty("str")]
    public StrStatus Str { get; set; } = StrStatus.Pending;

    /// <summary>A reservation validated by the SYN is locked.</summary>
    [JsonIgnore]
    public bool IsLocked => Syn == SynStatus.Approved;
}
