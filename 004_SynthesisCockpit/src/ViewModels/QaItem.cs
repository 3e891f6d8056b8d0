namespace SynthesisCockpit.ViewModels;

/// <summary>One quality check of the dashboard: how many live reservations it flags.</summary>
public sealed class QaItem
{
    public string Code { get; set; }
    public string Label { get; set; }
    /// <summary>danger / warning / info, or success when nothing is flagged.</summary>
    public string Severity { get; set; }
    public int Value { get; set; }
}
