namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// Where an add-in's pinned Revit year came from, for the hover on a listing's Revit chip and the
/// provenance line in an addin's editor.
/// </summary>
public enum RevitYearOrigin
{
    /// <summary>
    /// Nothing pinned (a family, not an addin) or the chip is not a known year — no hover at all.
    /// </summary>
    None = 0,

    /// <summary>
    /// The year is still being read: the placeholder while the inference is running, before a
    /// year has been found.
    /// </summary>
    Reading = 1,

    /// <summary>
    /// Read out of the file itself.
    /// </summary>
    ReadFromFile = 2,

    /// <summary>
    /// Taken from the record of the Revit version that saved the file.
    /// </summary>
    SavedByRunningRevit = 3,

    /// <summary>
    /// The file could not be read for a year.
    /// </summary>
    Unreadable = 4,

    /// <summary>
    /// What the uploader typed themselves.
    /// </summary>
    Declared = 5,

    /// <summary>
    /// Prefilled from what the opener already knew: the family's recorded version, else the
    /// running Revit.
    /// </summary>
    Preferences = 6,
}
