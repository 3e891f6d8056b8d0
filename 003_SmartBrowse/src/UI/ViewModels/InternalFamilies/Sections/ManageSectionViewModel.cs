/*
 * Offers the two Management tiles, reload and export, and routes a clicked tile to its action
 * through the command generated from RunManageTile. Reload asks for a library folder and passes it
 * to the data source. It then reports the replaced, failed and skipped counts, and raises
 * DataChanged only when at least one family was replaced. Export asks for an .xlsx path, fetches
 * the loaded families and writes them on a background thread. Both actions return silently when
 * the dialog service is absent, and export also needs the export service. The parameterless
 * constructor therefore gives mock data with inert tiles. Exceptions are logged and shown in an
 * error dialog.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using SmartBrowse.Services.Dialog;
using SmartBrowse.Services.Export;
using SmartBrowse.UI.Data;
using SmartBrowse.UI.Data.Mock;
using SmartBrowse.UI.ViewModels.Common;
using Lordador.UI.Helpers;

namespace SmartBrowse.UI.ViewModels.InternalFamilies.Sections;

/// <summary>
/// Management actions offered on the Management screen: reloading the loaded families from a
/// library folder (reported back via <see cref="DataChanged"/>) and exporting the inventory workbook.
/// </summary>
public partial class ManageSectionViewModel : LocalizedSectionViewModel
{
    /// <summary>
    /// These keys link each tile to its branch in RunManageTile; a tile with any other key does
    /// nothing.
    /// </summary>
    private const string ActionReload = "reload";
    private const string ActionExport = "export";

    private readonly IInternalFamiliesDataSource _dataSource;
    private readonly IDialogService? _dialog;
    private readonly IInventoryExportService? _export;
    public ManageSectionViewModel()
        : this(new MockInternalFamiliesDataSource(), null, null)
    {
    }

    public ManageSectionViewModel(
        IInternalFamiliesDataSource dataSource,
        IDialogService? dialog,
        IInventoryExportService? export)
    {
        _dataSource = dataSource;
        _dialog = dialog;
        _export = export;
        RebuildLocalizedContent();
    }

    protected override void RebuildLocalizedContent()
    {
        ManageTiles = new[]
        {
            new ManageTileItem(ActionReload, L("Manage_IF_Reload"), L("Manage_IF_ReloadDesc"), "Icon.Refresh"),
            new ManageTileItem(ActionExport, L("Manage_IF_Export"), L("Manage_IF_ExportDesc"), "Icon.Download")
        };
        OnPropertyChanged(nameof(ManageTiles));
    }

    public IReadOnlyList<ManageTileItem> ManageTiles { get; private set; } = Array.Empty<ManageTileItem>();

    /// <summary>Raised after an action changed the loaded-family data so the host can refresh.</summary>
    public event EventHandler? DataChanged;

    /// <summary>
    /// The toolkit generates a command property from this method, which the tiles bind to with the
    /// clicked tile as the parameter.
    /// </summary>
    [RelayCommand]
    private async Task RunManageTile(ManageTileItem? tile)
    {
        if (tile == null)
            return;

        switch (tile.ActionKey)
        {
            case ActionReload:
                await ReloadFromLibraryAsync();
                break;
            case ActionExport:
                await ExportInventoryAsync();
                break;
        }
    }

    /// <summary>
    /// Reloads the loaded families from the library folder the user picks and reports
    /// how many were replaced, failed or skipped.
    /// </summary>
    private async Task ReloadFromLibraryAsync()
    {
        // Without a dialog service no folder can be picked or result shown, so the action is
        // skipped.
        if (_dialog == null)
            return;

        try
        {
            string? folder = _dialog.ShowFolderPicker(L("Reload_PickFolder"));
            // An empty or null picker result ends the action without any message.
            if (string.IsNullOrEmpty(folder))
                return;

            // ConfigureAwait(true) resumes on the captured context, where the dialog calls that
            // follow are made.
            var result = await _dataSource.ReloadFromLibraryAsync(folder!).ConfigureAwait(true);
            if (!result.Success)
            {
                _dialog.ShowError(L("Manage_IF_Reload"), result.Error);
                return;
            }

            // Example: Replaced 3, Failed 1, Skipped 2 gives the summary, a space and the failure
            // note, then a newline, the skipped note and two indented bullet lines.
            string message = result.Replaced == 0
                ? L("Reload_NoMatch")
                : LF("Reload_Summary", result.Replaced);
            if (result.Failed > 0)
                message += " " + LF("Reload_Failed", result.Failed);
            if (result.Skipped > 0)
            {
                message += "\n" + LF("Reload_Skipped", result.Skipped);
                foreach (string line in result.SkippedLines)
                    message += "\n  • " + line;
            }

            // The host is told to refresh only when data actually changed.
            if (result.Replaced > 0)
                DataChanged?.Invoke(this, EventArgs.Empty);

            _dialog.ShowInfo(L("Manage_IF_Reload"), message);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Internal Manage: reload from library failed");
            // _dialog is known to be non-null here because of the check at the top.
            _dialog.ShowError(L("Manage_IF_Reload"), ex.Message);
        }
    }

    /// <summary>Lets the user pick an .xlsx path and writes the loaded-family inventory workbook there.</summary>
    private async Task ExportInventoryAsync()
    {
        // Export needs both the save dialog and the export service, and does nothing when either
        // one is missing.
        if (_dialog == null || _export == null)
            return;

        try
        {
            string? path = _dialog.ShowSaveFilePath(
                L("Inv_DefaultFileName"),
                LocalizationService.GetString("Inv_FileFilter"),
                ".xlsx");
            if (string.IsNullOrEmpty(path))
                return;

            // The family list is fetched on the calling context first; then only the workbook
            // write moves to the thread pool, keeping the UI responsive.
            var families = await _dataSource.GetLoadedFamiliesAsync().ConfigureAwait(true);
            await Task.Run(() => _export.Export(families, path!)).ConfigureAwait(true);
            _dialog.ShowInfo(L("Manage_IF_Export"), LF("Export_Success", path));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Internal Manage: export inventory failed");
            _dialog.ShowError(L("Manage_IF_Export"), ex.Message);
        }
    }

    /// <summary>One tile of the Management grid.</summary>
    public sealed class ManageTileItem
    {
        /// <summary>
        /// isDanger defaults to false, and both tiles built in this class use that default.
        /// </summary>
        public ManageTileItem(string actionKey, string title, string desc, string iconKey, bool isDanger = false)
        {
            ActionKey = actionKey;
            Title = title;
            Desc = desc;
            IconKey = iconKey;
            IsDanger = isDanger;
        }

        public string ActionKey { get; }
        public string Title { get; }
        public string Desc { get; }
        public string IconKey { get; }
        public bool IsDanger { get; }
    }
}
