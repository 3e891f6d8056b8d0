namespace SmartBrowse.UI.Upgrade;

/// <summary>
/// What a <see cref="UpgradeWindowViewModel"/> was opened for (ftr-0331).
/// </summary>
public enum UpgradeTopic
{
    /// <summary>Creating or managing an organisation.</summary>
    Organisation = 0,

    /// <summary>A size, family or add-in cap was hit.</summary>
    Quota = 1,

    /// <summary>Trust provenance, capacity planning or similar asset browser points.</summary>
    AssetBrowser = 2,

    /// <summary>An action the professional tier gates at the content layer.</summary>
    Community = 3,

    /// <summary>No topic was given (entry links, the tab strip).</summary>
    Generic = 4,
}
