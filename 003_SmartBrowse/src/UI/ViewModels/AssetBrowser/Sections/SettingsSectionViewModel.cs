/*
 * Exposes two persisted preference flags and read-only cache information as bindable properties,
 * plus a command that clears the cache. The preference properties read and write the static
 * preference fields directly, with no local copy. Cache values are recomputed from the library on
 * every read, so the localization rebuild only raises change notifications to make bindings fetch
 * them again.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using SmartBrowse.Infrastructure;
using SmartBrowse.Services.Dialog;
using SmartBrowse.UI.Data;
using SmartBrowse.UI.Data.Mock;
using SmartBrowse.UI.Helpers;
using SmartBrowse.UI.ViewModels.Common;

namespace SmartBrowse.UI.ViewModels.AssetBrowser.Sections;

/// <summary>
/// "Paramètres" section — global preferences + cache info. Real bindings to
/// <see cref="PlacementPreferences"/>, <see cref="AssetBrowserPreferences"/>
/// and the library cache (size / location / clear). Reads the persisted
/// static fields; write-through on toggle.
/// </summary>
public partial class SettingsSectionViewModel : LocalizedSectionViewModel
{
    private readonly IAssetLibrarySource _library;
    /// <summary>
    /// Optional: without it, clearing the cache proceeds without confirmation.
    /// </summary>
    private readonly IDialogService? _dialog;

    /// <summary>Parameterless ctor for the XAML designer (mock library).</summary>
    public SettingsSectionViewModel()
        : this(new MockAssetLibrarySource())
    {
    }

    public SettingsSectionViewModel(IAssetLibrarySource library, IDialogService? dialog = null)
    {
        _library = library;
        _dialog = dialog;
        // Raises the cache notifications once at construction, so bindings read the current
        // values.
        RebuildLocalizedContent();
    }

    // ── preferences (real-bound, write-through) ──────────────────────────

    /// <summary>Backed by <see cref="PlacementPreferences.PlaceAfterDownload"/>.</summary>
    public bool PlaceAfterDownload
    {
        get => PlacementPreferences.PlaceAfterDownload;
        set
        {
            // An unchanged value skips both the write and the change notification.
            if (value == PlacementPreferences.PlaceAfterDownload) return;
            PlacementPreferences.PlaceAfterDownload = value;
            OnPropertyChanged(nameof(PlaceAfterDownload));
        }
    }

    /// <summary>Backed by <see cref="AssetBrowserPreferences.HideOfflineSources"/>.</summary>
    public bool HideOfflineSources
    {
        get => AssetBrowserPreferences.HideOfflineSources;
        set
        {
            if (value == AssetBrowserPreferences.HideOfflineSources) return;
            AssetBrowserPreferences.HideOfflineSources = value;
            OnPropertyChanged(nameof(HideOfflineSources));
        }
    }

    // ── cache (read-only info + clear) ───────────────────────────────────

    public string CacheLocation => _library.GetCacheDirectory();

    /// <summary>
    /// Queries the library on every read; a value only refreshes in the view after a notification
    /// for this property.
    /// </summary>
    public string CacheSize => HumanBytes(_library.GetCacheSizeBytes());

    /// <summary>
    /// Only CacheSize is notified after clearing, since the location is not expected to change.
    /// </summary>
    [RelayCommand]
    private async Task ClearCache()
    {
        try
        {
            if (_dialog is not null &&
                !_dialog.ShowConfirm(
                    L("Action_ClearCache"),
                    L("Manage_ClearCacheDesc")))
                return;

            await _library.ClearIndexCacheAsync();
            OnPropertyChanged(nameof(CacheSize));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Asset Settings: clear cache failed");
        }
    }

    protected override void RebuildLocalizedContent()
    {
        OnPropertyChanged(nameof(CacheLocation));
        OnPropertyChanged(nameof(CacheSize));
    }

    /// <summary>
    /// Zero or negative sizes give "0" with the MB label. Other sizes are shown in MB to one
    /// decimal in the current culture, switching to GB from 1024 MB upward. Example: 5242880 bytes
    /// gives 5.0 MB, and 1610612736 bytes gives 1536 MB, shown as 1.5 GB.
    /// </summary>
    private static string HumanBytes(long bytes)
    {
        if (bytes <= 0) return "0 " + SizeUnits.MB;
        double mb = bytes / 1024.0 / 1024.0;
        if (mb >= 1024)
        {
            var gb = mb / 1024.0;
            return gb.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " " + SizeUnits.GB;
        }
        return mb.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " " + SizeUnits.MB;
    }
}
