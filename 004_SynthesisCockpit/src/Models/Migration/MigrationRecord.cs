using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SynthesisCockpit.Models.Migration;

/// <summary>
/// Outcome of the last move of reservations into the reservation workset. Element lists hold
/// UniqueIds; the snapshot maps each moved element to the workset id it had before.
/// </summary>
public class MigrationRecord
{
    [JsonProperty("state")]
    public MigrationState State { get; set; } = MigrationState.NotStarted;

    [JsonProperty("completed_at")]
    public DateTime? CompletedAt { get; set; }

    [JsonProperty("total_migrated")]
    public int TotalMigrated { get; set; }

    [JsonProperty("total_pending")]
    public int TotalPending { get; set; }

    [JsonProperty("total_blocked")]
    public int TotalBlocked { get; set; }

    [JsonProperty("total_failed")]
    public int TotalFailed { get; set; }

    [JsonProperty("pending_elements")]
    public List<string> PendingElements { get; set; } = new();

    [JsonProperty("blocked_elements")]
    public List<string> BlockedElements { get; set; } = new();

    [JsonProperty("failed_elements")]
    public List<string> FailedElements { get; set; } = new();

    [JsonProperty("pre_migration_snapshot")]
    public Dictionary<string, int> PreMigrationSnapshot { get; set; } = new();
}
