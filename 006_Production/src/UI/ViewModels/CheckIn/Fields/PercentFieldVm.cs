/*
 * Holds a whole-number percentage for a check-in field alongside the previous check-in's value,
 * raising IsLower whenever either changes so that a drop in reported progress can be flagged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Production.Services.Data.CheckInSchema;

namespace Production.UI.ViewModels.CheckIn.Fields;

/// <summary>Integer 0‑100 with the Previous‑value prompt state.</summary>
public sealed partial class PercentFieldVm : FieldViewModel
{
    public PercentFieldVm(FieldDefinition definition) : base(definition)
    {
        Settings = definition.Settings as PercentFieldSettings ?? new PercentFieldSettings(null);
    }

    public PercentFieldSettings Settings { get; }

    [ObservableProperty]
    private int _value;

    [ObservableProperty]
    private int _previousValue;

    /// <summary>True when this check‑in reports less progress than last time.</summary>
    public bool IsLower => Value < PreviousValue;

    public override MissingReasonKind? MissingReason => null;

    public override object? CurrentValue => Value;

    /// <summary>
    /// Anything not boxed as an int, including null, seeds 0.
    /// </summary>
    protected override void SeedCore(object? value) => Value = value is int i ? i : 0;

    public override object? ToPayload() => Value;

    /// <summary>
    /// IsLower is computed from both values, so each change handler must raise it, or the prompt
    /// would stay stale.
    /// </summary>
    partial void OnValueChanged(int value)
    {
        Touch();
        OnPropertyChanged(nameof(IsLower));
    }

    partial void OnPreviousValueChanged(int value) => OnPropertyChanged(nameof(IsLower));
}
