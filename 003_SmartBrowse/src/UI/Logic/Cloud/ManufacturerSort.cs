namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// How the Manufacturers directory is ordered: the product spec's three modes.
///
/// <para>
/// <see cref="MostFollowed"/> — most followers, then newest; <see cref="TopRated"/> — best average
/// rating then most ratings, a low-volume maker's few loved families not out-sorted by a popular
/// maker's many middling ones; <see cref="MostDownloaded"/> — across its whole library.
/// </para>
/// </summary>
public enum ManufacturerSort
{
    /// <summary>
    /// Values are explicit, so the order of members can change without shifting a mode's meaning;
    /// renumbering would change what a stored or sent value means.
    /// </summary>
    MostFollowed = 0,
    TopRated = 1,
    MostDownloaded = 2,
}
