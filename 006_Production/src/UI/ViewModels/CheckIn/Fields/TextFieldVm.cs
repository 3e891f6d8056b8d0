/*
 * Backs a free-text check-in field whose edits re-raise MissingReason, which FieldRules derives
 * from IsRequired and the current text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Production.Services.Data.CheckInSchema;

namespace Production.UI.ViewModels.CheckIn.Fields;

public sealed partial class TextFieldVm : FieldViewModel
{
    public TextFieldVm(FieldDefinition definition) : base(definition)
    {
        Settings = definition.Settings as TextFieldSettings ?? new TextFieldSettings(false, null);
    }

    public TextFieldSettings Settings { get; }

    [ObservableProperty]
    private string _value = string.Empty;

    public override MissingReasonKind? MissingReason
        => FieldRules.TextMissingReason(IsRequired, Value);

    public override object? CurrentValue => Value;

    /// <summary>
    /// A null or non-string seed becomes empty text, so seeding never leaves Value null.
    /// </summary>
    protected override void SeedCore(object? value) => Value = value as string ?? string.Empty;

    /// <summary>
    /// Empty text is sent as null rather than as an empty string.
    /// </summary>
    public override object? ToPayload() => string.IsNullOrEmpty(Value) ? null : Value;

    partial void OnValueChanged(string value)
    {
        Touch();
        OnPropertyChanged(nameof(MissingReason));
    }
}
