/*
 * Stands in for a field definition of unrecognized type: it holds no value, sends null, ignores
 * seeds, and leaves whether it counts as missing to FieldRules by IsRequired.
 */
using Production.Services.Data.CheckInSchema;

namespace Production.UI.ViewModels.CheckIn.Fields;

/// <summary>Placed by the factory when a definition has no known type.</summary>
public sealed class UnknownFieldVm : FieldViewModel
{
    public UnknownFieldVm(FieldDefinition definition) : base(definition) { }

    public MissingReasonKind UnsupportedReason => MissingReasonKind.UnknownType;

    public override MissingReasonKind? MissingReason => FieldRules.UnknownMissingReason(IsRequired);

    public override object? CurrentValue => null;

    protected override void SeedCore(object? value) { }
    public override object? ToPayload() => null;
}
