namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// Whether an unfinished submission can be continued on this machine (ftr-0364's resume,
/// ftr-0423.4).
/// </summary>
public enum ResumeCheck
{
    /// <summary>This exact package, signed in as whoever started it: pick it up where it stopped.</summary>
    Ok = 0,

    /// <summary>
    /// No attempt for this add-in on this target, or one with no package path on this machine —
    /// nothing to continue, so this is treated as a fresh publication.
    /// </summary>
    NoManifest = 1,

    /// <summary>
    /// The attempt was started under another signed-in account: that account has to be used
    /// to continue it (ftr-0423.4).
    /// </summary>
    OtherAccount = 2,

    /// <summary>The addinpkg it was staged for is no longer at the recorded path.</summary>
    FileMissing = 3,

    /// <summary>
    /// A different package now sits at that path: everything the API agreed about the old one is
    /// void with it, so this is not resumed (ftr-0423.4).
    /// </summary>
    FileChanged = 4,
}
