namespace SmartBrowse.Services.Licensing;

/// <summary>Identificador estable de cada navegador gestionado por la licencia.</summary>
public enum BrowserId
{
    /// <summary>
    /// Used as a stable key, so renaming a member changes the license mapping.
    /// </summary>
    InternalFamilies,
    AssetBrowser,
    ProjectFamilies,
    DalrebexBrowse,
    ManufacturerBrowse,
    CommunityBrowse,
    OrgBrowse
}
