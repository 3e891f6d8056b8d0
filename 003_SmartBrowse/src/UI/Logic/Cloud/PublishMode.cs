namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// How a publish relates to whatever already exists on one target (ftr-0364) — so the flow can
/// label what the submitter is about to send and point it back at an unfinished one.
/// </summary>
public enum PublishMode
{
    /// <summary>Nothing on this target: this becomes the whole add-in.</summary>
    FirstPublication = 0,

    /// <summary>A new published version.</summary>
    NewVersion = 1,

    /// <summary>
    /// Same version number as the published one: a correction of it.
    /// </summary>
    CorrectedVersion = 2,

    /// <summary>An earlier attempt was knocked off: this continues it rather than starting new.</summary>
    Resume = 3,
}
