namespace SmartBrowse.Models;

/// <summary>Where an extracted source family goes.</summary>
public enum ExtractMode
{
    /// <summary>Loaded into the active project.</summary>
    ToProject,
    /// <summary>Saved as an .rfa in a library folder.</summary>
    ToLibrary,
    /// <summary>Saved as an .rfa to be opened for editing.</summary>
    ToEdit
}
