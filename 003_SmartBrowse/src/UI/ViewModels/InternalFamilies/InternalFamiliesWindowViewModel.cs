/*
 * Builds the Internal Families shell by wiring four section view-models over one data source, and
 * derives the top-bar and status-bar text from the Browse section. When Browse reports a load, the
 * dashboard is refreshed from its families and the bound status properties are re-raised. When
 * Manage reports a change, Browse reloads, which leads back to that same refresh. The
 * parameterless constructor falls back to a mock data source.
 */
using SmartBrowse.Services.Dialog;
using SmartBrowse.Services.Export;
using SmartBrowse.UI.Data;
using SmartBrowse.UI.Data.Mock;
using SmartBrowse.UI.ViewModels.Common;
using SmartBrowse.UI.ViewModels.InternalFamilies.Sections;

namespace SmartBrowse.UI.ViewModels.InternalFamilies;

/// <summary>
/// Top-level view-model for InternalFamiliesWindow <i>inside SmartBrowse.UI</i> — the four sections:
/// Dashboard · Browse · Manage · Settings.
/// </summary>
public class InternalFamiliesWindowViewModel : ShellViewModelBase
{
    public InternalFamiliesWindowViewModel()
        : this(new MockInternalFamiliesDataSource())
    {
    }

    public InternalFamiliesWindowViewModel(
        IInternalFamiliesDataSource dataSource,
        IDialogService? dialog = null,
        IInventoryExportService? export = null)
    {
        Browse = new BrowseSectionViewModel(dataSource, dialog);
        Dashboard = new DashboardSectionViewModel();
        Manage = new ManageSectionViewModel(dataSource, dialog, export);
        Settings = new SettingsSectionViewModel();

        Browse.DataLoaded += OnBrowseDataLoaded;
        Manage.DataChanged += (_, _) => Browse.ReloadCommand.Execute(null);

        // Seeds the dashboard from whatever Browse already holds, before any DataLoaded event has
        // fired.
        Dashboard.Update(Browse.Families);
    }

    public BrowseSectionViewModel Browse { get; }
    public DashboardSectionViewModel Dashboard { get; }
    public ManageSectionViewModel Manage { get; }
    public SettingsSectionViewModel Settings { get; }

    private void OnBrowseDataLoaded(object? sender, EventArgs e)
    {
        Dashboard.Update(Browse.Families);
        // These getters read Browse state, so the view only sees new values once they are raised
        // here.
        OnPropertyChanged(nameof(StatusCounts));
        OnPropertyChanged(nameof(StatusRevit));
        OnPropertyChanged(nameof(TopbarSubtitle));
        RefreshConnectionStatus();
    }

    /// <summary>
    /// Uses the localized active-document label when the name is null or empty.
    /// </summary>
    private string DocLabel =>
        string.IsNullOrEmpty(Browse.DocumentName) ? L("Sub_Internal_Active") : Browse.DocumentName;

    protected override bool IsCloudBrowser => false;
    public override string BrowserTitle => L("TopBar_Internal");

    public override string TopbarSubtitle => DocLabel;

    public override string StatusCounts => LF("Status_Counts_Internal", Browse.TotalFamilies, DocLabel);

    /// <summary>
    /// Falls back to the literal "Revit" when no version is reported.
    /// </summary>
    public override string StatusRevit =>
        !string.IsNullOrEmpty(Browse.RevitVersion) ? Browse.RevitVersion : "Revit";
}
