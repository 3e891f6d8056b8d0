namespace Production.Services.Data.CheckInSchema;

/// <summary>
/// A resolved schema that violates a structural invariant — duplicate field keys, an
/// unknown settings shape, a settings object missing a type's required property
/// (an UNKNOWN FIELD TYPE is tolerated, not fatal, but these are).
/// A resolver verb answering a non-conforming schema is a server-side seed regression,
/// not a user choice to recover from. (An individual field's unknown <i>type text</i>
/// is NOT this — that resolves to <see cref="FieldType.Unknown"/> and renders.)
/// </summary>
public sealed class FormSchemaException : Exception
{
    /// <summary>
    /// Raised for structural faults only; an unknown field type never throws this.
    /// </summary>
    public FormSchemaException(string message)
        : base(message)
    {
    }

    public FormSchemaException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
