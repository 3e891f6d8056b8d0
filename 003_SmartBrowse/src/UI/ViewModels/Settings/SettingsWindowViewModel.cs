using SmartBrowse.UI.ViewModels.Common;
using Lordador.UI.Helpers;

namespace SmartBrowse.UI.ViewModels.Settings;

/// <summary>
/// Shell for the separate Settings window. Inherits the Settings tree from
/// <see cref="ShellViewModelBase"/> — no settings are duplicated here.
/// </summary>
public class SettingsWindowViewModel : ShellViewModelBase
{
    /// <summary>
    /// Resolved on each read, so the title follows the current language.
    /// </summary>
    public override string BrowserTitle => LocalizationService.GetString("Settings_WindowTitle");

    /// <summary>
    /// Empty strings hide the browser-specific topbar subtitle and status counts in this window.
    /// </summary>
    public override string TopbarSubtitle => string.Empty;

    public override string StatusCounts => string.Empty;
}
