using Lordador.UI.Helpers;

namespace SmartBrowse.UI.Helpers;

/// <summary>
/// Filesize unit suffixes, localized through the product ResourceDictionary
/// (the <c>Unit_*</c> keys in Strings.xaml) so a French install reads "Mo"/"Ko"
/// exactly as that culture writes them.
/// </summary>
internal static class SizeUnits
{
    /// <summary>
    /// Looked up on every access, so a language switch is reflected without caching.
    /// </summary>
    public static string B => LocalizationService.GetString("Unit_B");
    public static string KB => LocalizationService.GetString("Unit_KB");
    public static string MB => LocalizationService.GetString("Unit_MB");
    public static string GB => LocalizationService.GetString("Unit_GB");
}
