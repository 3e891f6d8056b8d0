/*
 * Keeps a numeric field's raw text as its only state and derives the parsed value and the
 * submit-blocking reason from it on each read. Seeding and edits both go through Text, whose
 * change hook raises notifications for both derived properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Production.Services.Data;
using Production.Services.Data.CheckInSchema;

namespace Production.UI.ViewModels.CheckIn.Fields;

/// <summary>
/// Free numeric entry.
/// The raw text stays observable, so resubmitting re-runs the
/// validation against what is now in the box.
/// </summary>
public sealed partial class NumberFieldVm : FieldViewModel
{
    [ObservableProperty]
    private string _text = string.Empty;

    public NumberFieldVm(FieldDefinition definition)
        : base(definition)
    {
        Settings =
            definition.Settings as NumberFieldSettings
            ?? new NumberFieldSettings(null, null, null, null);
    }

    public NumberFieldSettings Settings { get; }

    /// <summary>
    /// The parsed text, or null when it doesn't parse.
    /// </summary>
    public double? Value => HoursInput.TryParse(Text, out var value)
        ? value
        : null;

    public override MissingReasonKind? MissingReason
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Text))
                return IsRequired ? MissingReasonKind.Required : null;

            var value = Value;
            // Text that is present but fails to parse, such as "abc", reports OutOfRange rather
            // than Required.
            return value == null
                ? MissingReasonKind.OutOfRange
                : FieldRules.NumberMissingReason(
                    IsRequired,
                    value,
                    Settings.Min,
                    Settings.Max);
        }
    }

    /// <summary>
    /// Raw text rather than the parsed number, so a schema rebuild carries even unparsable input
    /// back through SeedCore's string branch.
    /// </summary>
    public override object? CurrentValue => Text;

    protected override void SeedCore(object? value) =>
        Text = value switch
        {
            double d => HoursInput.Format(d),
            string s => s,
            _ => string.Empty,
        };

    public override object? ToPayload() => Value;

    partial void OnTextChanged(string value)
    {
        // Has no effect while Seed runs, so seeded text leaves the field untouched.
        Touch();
        OnPropertyChanged(nameof(Value));
        OnPropertyChanged(nameof(MissingReason));
    }
}
