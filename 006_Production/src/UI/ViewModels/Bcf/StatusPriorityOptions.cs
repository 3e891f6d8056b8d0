using Production.Models;

namespace Production.UI.ViewModels.Bcf;

/// <summary>
/// One row in the status-picker combobox / context menu. Pairing the
/// enum value with its display label in one type keeps the XAML free of hard-coded strings.
/// </summary>
public sealed class StatusOption
{
    public BcfTopicStatus Status { get; init; }
    /// <summary>
    /// Text shown to the user for this status.
    /// </summary>
    public string Label { get; init; }
}

/// <summary>
/// One row in the priority-picker combobox. The <see cref="Rank"/> property
/// gives the sort comparator a stable number to compare.
/// </summary>
public sealed class PriorityOption
{
    public BcfPriority Priority { get; init; }
    public string Label { get; init; }
    /// <summary>
    /// Sort order for priority rows comes from this number, not from the label or the enum value,
    /// so changing it reorders the picker.
    /// </summary>
    public int Rank { get; init; }
}
