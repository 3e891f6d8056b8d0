namespace Production.Services.Data.CheckInSchema;

/// <summary>One field of a resolved check-in schema (a versioned JSON
/// schema). Immutable: a customization is a
/// NEW version, never a mutation of this one — a retired Studio's values must survive
/// verbatim.
///
/// <para><b>Identity is the KEY, independent of position</b>: re-ordering changes only
/// <see cref="Order"/>, so a stored answer is never orphaned by a rearrangement.</para>
///
/// <para><b>v1.3.0 row tolerance</b>: <see cref="Type"/> is the CLOSED parse of the
/// server's open <c>type</c> text; the raw text is always kept in <see cref="RawType"/>
/// AND the data stays with the field when the type is unknown — the row still renders
/// (as a visible unsupported row, <see cref="FieldType.Unknown"/>) and is never
/// dropped.</para>
///
/// <para><b>System fields</b> (<see cref="IsSystem"/>, true on the day-one kind, date,
/// hours and progress fields; false for an owner-created field): the field cannot be
/// removed, and the xlsx answer-key sentence is hard-wired regardless of label wording.
/// <see cref="Label"/> is an owner-chosen override;
/// <see cref="LabelKey"/> is the WorkTemplatesManager resource key the built-in is
/// seeded with (the next wave's override store may rename it).</para>
/// </summary>
public sealed class FieldDefinition
{
    /// <summary>The identity key — stable across orders and versions; an answer whose
    /// key is absent from a schema is an entry displaying a different/retired
    /// form (never deleted).</summary>
    public string Key { get; }

    /// <summary>The CLOSED canonical type.</summary>
    public FieldType Type { get; }

    /// <summary>The server's verbatim type text — the xlsx cell of a v1.3.0-tolerant
    /// answer is always written from THIS, never from <see cref="Type"/>.</summary>
    public string RawType { get; }

    /// <summary>True for a field the system ships (cannot be removed). An owner-created
    /// field has it false.</summary>
    public bool IsSystem { get; }

    /// <summary>The owner-chosen label override, or null to use <see cref="LabelKey"/>.</summary>
    public string? Label { get; }

    /// <summary>The localization resource key the built-in label is seeded with
    /// (e.g. <c>Pointage_Progress</c> → "Progress"). Null for a raw-label field.</summary>
    public string? LabelKey { get; }

    /// <summary>Whether an answer is required to pass. <c>f_note</c>'s default is false
    /// — an optional note must not block the work's save.</summary>
    public bool IsRequired { get; }

    /// <summary>The resolved column width — the seed's declared width downgrades for a
    /// type that cannot render it; the declared
    /// value is still stored for a future wider surface.</summary>
    public FieldWidth Width { get; }

    /// <summary>The display order — the only thing a re-order changes (never identity).</summary>
    public int Order { get; }

    /// <summary>The per-type settings.</summary>
    public FieldSettings Settings { get; }

    public FieldDefinition(
        string key,
        FieldType type,
        string rawType,
        bool isSystem,
        string? label,
        string? labelKey,
        bool isRequired,
        FieldWidth width,
        int order,
        FieldSettings settings)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            // Only the key is checked; a null settings object is accepted as is.
            throw new ArgumentException("key is required", nameof(key));
        }

        Key = key;
        Type = type;
        // A null raw type becomes empty, so export code can always write RawType.
        RawType = rawType ?? string.Empty;
        IsSystem = isSystem;
        Label = label;
        LabelKey = labelKey;
        IsRequired = isRequired;
        Width = width;
        Order = order;
        Settings = settings;
    }
}
