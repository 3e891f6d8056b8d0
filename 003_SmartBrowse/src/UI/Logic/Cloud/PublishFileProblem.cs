namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// What is wrong with one of the files <see cref="PublishRequestBuilder"/> validates
/// (ftr-0363).
/// </summary>
public enum PublishFileProblem
{
    /// <summary>
    /// The file is there and readable — nothing to report about it.
    /// </summary>
    None = 0,

    /// <summary>
    /// The chosen file no longer exists on disk: it was moved or deleted after it was chosen.
    /// </summary>
    Missing = 1,

    /// <summary>The file exists but has no content — nothing readable to send.</summary>
    Empty = 2,

    /// <summary>Larger than the API's per-file limit.</summary>
    TooLarge = 3,

    /// <summary>Not a file the flow accepts — an add-in that is not .addinpkg is caught here
    /// before an hour of upload (ftr-0363).</summary>
    BadType = 4,

    /// <summary>Its filename would not pass the server's filename check.</summary>
    BadName = 5,
}
