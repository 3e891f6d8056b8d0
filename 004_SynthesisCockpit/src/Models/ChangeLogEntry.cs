using Newtonsoft.Json;
using System;

namespace SynthesisCockpit.Models;

/// <summary>One change of one reservation parameter, kept in the reservation's change log.</summary>
public class ChangeLogEntry
{
    [JsonProperty("parameter")]
    public string Parameter { get; set; }

    [JsonProperty("old_value")]
    public string OldValue { get; set; }

    [JsonProperty("new_value")]
    public string NewValue { get; set; }

    [JsonProperty("source")]
    public string Source { get; set; }

    [JsonProperty("changed_by")]
    public string ChangedBy { get; set; }

    [JsonProperty("changed_at")]
    public DateTime ChangedAt { get; set; }
}
