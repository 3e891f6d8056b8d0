/*
 * Keeps a snapshot of the library's sources, turns it into display rows, and sends row and toolbar
 * commands to the library source. The constructor subscribes to SourcesChanged and then starts an
 * unawaited load. Each load replaces the snapshot and rebuilds every row, and change events from
 * other threads are marshalled onto the dispatcher captured at construction. Commands never edit
 * rows themselves, so the view only changes when a reload runs. Failures are logged, and some are
 * also shown through the dialog service when one was supplied.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lordador.UI.Helpers;
using Serilog;
using SmartBrowse.Infrastructure;
using SmartBrowse.Models;
using SmartBrowse.Services.Dialog;
using SmartBrowse.Services.Export;
using SmartBrowse.UI.Data;
using SmartBrowse.UI.Data.Mock;
using SmartBrowse.UI.Helpers;
using SmartBrowse.UI.ViewModels.Common;

namespace SmartBrowse.UI.ViewModels.AssetBrowser.Sections;

/// <summary>
/// "Gérer" section — live library sources management. Lists the library
/// sources with per-row power / reindex / delete actions, the "Ajouter une
/// bibliothèque" + maintenance commands, and live status counts.
/// </summary>
public partial class ManageSectionViewModel : LocalizedSectionViewModel
{
    /// <summary>
    /// Every command, load and query in this view model goes through this source.
    /// </summary>
    private readonly IAssetLibrarySource _library;
    /// <summary>
    /// Optional: when null, confirmations are skipped, and flows that need a picker or a message
    /// box return early.
    /// </summary>
    private readonly IDialogService? _dialog;
    private readonly IInventoryExportService? _export;
    /// <summary>
    /// Target for marshalling SourcesChanged handlers that arrive off this thread.
    /// </summary>
    private readonly Dispatcher? _uiDispatcher;

    /// <summary>
    /// Cleared and refilled as a whole on each rebuild, never patched row by row.
    /// </summary>
    public ObservableCollection<ManageSourceRow> ManageRows { get; } = new();

    /// <summary>Parameterless ctor for the XAML designer (mock source).</summary>
    public ManageSectionViewModel()
        : this(new MockAssetLibrarySource())
    {
    }

    /// <summary>
    /// Field initializers run first, so the rebuild below sees an empty snapshot and rows stay
    /// empty until the unawaited LoadAsync completes. Subscribing before loading means a change
    /// raised during that load still triggers a reload.
    /// </summary>
    public ManageSectionViewModel(
        IAssetLibrarySource library,
        IDialogService? dialog = null,
        IInventoryExportService? export = null)
    {
        _library = library;
        _dialog = dialog;
        _export = export;
        // Captures whichever thread constructs the instance; OnSourcesChanged relies on it being
        // the thread that owns ManageRows.
        _uiDispatcher = Dispatcher.CurrentDispatcher;

        _library.SourcesChanged += OnSourcesChanged;

        RebuildLocalizedContent();
        _ = LoadAsync();
    }

    /// <summary>Last source snapshot from the library (metadata for action flows).</summary>
    private IReadOnlyList<LibrarySource> _sources = new List<LibrarySource>();

    /// <summary>
    /// Works from the cached snapshot, so it can rerun without a library call. A source counts as
    /// online only when it is both enabled and online. An offline or disabled source shows a dash
    /// instead of a count. Every non-Local type is labelled "UNC". The power tooltip depends on
    /// IsEnabled alone.
    /// </summary>
    protected override void RebuildLocalizedContent()
    {
        ManageRows.Clear();
        foreach (var s in _sources)
        {
            ManageRows.Add(new ManageSourceRow(
                id: s.Id,
                name: s.Name,
                path: s.RootPath,
                iconKey: s.SourceType == LibrarySourceType.Network ? "Icon.Server" : "Icon.Book",
                typeText: s.SourceType == LibrarySourceType.Local ? L("Manage_AB_TypeLocal") : "UNC",
                countText: s.IsEnabled && s.IsOnline ? FormatCount(s.FamilyCount) : "—",
                isOnline: s.IsEnabled && s.IsOnline,
                stateText: s.IsEnabled && s.IsOnline
                    ? L("Manage_AB_StateActive")
                    : L("Manage_AB_StateOffline"),
                powerTooltip: s.IsEnabled
                    ? L("Manage_AB_PowerDisable")
                    : L("Manage_AB_PowerEnable")));
        }
    }

    /// <summary>Manage row — fully bound to XAML (no code-behind).</summary>
    public sealed class ManageSourceRow
    {
        /// <summary>
        /// Immutable, so a state change only shows up through a rebuild that creates new rows.
        /// </summary>
        public ManageSourceRow(
            string id, string name, string path, string iconKey,
            string typeText, string countText, bool isOnline, string stateText,
            string powerTooltip)
        {
            Id = id;
            Name = name;
            Path = path;
            IconKey = iconKey;
            TypeText = typeText;
            CountText = countText;
            IsOnline = isOnline;
            StateText = stateText;
            PowerTooltip = powerTooltip;
        }

        public string Id { get; }
        public string Name { get; }
        public string Path { get; }
        public string IconKey { get; }
        public string TypeText { get; }
        public string CountText { get; }
        public bool IsOnline { get; }
        public string StateText { get; }
        public string PowerTooltip { get; }
    }

    /// <summary>
    /// A null row is ignored, and failures are only logged, with no dialog.
    /// </summary>
    [RelayCommand]
    private async Task ToggleSource(ManageSourceRow? row)
    {
        if (row is null) return;
        try
        {
            await _library.ToggleSourceAsync(row.Id);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Asset Manage: toggle failed");
        }
    }

    [RelayCommand]
    private async Task ReindexSource(ManageSourceRow? row)
    {
        if (row is null) return;
        try
        {
            // A failed result shows its localized ErrorKey, while a thrown exception shows its raw
            // message.
            var result = await _library.ReindexSourceAsync(row.Id);
            if (!result.Success)
                _dialog?.ShowError(L("Action_Reindex"), L(result.ErrorKey));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Asset Manage: reindex failed");
            _dialog?.ShowError(L("Action_Reindex"), ex.Message);
        }
    }

    [RelayCommand]
    private async Task RemoveSource(ManageSourceRow? row)
    {
        if (row is null) return;
        try
        {
            // Confirmation is asked only when a dialog service exists; without one, removal goes
            // ahead directly.
            if (_dialog is not null && !_dialog.ShowDeleteConfirmation(row.Name))
                return;
            await _library.RemoveSourceAsync(row.Id);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Asset Manage: remove failed");
        }
    }

    [RelayCommand]
    private async Task AddSource()
    {
        // The path can only come from the folder picker, so nothing happens without a dialog
        // service; a cancelled or blank pick also returns.
        if (_dialog is null) return;
        try
        {
            var path = _dialog.ShowFolderPicker(L("Action_AddSource"));
            if (string.IsNullOrWhiteSpace(path)) return;
            var result = await _library.AddSourceAsync(path);
            if (!result.Success)
                _dialog.ShowError(L("Action_AddSource"), L(result.ErrorKey));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Asset Manage: add source failed");
            _dialog.ShowError(L("Action_AddSource"), ex.Message);
        }
    }

    /// <summary>
    /// Matches the action against literal French labels; a null or unknown action does nothing. For
    /// "Réindexer tout", sources are reindexed one at a time over a copy of the snapshot, their
    /// results are not checked, and the first exception stops the rest of the loop.
    /// </summary>
    [RelayCommand]
    private async Task RunManageAction(string? action)
    {
        try
        {
            switch (action)
            {
                case "Réindexer tout":
                    foreach (var s in _sources.ToList())
                        await _library.ReindexSourceAsync(s.Id);
                    break;

                case "Doublons inter-sources":
                    await FindDuplicatesAsync();
                    break;

                case "Exporter l'inventaire":
                    await ExportInventoryAsync();
                    break;

                case "Vider le cache":
                    if (_dialog is not null &&
                        !_dialog.ShowConfirm(
                            L("Action_ClearCache"),
                            L("Manage_ClearCacheDesc")))
                        return;
                    await _library.ClearIndexCacheAsync();
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Asset Manage: action {Action} failed", action);
        }
    }

    /// <summary>
    /// Groups assets by name without regard to case (null names fall into the empty group) and
    /// keeps groups whose distinct paths, also compared without regard to case, number at least
    /// two. Groups are ordered by asset count. Example: "Door" at A.rfa, a.rfa and B.rfa has count
    /// 3 and paths [A.rfa, B.rfa].
    /// </summary>
    private async Task FindDuplicatesAsync()
    {
        if (_dialog is null) return;

        var assets = await _library.GetAssetsAsync();
        // Same display name in ≥2 files (different paths) — identifier dupes.
        var groups = assets
            .GroupBy(a => a.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Select(a => a.FilePath)
                         .Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
            .OrderByDescending(g => g.Count())
            .Select(g => new IDialogService.DuplicateGroupInfo(
                g.Key,
                g.Select(a => a.FilePath)
                 .Distinct(StringComparer.OrdinalIgnoreCase)
                 .ToList()))
            .ToList();

        _dialog.ShowDuplicates(groups);
    }

    /// <summary>
    /// Needs both the dialog and export services. An empty inventory gives an info message instead
    /// of a file, and a cancelled save dialog returns silently.
    /// </summary>
    private async Task ExportInventoryAsync()
    {
        if (_dialog is null || _export is null) return;

        var assets = await _library.GetAssetsAsync();
        if (assets.Count == 0)
        {
            _dialog.ShowInfo(L("Action_ExportInventory"), L("Manage_ExportEmpty"));
            return;
        }

        var path = _dialog.ShowSaveFilePath(
            L("Inv_DefaultFileName"),
            LocalizationService.GetString("Inv_FileFilter"),
            ".xlsx");
        if (string.IsNullOrEmpty(path)) return;

        // ClosedXML writing can take a moment on huge inventories.
        await Task.Run(() => _export.ExportAssets(assets, path));
        _dialog.ShowInfo(L("Action_ExportInventory"), LF("Export_Success", path));
    }

    // ── data ─────────────────────────────────────────────────────────────

    private async Task LoadAsync()
    {
        // The result is copied with ToList before it replaces the snapshot. On failure, the
        // previous snapshot and rows stay as they were.
        try
        {
            var sources = await _library.GetSourcesAsync();
            _sources = sources.ToList();
            RebuildLocalizedContent();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Asset Manage: load failed");
        }
    }

    /// <summary>
    /// The event may be raised on any thread; rows are rebuilt only through the captured
    /// dispatcher.
    /// </summary>
    private void OnSourcesChanged(object? sender, EventArgs e)
    {
        if (_uiDispatcher is not null && !_uiDispatcher.CheckAccess())
            _ = _uiDispatcher.BeginInvoke(new Action(() => _ = LoadAsync()));
        else
            _ = LoadAsync();
    }

    /// <summary>
    /// Groups thousands with commas in the invariant culture, then swaps them for spaces: 1234567
    /// becomes "1,234,567" and then "1 234 567".
    /// </summary>
    private static string FormatCount(int count) =>
        count.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture).Replace(",", " ");
}
