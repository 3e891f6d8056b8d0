using Newtonsoft.Json;
using System;

namespace SynthesisCockpit.Models;

/// <summary>Integrity state of the .opn: set by the sentinel, cleared when the SYN acknowledges.</summary>
public class CompromisedState
{
    [JsonProperty("is_compromised")]
    public bool IsCompromised { get; set; }

    [JsonProperty("triggered_at")]
    public DateTime? TriggeredAt { get; set; }

    [JsonProperty("trigger_reason")]
    public string TriggerReason { get; set; }

    [JsonProperty("trigger_detail")]
    public string TriggerDetail { get; set; }

    /// <summary>Wire value of <see cref="SentinelSeverity"/> (ToOpnString).</summary>
    [JsonProperty("severity")]
    public string Severity { get; set; }

    [JsonProperty("resolved_at")]
    public DateTime? ResolvedAt { get; set; }

    [JsonProperty("resolved_by")]
    public string ResolvedByUserId { get; set; }

    [JsonProperty("resolution_comment")]
    public string ResolutionComment { get; set; }
}
