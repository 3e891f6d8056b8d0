namespace Production.Services.Data.Bcfzip;

/// <summary>
/// Which of the import dialog's controls may be used right now, as facts.
/// </summary>
public sealed class ImportControls
{
    /// <summary>Whether import may start.</summary>
    public bool CanStart { get; init; }

    /// <summary>
    /// The sentence key that says why import is off, or null when it is on.
    /// </summary>
    public string? StartRefusalKey { get; init; }

    /// <summary>
    /// These flags are independent facts; the dialog decides how they combine.
    /// </summary>
    public bool CanEditMapping { get; init; }
    public bool ShowsChoice { get; init; }
    public bool ShowsStop { get; init; }
    public bool CanStop { get; init; }
    public bool MayClose { get; init; }
}

/// <summary>One labelled choice offered for an unmatched BCF value.</summary>
public sealed class MappingChoice
{
    public MappingChoice(string key, string label)
    {
        // A null label becomes "", so the label is never null when bound; the key is kept as
        // given.
        Key = key; Label = label ?? "";
    }

    public string Key { get; }

    public string Label { get; }
}
