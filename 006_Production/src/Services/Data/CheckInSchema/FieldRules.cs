namespace Production.Services.Data.CheckInSchema;

/// <summary>
/// Per-field validation — PURE functions, no form state and no framework: the form
/// surface (the repository layer's checkIn v2 form) runs them on
/// Check-in and the Studio validator runs the SAME functions over a resolved schema.
/// Each returns the stable <see cref="MissingReasonKind"/> of
/// its failure, or null when the value passes — the bucket is the invariant
/// across every validator; the sentence is resolved elsewhere.
///
/// <para>There is no silent coercion anywhere here. <c>null</c> in means "the field
/// holds no answer".</para>
/// </summary>
public static class FieldRules
{
    /// <summary>text: a required field passes iff it holds non-whitespace text.
    /// Whitespace-only fails as Required.</summary>
    public static MissingReasonKind? TextMissingReason(bool isRequired, string? value)
    {
        // An optional field always passes, even when it holds text.
        if (!isRequired || !string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return MissingReasonKind.Required;
    }

    /// <summary>number: required iff a value is present; a present value must fall
    /// within [min, max] (inclusive; a null bound is unbounded) — else
    /// <see cref="MissingReasonKind.OutOfRange"/>.</summary>
    public static MissingReasonKind? NumberMissingReason(
        bool isRequired, double? value, double? min, double? max)
    {
        if (value is null)
        {
            return isRequired ? MissingReasonKind.Required : null;
        }

        // Bounds are inclusive: a value equal to min or max passes. NaN fails both comparisons and
        // so passes.
        if (min.HasValue && value.Value < min.Value)
        {
            return MissingReasonKind.OutOfRange;
        }

        if (max.HasValue && value.Value > max.Value)
        {
            return MissingReasonKind.OutOfRange;
        }

        return null;
    }

    /// <summary>date: required iff a value is present; the value is compared as a DATE
    /// (time of day is ignored): a future date when <paramref name="allowFuture"/> is
    /// false → <see cref="MissingReasonKind.FutureDate"/>; a date older than
    /// <paramref name="today"/> minus <paramref name="maxPastDays"/> → out of range.
    /// Today is always valid.</summary>
    public static MissingReasonKind? DateMissingReason(
        bool isRequired, DateTime? value, bool allowFuture, int? maxPastDays, DateTime today)
    {
        if (value is null)
        {
            return isRequired ? MissingReasonKind.Required : null;
        }

        // Both sides are cut to the date, so a check-in later today still counts as today.
        var day = value.Value.Date;
        if (!allowFuture && day > today.Date)
        {
            return MissingReasonKind.FutureDate;
        }

        // With maxPastDays 7 and today the 10th, the 3rd passes and the 2nd is out of range.
        if (maxPastDays.HasValue && day < today.Date.AddDays(-maxPastDays.Value))
        {
            return MissingReasonKind.OutOfRange;
        }

        return null;
    }

    /// <summary>enum: required iff no code is selected; a selected code must be one of
    /// the closed <paramref name="settings"/> option codes — else
    /// <see cref="MissingReasonKind.EnumOption"/> (the same enum-not-in-set bucket
    /// the parser uses for a bad enum cell). An empty option set accepts ANY code:
    /// a tenant's kind option-set may be empty.</summary>
    public static MissingReasonKind? EnumMissingReason(
        bool isRequired, string? code, EnumFieldSettings? settings)
    {
        return EnumMissingReason(isRequired, code, settings?.Options);
    }

    /// <summary>The enum rule over a raw option-code set (<c>null</c> or empty = accept
    /// any code) — what the form surface consults with the kind options the resolved
    /// schema's wire CANNOT carry. Shares the same tested rule body — the
    /// typed-settings overload delegates here.</summary>
    public static MissingReasonKind? EnumMissingReason(
        bool isRequired, string? code, IReadOnlyList<EnumFieldOption>? options)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return isRequired ? MissingReasonKind.Required : null;
        }

        // An empty option set accepts any non-blank code, so a kind field with no options takes
        // whatever is picked.
        if (options is null || options.Count == 0)
        {
            return null;
        }

        for (var i = 0; i < options.Count; i++)
        {
            // Codes are compared ordinally, case-sensitive with no trimming.
            if (string.Equals(options[i].Code, code, StringComparison.Ordinal))
            {
                return null;
            }
        }

        return MissingReasonKind.EnumOption;
    }

    /// <summary>image: required iff the field must hold at least one control photo — a
    /// required image field with <paramref name="count"/> &lt; 1 →
    /// <see cref="MissingReasonKind.TooFewImages"/>. (The capture cap is the form
    /// surface's concern, not this pure rule's.)</summary>
    public static MissingReasonKind? ImageMissingReason(bool isRequired, int count)
    {
        if (!isRequired || count >= 1)
        {
            return null;
        }

        return MissingReasonKind.TooFewImages;
    }

    /// <summary>unknown: an UNKNOWN type has no rule of its own (unknown
    /// types render, never drop). A REQUIRED unknown field fails as
    /// <see cref="MissingReasonKind.UnknownType"/> (the sentence still names the field);
    /// an optional one always passes. Its carried answer stays authoritative for export
    /// regardless of any verdict.</summary>
    public static MissingReasonKind? UnknownMissingReason(bool isRequired)
    {
        if (!isRequired)
        {
            return null;
        }

        // Required unknown fields cannot be satisfied by any value; they always fail.
        return MissingReasonKind.UnknownType;
    }
}
