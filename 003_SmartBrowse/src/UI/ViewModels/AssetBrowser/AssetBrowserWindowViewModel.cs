/*
 * Builds the asset browser shell from four section view models that share one library source and
 * the optional dialog, thumbnail, load and export services. The parameterless constructor uses a
 * mock library source. Dashboard stats are seeded once at construction. After that, they refresh
 * only when Browse raises DataLoaded.
 */
using SmartBrowse.Services.Asset;
using SmartBrowse.Services.Dialog;
using SmartBrowse.Services.Export;
using SmartBrowse.Services.Load;
using SmartBrowse.UI.Data;
using SmartBrowse.UI.Data.Mock;
using SmartBrowse.UI.ViewModels.AssetBrowser.Sections;
using SmartBrowse.UI.ViewModels.Common;

namespace SmartBrowse.UI.ViewModels.AssetBrowser;

/// <summary>
/// Asset shell — hosts the Browse, Dashboard, Manage and Settings sections.
/// </summary>
public class AssetBrowserWindowViewModel : ShellViewModelBase
{
    public AssetBrowserWindowViewModel()
        : this(new MockAssetLibrarySource()) { }

    public AssetBrowserWindowViewModel(IAssetLibrarySource library, IDialogService? dialog = null, IShellThumbnailService? thumbs = null, ISmartLoadService? load = null, IInventoryExportService? export = null)
    {
        Browse = new BrowseSectionViewModel(library, dialog, thumbs, load);
        Dashboard = new DashboardSectionViewModel();
        Manage = new ManageSectionViewModel(library, dialog, export);
        Settings = new SettingsSectionViewModel(library, dialog);

        // On each load, Dashboard gets Browse's current assets and sources. The shell then raises
        // change notifications for its computed texts, because they read Browse values and would
        // otherwise stay stale.
        Browse.DataLoaded += (_, __) =>
        {
            Dashboard.Update(Browse.Assets, Browse.SourcesList);
            OnPropertyChanged(nameof(StatusCounts));
            OnPropertyChanged(nameof(TopbarSubtitle));
            OnPropertyChanged(nameof(StatusRevit));
            RefreshConnectionStatus();
        };

        // Seed dashboard stats on open.
        Dashboard.Update(Browse.Assets, Browse.SourcesList);
    }

    public BrowseSectionViewModel Browse { get; }
    public DashboardSectionViewModel Dashboard { get; }
    public ManageSectionViewModel Manage { get; }
    public SettingsSectionViewModel Settings { get; }

    protected override bool IsCloudBrowser => false;
    public override string BrowserTitle => L("TopBar_Asset");

    /// <summary>
    /// Zero sources gives the indexed subtitle. Otherwise the count goes into the format text, for
    /// example 3 sources produces Sub_Asset_Sources with 3.
    /// </summary>
    public override string TopbarSubtitle =>
        Browse.SourceCount == 0
            ? L("Sub_Asset_Indexed")
            : LF("Sub_Asset_Sources", Browse.SourceCount);

    /// <summary>
    /// With sources present, the format text gets the total assets first and then the source count.
    /// </summary>
    public override string StatusCounts =>
        Browse.SourceCount == 0
            ? L("Status_Asset_NoSource")
            : LF("Status_Counts_Asset", Browse.TotalAssets, Browse.SourceCount);
}
