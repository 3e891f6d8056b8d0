namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>The States panel's amber "temporarily empty" read on the Browse catalogue:
/// a catalogue that loaded fine but holds nothing displayable.</summary>
public static class CatalogueEmptiness
{
    /// <summary>True only when a load that completed successfully and reported neither failure nor
    /// content — not "still loading": no brands and no families.</summary>
    public static bool IsEmpty(bool loadedSuccessfully, bool loadFailed, int brandCount, int familyCount) =>
        loadedSuccessfully && !loadFailed && brandCount <= 0 && familyCount <= 0;
}
