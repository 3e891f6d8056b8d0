using System;
using SmartBrowse.Services.Config;
using SmartBrowse.Services.Dialog;
using SmartBrowse.Services.ProjectReader;
using SmartBrowse.UI.Data;
using SmartBrowse.UI.Data.Mock;
using SmartBrowse.UI.ViewModels.Common;
using SmartBrowse.UI.ViewModels.ProjectFamilies.Sections;

namespace SmartBrowse.UI.ViewModels.ProjectFamilies;

/// <summary>
/// Root view-model for the Revit "Project Families" window. Wires the Browse, Dashboard, Manage and
/// Settings sections to one families source; the chrome takes its statistics from the browse section.
/// </summary>
public class ProjectFamiliesWindowViewModel : ShellViewModelBase
{
    public ProjectFamiliesWindowViewModel()
        : this(new MockProjectFamiliesSource(), (IDialogService?)null, (IProjectFamilyExtractionService?)null, (ISettingsService?)null) { }

    public ProjectFamiliesWindowViewModel(
        IProjectFamiliesSource source,
        IDialogService? dialog = null,
        IProjectFamilyExtractionService? extraction = null,
        ISettingsService? settings = null,
        IAssetLibrarySource? assetSource = null,
        Services.Export.IInventoryExportService? export = null)
    {
        // Browse owns loading; the other sections only get data pushed from it, and Manage's add,
        // remove and rescan requests are forwarded to Browse.
        Browse = new BrowseSectionViewModel(source, dialog, extraction, settings, assetSource);
        Dashboard = new DashboardSectionViewModel();
        Manage = new ManageSectionViewModel(source, dialog, export);
        Settings = new SettingsSectionViewModel(source, dialog);

        Browse.DataLoaded += OnBrowseDataLoaded;
        // Async lambda handlers run fire-and-forget; an exception in them is not caught here.
        Manage.AddRequested += async (_, _) => await Browse.AddProjectInteractiveAsync();
        Manage.RemoveRequested += async (_, path) => await Browse.RemoveProjectAsync(path);
        Manage.RescanRequested += async (_, _) => await Browse.RescanAllAsync();
        // After the cache is wiped, rebuild the visible browse grid (it reads the same cache).
        Manage.CacheCleared += async (_, _) => await Browse.ReloadAsync();
        Settings.CacheCleared += async (_, _) => await Browse.ReloadAsync();

        // Pushed once now so Dashboard and Manage show whatever Browse holds before its first
        // DataLoaded.
        PushSharedData();
    }

    public BrowseSectionViewModel Browse { get; }

    public DashboardSectionViewModel Dashboard { get; }

    public ManageSectionViewModel Manage { get; }

    public SettingsSectionViewModel Settings { get; }

    private void OnBrowseDataLoaded(object? sender, EventArgs e)
    {
        // The chrome's counts, subtitle and Revit status are computed from Browse, so they are
        // re-raised whenever it reloads.
        PushSharedData();
        OnPropertyChanged(nameof(StatusCounts));
        OnPropertyChanged(nameof(TopbarSubtitle));
        OnPropertyChanged(nameof(StatusRevit));
        // Rebuild the title-bar connection pill now that the browse source (which drives
        // StatusRevit above) is known — see ShellViewModelBase.RefreshConnectionStatus.
        RefreshConnectionStatus();
    }

    private void PushSharedData()
    {
        Dashboard.Update(Browse.AllCachedFamilies, Browse.ScannedProjectCount);
        Manage.Update(Browse.ProjectSummaries);
    }

    protected override bool IsCloudBrowser => false;

    public override string BrowserTitle => L("TopBar_Project");

    public override string TopbarSubtitle => L("Sub_Project");

    /// <summary>
    /// Example: 120 families across 4 projects formats as the localised counts string with 120 and
    /// 4.
    /// </summary>
    public override string StatusCounts => LF("Status_Counts_Project", Browse.TotalFamilies, Browse.ProjectCount);
}
