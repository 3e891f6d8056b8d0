namespace SynthesisCockpit.Services.Cloud.Logic.LotModels;

/// <summary>What a reminder last showed for a given baseline.</summary>
public sealed class ReminderMemory
{
    /// <summary>Key identifying the baseline.</summary>
    public string BaselineKey { get; set; }
    /// <summary>The count shown the last time.</summary>
    public int LastShownCount { get; set; }
}
