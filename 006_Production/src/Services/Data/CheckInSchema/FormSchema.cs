namespace Production.Services.Data.CheckInSchema;

/// <summary>
/// The RESOLVED schema a form surface draws: the fields of the trade's
/// pinned version of the target's effective schema, in display order. Immutable
/// — a customization is a new version (the schema-of-record discipline: this copy travels on the entry, a key
/// not in it displays as retired/different, never erased).
///
/// <para><b>Version</b> is the monotonic integer per schema (param
/// <c>checkin_form_schemas.version</c>); <c>0</c> is reserved for the bundled
/// day-one schema no publish row exists for.
/// <see cref="ResolvedFrom"/> is one of tenant | peer | default | fetched.</para>
/// </summary>
public sealed class FormSchema
{
    /// <summary>The schema id (the <c>checkin_form_schemas.schema_id</c> redirect stub
    /// the resolver links through).</summary>
    public Guid SchemaId { get; }

    /// <summary>The monotonic version this fetch resolved (0 = the bundled day-one
    /// schema).</summary>
    public int Version { get; }

    /// <summary>tenant | peer | default | fetched — what the resolver verb answered.</summary>
    public string ResolvedFrom { get; }

    /// <summary>The fields, ordered by (<see cref="FieldDefinition.Order"/>, Key) — the
    /// only order the surface draws. Never null.</summary>
    public IReadOnlyList<FieldDefinition> Fields { get; }

    public FormSchema(Guid schemaId, int version, string resolvedFrom, IEnumerable<FieldDefinition> fields)
    {
        SchemaId = schemaId;
        Version = version;
        ResolvedFrom = resolvedFrom;
        // Display order is Order, then Key ordinal as a tiebreak, so equal orders still draw in a
        // fixed order. Duplicate keys are not rejected here.
        Fields = (fields ?? Enumerable.Empty<FieldDefinition>())
            .OrderBy(f => f.Order)
            .ThenBy(f => f.Key, StringComparer.Ordinal)
            .ToList();
    }
}
