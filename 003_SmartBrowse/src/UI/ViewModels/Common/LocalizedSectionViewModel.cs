/*
 * Base for view models built from localized text. Each instance subscribes to
 * LocalizationService.CultureChanged when constructed and rebuilds through the subclass override.
 * L and LF are lookup and format shortcuts.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Lordador.UI.Helpers;
namespace SmartBrowse.UI.ViewModels.Common
{
public abstract class LocalizedSectionViewModel : ObservableObject
{
    protected LocalizedSectionViewModel()
    {
        LocalizationService.CultureChanged += OnCultureChanged;
    }

    protected abstract void RebuildLocalizedContent();

    private void OnCultureChanged(object? sender, EventArgs e)
    {
        RebuildLocalizedContent();
    }

    protected static string L(string key)
    {
        return LocalizationService.GetString(key);
    }

    protected static string LF(string key, params object[] args)
    {
        return string.Format(LocalizationService.GetString(key), args);
    }
}
}
