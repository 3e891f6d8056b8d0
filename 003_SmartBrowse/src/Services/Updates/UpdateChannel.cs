namespace SmartBrowse.Services.Updates;

/// <summary>
/// Where updates come from: the site or the store.
/// </summary>
public enum UpdateChannel
{
    Site,
    Store
}
