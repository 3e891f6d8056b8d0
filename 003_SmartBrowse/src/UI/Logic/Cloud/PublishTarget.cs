namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// Where a publish goes, since Community Edition (ftr-0362). Outside the community there is only
/// ever <see cref="Organization"/>: uploads go into the uploader's own digital asset library, the
/// paid organisation publication path of ftr-0022.
/// </summary>
public enum PublishTarget
{
    /// <summary>The Lordador site — the default, and the only target outside the community.</summary>
    Organization = 0,

    /// <summary>The community library, visible to every other Community Edition user.</summary>
    Community = 1,
}
