/*
 * Drives a browse tab for families read from registered .rvt project files. The scope is either
 * one project's families, read on demand, or the whole cached snapshot in All-projects mode. From
 * that scope it builds a project rail and a category rail, then renders filtered, category-grouped
 * cards in time-sliced batches. Loading runs LoadAsync → LoadSelectedAsync → BuildFilters → Render
 * → RaiseAggregateChanged, and the scan, rescan, add and remove paths repeat that tail after
 * refreshing the registered list and the snapshot. A shared _isLoading flag keeps reads from
 * overlapping, and a render generation counter lets each new render abandon older batch chains and
 * preview loads.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using Microsoft.Extensions.DependencyInjection;
using SmartBrowse.Models;
using SmartBrowse.Models.Enums;
using SmartBrowse.Services.Config;
using SmartBrowse.Services.Dialog;
using SmartBrowse.Services.ProjectReader;
using SmartBrowse.Infrastructure;
using SmartBrowse.UI.Data;
using SmartBrowse.UI.Data.Mock;
using SmartBrowse.UI.Helpers;
using SmartBrowse.UI.ViewModels.Common;

namespace SmartBrowse.UI.ViewModels.ProjectFamilies.Sections;
public partial class BrowseSectionViewModel : LocalizedSectionViewModel
{
    // Cards appended per dispatcher slice while the grid fills up.
    private const int CardBatchSize = 30;
    // "Show more" raises the visible target by this many cards per click.
    private const int CardPageSize = 60;
    /// <summary>
    /// These prefixes start every card-cache key, so cards built for the All-projects scope and for
    /// a single project never share an entry and each set can be purged on its own by PurgeCards.
    /// </summary>
    private const string AllCardPrefix = "A|";
    private const string ProjectCardPrefix = "P|";
    /// <summary>
    /// The only required dependency: it supplies registered projects, per-project families, cache
    /// status, the cached snapshot and cached previews.
    /// </summary>
    private readonly IProjectFamiliesSource _source;
    /// <summary>
    /// Optional services. When dialog or extraction is null, CanExtract is false; ToLibrary also
    /// needs settings and the asset source. Share and Add fall back to early exits instead.
    /// </summary>
    private readonly IDialogService? _dialog;
    private readonly IProjectFamilyExtractionService? _extraction;
    private readonly ISettingsService? _settings;
    private readonly IAssetLibrarySource? _assetSource;
    /// <summary>
    /// Dispatcher of the constructing thread. Deferred card batches, preview assignments, thumbnail
    /// callbacks and the search timer all run on it.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _uiDispatcher;

    /// <summary>
    /// Chains to the main constructor with a mock source and no optional services, so every command
    /// needing those services is disabled or returns early.
    /// </summary>
    public BrowseSectionViewModel() : this(new MockProjectFamiliesSource())
    {
    }

    // Category keys are the category strings; this sentinel is the single catch-all bucket
    // for families without a category.
    private static readonly object UnclassifiedCategoryKey = new();
    /// <summary>
    /// Reference-only sentinels. ExpandCategoriesMarker tags the category rail's show more/less row
    /// and AllProjectsMarker tags the All-projects row. They can never equal a path or category
    /// string.
    /// </summary>
    private static readonly object ExpandCategoriesMarker = new();
    private static readonly object AllProjectsMarker = new();

    // Card view-models reused across renders, keyed by scope prefix + source path + family id.
    private readonly Dictionary<string, ProjectFamilyCardViewModel> _cardCache = new(StringComparer.OrdinalIgnoreCase);

    // The current scope's families / their project path, cached by LoadSelectedAsync.
    private List<ProjectFamilyRecord> _loadedFamilies = new();
    /// <summary>
    /// Path whose families currently sit in _loadedFamilies. LoadSelectionIfStale compares it with
    /// _selProjectKey to detect a selection that has not been read yet.
    /// </summary>
    private string? _loadedKey;
    /// <summary>
    /// Refreshed from GetProjectsAsync at the start of every load, scan, add and remove, so counts
    /// and rails follow the latest registry.
    /// </summary>
    private IReadOnlyList<ProjectFileEntry> _registeredProjects = Array.Empty<ProjectFileEntry>();
    /// <summary>
    /// Selected project path. It is kept while in All-projects mode and is re-validated after
    /// reloads, falling back to the first registered project, or null when none are registered.
    /// </summary>
    private string? _selProjectKey;
    /// <summary>
    /// Every cached family across projects, taken from PeekCached. It is the scope in All-projects
    /// mode and the source of all per-project counts.
    /// </summary>
    private IReadOnlyList<ProjectFamilyRecord> _cacheSnapshot = Array.Empty<ProjectFamilyRecord>();
    private bool _allProjects;
    /// <summary>
    /// Set while BuildFilters assigns SelectedProject itself, so OnSelectedProjectChanged does not
    /// treat that assignment as a user click.
    /// </summary>
    private bool _suppressProjectSelection;
    /// <summary>
    /// Debounce timer for search, created lazily on the first SearchText change.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _searchTimer;
    private int _resultCount;
    private ProjectFamilyCardViewModel? _selectedCard;
    private bool _isLoading;
    /// <summary>
    /// Incremented by every Render. Batch chains and preview loads capture it and stop once it
    /// moves on.
    /// </summary>
    private int _renderGeneration;
    /// <summary>
    /// Number of _renderList entries already added to Groups; the next batch continues from here.
    /// </summary>
    private int _appendedCount;
    /// <summary>
    /// Index up to which previews have been queued, so FinishAppend never queues the same cards
    /// twice.
    /// </summary>
    private int _thumbScheduledUpTo;
    /// <summary>
    /// Last card whose preview was requested on selection, so re-selecting it does not start
    /// another load.
    /// </summary>
    private ProjectFamilyCardViewModel? _previewRequestedFor;

    // ── Filter rails ──────────────────────────────────────────────────────────

    public IReadOnlyList<FilterItem> ProjectRows { get; private set; } = Array.Empty<FilterItem>();

    // Bound to the project list's SelectedItem.
    [ObservableProperty] private FilterItem? _selectedProject;
    /// <summary>
    /// Category rail rows. The first row is always "All", followed by up to TopCategoryCount
    /// category rows and an optional expand/collapse row.
    /// </summary>
    public IReadOnlyList<FilterItem> CategoryRows { get; private set; } = Array.Empty<FilterItem>();

    /// <summary>
    /// Null means no category filter. Otherwise this is a category string or
    /// UnclassifiedCategoryKey, and BuildFilters resets it to null when the category is gone from
    /// the scope.
    /// </summary>
    private object? _selCategoryKey;

    // Categories rail initially shows only the top 15; "Show more" expands it (sticky until the next project change).
    private bool _categoriesExpanded;
    private const int TopCategoryCount = 15;

    /// <summary>
    /// Groups appear here only once their first card is appended, so an empty group is never shown
    /// and group order follows render order.
    /// </summary>
    public ObservableCollection<SmartBrowse.UI.ViewModels.Common.CardGroupViewModel<ProjectFamilyCardViewModel>> Groups { get; } = new();
    /// <summary>
    /// Edits are debounced by OnSearchTextChanged before they trigger a Render.
    /// </summary>
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private bool _isGridView = true;

    // Toggle rider for the grid/list toggle button. Keeps the XAML's
    // IsChecked 2-way binding working via a bool projection of the single grid/list
    // enum-ish state (True = list view, False = grid view).
    public bool IsListView { get => !IsGridView; set => IsGridView = !value; }
    /// <summary>
    /// Mirrors _isLoading for the busy indicator; it is set and cleared together with that flag.
    /// </summary>
    [ObservableProperty] private bool _isScanning;

    // ── Filtered results + right-pane selected family ─────────────────────────

    // Time-sliced "show more": render walks all matches (cheap — model predicates, no UI) and
    // materializes only _renderList[0.._visibleTarget]; ShowMoreCards raises the target and appends
    // just the new chunk after the initial frame is already on screen.
    private List<ProjectFamilyCardViewModel> _renderList = new();
    /// <summary>
    /// Runs parallel to _renderList: entry i is the group that card i belongs to, which lets
    /// AppendNextBatch place each card without regrouping.
    /// </summary>
    private List<CardGroupViewModel<ProjectFamilyCardViewModel>> _renderOwners = new();
    /// <summary>
    /// Reset to CardPageSize by every Render, so a new search or filter always starts at 60 visible
    /// cards.
    /// </summary>
    private int _visibleTarget = CardPageSize;

    // The in-grid preview dropdown + right pane follow the selected card.
    public ObservableCollection<TypeRowViewModel> SelectedFamilyTypes { get; } = new();

    /// <summary>
    /// Changed only through SelectFamily. It drives the right pane, the type list and the
    /// CanExecute of the extract commands.
    /// </summary>
    [ObservableProperty] private ProjectFamilyCardViewModel? _selectedFamily;
    [ObservableProperty] private TypeRowViewModel? _selectedType;

    // All-projects coverage. Populated by RecomputeCoverage for registered .rvt paths not yet in
    // the cache (or whose mtime has changed). Shown as an info banner on the Browse tab when
    // IsAllProjects is true so the user is aware of unscanned files.
    private int _notScannedCount;
    /// <summary>
    /// Count of registered projects whose cache is Stale, set by RecomputeCoverage alongside
    /// _notScannedCount.
    /// </summary>
    private int _staleCount;

    /// <summary>
    /// True when at least one registered project has no cached data at all. Drives a read-only
    /// coverage banner on the Browse tab; clears automatically once Scan missing completes.
    /// </summary>
    public bool HasNotScanned => _notScannedCount > 0;

    /// <summary>
    /// True when at least one registered project has a source-file mtime that differs from the
    /// cached value (stale).
    /// </summary>
    public bool HasStale => _staleCount > 0;

    /// <summary>True when the All-projects scope has unscanned or stale entries to report.</summary>
    public bool ShowCoverageBanner => _allProjects && (HasNotScanned || HasStale);

    /// <summary>Banner text: "{0} project(s) not scanned yet — …". Localized at render time.</summary>
    public string NotScannedText => LF("Browse_PF_NotScanned", _notScannedCount);

    /// <summary>Banner text: "{0} project(s) changed since last scan — …". Localized at render time.</summary>
    public string StaleText => LF("Browse_PF_Stale", _staleCount);

    /// <summary>
    /// Walks the registered harvest list and classifies each .rvt path as Fresh, Stale, or
    /// NotScanned by its cache status. Called from RaiseAggregateChanged to keep both banners in sync.
    /// </summary>
    private void RecomputeCoverage()
    {
        // Counts are built in locals and published together, so the banners never show a
        // half-finished count.
        int notScanned = 0, stale = 0;

        foreach (var p in _registeredProjects)
        {
            // A project whose status lookup throws counts as neither NotScanned nor Stale, and the
            // loop carries on with the next project.
            try
            {
                switch (_source.GetCacheStatus(p.Path))
                {
                    case ProjectCacheStatus.NotScanned: notScanned++; break;
                    case ProjectCacheStatus.Stale: stale++; break;
                    // Fresh projects are fine, no banner contribution.
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Project Families: cache status failed for {Path}", p.Path);
            }
        }

        // Both counts feed the two booleans, the banner visibility and both localized texts, so
        // all five notifications follow.
        _notScannedCount = notScanned;
        _staleCount = stale;

        OnPropertyChanged(nameof(HasNotScanned));
        OnPropertyChanged(nameof(HasStale));
        OnPropertyChanged(nameof(ShowCoverageBanner));
        OnPropertyChanged(nameof(NotScannedText));
        OnPropertyChanged(nameof(StaleText));
    }

    /// <summary>
    /// User-initiated fast scan. Rebuilds the cache entry for every
    /// registered project whose cached data is NotScanned or Stale (file changed since last cache),
    /// showing a busy state while it works. Fresh (mtime-matched) paths are skipped.
    /// Then refreshes the active view.
    /// </summary>
    [RelayCommand]
    private async Task ScanMissingAsync()
    {
        // One shared busy flag also gates RescanAllAsync and LoadSelectedAsync, so a click during
        // any read is ignored rather than queued.
        if (_isLoading)
            return;

        _isLoading = true;
        IsScanning = true;
        int failed = 0; // projects that read zero families; per-file detail is in the Serilog trace

        try
        {
            // The registry is re-read first so projects added since the last load are included
            // among the scan targets.
            _registeredProjects = await _source.GetProjectsAsync();

            // Only scan projects whose cache is not a fresh (mtime-matching) hit.
            var targets = _registeredProjects
                .Where(p => _source.GetCacheStatus(p.Path) != ProjectCacheStatus.Fresh)
                .Select(p => p.Path)
                .ToList();

            if (targets.Count > 0)
            {
                // Runs on the thread pool; ConfigureAwait(true) resumes on the UI context for the
                // rebuild below. A path counts as failed if it throws, or if it returns zero
                // families while its cache is still not Fresh; an empty project that cached
                // correctly is not a failure.
                failed = await Task.Run(async () =>
                {
                    int failCount = 0;
                    foreach (var path in targets)
                    {
                        try
                        {
                            // Drops the cached rail thumbnail for this file so the project rail
                            // decodes the preview again from the rescanned file.
                            RvtThumbnailService.Invalidate(path);
                            var fams = await _source.GetFamiliesAsync(path, forceRescan: false);
                            if (fams.Count == 0 && _source.GetCacheStatus(path) != ProjectCacheStatus.Fresh)
                                failCount++;
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex, "Project Families: scan of {Path} failed", path);
                            failCount++;
                        }
                    }
                    return failCount;
                }).ConfigureAwait(true);
            }

            // Rebuild snapshot.
            ReplaceSnapshot(_source.PeekCached());

            // Re-validate selection after scan.
            if (_selProjectKey == null || !_registeredProjects.Any(p => PathEquals(p.Path, _selProjectKey)))
                _selProjectKey = _registeredProjects.FirstOrDefault()?.Path;

            // Refresh the loaded-project data for the currently selected project if needed.
            if (!_allProjects)
            {
                // The key is copied to a local so the background lambda reads one fixed path even
                // if the selection changes while it runs.
                var key = _selProjectKey;
                var fams = key == null
                    ? new List<ProjectFamilyRecord>()
                    : await Task.Run(async () => (await _source.GetFamiliesAsync(key, forceRescan: false)).ToList())
                          .ConfigureAwait(true);
                // Also purges the single-project cards, so the following Render builds them from
                // the fresh records.
                ReplaceLoaded(fams, key);
            }

            // Rebuild filters + render to reflect newly scanned data.
            BuildFilters();
            // Render resets paging and re-selects the previously selected family by id and path,
            // when that family is still among the matches.
            Render();
            RaiseAggregateChanged();

            Log.Information("Project Families scan-missing: {Scanned} of {Projects} projects read ({Failed} failed)",
                targets.Count, _registeredProjects.Count, failed);

            // The failure summary is shown after the view has been refreshed, so the user sees the
            // scanned data behind the dialog.
            if (failed > 0 && _dialog != null)
                _dialog.ShowError(L("Action_ScanNow"), LF("Browse_PF_ScanFailed", failed));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Project Families: scan missing failed");
        }
        finally
        {
            // Cleared in finally so a failed scan cannot leave the tab stuck busy;
            // LoadSelectionIfStale then applies a selection change that was skipped meanwhile.
            _isLoading = false;
            IsScanning = false;

            // A selection change that arrived while we were loading was ignored — apply it now.
            LoadSelectionIfStale();
        }
    }

    // Project-management summaries for the Settings view.
    public int TotalFamilies => _cacheSnapshot.Count;
    /// <summary>
    /// ProjectCount and IsLibraryEmpty follow _registeredProjects, not the cache, so a registered
    /// but unscanned project still counts.
    /// </summary>
    public int ProjectCount => _registeredProjects.Count;
    public bool IsLibraryEmpty => _registeredProjects.Count == 0;

    /// <summary>Distinct non-blank SourcePath entries in the cache snapshot — used by the Settings status block.</summary>
    public int ScannedProjectCount => _cacheSnapshot
        .Where(f => !string.IsNullOrEmpty(f.SourcePath))
        .Select(f => f.SourcePath)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .Count();

    /// <summary>
    /// Exposes the raw snapshot; RaiseAggregateChanged notifies it whenever the snapshot is
    /// replaced.
    /// </summary>
    public IReadOnlyList<ProjectFamilyRecord> AllCachedFamilies => _cacheSnapshot;

    /// <summary>One row per registered project with its cached family count and conflict flag.</summary>
    public IReadOnlyList<ProjectSummary> ProjectSummaries
    {
        get
        {
            // Recomputed on every get. Cached families are grouped by path, ignoring case; cached
            // paths that are not registered are dropped, and a registered project with no cache
            // entry yields a count of 0 and no conflict.
            var byPath = _cacheSnapshot
                .Where(f => !string.IsNullOrEmpty(f.SourcePath))
                .GroupBy(f => f.SourcePath, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

            return _registeredProjects
                .Select(p =>
                {
                    byPath.TryGetValue(p.Path, out var families);
                    int count = families?.Count ?? 0;
                    bool hasConflict = families != null && families.Any(f => f.HasConflict);
                    return new ProjectSummary(p.Name, p.Path, count, hasConflict);
                })
                .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
    }

    /// <summary>
    /// Raised at the end of every RaiseAggregateChanged, after coverage and all summary properties
    /// have been notified.
    /// </summary>
    public event EventHandler? DataLoaded;

    /// <summary>Workbench→Library: staged .rfa path for the parent's publish confirm.</summary>
    public string? PublishStagedRfaPath { get; private set; }

    /// <summary>Raised when "Share to Dalrebex Browse" wants the Workbench→Library form open; the parent finishes via <see cref="PublishStagedRfaPath"/>.</summary>
    public event EventHandler? RequestPublish;

    // Right-pane bindings go through the view-model to avoid Fallback-converter noise.
    public string RpStatusText => SelectedFamily == null ? string.Empty : SelectedFamily.StatusText;
    /// <summary>
    /// Resolved here so the right pane shows empty text rather than a fallback value when nothing
    /// is selected.
    /// </summary>
    public string RpDisciplineText => SelectedFamily == null ? string.Empty : DisciplineLabel(SelectedFamily.Model.Discipline);

    /// <summary>
    /// Marks the chosen card, clears the old one, and rebuilds the right pane only when the family
    /// actually changed. Passing null clears the pane and the type list.
    /// </summary>
    [RelayCommand]
    private void SelectFamily(ProjectFamilyCardViewModel? card)
    {
        try
        {
            // The reference check keeps a re-selected card from flickering to false and back.
            if (_selectedCard != null && !ReferenceEquals(_selectedCard, card))
                _selectedCard.IsSelected = false;

            if (card != null)
                card.IsSelected = true;

            _selectedCard = card;
            EnsureSelectedPreview(card);

            // Render reuses cached cards and resets IsSelected to false, so SelectAfterRender
            // relies on the lines above to re-mark the same card before this early return.
            if (card != null && ReferenceEquals(SelectedFamily, card))
                return;

            SelectedFamily = card;
            // One TypeRowViewModel is created per model type, in model order, each time the
            // selected family changes.
            SelectedFamilyTypes.Clear();
            if (card != null)
            {
                foreach (var type in card.Model.Types)
                    SelectedFamilyTypes.Add(new TypeRowViewModel(type));
            }

            OnPropertyChanged(nameof(RpStatusText));
            OnPropertyChanged(nameof(RpDisciplineText));
            // CanExtract and CanToLibrary read SelectedFamily, so the buttons are told to re-query
            // after every selection change.
            ExtractCommand.NotifyCanExecuteChanged();
            EditFamilyCommand.NotifyCanExecuteChanged();
            ToLibraryCommand.NotifyCanExecuteChanged();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Project Families: card selection failed");
        }
    }

    /// <summary>
    /// Right-pane discipline name.
    /// </summary>
    private static string DisciplineLabel(Discipline d) => d switch
    {
        Discipline.Structure    => L("Discipline_Structure"),
        Discipline.Mep          => L("Discipline_Mep"),
        Discipline.Architecture => L("Discipline_Architecture"),
        Discipline.Annotation   => L("Discipline_Annotation"),
        _                       => L("Discipline_Generic"),
    };


    // Extract & Edit commands ─────────────────────────────────────────────────

    [RelayCommand]
    private async Task ShareToDalrebexBrowse()
    {
        // Works only on the selected family's model; with nothing selected the command does
        // nothing.
        var model = SelectedFamily?.Model;
        if (model is null) return;

        // Stage to a temp "PublishStage" folder, signal the parent to open the Workbench→Library
        // form pre-filled.
        if (_extraction is null || _dialog is null)
        {
            // Without extraction or dialog services, the parent is still asked to open its form,
            // but with no staged file path.
            PublishStagedRfaPath = null;
            RequestPublish?.Invoke(this, EventArgs.Empty);
            return;
        }

        try
        {
            // Fixed folder under the user temp path; overwrite true lets each share replace the
            // file staged by a previous one.
            var staging = Path.Combine(Path.GetTempPath(), "Lordador", "SmartBrowse", "PublishStage");
            Directory.CreateDirectory(staging);
            var result = await _extraction.ExtractToLibraryAsync(model, staging, overwrite: true);

            switch (result.Status)
            {
                case ExtractStatus.Ok:
                    // The path is assigned before the event is raised so the parent's handler can
                    // read it.
                    PublishStagedRfaPath = result.SavedRfaPath;
                    RequestPublish?.Invoke(this, EventArgs.Empty);
                    break;
                case ExtractStatus.SourceVersionTooHigh:
                    _dialog.ShowError(L("Err_SourceVersionTooHigh_Title"), L("Err_SourceVersionTooHigh_Body"));
                    break;
                case ExtractStatus.FamilyNotFound:
                    _dialog.ShowError(L("Err_FamilyNotFound_Title"), L("Err_FamilyNotFound_Body"));
                    break;
                default:
                    Log.Warning("Project Families: share staging failed — {Message}", result.Message);
                    _dialog.ShowError(L("Err_ExtractFailed_Title"), L("Err_ExtractFailed_Body"));
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Project Families: share staging failed");
            // _dialog is known non-null here because the earlier guard returned when it was null.
            _dialog.ShowError(L("Err_ExtractFailed_Title"), L("Err_ExtractFailed_Body"));
        }
    }

    /// <summary>
    /// A family must be selected and both extraction and dialog services present; the commands
    /// below rely on this and use the null-forgiving operator.
    /// </summary>
    private bool CanExtract() => SelectedFamily is not null && _extraction is not null && _dialog is not null;
    /// <summary>
    /// Library export also saves settings and may register an asset source, so both of those
    /// services are required as well.
    /// </summary>
    private bool CanToLibrary() => CanExtract() && _settings is not null && _assetSource is not null;



    [RelayCommand(CanExecute = nameof(CanExtract))]
    private async Task EditFamily()
    {
        var model = SelectedFamily?.Model;
        if (model is null) return;

        // Ephemeral temp staging dir, no picker.
        try
        {
            var staging = Path.Combine(Path.GetTempPath(), "Lordador", "SmartBrowse", "EditStage");
            // Unlike ToLibrary there is no picker and no overwrite prompt; the family opens for
            // editing from the temp staging folder.
            var result = await _extraction!.OpenForEditAsync(model, staging);

            switch (result.Status)
            {
                case ExtractStatus.SourceVersionTooHigh:
                    _dialog!.ShowError(
                        L("Err_SourceVersionTooHigh_Title"),
                        L("Err_SourceVersionTooHigh_Body"));
                    break;

                case ExtractStatus.FamilyNotFound:
                    _dialog!.ShowError(L("Err_FamilyNotFound_Title"), L("Err_FamilyNotFound_Body"));
                    break;
                // Success is silent because the opened family is the visible result.
                case ExtractStatus.Ok:
                    break;

                default:
                    Log.Warning("Project Families: edit family failed — {Message}", result.Message);
                    _dialog!.ShowError(
                        L("Err_ExtractFailed_Title"),
                        L("Err_ExtractFailed_Body"));
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Project Families: edit family failed");
            _dialog!.ShowError(
                L("Err_ExtractFailed_Title"),
                L("Err_ExtractFailed_Body"));
        }
    }

    [RelayCommand(CanExecute = nameof(CanExtract))]
    private async Task Extract()
    {
        var model = SelectedFamily?.Model;
        if (model is null)
            return;

        try
        {
            // Puts the selected family into the active project; when no project is open, the
            // result reports NoActiveProject.
            var result = await _extraction!.ExtractToProjectAsync(model);

            switch (result.Status)
            {
                case ExtractStatus.Ok:
                    _dialog!.ShowInfo(L("Msg_ExtractDone_Title"), L("Msg_ExtractDone_Body"));
                    // The success message comes first, then the new type id is handed to
                    // PostDownloadPlacement with a callback that starts placement through the
                    // extraction service.
                    await PostDownloadPlacement.TryPlaceAsync(
                        result.TypeId,
                        typeId => _extraction.EnterPlacementAsync(typeId));
                    break;

                case ExtractStatus.NoActiveProject:
                    _dialog!.ShowError(L("Err_NoActiveProject_Title"), L("Err_NoActiveProject_Body"));
                    break;

                case ExtractStatus.SourceVersionTooHigh:
                    _dialog!.ShowError(
                        L("Err_SourceVersionTooHigh_Title"),
                        L("Err_SourceVersionTooHigh_Body"));
                    break;

                case ExtractStatus.FamilyNotFound:
                    _dialog!.ShowError(L("Err_FamilyNotFound_Title"), L("Err_FamilyNotFound_Body"));
                    break;

                case ExtractStatus.Cancelled:
                    break; // benign abort — no message, no error log

                default:
                    Log.Warning("Project Families: extract failed — {Message}", result.Message);
                    _dialog!.ShowError(
                        L("Err_ExtractFailed_Title"),
                        L("Err_ExtractFailed_Body"));
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Project Families: extract to project failed");
            _dialog!.ShowError(
                L("Err_ExtractFailed_Title"),
                L("Err_ExtractFailed_Body"));
        }
    }

    [RelayCommand(CanExecute = nameof(CanToLibrary))]
    private async Task ToLibrary()
    {
        // Pick a folder directly, save the .rfa into it, and offer to register it as an
        // Asset Browser source so the family is findable there immediately.
        var model = SelectedFamily?.Model;
        if (model is null)
            return;

        try
        {
            // Settings are loaded first but saved only after a successful export, so a cancelled
            // or failed run leaves LastLibraryFolder unchanged.
            var settings = _settings!.Load();

            var folder = _dialog!.ShowFolderPicker(L("Action_ToLibrary"));
            if (string.IsNullOrWhiteSpace(folder))
                return;

            // The file name comes from the family name: a family "Door" picked into folder F
            // targets F\Door.rfa, and an existing file there triggers the overwrite prompt.
            var target = Path.Combine(folder, model.Name + ".rfa");
            bool overwrite = false;

            if (File.Exists(target))
            {
                overwrite = _dialog.ShowConfirm(
                    L("Msg_OverwriteRfa_Title"),
                    string.Format(L("Msg_OverwriteRfa_Body"), model.Name + ".rfa"));

                if (!overwrite)
                    return; // user bailed — nothing written, nothing to notify
            }

            // overwrite stays false when no file existed, and is true only after the user has
            // confirmed.
            var result = await _extraction!.ExtractToLibraryAsync(model, folder, overwrite);

            if (result.Status != ExtractStatus.Ok)
            {
                if (result.Status == ExtractStatus.SourceVersionTooHigh)
                {
                    _dialog.ShowError(L("Err_SourceVersionTooHigh_Title"), L("Err_SourceVersionTooHigh_Body"));
                }
                else if (result.Status == ExtractStatus.FamilyNotFound)
                {
                    _dialog.ShowError(L("Err_FamilyNotFound_Title"), L("Err_FamilyNotFound_Body"));
                }
                else // Error (e.g. IO/permission)
                {
                    Log.Warning("Project Families: to-library failed — {Message}", result.Message);
                    _dialog.ShowError(
                        L("Err_ExtractFailed_Title"),
                        L("Err_ExtractFailed_Body"));
                }
                return;
            }

            // The chosen folder is remembered only after the export reports Ok.
            settings.ProjectFamilyBrowser.LastLibraryFolder = folder;
            _settings.Save(settings);

            _dialog.ShowInfo(L("Msg_ToLibraryDone_Title"),
                string.Format(L("Msg_ToLibraryDone_Body"), result.SavedRfaPath));

            // Asset Browser bridge — only suggested when the folder isn't already a source.
            // Any failure here must NOT undo the save reported above (or break selection), so this
            // whole step is guarded separately.
            try
            {
                var existing = await _assetSource!.GetSourcesAsync();
                // Trailing backslashes are trimmed and case is ignored, so a source rooted at
                // C:\Lib\ matches a chosen folder c:\lib and no duplicate source is offered.
                bool alreadySource = existing.Any(s =>
                    string.Equals(s.RootPath?.TrimEnd('\\'), folder.TrimEnd('\\'),
                        StringComparison.OrdinalIgnoreCase));

                if (!alreadySource
                    && _dialog.ShowConfirm(L("Msg_AddAssetSource_Title"), L("Msg_AddAssetSource_Body")))
                {
                    await _assetSource.AddSourceAsync(folder);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Project Families: Asset Browser bridge failed (save already succeeded)");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Project Families: to-library failed");
            _dialog!.ShowError(
                L("Err_ExtractFailed_Title"),
                L("Err_ExtractFailed_Body"));
        }
    }

    /// <summary>
    /// Bound reload command; like ReloadAsync it never forces a rescan.
    /// </summary>
    [RelayCommand]
    private Task Reload() => ReloadAsync();

    public Task ReloadAsync() => LoadAsync(forceRescan: false);

    /// <summary>Forces a fresh read of every registered project, then refreshes the active view.</summary>
    public async Task RescanAllAsync()
    {
        // The same busy gate as ScanMissingAsync. Unlike that command, it forces a full read of
        // every registered project whatever its cache status.
        if (_isLoading)
            return;

        _isLoading = true;
        IsScanning = true;

        try
        {
            _registeredProjects = await _source.GetProjectsAsync();

            await Task.Run(async () =>
            {
                foreach (var p in _registeredProjects)
                {
                    try
                    {
                        RvtThumbnailService.Invalidate(p.Path);
                        // forceRescan true re-reads each file. Failures are logged per project so
                        // one bad file does not stop the loop.
                        await _source.GetFamiliesAsync(p.Path, true);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Project Families: rescan of {Path} failed", p.Path);
                    }
                }
            }).ConfigureAwait(true);

            ReplaceSnapshot(_source.PeekCached());

            if (_selProjectKey == null || !_registeredProjects.Any(p => PathEquals(p.Path, _selProjectKey)))
                _selProjectKey = _registeredProjects.FirstOrDefault()?.Path;

            if (!_allProjects)
            {
                // The selected project is re-read without forcing, since the forced pass above has
                // just refreshed it.
                var key = _selProjectKey;
                var fams = key == null
                    ? new List<ProjectFamilyRecord>()
                    : (await _source.GetFamiliesAsync(key, false)).ToList();
                ReplaceLoaded(fams, key);
            }

            BuildFilters();
            Render();
            RaiseAggregateChanged();

            Log.Information("Project Families rescan-all: {Projects} projects · {Families} cached families",
                _registeredProjects.Count, _cacheSnapshot.Count);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Project Families: rescan all failed");
        }
        finally
        {
            _isLoading = false;
            IsScanning = false;
            // Applies a project selection that LoadSelectedAsync ignored while this rescan held
            // the busy flag.
            LoadSelectionIfStale();
        }
    }

    /// <summary>
    /// In single-project mode, starts a fire-and-forget read when the selected path differs from
    /// the loaded one. A null key never triggers a read.
    /// </summary>
    private void LoadSelectionIfStale()
    {
        if (!_allProjects && _selProjectKey != null && !PathEquals(_loadedKey, _selProjectKey))
            _ = LoadSelectedAsync(forceRescan: false);
    }

    /// <summary>
    /// Does not check the busy flag itself; LoadSelectedAsync does, so a concurrent call still
    /// refreshes the registry and snapshot but skips the family read.
    /// </summary>
    private async Task LoadAsync(bool forceRescan)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            _registeredProjects = await _source.GetProjectsAsync();
            ReplaceSnapshot(_source.PeekCached());

            // A forced reload only drops rail thumbnails here; the forced family read itself
            // happens in LoadSelectedAsync.
            if (forceRescan)
            {
                foreach (var p in _registeredProjects)
                    RvtThumbnailService.Invalidate(p.Path);
            }

            if (_selProjectKey == null || !_registeredProjects.Any(p => PathEquals(p.Path, _selProjectKey)))
                _selProjectKey = _registeredProjects.FirstOrDefault()?.Path;

            // The log line below reports the elapsed time including this awaited read.
            await LoadSelectedAsync(forceRescan);

            Log.Information("Project Families load: {Projects} projects · {Cached} cached families · selected={Sel} · all={All} · {Ms} ms (forceRescan={Force})",
                _registeredProjects.Count, _cacheSnapshot.Count, _selProjectKey, _allProjects, sw.ElapsedMilliseconds, forceRescan);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Project Families: load failed");
        }
    }

    /// <summary>
    /// Rails are rebuilt first so the clicked row shows as active before the possibly slow read
    /// finishes.
    /// </summary>
    private async Task LoadSelectedAsync(bool forceRescan)
    {
        BuildFilters();

        // In All-projects mode, or with no project selected, nothing is read: the view renders
        // from the snapshot or from an empty loaded list.
        if (_allProjects || _selProjectKey == null)
        {
            if (!_allProjects)
                ReplaceLoaded(new List<ProjectFamilyRecord>(), null);
            Render();
            RaiseAggregateChanged();
            return;
        }

        // A read is already running. Its loop below, or the LoadSelectionIfStale call in a scan's
        // finally block, picks up the new selection.
        if (_isLoading)
            return;

        _isLoading = true;
        IsScanning = true;

        try
        {
            string? loaded = null;

            // Keep reading while the selection moved during the previous read.
            while (!_allProjects && _selProjectKey != null && !PathEquals(_selProjectKey, loaded))
            {
                var key = _selProjectKey;
                var fams = await Task.Run(async () => (await _source.GetFamiliesAsync(key, forceRescan)).ToList())
                    .ConfigureAwait(true);
                loaded = key;

                // If the user switched to All projects mid-read, the loaded result is discarded
                // and the All scope is rendered from a fresh snapshot instead.
                if (_allProjects)
                {
                    ReplaceSnapshot(_source.PeekCached());
                    BuildFilters();
                    Render();
                    RaiseAggregateChanged();
                    return;
                }

                // Only a read that still matches the selection is published; a stale result is
                // dropped without rendering.
                if (PathEquals(_selProjectKey, key))
                {
                    ReplaceLoaded(fams, key);
                    ReplaceSnapshot(_source.PeekCached());
                    BuildFilters();
                    Render();
                    RaiseAggregateChanged();
                }

                // Only the first read may be forced; follow-up reads for a changed selection use
                // the cache.
                forceRescan = false;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Project Families: load selected failed");
        }
        finally
        {
            _isLoading = false;
            IsScanning = false;
        }
    }

    /// <summary>
    /// Coverage is recomputed first so the banner properties are current when DataLoaded
    /// subscribers run.
    /// </summary>
    private void RaiseAggregateChanged()
    {
        RecomputeCoverage();
        OnPropertyChanged(nameof(TotalFamilies));
        OnPropertyChanged(nameof(ProjectCount));
        OnPropertyChanged(nameof(IsLibraryEmpty));
        OnPropertyChanged(nameof(ScannedProjectCount));
        OnPropertyChanged(nameof(AllCachedFamilies));
        OnPropertyChanged(nameof(ProjectSummaries));
        DataLoaded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only All-scope cards are purged; single-project cards survive until the loaded list itself
    /// is replaced.
    /// </summary>
    private void ReplaceSnapshot(IReadOnlyList<ProjectFamilyRecord>? snapshot)
    {
        _cacheSnapshot = snapshot ?? Array.Empty<ProjectFamilyRecord>();
        PurgeCards(AllCardPrefix);
    }

    private void ReplaceLoaded(List<ProjectFamilyRecord>? families, string? loadedKey)
    {
        _loadedFamilies = families ?? new List<ProjectFamilyRecord>();
        _loadedKey = loadedKey;
        PurgeCards(ProjectCardPrefix);
    }

    /// <summary>
    /// The matching keys are copied to a list first because a Dictionary cannot be modified while
    /// it is being enumerated.
    /// </summary>
    private void PurgeCards(string prefix)
    {
        foreach (var key in _cardCache.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
            _cardCache.Remove(key);
    }

    /// <summary>
    /// The families that rails and rendering work on: the whole snapshot in All-projects mode,
    /// otherwise the selected project's loaded list.
    /// </summary>
    private IReadOnlyList<ProjectFamilyRecord> ScopeFamilies => _allProjects ? _cacheSnapshot : _loadedFamilies;

    /// <summary>
    /// Null and empty categories map to one shared sentinel, so all unclassified families form one
    /// group and one rail row.
    /// </summary>
    private static object CategoryKeyOf(ProjectFamilyRecord f) =>
        !string.IsNullOrEmpty(f.Category) ? f.Category : UnclassifiedCategoryKey;

    /// <summary>
    /// A string key is its own label; the sentinel gets the localized "unclassified" label.
    /// </summary>
    private static string CategoryLabelOf(object key) => key as string ?? L("Category_Unclassified");

    /// <summary>
    /// Project counts always come from the full snapshot, whatever the current scope, so every
    /// project row shows its cached total.
    /// </summary>
    private void BuildFilters()
    {
        var countsByProject = _cacheSnapshot
            .Where(f => !string.IsNullOrEmpty(f.SourcePath))
            .GroupBy(f => f.SourcePath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        var projectRows = new List<FilterItem>();
        FilterItem? allRow = null;
        // The All-projects row exists only when at least one project is registered, and its count
        // is the total number of cached families.
        if (_registeredProjects.Count > 0)
        {
            allRow = new FilterItem(L("Filter_AllProjects"), _cacheSnapshot.Count.ToString(), AllProjectsMarker,
                "Icon.Layers", isMuted: false, isActive: _allProjects, isAllProjects: true);
            projectRows.Add(allRow);
        }

        foreach (var p in _registeredProjects.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            bool active = !_allProjects && _selProjectKey != null && PathEquals(_selProjectKey, p.Path);
            // A project with no cached families shows an em dash instead of 0, marking it as not
            // yet scanned.
            string count = countsByProject.TryGetValue(p.Path, out var n) ? n.ToString() : "—";
            var row = new FilterItem(p.Name, count, p.Path, "Icon.FileCode", isMuted: false, isActive: active, isAllProjects: false);
            // The callback repaints the rail once an asynchronously decoded thumbnail becomes
            // available.
            row.Thumbnail = RvtThumbnailService.GetOrLoad(p.Path, _uiDispatcher, RefreshProjectThumbnails);
            projectRows.Add(row);
        }

        ProjectRows = projectRows;

        _suppressProjectSelection = true;
        // Assigned under the suppress flag. In project mode this is the row matching the selected
        // path, or null if that path is missing.
        SelectedProject = _allProjects
            ? allRow
            : projectRows.FirstOrDefault(r => r.Key is string path && PathEquals(path, _selProjectKey));
        _suppressProjectSelection = false;

        // Categories are derived from the current scope only, so the rail changes with the
        // selected project.
        var scope = ScopeFamilies;
        var categories = scope
            .GroupBy(CategoryKeyOf)
            .Select(g => new { g.Key, Name = CategoryLabelOf(g.Key), Count = g.Count() })
            .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // A selected category that no longer exists in the scope falls back to "All" instead of
        // filtering everything out.
        if (_selCategoryKey != null && !categories.Any(c => object.Equals(c.Key, _selCategoryKey)))
            _selCategoryKey = null;

        // The "All" row carries a null key and the whole scope count, and it is active when no
        // category is selected.
        var categoryRows = new List<FilterItem>
        {
            new FilterItem(L("Filter_All"), scope.Count.ToString(), null, null, isMuted: false, isActive: _selCategoryKey == null, isAllProjects: false),
        };

        // While collapsed, only the first 15 categories in label order are shown; the selected
        // category may then be among the hidden ones.
        foreach (var c in _categoriesExpanded ? categories : categories.Take(TopCategoryCount).ToList())
            categoryRows.Add(new FilterItem(c.Name, c.Count.ToString(), c.Key, null, isMuted: false,
                isActive: object.Equals(_selCategoryKey, c.Key), isAllProjects: false));

        // Example: with 20 categories, the collapsed rail shows 15 rows plus a muted row for 5
        // more, whose count is the sum of those 5 categories' families. The expanded rail shows
        // all 20 plus a "show less" row.
        if (categories.Count > TopCategoryCount)
        {
            if (_categoriesExpanded)
            {
                categoryRows.Add(new FilterItem(L("Filter_ShowLess"), string.Empty, ExpandCategoriesMarker, null,
                    isMuted: true, isActive: false, isAllProjects: false));
            }
            else
            {
                int hiddenCategories = categories.Count - TopCategoryCount;
                int hiddenFamilies = categories.Skip(TopCategoryCount).Sum(o => o.Count);
                categoryRows.Add(new FilterItem(LF("Filter_MoreOthers", hiddenCategories.ToString()), hiddenFamilies.ToString(),
                    ExpandCategoriesMarker, null, isMuted: true, isActive: false, isAllProjects: false));
            }
        }

        // ProjectRows and CategoryRows are plain properties, so the change notifications are
        // raised here explicitly.
        CategoryRows = categoryRows;
        OnPropertyChanged(nameof(ProjectRows));
        OnPropertyChanged(nameof(CategoryRows));
    }

    // Repaints the project rail's thumbnails once a freshly decoded .rvt preview is ready.
    private void RefreshProjectThumbnails()
    {
        // The All-projects row is skipped because its key is the sentinel object, not a path
        // string.
        foreach (var row in ProjectRows)
        {
            if (row.Key is string path)
                row.Thumbnail = RvtThumbnailService.GetOrLoad(path, _uiDispatcher, RefreshProjectThumbnails);
        }
    }

    /// <summary>
    /// True while matched cards remain beyond the current visible target.
    /// </summary>
    public bool HasMoreCards => _renderList.Count > _visibleTarget;

    public string MoreCardsText
    {
        get
        {
            // Example: 150 matches with target 60 leaves 90 remaining, and the next click adds 60.
            // At target 120, 30 remain and the next click adds 30.
            int total = _renderList.Count;
            int remaining = total - Math.Min(_visibleTarget, total);
            int next = Math.Min(CardPageSize, remaining);
            return LF("Browse_ShowMoreCards", next, remaining);
        }
    }

    private void Render()
    {
        // Bumping the generation makes pending batch slices and preview loads from the previous
        // render stop at their next check.
        int generation = ++_renderGeneration;
        // Stops any pending debounced tick so it cannot trigger a second render of the same text.
        _searchTimer?.Stop();

        try
        {
            bool allProjects = _allProjects;
            // The needle is trimmed; an empty needle matches every family in the scope.
            string needle = (SearchText ?? string.Empty).Trim();

            var matches = new List<ProjectFamilyRecord>();
            foreach (var f in ScopeFamilies)
            {
                // Null records are skipped before category or search checks touch them.
                if (f == null)
                    continue;
                // Category filtering compares keys, so the unclassified sentinel selects every
                // family that has no category.
                if (_selCategoryKey != null && !object.Equals(CategoryKeyOf(f), _selCategoryKey))
                    continue;
                if (SearchMatch(f, needle, allProjects))
                    matches.Add(f);
            }

            // Groups the user collapsed stay collapsed across renders.
            var collapsed = new HashSet<string>(
                Groups.Where(g => !g.IsExpanded).Select(g => g.Title),
                StringComparer.Ordinal);

            // Groups empty out at once; AppendNextBatch re-adds each group as its first card
            // arrives.
            Groups.Clear();

            var renderList = new List<ProjectFamilyCardViewModel>(matches.Count);
            var renderOwners = new List<CardGroupViewModel<ProjectFamilyCardViewModel>>(matches.Count);

            var groups = matches
                .GroupBy(CategoryKeyOf)
                .Select(g => new { Label = CategoryLabelOf(g.Key), Items = g })
                .OrderBy(g => g.Label, StringComparer.CurrentCultureIgnoreCase);

            foreach (var group in groups)
            {
                // Collapsed state is remembered by this upper-cased title with ordinal comparison,
                // so it survives only while the title stays identical.
                string title = group.Label.ToUpperInvariant();
                var items = group.Items
                    .OrderBy(f => f.Name ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();

                // The group is created with its full item count even though only part of its cards
                // may be appended at first.
                var owner = new CardGroupViewModel<ProjectFamilyCardViewModel>(title, items.Count);
                if (collapsed.Contains(title))
                    owner.IsExpanded = false;

                foreach (var f in items)
                {
                    // Cached cards are reused, keeping previews already loaded for the same
                    // family.
                    renderList.Add(GetOrCreateCard(f, allProjects));
                    renderOwners.Add(owner);
                }
            }

            // The paging counters are reset together so the new list starts appending from index
            // 0.
            _resultCount = matches.Count;
            _renderList = renderList;
            _renderOwners = renderOwners;
            _appendedCount = 0;
            _visibleTarget = CardPageSize;
            _thumbScheduledUpTo = 0;

            OnPropertyChanged(nameof(ResultCountText));
            OnPropertyChanged(nameof(HasMoreCards));
            OnPropertyChanged(nameof(MoreCardsText));

            // The first slice runs inline, so up to 30 cards are on screen before Render returns;
            // the rest up to 60 follow at Background priority.
            AppendNextBatch(0, generation, inline: true);
            // Selection runs on the full render list, so the previous family stays selected even
            // if its card is not yet appended.
            SelectAfterRender();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Project Families: render failed");
        }
    }

    /// <summary>
    /// Name and category always count; the project file name counts only in All-projects mode. For
    /// example, "tower" matches a family from ...\Tower.rvt only in that scope.
    /// </summary>
    private static bool SearchMatch(ProjectFamilyRecord f, string needle, bool includeProject)
    {
        if (needle.Length == 0)
            return true;
        if ((f.Name ?? string.Empty).IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
            return true;
        if ((f.Category ?? string.Empty).IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
            return true;
        return includeProject
               && !string.IsNullOrEmpty(f.SourcePath)
               && Path.GetFileName(f.SourcePath).IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private ProjectFamilyCardViewModel GetOrCreateCard(ProjectFamilyRecord f, bool allProjects)
    {
        // The key combines the scope prefix, source path and family id, compared ignoring case.
        // One family therefore keeps separate cards in each scope.
        string key = (allProjects ? AllCardPrefix : ProjectCardPrefix) + f.SourcePath + "|" + f.FamilyId.ToString();
        if (_cardCache.TryGetValue(key, out var cached))
        {
            // A reused card may still carry the previous selection; it is cleared so only
            // SelectFamily marks a card.
            cached.IsSelected = false;
            return cached;
        }

        var card = new ProjectFamilyCardViewModel(f, allProjects);
        _cardCache[key] = card;
        return card;
    }

    [RelayCommand]
    private void ShowMoreCards()
    {
        // Nothing happens when the target already covers every match.
        if (_visibleTarget >= _renderList.Count)
            return;

        _visibleTarget += CardPageSize;
        OnPropertyChanged(nameof(HasMoreCards));
        OnPropertyChanged(nameof(MoreCardsText));
        // Appending resumes from _appendedCount under the current generation; that index also
        // serves as chunkStart so only the new cards get previews.
        AppendNextBatch(_appendedCount, _renderGeneration, inline: true);
    }

    // Appends up to CardBatchSize cards, then yields to the dispatcher for the next slice
    // until the visible target is reached. A newer render (generation) abandons the chain.
    private void AppendNextBatch(int chunkStart, int generation, bool inline)
    {
        // The closure re-reads _appendedCount and _visibleTarget on each slice, so a ShowMoreCards
        // click during a chain extends the same run.
        Action appendBatch = () =>
        {
            try
            {
                // A newer Render has replaced the lists, so this slice of the old chain stops.
                if (generation != _renderGeneration)
                    return;

                int end = Math.Min(_visibleTarget, _renderList.Count);
                // Each slice stops at 30 cards or at the visible end, whichever comes first.
                // Example: a target of 60 gives slices 0–29, then 30–59.
                int batchEnd = Math.Min(_appendedCount + CardBatchSize, end);

                for (int i = _appendedCount; i < batchEnd; i++)
                {
                    var owner = _renderOwners[i];
                    // A group is added to Groups when its first card arrives, which keeps empty
                    // groups off screen.
                    if (owner.Cards.Count == 0)
                        Groups.Add(owner);
                    owner.Cards.Add(_renderList[i]);
                }

                _appendedCount = batchEnd;

                if (batchEnd >= end)
                    FinishAppend(chunkStart, generation);
                else
                    AppendNextBatch(chunkStart, generation, inline: false);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Project Families: card batch failed");
            }
        };

        if (inline)
        {
            appendBatch();
            return;
        }

        // Background priority lets input and layout run between slices, so a large result list
        // does not freeze the UI.
        _uiDispatcher.InvokeAsync(appendBatch, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Runs once the visible target is reached; it refreshes the "show more" state and queues
    /// previews for newly appended cards.
    /// </summary>
    private void FinishAppend(int chunkStart, int generation)
    {
        if (generation != _renderGeneration)
            return;

        OnPropertyChanged(nameof(HasMoreCards));
        OnPropertyChanged(nameof(MoreCardsText));

        // Card previews are batch-loaded only in All-projects mode; single-project cards get no
        // batch preview queue.
        if (!_allProjects)
            return;

        // Starts at the later of the new chunk and the previously scheduled index, so no card is
        // queued twice.
        int start = Math.Max(chunkStart, _thumbScheduledUpTo);
        if (start >= _appendedCount)
            return;

        var pending = new List<ProjectFamilyCardViewModel>(_appendedCount - start);
        for (int i = start; i < _appendedCount; i++)
        {
            if (_renderList[i].Preview == null)
                pending.Add(_renderList[i]);
        }

        // Advanced over every appended card, including those that already have a preview, so none
        // are revisited.
        _thumbScheduledUpTo = _appendedCount;

        if (pending.Count > 0)
            _ = LoadPreviewsAsync(pending, generation);
    }

    /// <summary>
    /// Loads previews with at most four in flight. Each LoadPreviewAsync releases the semaphore in
    /// its finally block.
    /// </summary>
    private async Task LoadPreviewsAsync(IReadOnlyList<ProjectFamilyCardViewModel> cards, int generation)
    {
        try
        {
            using var gate = new SemaphoreSlim(4);
            var inFlight = new List<Task>();

            foreach (var card in cards)
            {
                // Checked before waiting and again after acquiring a slot, because the wait can
                // outlast a new render.
                if (generation != _renderGeneration)
                    break;

                var model = card.Model;
                if (card.Preview != null || model == null || string.IsNullOrEmpty(model.SourcePath))
                    continue;

                await gate.WaitAsync().ConfigureAwait(true);
                if (generation != _renderGeneration)
                {
                    // The slot just acquired is handed back since no load starts for it.
                    gate.Release();
                    break;
                }

                inFlight.Add(LoadPreviewAsync(card, model.SourcePath, model.FamilyId, gate));
            }

            // Awaiting all loads before the using block ends keeps the semaphore from being
            // disposed while loads still release it.
            await Task.WhenAll(inFlight).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Project Families: preview loading aborted");
        }
    }

    /// <summary>
    /// Reads the cached preview on the thread pool and assigns it on the UI dispatcher. A null gate
    /// marks a selection-driven load outside the four-slot limit.
    /// </summary>
    private async Task LoadPreviewAsync(ProjectFamilyCardViewModel card, string sourcePath, long familyId, SemaphoreSlim? gate)
    {
        try
        {
            // ConfigureAwait(false) lets the continuation run off the UI thread, which is why the
            // assignment below goes through the dispatcher.
            var bmp = await Task.Run(() => _source.TryGetCachedPreview(sourcePath, familyId)).ConfigureAwait(false);
            if (bmp == null)
                return;

            await _uiDispatcher.InvokeAsync(() =>
            {
                // Checked again because a batch load and a selection-driven load can finish for
                // the same card.
                if (card.Preview == null)
                    card.Preview = bmp;
            });
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Project Families: preview decode failed for {Path} #{FamilyId}", sourcePath, familyId);
        }
        finally
        {
            gate?.Release();
        }
    }

    /// <summary>
    /// Loads the selected card's preview at once in All-projects mode, even if the batch queue has
    /// not reached that card.
    /// </summary>
    private void EnsureSelectedPreview(ProjectFamilyCardViewModel? card)
    {
        if (!_allProjects || card == null || card.Preview != null)
            return;
        // Prevents repeated requests when SelectAfterRender re-selects the same card after each
        // render.
        if (ReferenceEquals(_previewRequestedFor, card))
            return;

        var model = card.Model;
        if (model == null || string.IsNullOrEmpty(model.SourcePath))
            return;

        _previewRequestedFor = card;
        _ = LoadPreviewAsync(card, model.SourcePath, model.FamilyId, null);
    }

    /// <summary>
    /// Restores the previous selection by family id and source path instead of card reference,
    /// since purges can replace the card objects.
    /// </summary>
    private void SelectAfterRender()
    {
        var prev = SelectedFamily?.Model;
        ProjectFamilyCardViewModel? match = null;
        if (prev != null)
        {
            match = _renderList.FirstOrDefault(c =>
                c.Model.FamilyId == prev.FamilyId && PathEquals(c.Model.SourcePath, prev.SourcePath));
        }

        // Falls back to the first match; an empty result passes null and clears the right pane.
        SelectFamily(match ?? _renderList.FirstOrDefault());
    }

    /// <summary>
    /// Rail labels and group titles are localized when they are built, so a language change
    /// rebuilds both rails and the grid.
    /// </summary>
    protected override void RebuildLocalizedContent()
    {
        BuildFilters();
        Render();
        OnPropertyChanged(nameof(ResultCountText));
        OnPropertyChanged(nameof(MoreCardsText));
        OnPropertyChanged(nameof(ContextColumnHeader));
        OnPropertyChanged(nameof(NotScannedText));
        OnPropertyChanged(nameof(StaleText));
        OnPropertyChanged(nameof(RpStatusText));
        OnPropertyChanged(nameof(RpDisciplineText));
    }

    /// <summary>
    /// Programmatic assignments from BuildFilters are ignored. Real clicks are queued with
    /// BeginInvoke, so SelectProject runs after the binding update rather than inside this setter.
    /// </summary>
    partial void OnSelectedProjectChanged(FilterItem? value)
    {
        if (_suppressProjectSelection || value == null)
            return;

        // Clicking All projects while already in that mode does nothing.
        if (ReferenceEquals(value.Key, AllProjectsMarker))
        {
            if (!_allProjects)
                _uiDispatcher.BeginInvoke(new Action(() => { _ = SelectProject(value); }));
            return;
        }

        // A project row acts only when it leaves All-projects mode or changes the selected path.
        if (value.Key is string path && (_allProjects || !PathEquals(path, _selProjectKey)))
            _uiDispatcher.BeginInvoke(new Action(() => { _ = SelectProject(value); }));
    }

    /// <summary>
    /// Each keystroke restarts the 300 ms timer, so only the last edit in a burst triggers a
    /// render.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        if (_searchTimer == null)
        {
            _searchTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, _uiDispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(300),
            };
            _searchTimer.Tick += (_, _) =>
            {
                // The tick stops the timer first, so each burst of typing renders exactly once.
                _searchTimer.Stop();
                Render();
            };
        }

        _searchTimer.Stop();
        _searchTimer.Start();
    }

    partial void OnIsGridViewChanged(bool value) => OnPropertyChanged(nameof(IsListView));


    /// <summary>
    /// Service arguments are optional, and any that are null disable the related commands.
    /// </summary>
    public BrowseSectionViewModel(
        IProjectFamiliesSource source,
        IDialogService? dialog = null,
        IProjectFamilyExtractionService? extraction = null,
        ISettingsService? settings = null,
        IAssetLibrarySource? assetSource = null)
    {
        _source = source;
        _dialog = dialog;
        _extraction = extraction;
        _settings = settings;
        _assetSource = assetSource;
        _uiDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        // Builds empty rails and grid synchronously; the fire-and-forget LoadAsync then fills them
        // in.
        RebuildLocalizedContent();
        _ = LoadAsync(forceRescan: false);
    }

    /// <summary>True in the All-projects scope.</summary>
    public bool IsAllProjects => _allProjects;

    /// <summary>
    /// In All-projects mode the context column shows each family's project; in single-project mode
    /// it shows the category.
    /// </summary>
    public string ContextColumnHeader => L(_allProjects ? "Col_Project" : "Col_Category");

    /// <summary>
    /// Switches the scope to one project or to All projects.
    /// </summary>
    [RelayCommand]
    private async Task SelectProject(FilterItem? item)
    {
        if (item == null)
            return;

        try
        {
            if (ReferenceEquals(item.Key, AllProjectsMarker))
            {
                _allProjects = true;
                _selCategoryKey = null;
                _categoriesExpanded = false;
                RaiseModeChanged();
                BuildFilters();
                Render();
                RaiseAggregateChanged();
                return;
            }

            // Rows whose key is neither the sentinel nor a path string are ignored.
            if (item.Key is not string path)
                return;

            bool wasAll = _allProjects;
            _allProjects = false;
            _selProjectKey = path;
            _selCategoryKey = null;
            _categoriesExpanded = false; // Secondary filter resets on project change
            // Mode properties are notified only when leaving All-projects mode, since they do not
            // change between two projects.
            if (wasAll) RaiseModeChanged();
            await LoadSelectedAsync(forceRescan: false);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Project Families: project selection failed");
        }
    }

    [RelayCommand]
    private void SelectCategory(FilterItem? item)
    {
        // Only 15 categories are initially rendered; the expand row flips
        // _categoriesExpanded, which re-sections via BuildFilters.
        if (ReferenceEquals(item?.Key, ExpandCategoriesMarker))
        {
            // Toggling expansion only rebuilds the rail; the category filter and the grid stay as
            // they are.
            _categoriesExpanded = !_categoriesExpanded;
            BuildFilters();
            return;
        }

        // null Key ("All") clears the category filter.
        _selCategoryKey = item?.Key;
        // Active flags are updated in place on the existing rows, so the rail is not rebuilt for a
        // category click.
        SetActive(CategoryRows, item);
        Render();
    }

    /// <summary>
    /// Marks exactly the clicked row active by reference; a null item leaves every row inactive.
    /// </summary>
    private static void SetActive(IReadOnlyList<FilterItem> list, FilterItem? item)
    {
        foreach (var x in list)
            x.IsActive = ReferenceEquals(x, item);
    }

    /// <summary>
    /// The header and banner visibility depend on _allProjects, so they are notified together with
    /// IsAllProjects.
    /// </summary>
    private void RaiseModeChanged()
    {
        OnPropertyChanged(nameof(IsAllProjects));
        OnPropertyChanged(nameof(ContextColumnHeader));
        OnPropertyChanged(nameof(ShowCoverageBanner));
    }

    [RelayCommand]
    private Task AddRvt() => AddProjectInteractiveAsync();

    /// <summary>
    /// Needs the dialog service for the file picker; without it the command does nothing.
    /// </summary>
    public async Task AddProjectInteractiveAsync()
    {
        if (_dialog == null)
            return;

        try
        {
            // The filter offers .rvt and .rte files plus an all-files option.
            var path = _dialog.ShowOpenFilePicker(
                L("Picker_SelectRvt"),
                "Revit (*.rvt;*.rte)|*.rvt;*.rte|" + L("Filter_All") + " (*.*)|*.*");
            if (string.IsNullOrWhiteSpace(path))
                return;

            // Read once BEFORE registering so a too-new .rvt never lands in the registry.
            var open = await _source.AddProjectAsync(path);
            // Any outcome other than VersionTooHigh or Error falls through to refreshing the
            // registry and selecting the new project.
            switch (open.Status)
            {
                case ProjectReadOutcome.VersionTooHigh:
                    _dialog.ShowError(
                        L("Error_RvtVersionTooHigh"),
                        LF("Error_RvtVersionTooHighMsg", open.FileVersion!, open.CurrentVersion!));
                    return;
                case ProjectReadOutcome.Error:
                    _dialog.ShowError(
                        L("Error_RvtReadFailed"),
                        string.IsNullOrEmpty(open.Error) ? L("Error_RvtReadFailed") : open.Error!);
                    return;
            }

            _registeredProjects = await _source.GetProjectsAsync();
            ReplaceSnapshot(_source.PeekCached());

            // The newly added project becomes the single-project scope with fresh filters.
            bool wasAll = _allProjects;
            _allProjects = false;
            _selProjectKey = path;
            _selCategoryKey = null;
            _categoriesExpanded = false;
            if (wasAll) RaiseModeChanged();
            await LoadSelectedAsync(forceRescan: false);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Project Families: add .rvt failed");
            // Unexpected failures are reported with the exception message under the Add action
            // title.
            _dialog?.ShowError(L("Action_AddRvt"), ex.Message);
        }
    }

    /// <summary>Removes a registered project.</summary>
    public async Task RemoveProjectAsync(string path)
    {
        try
        {
            if (_dialog != null && ProjectFamiliesPreferences.ConfirmBeforeRemove)
            {
                var name = _registeredProjects.FirstOrDefault(p => PathEquals(p.Path, path))?.Name
                           ?? System.IO.Path.GetFileName(path);

                if (!_dialog.ShowDeleteConfirmation(name))
                    return; // user cancelled
            }

            await _source.RemoveProjectAsync(path);
            _registeredProjects = await _source.GetProjectsAsync();
            ReplaceSnapshot(_source.PeekCached());

            // If the removed project was selected, the selection falls back to the first remaining
            // one, or to null, which renders an empty list in single-project mode.
            if (PathEquals(_selProjectKey, path))
            {
                _selProjectKey = _registeredProjects.FirstOrDefault()?.Path;
                _selCategoryKey = null;
                _categoriesExpanded = false;
            }

            // Always reloads, so the rails, counts and coverage drop the removed project even when
            // another project was selected.
            await LoadSelectedAsync(forceRescan: false);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Project Families: remove project failed");
        }
    }

    /// <summary>
    /// Ordinal comparison that ignores case; two nulls are equal, and null never equals a string.
    /// </summary>
    private static bool PathEquals(string? a, string? b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reports the match count of the last render, not the number of cards appended so far.
    /// </summary>
    public string ResultCountText => LF("Browse_ResultsCount", _resultCount);

    /// <summary>One row of the project or category rail.</summary>
    public sealed partial class FilterItem : ObservableObject
    {
        /// <summary>
        /// IsActive and Thumbnail are observable so rows update in place; everything else is fixed
        /// at construction.
        /// </summary>
        [ObservableProperty] private bool _isActive;
        [ObservableProperty] private System.Windows.Media.ImageSource? _thumbnail;

        /// <summary>
        /// The backing field is set directly, so building a row raises no change notification.
        /// </summary>
        public FilterItem(string label, string count, object? key, string? iconKey = null, bool isMuted = false, bool isActive = false, bool isAllProjects = false)
        {
            Label = label;
            Count = count;
            Key = key;
            IconKey = iconKey;
            IsMuted = isMuted;
            _isActive = isActive;
            IsAllProjects = isAllProjects;
        }

        public string Label { get; }
        public string Count { get; }
        public object? Key { get; }
        public string? IconKey { get; }
        public bool IsMuted { get; }
        public bool IsAllProjects { get; }
    }

    /// <summary>Per-project summary for the Settings view.</summary>
    public sealed class ProjectSummary
    {
        /// <summary>
        /// Immutable snapshot row built by ProjectSummaries on each read of that property.
        /// </summary>
        public ProjectSummary(string name, string path, int familyCount, bool hasConflict)
        {
            Name = name;
            Path = path;
            FamilyCount = familyCount;
            HasConflict = hasConflict;
        }

        public string Name { get; }
        public string Path { get; }
        public int FamilyCount { get; }
        public bool HasConflict { get; }
    }
}
