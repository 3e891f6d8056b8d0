using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SmartBrowse.Infrastructure;
using SmartBrowse.Models;
using SmartBrowse.Services.Asset;
using SmartBrowse.Services.DalrebexBrowse;
using SmartBrowse.UI.Data;
using SmartBrowse.UI.ViewModels.DalrebexBrowse;
using SmartBrowse.Views.Dialogs;
using SmartBrowse.UI.Views.Shared;
using Lordador.UI.Helpers;
using Serilog;

namespace SmartBrowse.UI.ViewModels.OrganisationBrowse;

/// <summary>
/// Organisation browse scope: a tree of the organisation's private library
/// (folder-backed), its cloud families grouped per visible folder, and actions
/// for the viewer's role — context-injected IOrgLibraryClient (no service
/// locator).
/// </summary>
public partial class OrganisationScopeViewModel : ObservableObject
{
    private static readonly HttpClient Http = new();

    private readonly IOrgBrowseSource _source;

    /// <summary>Org-library client injected by the host.</summary>
    public IOrgLibraryClient? OrgLibrary;
    /// <summary>Publish-into-the-active-scope handler (reused for import).</summary>
    public Func<PublishRequest, Task<string>>? PublishHandler;
    /// <summary>Download a picked family; resolves the new local type id (0 = unknown).</summary>
    public Func<CloudFamilyCardViewModel, Task<long>>? DownloadHandler;
    /// <summary>Best-effort post-download placement in the active document.</summary>
    public Func<long, Task>? PlaceHandler;

    /// <summary>Downloads a family for local use.</summary>
    public Func<CloudFamilyCardViewModel, Task>? DownloadLocalHandler;

    /// <summary>Shell-provided service that extracts the .rfa thumbnail natively (no Revit doc).</summary>
    public IShellThumbnailService? Thumbs;

    private OrgLibraryStats? _stats;
    [ObservableProperty] private OrgFolderNodeViewModel? _selectedNode;
    /// <summary>All library families the user can see (visibility-filtered server-side).</summary>
    private IReadOnlyList<CloudFamily> _allFamilies = new List<CloudFamily>();
    /// <summary>Folder tree index (id → node; "" = root).</summary>
    private Dictionary<string, OrgFolderNodeViewModel> _byId = new();
    public ObservableCollection<OrgFolderNodeViewModel> RootNodes { get; } = new();
    public ObservableCollection<CloudFamilyCardViewModel> Cards { get; } = new();
    public ObservableCollection<OrgFolderNodeViewModel> Subfolders { get; } = new();
    [ObservableProperty] private string _breadcrumb = string.Empty;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isTrashOpen;
    /// <summary>Folder import in progress — a background library refresh waits until it finishes.</summary>
    [ObservableProperty] private bool _isImporting;
    /// <summary>Live folder-import progress / outcome line.</summary>
    [ObservableProperty] private string _importStatus = string.Empty;
    /// <summary>Manager actions (recommend / deprecate) enabled.</summary>
    [ObservableProperty] private bool _isManager;
    /// <summary>The viewer's role in the active org (admin | editor | viewer; "" = unknown yet). Set by LoadAsync.</summary>
    [ObservableProperty] private string _myRole = string.Empty;
    /// <summary>True in the Grid tab, false in the Table tab — the shared card templates read this.</summary>
    [ObservableProperty] private bool _isGridView = true;
    private string _sortKey = "recent"; // "recent" | "name"
    /// <summary>Raised after a library (re)load completes — the atelier uses it to sync recommended/deprecated flags.</summary>
    public event Action? LibraryLoaded;
    [ObservableProperty] private string _searchText = string.Empty;
    private readonly Dictionary<string, ImageSource?> _thumbCache = new();
    /// <summary>Card identity survives folder re-renders (one wrapper per family id).</summary>
    private readonly Dictionary<string, CloudFamilyCardViewModel> _cardCache = new();
    private readonly System.Windows.Threading.Dispatcher _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
    private System.Windows.Threading.DispatcherTimer? _searchDebounce;
    [ObservableProperty] private CloudFamilyCardViewModel? _selectedFamily;
    private int _renderGeneration;
    /// <summary>Bumped on account change so in-flight work (load/probe) from the previous organisation self-cancels.</summary>
    private int _accountGeneration;
    private bool _isRendering;
    private int _shownFamilyCount;
    /// <summary>Chunked rendering: cards are shown in pages of CardPageSize and appended in
    /// batches of CardBatchSize at idle priority. _appendedCount is the already-appended prefix of
    /// _renderList and _thumbScheduledUpTo how far thumbnails have been scheduled — so "show more"
    /// appends and loads thumbnails only for the new cards.</summary>
    private const int CardPageSize = 60;
    private int _appendedCount;
    private int _thumbScheduledUpTo;
    private const int CardBatchSize = 30;

    /// <summary>Current slice of the render list shown (grows with ShowMoreCards).</summary>
    private List<CloudFamilyCardViewModel> _renderList = new();
    private int _visibleTarget = CardPageSize;

    /// <summary>All library families the user can see.</summary>
    public IReadOnlyList<CloudFamily> AllFamilies => _allFamilies;

    /// <summary>The last loaded library stats.</summary>
    public OrgLibraryStats? StatsSnapshot => _stats;

    /// <summary>"Show 60 more (remaining N)".</summary>
    public string MoreCardsText
    {
        get
        {
            int total = _renderList.Count;
            // remaining is never negative: with 150 cards and target 60 it gives 90 remaining,
            // next 60; with target 180 it gives 0 remaining, next 0.
            int remaining = total - Math.Min(_visibleTarget, total);
            int next = Math.Min(CardPageSize, remaining);
            return string.Format(Lordador.UI.Helpers.LocalizationService.GetString("Browse_ShowMoreCards"), next, remaining);
        }
    }
    private OrgTrashViewModel? _trash;
    /// <summary>
    /// The trash is created lazily and shares the source, a live library getter, the reload
    /// callback and the purge permission check.
    /// </summary>
    public OrgTrashViewModel Trash => _trash ??= new OrgTrashViewModel(
        _source, () => OrgLibrary,
        async () => { await ReloadAsync().ConfigureAwait(true); },
        () => CanPurge);

    public bool HasSubfolders => Subfolders.Count > 0;
    public bool HasFamilies => _shownFamilyCount > 0;
    /// <summary>Friendly empty state: shown only after a load settles, while the folder is
    /// genuinely empty (no subfolders, no cards).</summary>
    public bool IsFolderEmpty => !IsLoading && !_isRendering && Subfolders.Count == 0 && _shownFamilyCount == 0;

    /// <summary>True once the viewer's role is known (set by LoadAsync from _stats).</summary>
    public bool IsRoleKnown => !string.IsNullOrEmpty(MyRole);

    /// <summary>
    /// UX capability: viewer is read-only; editor | admin may organize and download; only admin
    /// may purge. The server enforces the same rules.
    /// </summary>
    public bool CanOrganize =>
        IsRoleKnown && !string.Equals(MyRole, "viewer", StringComparison.OrdinalIgnoreCase);

    /// <summary>Only admins may purge.</summary>
    public bool CanPurge => string.Equals(MyRole, "admin", StringComparison.OrdinalIgnoreCase);

    /// <summary>Uniform disabled-action tooltip: "role unknown" until the role arrives, "viewer is
    /// read-only" once it's known and viewer; empty when organizing is allowed.</summary>
    public string RoleTooltip
    {
        get
        {
            if (CanOrganize) return string.Empty;
            return IsRoleKnown
                ? Lordador.UI.Helpers.LocalizationService.GetString("Org_ViewerReadOnly")
                : Lordador.UI.Helpers.LocalizationService.GetString("Org_RoleUnknown");
        }
    }

    public string RestoreTooltip
    {
        get
        {
            if (!CanOrganize) return RoleTooltip;
            return Lordador.UI.Helpers.LocalizationService.GetString("Org_Restore");
        }
    }

    /// <summary>Import enabled: organizer and storage not full.</summary>
    public bool CanImportNow => CanOrganize && CanImport;

    /// <summary>Import tooltip: role first, quota if a organizer but storage full.</summary>
    public string ImportTooltip
    {
        get
        {
            if (!CanOrganize) return RoleTooltip;
            return QuotaWarning; // "" unless full
        }
    }

    /// <summary>Purge tooltip: the actionable refusal reason the server would return.</summary>
    public string PurgeTooltip
    {
        get
        {
            if (!CanPurge)
                return IsRoleKnown
                    ? (CanOrganize
                        ? Lordador.UI.Helpers.LocalizationService.GetString("Org_PurgeAdminOnly")
                        : Lordador.UI.Helpers.LocalizationService.GetString("Org_ViewerReadOnly"))
                    : Lordador.UI.Helpers.LocalizationService.GetString("Org_RoleUnknown");
            return Lordador.UI.Helpers.LocalizationService.GetString("Org_PurgeForever");
        }
    }

    /// <summary>Two-way bound by the Grid/Table tabs' checked state; mirrors IsGridView.</summary>
    public bool IsListView { get => !IsGridView; set => IsGridView = !value; }
    /// <summary>Shared card-surface sort (recent | name).</summary>
    public bool IsSortRecent { get => _sortKey == "recent"; set { if (value) SetSort("recent"); } }
    public bool IsSortAlpha { get => _sortKey == "name"; set { if (value) SetSort("name"); } }

    private void SetSort(string key)
    {
        if (_sortKey == key) return;
        _sortKey = key;
        OnPropertyChanged(nameof(IsSortRecent));
        OnPropertyChanged(nameof(IsSortAlpha));
        RenderSelectedFolder();
    }

    /// <summary>Sorts the folder's cards: name asc (culture-aware, case-insensitive) or newest first.</summary>
    private IEnumerable<CloudFamily> ApplySort(IEnumerable<CloudFamily> families) =>
        _sortKey == "name" ? families.OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
                           : families.OrderByDescending(f => f.CreatedAt);

    /// <summary>Settings → scope: toggling deprecated visibility re-renders the current folder.</summary>
    public void RefreshDeprecatedVisibility() => RenderSelectedFolder();

    /// <summary>True if the active folder has more cards beyond the current visible slice.</summary>
    public bool HasMoreCards => _renderList.Count > _visibleTarget;

    /// <summary>Re-localizes the culture-bound texts when the user switches language.</summary>
    public OrganisationScopeViewModel(IOrgBrowseSource source)
    {
        _source = source;
        LocalizationService.CultureChanged += (_, _) =>
        {
            RelocalizeRoot();
            OnPropertyChanged(nameof(MoreCardsText));
            OnPropertyChanged(nameof(RoleTooltip));
            OnPropertyChanged(nameof(RestoreTooltip));
            OnPropertyChanged(nameof(ImportTooltip));
            OnPropertyChanged(nameof(PurgeTooltip));
        };
    }

    private static string RootLabel => LocalizationService.GetString("PB_StatOrgFamilies");

    /// <summary>Runtime culture switch: retranslate the tree root and the breadcrumb derived from it.</summary>
    private void RelocalizeRoot()
    {
        if (_byId.TryGetValue(string.Empty, out var root))
            root.Name = RootLabel;
        Breadcrumb = BuildBreadcrumb(SelectedNode);
    }

    public string FamilyCountText => string.Format(LocalizationService.GetString("Mfg_FamiliesCount"), _allFamilies.Count);

    // ---- Storage quota (from the library stats) ----

    /// <summary>"X / Y MB" (or " GB"); "—" when unknown.</summary>
    public string QuotaValueText => _stats is not null
        ? $"{FormatBytes(_stats.StorageUsedBytes)} / {FormatBytes(_stats.StorageQuotaBytes)}"
        : "—";

    /// <summary>Used storage; "—" when unknown.</summary>
    public string QuotaUsedText => _stats is not null ? FormatBytes(_stats.StorageUsedBytes) : "—";

    /// <summary>Storage quota; "—" when unknown.</summary>
    public string QuotaTotalText => _stats is not null ? FormatBytes(_stats.StorageQuotaBytes) : "—";

    /// <summary>Usage fraction 0..1 for the atelier circle (division-safe; 0 when unknown/unmetered).</summary>
    public double QuotaFraction => _stats is not null && _stats.StorageQuotaBytes > 0
        ? Math.Max(0.0, Math.Min(1.0, (double)_stats.StorageUsedBytes / _stats.StorageQuotaBytes))
        : 0.0;

    /// <summary>True when a quota applies (≤0 would mean unmetered/enterprise).</summary>
    public bool HasQuota => _stats is not null && _stats.StorageQuotaBytes > 0;

    /// <summary>Used at/above quota — folder import must refuse/abort rather than failing per-file.</summary>
    public bool IsStorageFull => HasQuota && _stats!.StorageUsedBytes >= _stats.StorageQuotaBytes;

    /// <summary>Storage space still available for a new file (MaxValue when unmetered).</summary>
    private long StorageRemainingBytes => !HasQuota
        ? long.MaxValue
        : Math.Max(0L, _stats!.StorageQuotaBytes - _stats.StorageUsedBytes);

    /// <summary>Import button enabled — only false when storage is full (atelier disables the button; the tooltip carries the reason).</summary>
    public bool CanImport => !IsStorageFull;

    /// <summary>Canonical "no space" warning (atelier title tooltip on the XAML button); empty when allowed.</summary>
    public string QuotaWarning => IsStorageFull ? LocalizationService.GetString("Org_NoSpaceTitle") : string.Empty;

    // ---- Header family counters ----

    /// <summary>Org library family count (private scope).</summary>
    public string OrgFamilyCountValue => (_stats?.OrgFamilyCount ?? 0).ToString("N0");

    /// <summary>This scope's owned family count.</summary>
    public string MyFamilyCountValue => (_stats?.MyFamilyCount ?? 0).ToString("N0");

    /// <summary>Formats raw bytes as binary GB/MB/KB (1024-based): 0 → "0 MB", ≥1 GiB → "0.0 GB", else "X.# MB" / "X.# KB".</summary>
    private static string FormatBytes(long bytes)
    {
        // Zero or negative byte counts both render as "0 MB".
        if (bytes <= 0) return $"0 {SmartBrowse.UI.Helpers.SizeUnits.MB}";
        const double gb = 1024d * 1024 * 1024;
        const double mb = 1024d * 1024;
        if (bytes >= gb)
        {
            double giB = bytes / gb;
            // 1,610,612,736 bytes gives "1.5 GB"; GB always shows one decimal place, whereas MB
            // and KB drop a trailing zero.
            return $"{giB.ToString("0.0")} {SmartBrowse.UI.Helpers.SizeUnits.GB}";
        }
        if (bytes >= mb)
        {
            double miB = bytes / mb;
            return $"{miB.ToString("0.#")} {SmartBrowse.UI.Helpers.SizeUnits.MB}";
        }
        double kiB = bytes / 1024d;
        return $"{kiB.ToString("0.#")} {SmartBrowse.UI.Helpers.SizeUnits.KB}";
    }

    /// <summary>True once the first load succeeded, so a reopened scope can paint from the loaded
    /// data instead of an empty library.</summary>
    internal bool HasSnapshot => _snapshotLoaded;
    private bool _snapshotLoaded;
    private long? _libraryVersion;
    /// <summary>The server's library changed while the user was busy; a reload is pending.</summary>
    [ObservableProperty] private bool _isLibraryStale;

    public async Task LoadAsync()
    {
        var generation = _accountGeneration;
        IsLoading = true;
        try
        {
            var snap = await _source.GetLibraryAsync().ConfigureAwait(true);
            // The account changed while awaiting; this result belongs to the previous organisation
            // and must not overwrite the reset state.
            if (generation != _accountGeneration) return;
            // Soft-deleted families (DeletedAt set) are dropped here, so counts, cards and
            // name-conflict checks never include trashed items.
            _allFamilies = (snap.Families ?? new List<CloudFamily>()).Where(f => !f.DeletedAt.HasValue).ToList();
            // Clearing here makes RenderSelectedFolder, called from BuildTree, create fresh
            // wrappers bound to the reloaded models.
            _cardCache.Clear(); // a reload replaces the CloudFamily models — stale wrappers would misroute remove-from-folder to a deleted id
            // The tree is built after _allFamilies is replaced because the node counts and the
            // render both read it.
            BuildTree(snap.Folders ?? new List<OrgFolder>());
            ApplyStats(snap.Stats);
            _libraryVersion = snap.Stats?.LibraryVersion;
            MyRole = snap.Stats?.MyRole ?? string.Empty;
            IsLibraryStale = false;
            _snapshotLoaded = true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Org library load failed");
        }
        finally
        {
            // Only the load that still owns the generation clears the spinner;
            // ResetForAccountChange has already cleared it for the stale one.
            if (generation == _accountGeneration) IsLoading = false;
        }
        // Also reached after a failed load, so LibraryLoaded fires and the trash reloads even when
        // the snapshot did not change.
        if (generation != _accountGeneration) return;
        OnPropertyChanged(nameof(FamilyCountText));
        LibraryLoaded?.Invoke();
        // Not awaited on purpose: the trash list loads in the background and must not delay the
        // library.
        Trash.LoadAsync(); // best-effort, after the library
    }

    /// <summary>Empty-state reset for a brand-new org identity. Bumps the generation so in-flight
    /// loads/probes self-cancel, then drops the tree/cards/selection/caches so the atelier shows an
    /// empty library until the new org loads.</summary>
    public void ResetForAccountChange()
    {
        _accountGeneration++;
        // Bumping the render generation makes queued AppendNextBatch work and thumbnail loops
        // return without touching the cleared collections.
        _renderGeneration++;    // stops an in-flight chunked render from appending into the empty grid
        IsLoading = false;      // a load of the old account may have been cancelled above -> clear the spinner
        _snapshotLoaded = false;
        _allFamilies = new List<CloudFamily>();
        _cardCache.Clear();
        _thumbCache.Clear();
        _byId = new Dictionary<string, OrgFolderNodeViewModel>();
        RootNodes.Clear();
        Subfolders.Clear();
        Cards.Clear();
        _renderList = new List<CloudFamilyCardViewModel>();
        _appendedCount = 0;
        _visibleTarget = CardPageSize;
        _thumbScheduledUpTo = 0;
        _shownFamilyCount = 0;
        _isRendering = false;
        _anchorCard = null;
        SelectedFamily = null;
        SelectedNode = null;
        Breadcrumb = string.Empty;
        SearchText = string.Empty;
        _searchDebounce?.Stop();
        IsTrashOpen = false;
        ImportStatus = string.Empty;
        IsLibraryStale = false;
        _libraryVersion = null;
        MyRole = string.Empty;
        IsManager = false;
        ApplyStats(null);
        // Only the on-screen trash list needs clearing.
        _trash?.Items.Clear();
        OnPropertyChanged(nameof(FamilyCountText));
        OnPropertyChanged(nameof(HasSubfolders));
        OnPropertyChanged(nameof(HasFamilies));
        OnPropertyChanged(nameof(IsFolderEmpty));
        OnPropertyChanged(nameof(HasMoreCards));
        OnPropertyChanged(nameof(MoreCardsText));
        RefreshSelection();
        LibraryLoaded?.Invoke();
    }

    /// <summary>A reload would disrupt the user: an import runs, cards are selected or a modal is open.</summary>
    private bool IsBusyForReload => IsImporting || HasSelection || ModalScope.IsOpen;

    /// <summary>Probes the server's library version; when it advanced, reloads — or flags the
    /// library stale while the user is busy. Errors: debug log only (offline).</summary>
    public async Task CheckLibraryVersionAsync()
    {
        // With no library version yet (no successful load), nothing is compared; an in-flight load
        // also suppresses the probe.
        if (OrgLibrary is null || IsLoading || _libraryVersion is null) return;
        try
        {
            var remote = await OrgLibrary.GetLibraryVersionAsync().ConfigureAwait(true);
            if (remote == _libraryVersion.Value) return;
            // The reload is deferred while the user is busy: it would drop the selection,
            // interrupt an import or change data under an open modal. IsLibraryStale offers it
            // later instead.
            if (IsBusyForReload) { IsLibraryStale = true; return; }
            await LoadAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Library version probe failed (offline?)");
        }
    }

    [RelayCommand]
    private async Task RefreshStaleLibrary() => await LoadAsync().ConfigureAwait(true);

    private void BuildTree(IReadOnlyList<OrgFolder> folders)
    {
        var keepSelectedId = SelectedNode?.Id;
        // Expansion state is carried over by id; the root is left out because a new root node is
        // created each build.
        var expanded = new HashSet<string>(_byId.Values.Where(n => n.IsExpanded && !n.IsRoot).Select(n => n.Id));

        _byId = new Dictionary<string, OrgFolderNodeViewModel>();
        foreach (var f in folders)
            _byId[f.Id] = new OrgFolderNodeViewModel(f.Id, f.Name, f.ParentId) { Count = CountIn(f.Id), IsExpanded = expanded.Contains(f.Id) };

        RootNodes.Clear();
        var root = new OrgFolderNodeViewModel(string.Empty, RootLabel, string.Empty) { Count = _allFamilies.Count };
        foreach (var node in _byId.Values)
        {
            // A folder whose parent is missing from the list is attached to the root, so orphans
            // remain visible rather than vanishing.
            if (!string.IsNullOrEmpty(node.ParentId) && _byId.TryGetValue(node.ParentId, out var parent))
                parent.Children.Add(node);
            else
                root.Children.Add(node);
        }
        RootNodes.Add(root);
        // The root is indexed under "" after the parent linking loop, so no folder can be attached
        // to the root node by key.
        _byId[string.Empty] = root;

        // Reselect the active folder across reloads (e.g. after renaming it); a deleted/missing
        // selection falls back to root.
        OrgFolderNodeViewModel restore = root;
        if (!string.IsNullOrEmpty(keepSelectedId) && _byId.TryGetValue(keepSelectedId!, out var sel))
        {
            restore = sel;
            // Expand the whole ancestor chain so the restored deep folder is visible in the rebuilt tree.
            string? up = sel.ParentId;
            // The loop follows ParentId links through _byId and ends at the first id that is not
            // indexed.
            while (!string.IsNullOrEmpty(up) && _byId.TryGetValue(up!, out var a)) { a.IsExpanded = true; up = a.ParentId; }
        }
        restore.IsSelected = true;
        SelectedNode = restore;
        RenderSelectedFolder();
    }

    private int CountIn(string folderId) => _allFamilies.Count(f => f.FolderId == folderId);

    private void RenderSelectedFolder()
    {
        var generation = ++_renderGeneration;
        _isRendering = true;
        var node = SelectedNode;
        // The root shows every family, not only those with FolderId "", so the root card grid is
        // the whole library.
        var inFolder = node is not null && !node.IsRoot ? _allFamilies.Where(f => f.FolderId == node.Id) : _allFamilies;
        var byFolder = inFolder.ToList();
        // _shownFamilyCount is taken before the deprecated and search filters, so HasFamilies and
        // IsFolderEmpty reflect the folder's contents, not what the filters leave.
        _shownFamilyCount = byFolder.Count;
        IEnumerable<CloudFamily> folder = byFolder;

        // Settings hide: deprecated families are left out of the cards when the preference is set
        // (applied per render, so toggling restores them).
        var hideDeprecated = SmartBrowse.Infrastructure.OrganisationPreferences.HideDeprecatedFamilies;
        if (hideDeprecated)
            folder = folder.Where(f => f.Status != CloudFamilyStatus.Deprecated);

        if (!string.IsNullOrWhiteSpace(SearchText))
            folder = folder.Where(f => !string.IsNullOrEmpty(f.Name) && f.Name.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0);

        // Shared card-surface sorting: recent = newest first, name = culture-aware, case-insensitive.
        var sorted = ApplySort(folder).ToList();

        Cards.Clear();
        SelectedFamily = null;
        _anchorCard = null;
        var cards = new List<CloudFamilyCardViewModel>(sorted.Count);
        foreach (var fam in sorted)
        {
            var folderText = _byId.TryGetValue(fam.FolderId ?? string.Empty, out var fn) ? fn.Name : RootLabel;
            CloudFamilyCardViewModel card;
            // Cached wrappers are reused so client-side card state survives re-renders; their
            // selection is cleared to match the Cards.Clear above.
            if (!string.IsNullOrEmpty(fam.Id) && _cardCache.TryGetValue(fam.Id!, out var cached))
            {
                cached.IsSelected = false;
                cached.FolderText = folderText;
                card = cached;
            }
            else
            {
                card = new CloudFamilyCardViewModel(fam, null) { FolderText = folderText };
                if (!string.IsNullOrEmpty(fam.Id)) _cardCache[fam.Id!] = card;
            }
            cards.Add(card);
        }
        _renderList = cards;
        _appendedCount = 0;
        _visibleTarget = CardPageSize;
        _thumbScheduledUpTo = 0;

        Subfolders.Clear();
        if (node is not null) foreach (var c in node.Children) Subfolders.Add(c);

        OnPropertyChanged(nameof(HasSubfolders));
        OnPropertyChanged(nameof(HasFamilies));
        OnPropertyChanged(nameof(IsFolderEmpty));
        OnPropertyChanged(nameof(HasMoreCards));
        OnPropertyChanged(nameof(MoreCardsText));
        RefreshSelection();
        Breadcrumb = BuildBreadcrumb(node);
        // Render is always started at chunkStart 0 with _thumbScheduledUpTo reset, so thumbnails
        // are scheduled for every appended card.
        AppendNextBatch(0, generation, inline: true); // first batch synchronous: the user sees cards immediately
    }

    [RelayCommand]
    private void ShowMoreCards()
    {
        if (_visibleTarget >= _renderList.Count) return;
        _visibleTarget += CardPageSize;
        // The flag keeps IsFolderEmpty false until FinishAppend clears it for the new tail.
        _isRendering = true; // re-arm for the appended tail
        OnPropertyChanged(nameof(HasMoreCards));
        OnPropertyChanged(nameof(MoreCardsText));
        // The new page starts where the appended prefix ends. For example, 60 shown of 150 becomes
        // target 120, so cards 60 to 119 are appended in two batches of 30.
        AppendNextBatch(_appendedCount, _renderGeneration, inline: true);
    }

    private void AppendNextBatch(int chunkStart, int generation, bool inline)
    {
        // Idle-priority continuation batches so typing/scrolling stays responsive.
        var work = (Action)(() =>
        {
            if (generation != _renderGeneration) return;
            // The target is read on each batch, not captured, so a ShowMoreCards or removal
            // between batches moves the end point.
            int target = Math.Min(_visibleTarget, _renderList.Count);
            int end = Math.Min(_appendedCount + CardBatchSize, target);
            for (int i = _appendedCount; i < end; i++) Cards.Add(_renderList[i]);
            _appendedCount = end;
            // Only the first batch runs inline; the later ones are queued at Background priority,
            // each behind the input already queued.
            if (end >= target) FinishAppend(chunkStart, generation);
            else AppendNextBatch(chunkStart, generation, inline: false);
        });
        if (inline) work();
        else _dispatcher.InvokeAsync(work, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>One place for "no longer appending": clears the busy flag, refreshes IsFolderEmpty /
    /// MoreCardsText, and schedules thumbnails for the cards this chunk added (staleness guard).</summary>
    private void FinishAppend(int chunkStart, int generation)
    {
        if (generation != _renderGeneration) return;
        _isRendering = false;
        OnPropertyChanged(nameof(HasFamilies));
        OnPropertyChanged(nameof(IsFolderEmpty));
        OnPropertyChanged(nameof(HasMoreCards));
        OnPropertyChanged(nameof(MoreCardsText));
        // Thumbnails only for the NEW tail (the already-appended prefix of this list was scheduled
        // before), so "Show 60 more" loads 60 thumbs — while a folder switch / search rebuild
        // (_thumbScheduledUpTo = 0) still loads every visible card.
        int thumbFrom = Math.Max(chunkStart, _thumbScheduledUpTo);
        if (thumbFrom >= _appendedCount) return;
        var tail = new List<CloudFamilyCardViewModel>(_appendedCount - thumbFrom);
        for (int i = thumbFrom; i < _appendedCount; i++) tail.Add(_renderList[i]);
        _thumbScheduledUpTo = _appendedCount;
        _ = LoadThumbnailsAsync(tail, generation);
    }

    private string BuildBreadcrumb(OrgFolderNodeViewModel? node)
    {
        if (node is null || node.IsRoot) return RootLabel;
        var parts = new List<string>();
        OrgFolderNodeViewModel? cur = node;
        while (cur is not null && !cur.IsRoot)
        {
            parts.Add(cur.Name);
            _byId.TryGetValue(cur.ParentId ?? string.Empty, out cur);
        }
        parts.Add(RootLabel);
        parts.Reverse();
        return string.Join(" › ", parts);
    }

    private async Task LoadThumbnailsAsync(IReadOnlyList<CloudFamilyCardViewModel> cards, int generation)
    {
        // At most 4 thumbnail downloads run at once. The semaphore is disposed only after WhenAll,
        // when every download has released it.
        using var gate = new SemaphoreSlim(4);
        var inFlight = new List<Task>();
        foreach (var card in cards)
        {
            if (generation != _renderGeneration) break; // folder switched mid-load
            var id = card.Model?.Id;
            if (!string.IsNullOrEmpty(id) && _thumbCache.TryGetValue(id!, out var hit))
            {
                card.Preview = hit;
                continue;
            }
            var url = card.Model?.ThumbnailUrl;
            if (string.IsNullOrEmpty(url)) continue;

            await gate.WaitAsync().ConfigureAwait(true);
            // The generation is checked again after the wait, because the folder may have changed
            // while this loop waited for a free slot.
            if (generation != _renderGeneration)
            {
                gate.Release();
                break;
            }

            inFlight.Add(DownloadThumbnailAsync(card, id, url, gate));
        }
        await Task.WhenAll(inFlight).ConfigureAwait(true);
    }

    /// <summary>One card's thumbnail download; decoded off the UI thread, applied on the dispatcher.</summary>
    private async Task DownloadThumbnailAsync(CloudFamilyCardViewModel card, string? id, string url, SemaphoreSlim gate)
    {
        try
        {
            // ConfigureAwait(false) moves decoding off the UI thread; Freeze makes the bitmap
            // usable from the dispatcher thread.
            var bytes = await Http.GetByteArrayAsync(url).ConfigureAwait(false);
            var bmp = new BitmapImage();
            using (var ms = new MemoryStream(bytes))
            {
                bmp.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the MemoryStream can be
                // disposed immediately afterwards.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.DecodePixelWidth = 124; // cap memory, card thumbs only
                bmp.EndInit();
                bmp.Freeze();
            }

            await _dispatcher.InvokeAsync(() =>
            {
                card.Preview = bmp;
                // A cached image is applied even if the card has since left view; the cache is
                // keyed by family id, so a later render reuses it.
                if (!string.IsNullOrEmpty(id)) _thumbCache[id!] = bmp;
            });
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Org browse: thumbnail download failed for {Id}", card.Model?.Id);
        }
        finally
        {
            gate.Release();
        }
    }

    // ---- Commands: view controls ----

    [RelayCommand]
    private async Task Reload() => await LoadAsync().ConfigureAwait(true);

    [RelayCommand]
    private void ExpandAllFolders()
    {
        foreach (var n in _byId.Values) n.IsExpanded = true;
    }

    [RelayCommand]
    private void CollapseAllFolders()
    {
        foreach (var n in _byId.Values) if (!n.IsRoot) n.IsExpanded = false;
    }

    // ---- Multi-select (active folder cards only, no cross-folder) ----

    private CloudFamilyCardViewModel? _anchorCard;

    public int SelectionCount => Cards.Count(c => c.IsSelected);
    public bool HasSelection => SelectionCount > 0;
    public bool IsSingleSelect => SelectionCount == 1;
    public bool IsMultiSelect => SelectionCount >= 2;
    public string SelectionCountText => string.Format(LocalizationService.GetString("Org_NSelected"), SelectionCount);

    private void RefreshSelection()
    {
        OnPropertyChanged(nameof(SelectionCount));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(IsSingleSelect));
        OnPropertyChanged(nameof(IsMultiSelect));
        OnPropertyChanged(nameof(SelectionCountText));
    }

    /// <summary>Single select: clears all, sets card + SelectedFamily.</summary>
    public void SingleSelect(CloudFamilyCardViewModel? card)
    {
        if (card is null) return;
        foreach (var c in Cards) c.IsSelected = c == card;
        _anchorCard = card;
        SelectedFamily = card;
        RefreshSelection();
    }

    /// <summary>Ctrl/⌘-click: toggle one; SelectedFamily = the lone selection, else the clicked card if selected.</summary>
    public void ToggleSelect(CloudFamilyCardViewModel? card)
    {
        if (card is null) return;
        card.IsSelected = !card.IsSelected;
        _anchorCard = card;
        var selected = Cards.Where(c => c.IsSelected).ToList();
        SelectedFamily = selected.Count == 1 ? selected[0] : (card.IsSelected ? card : null);
        RefreshSelection();
    }

    /// <summary>Shift-click: contiguous range from anchor to card (replaces selection).</summary>
    public void RangeSelect(CloudFamilyCardViewModel? card)
    {
        if (card is null) return;
        // A missing or no-longer-listed anchor (for example after a re-render) falls back to a
        // plain single select.
        int anchor = _anchorCard is not null ? Cards.IndexOf(_anchorCard) : -1;
        int target = Cards.IndexOf(card);
        if (anchor < 0 || target < 0) { SingleSelect(card); return; }
        int lo = Math.Min(anchor, target), hi = Math.Max(anchor, target);
        for (int i = 0; i < Cards.Count; i++) Cards[i].IsSelected = i >= lo && i <= hi;
        SelectedFamily = card;
        RefreshSelection();
    }

    [RelayCommand]
    private void ClearSelection()
    {
        foreach (var c in Cards) c.IsSelected = false;
        _anchorCard = null;
        SelectedFamily = null;
        RefreshSelection();
    }

    [RelayCommand]
    private void SelectFamily(CloudFamilyCardViewModel? card) => SingleSelect(card);

    // ---- Bulk (multi-select) actions ----

    public List<string> CurrentSelectionIds() =>
        Cards.Where(c => c.IsSelected && c.Model is not null).Select(c => c.Model!.Id).ToList();

    /// <summary>Moves the given family ids to a folder ("" = root) and reloads the tree.</summary>
    public async Task MoveFamiliesToFolderAsync(IReadOnlyList<string> ids, string folderId)
    {
        if (OrgLibrary is null || ids is null || ids.Count == 0) return;
        // A role refusal stops the loop, but the ids moved before it stay moved; the reload below
        // shows the actual result.
        bool refusedByRole = false;
        foreach (var id in ids)
        {
            if (string.IsNullOrEmpty(id)) continue;
            try { await OrgLibrary.MoveFamilyAsync(id, folderId).ConfigureAwait(true); }
            catch (Exception ex) when (IsForbidden(ex))
            {
                // The server refused by role; an expected refusal, not a fault.
                Log.Warning(ex, "Move families refused by role");
                refusedByRole = true;
                break; // role won't change mid-drop; stop the remaining round-trips
            }
            catch (Exception ex) { Log.Error(ex, "Move family failed: {Id}", id); }
        }
        await ReloadAsync().ConfigureAwait(true);
        // Reload is authoritative; a refused batch says so instead of silently snapping the UI back.
        if (refusedByRole) ErrorDialog.ShowMessage(
            LocalizationService.GetString("Org_MoveErrorTitle"), RoleRefusalMessage);
    }

    [RelayCommand]
    private async Task DownloadSelected()
    {
        var sel = Cards.Where(c => c.IsSelected).ToList();
        if (sel.Count == 0 || DownloadHandler is null) return;
        long lastTypeId = 0;
        int failed = 0;
        int gone = 0; // deleted on the server mid-session: outcome, not a fault
        foreach (var card in sel)
        {
            try
            {
                var id = await DownloadHandler(card).ConfigureAwait(true);
                if (id != 0) lastTypeId = id;
            }
            catch (Exception ex) when (IsFamilyGone(ex))
            {
                gone++;
                Log.Warning("Bulk download: family deleted meanwhile: {Family}", card.Name);
            }
            catch (Exception ex) { failed++; Log.Error(ex, "Bulk download failed: {Family}", card.Name); }
        }
        await PostDownloadPlacement.TryPlaceAsync(lastTypeId, PlaceHandler).ConfigureAwait(true);
        // Families deleted on the server trigger a reload so their stale cards vanish; the dialog
        // counts them together with failures.
        if (gone > 0) await LoadAsync().ConfigureAwait(true);
        if (gone > 0 || failed > 0)
            ErrorDialog.ShowMessage(LocalizationService.GetString("Org_DownloadFailedTitle"),
                string.Format(LocalizationService.GetString("Org_BulkDownloadFailed"), sel.Count - gone - failed, sel.Count, gone + failed));
    }

    [RelayCommand]
    private async Task DeleteSelected()
    {
        var sel = Cards.Where(c => c.IsSelected).ToList();
        if (sel.Count == 0 || OrgLibrary is null) return;
        if (!ConfirmDialog.Confirm(LocalizationService.GetString("Org_DeleteSelectedTitle"), string.Format(LocalizationService.GetString("Org_DeleteSelectedMsg"), sel.Count))) return;
        foreach (var card in sel)
        {
            // Local removal only follows a successful server delete, so a failed card stays
            // visible and selected.
            try { await OrgLibrary.DeleteFamilyAsync(card.Model!.Id).ConfigureAwait(true); RemoveFamilyLocally(card); }
            catch (Exception ex) { Log.Error(ex, "Bulk delete failed: {Family}", card.Name); }
        }
        Trash.LoadAsync();
        RefreshSelection();
    }

    [RelayCommand]
    private async Task MoveSelected()
    {
        var sel = Cards.Where(c => c.IsSelected).ToList();
        if (sel.Count == 0 || OrgLibrary is null) return;
        var target = FolderPickDialog.Pick(LocalizationService.GetString("Org_MoveDialogTitle"), BuildFolderOptions());
        if (target is null) return; // cancelled
        foreach (var card in sel)
        {
            try { await OrgLibrary.MoveFamilyAsync(card.Model!.Id, target.Id).ConfigureAwait(true); }
            catch (Exception ex) { Log.Error(ex, "Bulk move failed: {Family}", card.Name); }
        }
        // The reload runs even when every move failed, so the tree and counts always reflect the
        // server.
        await ReloadAsync().ConfigureAwait(true);
    }

    private List<FolderOption> BuildFolderOptions()
    {
        var list = new List<FolderOption> { new(string.Empty, LocalizationService.GetString("Org_RootFolder"), 0) };
        void Walk(OrgFolderNodeViewModel node, int depth)
        {
            foreach (var child in node.Children.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
            {
                list.Add(new FolderOption(child.Id, child.Name, depth));
                Walk(child, depth + 1);
            }
        }
        // Walk starts at the tree root but at depth 0, so top-level folders sit at the same indent
        // as the explicit root option.
        if (RootNodes.Count > 0) Walk(RootNodes[0], 0);
        return list;
    }

    // ---- Commands: folder tree ----

    [RelayCommand]
    private void OpenFolder(OrgFolderNodeViewModel? node)
    {
        if (node is null) return;
        string? up = node.ParentId;
        while (!string.IsNullOrEmpty(up) && _byId.TryGetValue(up!, out var a)) { a.IsExpanded = true; up = a.ParentId; }
        // Setting SelectedNode triggers OnSelectedNodeChanged, which renders the folder; the
        // IsSelected flags must already be correct by then.
        foreach (var n in _byId.Values) n.IsSelected = n == node;
        SelectedNode = node;
    }

    // ---- Commands: card actions ----

    [RelayCommand]
    private async Task Download(CloudFamilyCardViewModel? card)
    {
        if (card is null || DownloadHandler is null) return;
        // Download the family, then place it in the active document.
        try { await PostDownloadPlacement.TryPlaceAsync(await DownloadHandler(card).ConfigureAwait(true), PlaceHandler).ConfigureAwait(true); }
        catch (Exception ex) when (IsFamilyGone(ex))
        {
            // Stale card: the family was deleted on the server after this view loaded. A read
            // refusal, not a code fault — refresh so the card disappears.
            await LoadAsync().ConfigureAwait(true);
            ErrorDialog.ShowMessage(LocalizationService.GetString("Org_FamilyGoneTitle"),
                LocalizationService.GetString("Org_FamilyGoneBody"));
        }
        catch (Exception ex)
        {
            // Genuine failures: full error to the log, short body in the dialog.
            Log.Error(ex, "Org download failed: {Family}", card.Name);
            ErrorDialog.ShowMessage(LocalizationService.GetString("Org_DownloadFailedTitle"), ex.Message);
        }
    }

    /// <summary>Local download runs in the host's callback, which also decides about any dialog.</summary>
    [RelayCommand]
    private async Task DownloadLocal(CloudFamilyCardViewModel? card)
    {
        if (card?.Model is null || DownloadLocalHandler is null) return;
        try { await DownloadLocalHandler(card).ConfigureAwait(true); }
        catch (Exception ex)
        {
            Log.Error(ex, "Org DownloadLocal failed: {Family}", card.Name);
        }
    }

    /// <summary>Renames the family in place.</summary>
    [RelayCommand]
    private async Task RenameFamily(CloudFamilyCardViewModel? card)
    {
        if (card?.Model is null || OrgLibrary is null) return;
        var newName = TextPromptDialog.Prompt(LocalizationService.GetString("Org_RenameFamilyTitle"), card.Name)?.Trim();
        if (string.IsNullOrWhiteSpace(newName) || newName == card.Name) return;
        try
        {
            await OrgLibrary.RenameFamilyAsync(card.Model.Id, newName).ConfigureAwait(true);
            card.Model.Name = newName;
            card.RefreshName();
        }
        catch (Exception ex) { Log.Error(ex, "Org rename family failed: {Family}", card.Name); }
    }

    [RelayCommand]
    private async Task Recommend(CloudFamilyCardViewModel? card)
    {
        if (!IsManager || card?.Model is null || OrgLibrary is null) return;
        try
        {
            await OrgLibrary.SetRecommendedAsync(card.Model.Id, true).ConfigureAwait(true);
            card.Model.IsRecommended = true;
            card.RefreshGovernance();
        }
        catch (Exception ex) { Log.Error(ex, "Recommend failed: {Family}", card.Name); }
    }

    [RelayCommand]
    private async Task Unrecommend(CloudFamilyCardViewModel? card)
    {
        if (!IsManager || card?.Model is null || OrgLibrary is null) return;
        try
        {
            await OrgLibrary.SetRecommendedAsync(card.Model.Id, false).ConfigureAwait(true);
            card.Model.IsRecommended = false;
            card.RefreshGovernance();
        }
        catch (Exception ex) { Log.Error(ex, "Unrecommend failed: {Family}", card.Name); }
    }

    [RelayCommand]
    private async Task Deprecate(CloudFamilyCardViewModel? card)
    {
        if (!IsManager || card?.Model is null || OrgLibrary is null) return;
        var note = TextPromptDialog.Prompt(LocalizationService.GetString("Org_DeprecateTitle"), string.Empty);
        if (note is null) return; // cancelled
        try
        {
            await OrgLibrary.SetDeprecatedAsync(card.Model.Id, true, note.Trim()).ConfigureAwait(true);
            card.Model.Status = CloudFamilyStatus.Deprecated;
            card.Model.DeprecatedNote = note.Trim();
            card.Model.IsRecommended = false; // a deprecated family is no longer recommended
            card.RefreshGovernance();
        }
        catch (Exception ex) { Log.Error(ex, "Deprecate failed: {Family}", card.Name); }
    }

    [RelayCommand]
    private async Task Reactivate(CloudFamilyCardViewModel? card)
    {
        if (!IsManager || card?.Model is null || OrgLibrary is null) return;
        try
        {
            await OrgLibrary.SetDeprecatedAsync(card.Model.Id, false, null).ConfigureAwait(true);
            card.Model.Status = CloudFamilyStatus.Approved;
            card.Model.DeprecatedNote = string.Empty;
            card.RefreshGovernance();
        }
        catch (Exception ex) { Log.Error(ex, "Reactivate failed: {Family}", card.Name); }
    }

    [RelayCommand]
    private async Task MoveFamily(CloudFamilyCardViewModel? card)
    {
        if (card?.Model is null || OrgLibrary is null) return;
        var target = FolderPickDialog.Pick(LocalizationService.GetString("Org_MoveDialogTitle"), BuildFolderOptions());
        if (target is null) return; // cancelled
        try { await OrgLibrary.MoveFamilyAsync(card.Model.Id, target.Id).ConfigureAwait(true); }
        catch (Exception ex) { Log.Error(ex, "Org move failed: {Family}", card.Name); }
        await ReloadAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task DeleteFamily(CloudFamilyCardViewModel? card)
    {
        if (card?.Model is null || OrgLibrary is null) return;
        if (!ConfirmDialog.Confirm(LocalizationService.GetString("Org_DeleteFamilyTitle"), string.Format(LocalizationService.GetString("Org_DeleteFamilyMsg"), card.Name))) return;
        try
        {
            await OrgLibrary.DeleteFamilyAsync(card.Model.Id).ConfigureAwait(true);
            RemoveFamilyLocally(card);
            Trash.LoadAsync();
        }
        catch (Exception ex) { Log.Error(ex, "Delete family failed: {Family}", card.Name); }
    }

    /// <summary>The server deleted the family. The local graph is patched directly (counts, cache,
    /// render list, selection, stats) so the user sees it vanish instantly instead of waiting for
    /// a reload.</summary>
    private void RemoveFamilyLocally(CloudFamilyCardViewModel? card)
    {
        var fam = card?.Model;
        if (fam is null) return;

        _allFamilies = _allFamilies.Where(f => f.Id != fam.Id).ToList();
        if (Cards.Remove(card!))
            _shownFamilyCount = Math.Max(0, _shownFamilyCount - 1);

        // Drop it from the render list too (not just the materialized Cards): a family below the
        // visible window would otherwise linger in _renderList, and a later append could re-add it.
        var ri = _renderList.IndexOf(card!);
        if (ri >= 0)
        {
            _renderList.RemoveAt(ri);
            // Adjust the prefix counters so the later append and thumbnail slices stay aligned
            // with the shifted list.
            if (ri < _appendedCount) _appendedCount--;
            if (ri < _thumbScheduledUpTo) _thumbScheduledUpTo--;
            // Backfill from the render list so the visible window keeps its size after the
            // removal.
            if (_appendedCount < Math.Min(_visibleTarget, _renderList.Count))
                AppendNextBatch(_appendedCount, _renderGeneration, inline: true);
            OnPropertyChanged(nameof(HasMoreCards));
            OnPropertyChanged(nameof(MoreCardsText));
        }

        if (!string.IsNullOrEmpty(fam.Id)) _cardCache.Remove(fam.Id!);
        if (ReferenceEquals(SelectedFamily, card)) SelectedFamily = null;
        // Folder and root counts are never decremented below zero, in case a count is already out
        // of step with the server.
        if (_byId.TryGetValue(fam.FolderId ?? string.Empty, out var folder) && folder.Count > 0)
            folder.Count--;
        if (_byId.TryGetValue(string.Empty, out var root) && root.Count > 0)
            root.Count--;
        if (_stats is not null)
        {
            // The deleted family's size is returned to storage at once, which can reenable import
            // before the next reload.
            _stats.StorageUsedBytes = Math.Max(0L, _stats.StorageUsedBytes - fam.SizeBytes);
            if (_stats.OrgFamilyCount > 0) _stats.OrgFamilyCount--;
            NotifyStatsChanged();
        }

        OnPropertyChanged(nameof(FamilyCountText));
        OnPropertyChanged(nameof(HasFamilies));
        OnPropertyChanged(nameof(IsFolderEmpty));
        RefreshSelection();
        LibraryLoaded?.Invoke(); // atelier re-syncs this family's recommended/deprecated bools
    }

    /// <summary>The server refused because the folder or family no longer exists (folder_deleted /
    /// family_deleted) — another user deleted it since this view loaded. An expected refusal,
    /// not a code fault.</summary>
    private static bool IsFolderGone(Exception ex) =>
        ex is not null && ex.Message is not null
        && (ex.Message.IndexOf("folder_deleted", StringComparison.OrdinalIgnoreCase) >= 0
            || ex.Message.IndexOf("family_deleted", StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>Same gone marker as IsFolderGone but family-only (no folder_deleted), so the
    /// bulk-download tally can tell a deleted family apart from a download fault.</summary>
    private static bool IsFamilyGone(Exception ex) =>
        ex is not null && ex.Message is not null
        && ex.Message.IndexOf("family_deleted", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>The server refused by role (membership changed mid-session). An expected refusal,
    /// not a fault: warning log + dialog.</summary>
    private static bool IsForbidden(Exception ex) =>
        ex is not null && ex.Message is not null
        && ex.Message.IndexOf("forbidden", StringComparison.OrdinalIgnoreCase) >= 0;

    private static string RoleRefusalMessage => LocalizationService.GetString("Org_ViewerReadOnly");

    [RelayCommand]
    private async Task CreateFolder(OrgFolderNodeViewModel? parent)
    {
        if (OrgLibrary is null) return;
        var name = TextPromptDialog.Prompt(LocalizationService.GetString("Org_NewFolder"), string.Empty);
        if (string.IsNullOrWhiteSpace(name)) return;
        var parentId = parent is null || parent.IsRoot ? string.Empty : parent.Id;
        try
        {
            await OrgLibrary.CreateFolderAsync(name.Trim(), parentId).ConfigureAwait(true);
            if (parent is not null) parent.IsExpanded = true;
            await LoadAsync().ConfigureAwait(true);
        }
        catch (Exception ex) when (IsFolderGone(ex))
        {
            // Target folder deleted on the server since this tab loaded — refresh so the tree
            // reflects reality.
            await LoadAsync().ConfigureAwait(true);
            ErrorDialog.ShowMessage(LocalizationService.GetString("Org_FolderGoneTitle"),
                LocalizationService.GetString("Org_FolderGoneBody"));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Create folder failed");
        }
    }

    [RelayCommand]
    private async Task RenameFolder(OrgFolderNodeViewModel? node)
    {
        if (OrgLibrary is null || node is null || node.IsRoot) return;
        var name = TextPromptDialog.Prompt(LocalizationService.GetString("Org_RenameFolderTitle"), node.Name)?.Trim();
        if (string.IsNullOrWhiteSpace(name) || name == node.Name) return;
        try
        {
            await OrgLibrary.RenameFolderAsync(node.Id, name).ConfigureAwait(true);
            node.Name = name;
            Breadcrumb = BuildBreadcrumb(SelectedNode);
            // No full reload: patch the name locally (card FolderText is a plain string snapshot) so a
            // rename doesn't refetch the library and wipe every open card's client-only state.
            foreach (var card in _cardCache.Values)
                if (card.Model?.FolderId == node.Id) card.FolderText = name;
        }
        catch (Exception ex) { Log.Error(ex, "Rename folder failed"); }
    }

    /// <summary>Public entry point for the atelier's folder picker: re-parents one family and
    /// reloads the tree. A deleted target folder refreshes and tells the user.</summary>
    public async Task MoveFamilyToFolderAsync(string familyId, string folderId)
    {
        if (OrgLibrary is null) return;
        try
        {
            await OrgLibrary.MoveFamilyAsync(familyId, folderId).ConfigureAwait(true);
            await LoadAsync().ConfigureAwait(true);
        }
        catch (Exception ex) when (IsFolderGone(ex))
        {
            await LoadAsync().ConfigureAwait(true);
            ErrorDialog.ShowMessage(LocalizationService.GetString("Org_FolderGoneTitle"),
                LocalizationService.GetString("Org_FolderGoneBody"));
        }
        catch (Exception ex) when (IsForbidden(ex))
        {
            // Drag-move can race a membership change — inform, don't log as a code fault.
            Log.Warning(ex, "Move family refused by role");
            ErrorDialog.ShowMessage(LocalizationService.GetString("Org_MoveErrorTitle"), RoleRefusalMessage);
        }
        catch (Exception ex) { Log.Error(ex, "Move family failed"); }
    }

    /// <summary>Public entry point for the tree drag-and-drop: re-parents a folder, with a
    /// client-side cycle guard (the server rejects cycles too).</summary>
    public async Task MoveFolderToFolderAsync(string folderId, string newParentId)
    {
        // Moving a folder into itself is refused without a request.
        if (OrgLibrary is null || folderId == newParentId) return;
        // Client-side cycle guard: walk newParentId's ancestors; if any hits folderId, the move would
        // create a cycle.
        if (!string.IsNullOrEmpty(newParentId))
        {
            var up = newParentId;
            // The walk stops at the first id missing from _byId, so a stale tree may let a cycle
            // through; the server's rejection is then caught below.
            while (!string.IsNullOrEmpty(up) && _byId.TryGetValue(up!, out var ancestor))
            {
                if (ancestor.Id == folderId)
                {
                    Log.Warning("MoveFolderToFolderAsync: cycle rejected (target {Target} is inside source {Source})", newParentId, folderId);
                    ErrorDialog.ShowMessage(LocalizationService.GetString("Org_MoveInvalidTitle"),
                        LocalizationService.GetString("Org_MoveInvalidMsg"));
                    return;
                }
                up = ancestor.ParentId;
            }
        }
        try
        {
            await OrgLibrary.MoveFolderAsync(folderId, newParentId).ConfigureAwait(true);
            await LoadAsync().ConfigureAwait(true);
        }
        catch (Exception ex) when (IsFolderGone(ex))
        {
            // Target parent folder deleted on the server since this tab loaded.
            await LoadAsync().ConfigureAwait(true);
            ErrorDialog.ShowMessage(LocalizationService.GetString("Org_FolderGoneTitle"),
                LocalizationService.GetString("Org_FolderGoneBody"));
        }
        catch (Exception ex) when (IsForbidden(ex))
        {
            // The role changed mid-gesture.
            Log.Warning(ex, "Move folder refused by role");
            ErrorDialog.ShowMessage(LocalizationService.GetString("Org_MoveErrorTitle"),
                RoleRefusalMessage);
        }
        catch (Exception ex)
        {
            // Cycle / name collision refused by the server: expected user error — dialog, no stacktrace.
            Log.Warning(ex, "Move folder failed (cycle or name collision?)");
            ErrorDialog.ShowMessage(LocalizationService.GetString("Org_MoveErrorTitle"),
                LocalizationService.GetString("Org_MoveErrorMsg"));
        }
    }

    /// <summary>Toggles the trash view; closing it reselects the tree root.</summary>
    [RelayCommand]
    private void ToggleTrash()
    {
        IsTrashOpen = !IsTrashOpen;
        if (IsTrashOpen)
        {
            if (SelectedNode is not null) SelectedNode.IsSelected = false;
            SelectedNode = null;
            Trash.LoadAsync();
            return;
        }

        // After closing the trash, the root is reselected, which triggers the render through
        // OnSelectedNodeChanged.
        var root = RootNodes.FirstOrDefault();
        if (root is not null)
        {
            root.IsSelected = true;
            SelectedNode = root;
        }
    }

    [RelayCommand]
    private async Task DeleteFolder(OrgFolderNodeViewModel? node)
    {
        if (OrgLibrary is null || node is null || node.IsRoot) return;

        int folders = 0, families = 0;
        // If counting fails, both counts stay 0 and the confirmation still shows, with those
        // zeros.
        try { (folders, families) = await OrgLibrary.CountSubtreeAsync(node.Id).ConfigureAwait(true); }
        catch { /* fall back to unknown counts; confirm still proceeds */ }

        if (SmartBrowse.Infrastructure.OrganisationPreferences.ConfirmBeforeDeleteFolder)
        {
            var msg = string.Format(LocalizationService.GetString("Org_DeleteFolderMsg"), node.Name, folders, families);
            if (!ConfirmDialog.Confirm(LocalizationService.GetString("Org_DeleteFolderTitle"), msg)) return;
        }

        try
        {
            await OrgLibrary.DeleteFolderAsync(node.Id).ConfigureAwait(true);
            await ReloadAsync().ConfigureAwait(true);
            // The trash list is refreshed only while open; LoadAsync already reloads it in the
            // background anyway.
            if (IsTrashOpen) await Trash.LoadAsync().ConfigureAwait(true);   // the folder just moved into the trash
        }
        catch (Exception ex) { Log.Error(ex, "Delete folder failed"); }
    }

    // ---- Import ----

    /// <summary>The folder new uploads go into: the selected tree folder, or "" (root) when the
    /// selection is the tree root or nothing.</summary>
    private string FolderIdOfSelection() =>
        SelectedNode is not null && !SelectedNode.IsRoot ? SelectedNode.Id : string.Empty;

    // ---- Cancellable folder import ------------------------------------------------------------
    // Folder import mirrors the disk tree into library folders, stops before the storage quota is
    // exceeded, asks per name conflict (or applies a remembered answer) and can be cancelled.
    private const int ImportConfirmThreshold = 20;
    private CancellationTokenSource? _importCts;
    /// <summary>Bulk conflict answer ("apply to all"). null = ask each time.</summary>
    private ImportConflictAction? _bulkConflict;

    [RelayCommand]
    private async Task ImportFolder()
    {
        var root = PickFolder(LocalizationService.GetString("Org_ImportFolderPickerTitle"));
        if (string.IsNullOrEmpty(root)) return;
        if (BlockIfStorageFull()) return;

        // Trailing separators are trimmed so GetDirectoryName returns the parent of the picked
        // folder, not the folder itself.
        root = root.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
        var diskBase = System.IO.Path.GetDirectoryName(root);
        // A drive root has no parent directory; falling back to the root itself keeps the
        // Substring below in range.
        if (string.IsNullOrEmpty(diskBase)) diskBase = root;

        // Only .rfa files are collected, recursively; an empty tree returns before any import
        // state is set, so IsImporting and ImportStatus stay untouched.
        var files = System.IO.Directory.GetFiles(root, "*.rfa", SmartBrowse.Services.Asset.AssetLibrarySource.RfaTree);
        if (files.Length == 0) return;
        if (files.Length > ImportConfirmThreshold &&
            !ConfirmDialog.Confirm(
                LocalizationService.GetString("Org_ImportFolderTitle"),
                string.Format(LocalizationService.GetString("Org_ImportFolderMsg"), files.Length, System.IO.Path.GetFileName(root))))
            return;

        _importCts?.Dispose();
        _importCts = new System.Threading.CancellationTokenSource();
        var ct = _importCts.Token;
        IsImporting = true;
        ImportStatus = $"0/{files.Length}";
        int done = 0;
        _bulkConflict = null;

        bool quotaHit = false;          // client-side projection: stop before a file won't fit
        bool serverQuotaHit = false;     // server said quota_exceeded
        bool aborted = false;           // user ended the import via the conflict dialog
        bool failed = false;            // outer setup/loop failure
        int failedCount = 0;                    // other per-file failures (skip & continue)
        var failedFiles = new List<string>();

        try
        {
            // The "" key maps the disk base to the selected tree folder, so EnsureFolderChainAsync
            // ends its upward recursion at the import target rather than at the library root.
            var folderCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [string.Empty] = FolderIdOfSelection() };
            SeedCacheFromTree(folderCache);
            long projectedUsed = _stats?.StorageUsedBytes ?? 0L;
            // When there is no quota the limit is long.MaxValue, so the projection never stops an
            // unmetered import.
            long quotaBytes = HasQuota ? _stats!.StorageQuotaBytes : long.MaxValue;

            foreach (var file in files)
            {
                if (ct.IsCancellationRequested)
                {
                    Log.Information("ImportFolder: cancelled by user at {Done}/{Total}", done, files.Length);
                    ImportStatus = string.Format(LocalizationService.GetString("Org_ImportCancelled"), done, files.Length);
                    break;
                }
                var fileSize = 0L;
                try { fileSize = new System.IO.FileInfo(file).Length; } catch { /* unreadable size → no projection */ }
                // The projection counts only files that uploaded successfully, and an unreadable
                // size counts as 0. With quota 100 MB, 95 used and a 6 MB file, 101 > 100, so the
                // import stops before sending that file.
                if (projectedUsed + fileSize > quotaBytes)
                {
                    quotaHit = true;
                    Log.Warning("ImportFolder: storage quota reached at {Done}/{Total}", done, files.Length);
                    ImportStatus = string.Format(LocalizationService.GetString("Org_ImportNoSpace"), done, files.Length);
                    break;
                }

                try
                {
                    // Paths are made relative to the picked folder's parent, not the folder
                    // itself, so the picked folder's own name becomes the first library folder
                    // under the selection. For example, picking C:\Lib\Doors with diskBase C:\Lib
                    // turns C:\Lib\Doors\Int\A.rfa into Doors\Int\A.rfa and relDir Doors\Int.
                    var rel = file.Substring(diskBase.Length).TrimStart(
                        System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
                    var relDir = System.IO.Path.GetDirectoryName(rel) ?? string.Empty;
                    var folderId = await EnsureFolderChainAsync(relDir, folderCache, root).ConfigureAwait(true);
                    // A false return means the user chose Abort in the conflict dialog; this is
                    // treated as a cancellation, not a failure.
                    if (!await ImportOneWithConflictAsync(file, folderId).ConfigureAwait(true))
                    {
                        aborted = true;
                        Log.Information("ImportFolder: aborted by user at {Done}/{Total}", done, files.Length);
                        ImportStatus = string.Format(LocalizationService.GetString("Org_ImportCancelled"), done, files.Length);
                        break;
                    }
                    // A skipped conflict also returns true, so its size is added to the projection
                    // even though nothing was uploaded; this makes the projection more
                    // conservative.
                    projectedUsed += fileSize;
                }
                catch (SmartBrowse.Services.DalrebexBrowse.PublishQuotaExceededException ex)
                {
                    // Server authority wins over the client projection.
                    serverQuotaHit = true;
                    Log.Warning(ex, "ImportFolder: server quota_exceeded at {Done}/{Total} — aborting remaining files", done, files.Length);
                    ImportStatus = string.Format(LocalizationService.GetString("Org_ImportNoSpace"), done, files.Length);
                    break;
                }
                catch (Exception ex)
                {
                    // File-specific faults are collected and reported once at the end.
                    failedCount++;
                    failedFiles.Add(System.IO.Path.GetFileName(file));
                    Log.Warning(ex, "ImportFolder: skipping {File}", file);
                    continue;
                }

                // A cancel requested during the upload leaves the file uploaded but uncounted in
                // done; the next iteration then reports the cancellation.
                if (!ct.IsCancellationRequested)
                {
                    done++;
                    ImportStatus = $"{done}/{files.Length}";
                }
            }
            if (quotaHit || serverQuotaHit) ShowUpgradeForQuota();
        }
        catch (Exception ex)
        {
            failed = true;
            Log.Error(ex, "ImportFolder: outer failure");
        }
        finally
        {
            // The cancellation state is read before the source is disposed and nulled. After that,
            // _importCts is null and the state could no longer be read.
            var cancelled = _importCts?.IsCancellationRequested ?? false;
            IsImporting = false;
            _importCts?.Dispose();
            _importCts = null;
            // The reload runs on every exit path so families already uploaded appear even after a
            // cancel, an abort or a quota stop.
            await ReloadAsync().ConfigureAwait(true);
            if (done > 0 || failedCount > 0)
            {
                // The summary dialog appears only for a run that reached the end of the file list;
                // every early stop already wrote its own ImportStatus line.
                if (!quotaHit && !serverQuotaHit && !aborted && !cancelled && !failed)
                {
                    if (failedCount == 0)
                        ErrorDialog.ShowMessage(LocalizationService.GetString("Org_ImportDoneTitle"), string.Format(LocalizationService.GetString("Org_ImportDoneBody"), done));
                    else
                    {
                        var summary = string.Format(LocalizationService.GetString("Org_ImportPartial"), done, failedCount);
                        ImportStatus = summary;
                        // The dialog lists at most 20 failed file names; the rest are given only
                        // as a count.
                        var details = summary + "\n\n" + string.Join("\n", failedFiles.Take(20).Select(f => "• " + f));
                        if (failedFiles.Count > 20) details += "\n" + string.Format(LocalizationService.GetString("Org_ImportPartialMore"), failedFiles.Count - 20);
                        ErrorDialog.ShowMessage(LocalizationService.GetString("Org_ImportPartialTitle"), details);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Conflict helpers for a single file: resolve → Skip / Replace / Keep both.
    /// "Replace" deletes every same-name family in the folder first; "Keep both" publishes under a
    /// unique name. The ApplyToAll flag remembers the answer for the rest of the batch.
    /// Returns false when the user aborted the import.
    /// </summary>
    private async Task<bool> ImportOneWithConflictAsync(string file, string folderId)
    {
        var name = System.IO.Path.GetFileNameWithoutExtension(file);

        // _allFamilies is not refreshed during the import, so two files with the same name in one
        // disk folder are not detected as a conflict with each other.
        if (!NameExistsIn(folderId, name))
        {
            await PublishOneAsync(file, folderId).ConfigureAwait(true);
            return true;
        }

        // A remembered "apply to all" answer skips the dialog. It is reset to null at the start of
        // each ImportFolder run.
        var decision = _bulkConflict ?? PromptConflict(name, folderId);
        switch (decision)
        {
            case ImportConflictAction.Abort:
                return false;
            case ImportConflictAction.Skip:
                return true;
            case ImportConflictAction.Replace:
                // Delete failures are only logged, so a Replace can leave the old family beside
                // the new upload. The deletes also do not update _allFamilies, so later conflict
                // checks in this batch still see the deleted names.
                await DeleteSameNameAsync(name, folderId).ConfigureAwait(true);
                await PublishOneAsync(file, folderId).ConfigureAwait(true);
                return true;
            default: // Keep both
                await PublishOneAsync(file, folderId, UniqueName(name, folderId)).ConfigureAwait(true);
                return true;
        }
    }

    /// <summary>True when the folder already holds a family with this name (case-insensitive).</summary>
    private bool NameExistsIn(string folderId, string name) =>
        _allFamilies.Any(f => string.Equals(f.FolderId ?? string.Empty, folderId ?? string.Empty, StringComparison.Ordinal) &&
                              string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

    private ImportConflictAction PromptConflict(string baseName, string folderId)
    {
        var folderName = _byId.TryGetValue(folderId ?? string.Empty, out var node) ? node.Name : RootLabel;
        var result = ImportConflictDialog.Resolve(baseName, folderName);
        // Abort is never remembered, because it ends the batch anyway.
        if (result.ApplyToAll && result.Action != ImportConflictAction.Abort)
            _bulkConflict = result.Action; // Skip / Replace / Keep both
        return result.Action;
    }

    /// <summary>Delete every same-name family in the folder before uploading the replacement.</summary>
    private async Task DeleteSameNameAsync(string baseName, string folderId)
    {
        if (OrgLibrary is null) return;
        var matches = _allFamilies
            .Where(f => string.Equals(f.FolderId ?? string.Empty, folderId ?? string.Empty, StringComparison.Ordinal) &&
                        string.Equals(f.Name, baseName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        foreach (var f in matches)
        {
            try { await OrgLibrary.DeleteFamilyAsync(f.Id).ConfigureAwait(true); }
            catch (Exception ex) { Log.Warning(ex, "Replace: delete existing failed {Id}", f.Id); }
        }
    }

    /// <summary>Smallest free “name (n)” not present in the folder (for Keep both).</summary>
    private string UniqueName(string baseName, string folderId)
    {
        if (!NameExistsIn(folderId, baseName)) return baseName;
        // Names are tried from "(2)" to "(999)"; past that a GUID suffix guarantees a unique name
        // without a further check.
        for (int n = 2; n < 1000; n++)
        {
            var candidate = $"{baseName} ({n})";
            if (!NameExistsIn(folderId, candidate)) return candidate;
        }
        return $"{baseName} ({Guid.NewGuid():N})";
    }

    /// <summary>
    /// Cooperative stop. The running file finishes (publish is not interruptible mid-upload), the
    /// remaining files are skipped, and the finally-block still reloads the tree so already-imported
    /// files show up immediately.
    /// </summary>
    [RelayCommand]
    private void CancelImport()
    {
        _importCts?.Cancel();
    }

    /// <summary>
    /// Pre-seeds the relDir → folderId cache from the folder tree we already have in memory, so
    /// importing into a folder that already has children doesn't re-create them.
    /// </summary>
    private void SeedCacheFromTree(Dictionary<string, string> cache)
    {
        cache.TryGetValue(string.Empty, out var selId);
        foreach (var kvp in _byId)
        {
            var id = kvp.Key;
            var node = kvp.Value;
            // The "" key was already set from the selection, and overwriting it would redirect
            // top-level files to the library root.
            if (string.IsNullOrEmpty(id)) continue; // root is mapped through the selection instead
            var parts = new List<string>();
            OrgFolderNodeViewModel? cur = node;
            bool underTarget = string.IsNullOrEmpty(selId);
            while (cur is not null && !cur.IsRoot)
            {
                if (!string.IsNullOrEmpty(selId) && cur.Id == selId) { underTarget = true; break; }
                parts.Add(cur.Name);
                _byId.TryGetValue(cur.ParentId ?? string.Empty, out cur);
            }
            if (!underTarget || parts.Count == 0) continue;
            parts.Reverse();
            var rel = string.Join(System.IO.Path.DirectorySeparatorChar.ToString(), parts);
            // Seeded keys are paths from the import target, matching import keys that start from
            // the picked folder's name; a folder already cached keeps its first id.
            if (!cache.ContainsKey(rel)) cache[rel] = id;
        }
    }

    /// <summary>
    /// Ensures that the server has every folder in <paramref name="relDir"/> (relative to the imported
    /// root), creating missing ones along the way. Returns the folder id that holds the files.
    /// </summary>
    private async Task<string> EnsureFolderChainAsync(string relDir, Dictionary<string, string> cache, string diskRoot)
    {
        // An empty relDir is the recursion floor and always has its "" entry, set before the loop
        // starts.
        if (string.IsNullOrEmpty(relDir)) return cache[string.Empty];
        if (cache.TryGetValue(relDir, out var found)) return found;

        // Recurse upward so parents are created before children.
        var parentRel = System.IO.Path.GetDirectoryName(relDir) ?? string.Empty;
        var parentId = await EnsureFolderChainAsync(parentRel, cache, diskRoot).ConfigureAwait(true);
        var name = System.IO.Path.GetFileName(relDir);

        try
        {
            var folder = await OrgLibrary!.CreateFolderAsync(name, parentId).ConfigureAwait(true);
            cache[relDir] = folder.Id;
            return folder.Id;
        }
        catch (Exception ex) when (ex.Message.Contains("name_taken"))
        {
            // A recursive call can have filled this entry since the lookup above, so it is checked
            // again before paying for a full library fetch.
            if (cache.TryGetValue(relDir, out var existing)) return existing;
            // The folder already exists on the server: reload the library and adopt it.
            Log.Warning("EnsureFolderChainAsync: name_taken for {Name} — falling back to reload", name);
            var snap = await _source.GetLibraryAsync().ConfigureAwait(true);
            foreach (var folder in snap.Folders)
            {
                // Only a folder with the same name (case-insensitive) under the same parent is
                // adopted; with no match the name_taken error is rethrown and this file counts as
                // a per-file failure.
                if (string.Equals(folder.Name, name, StringComparison.OrdinalIgnoreCase) && folder.ParentId == parentId)
                {
                    cache[relDir] = folder.Id;
                    return folder.Id;
                }
            }
            throw;
        }
    }

    private async Task PublishOneAsync(string rfaPath, string folderId, string? nameOverride = null)
    {
        // Thumbnail via the native shell; without one the family is published imageless.
        string? thumbPath = null;
        try
        {
            if (Thumbs is not null)
            {
                // The thumbnail is requested at 256 px. Any failure here only drops the image; it
                // never blocks the publish.
                var img = await Thumbs.GetThumbnailAsync(rfaPath, 256).ConfigureAwait(true);
                if (img is not null) thumbPath = SaveThumbToTemp(img, System.IO.Path.GetFileNameWithoutExtension(rfaPath));
            }
        }
        catch (Exception ex) { Log.Warning(ex, "PublishOneAsync: no embedded preview for {File}", rfaPath); }

        try
        {
            var req = new PublishRequest
            {
                FamilyDocPath = rfaPath,
                ImagePath = thumbPath ?? string.Empty,
                Name = nameOverride ?? System.IO.Path.GetFileNameWithoutExtension(rfaPath),
                Scope = PublishScope.Private, // org import target
                CopyrightDeclared = true,
                FolderId = folderId ?? string.Empty,
            };
            if (PublishHandler is not null) await PublishHandler(req).ConfigureAwait(true);
        }
        catch (SmartBrowse.Services.DalrebexBrowse.PublishQuotaExceededException)
        {
            // The quota exception is rethrown unlogged so ImportFolder can stop the batch; every
            // other failure is logged here and also rethrown.
            throw; // expected: surface the purchase-space upsell, not an error alert
        }
        catch (Exception ex)
        {
            Log.Error(ex, "PublishOneAsync: failed for {File}", rfaPath);
            throw;
        }
        finally
        {
            // The temp PNG is deleted whether the publish succeeds or throws. A failed delete is
            // ignored.
            if (thumbPath is not null) try { File.Delete(thumbPath); } catch { /* best-effort */ }
        }
    }

    private static string? SaveThumbToTemp(ImageSource img, string baseName)
    {
        if (img is not System.Windows.Media.Imaging.BitmapSource bmp) return null;
        var dir = Path.Combine(Path.GetTempPath(), "Lordador", "OrgThumb");
        Directory.CreateDirectory(dir);
        // A random suffix keeps concurrent or repeated imports of the same family name from
        // overwriting each other's temp file.
        var path = Path.Combine(dir, baseName.Length > 0 ? $"{baseName}_{Path.GetRandomFileName()}.png" : Path.GetRandomFileName() + ".png");
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None)) enc.Save(fs);
        return path;
    }

    /// <summary>Native folder picker with the active browser window (or the process main window)
    /// as owner; the framework folder dialog is the fallback.</summary>
    private static string? PickFolder(string title)
    {
        IntPtr owner;
        try
        {
            var w = SmartBrowse.Infrastructure.BrowserWindowManager.GetActive();
            owner = w is not null ? new WindowInteropHelper(w).Handle : System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
        }
        catch { owner = IntPtr.Zero; }

        try { return SmartBrowse.Services.Dialog.NativeFolderPicker.PickTree(title, owner); }
        catch (Exception ex)
        {
            Log.Warning(ex, "PickTree unavailable; falling back to framework folder dialog");
            return FallbackPickFolder(title);
        }
    }

    private static string? FallbackPickFolder(string title)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = title };
        if (dlg.ShowDialog() != true) return null;
        return dlg.FolderName;
    }

    private async Task ReloadAsync() => await LoadAsync().ConfigureAwait(true);

    // ---- Storage quota (UI) ----

    /// <summary>Replaces stats and notifies every quota/import-dependent binding.</summary>
    private void ApplyStats(OrgLibraryStats? stats)
    {
        _stats = stats;
        NotifyStatsChanged();
    }

    /// <summary>Notifies every quota-, stats- and import-dependent UI value (no stats replacement) — call after mutating _stats in place on uploads/deletes.</summary>
    private void NotifyStatsChanged()
    {
        OnPropertyChanged(nameof(QuotaValueText));
        OnPropertyChanged(nameof(QuotaUsedText));
        OnPropertyChanged(nameof(QuotaTotalText));
        OnPropertyChanged(nameof(QuotaFraction));
        OnPropertyChanged(nameof(OrgFamilyCountValue));
        OnPropertyChanged(nameof(MyFamilyCountValue));
        OnPropertyChanged(nameof(HasQuota));
        OnPropertyChanged(nameof(IsStorageFull));
        OnPropertyChanged(nameof(CanImport));
        OnPropertyChanged(nameof(QuotaWarning));
        OnPropertyChanged(nameof(CanImportNow));
        OnPropertyChanged(nameof(ImportTooltip));
    }

    /// <summary>True (and shows the message) when new uploads should be refused because the quota is full.</summary>
    private bool BlockIfStorageFull()
    {
        if (!IsStorageFull) return false;
        ShowInsufficientSpace();
        return true;
    }

    /// <summary>No free space: show the upsell window instead of a "no space" dialog.</summary>
    private void ShowInsufficientSpace() => ShowUpgradeForQuota();

    /// <summary>Opens the upgrade window for the storage quota.</summary>
    private void ShowUpgradeForQuota()
    {
        var body = LocalizationService.GetString("Publish_QuotaPitch");
        // QuotaValueText is never empty ("—" when stats are unknown), so the suffix is always
        // appended.
        if (!string.IsNullOrEmpty(QuotaValueText)) body += " (" + QuotaValueText + ")";
        var w = new SmartBrowse.UI.Upgrade.UpgradeWindow(
            new SmartBrowse.UI.Upgrade.UpgradeOverlayViewModel(SmartBrowse.UI.Upgrade.UpgradeTopic.Quota, body, null));
        SmartBrowse.Infrastructure.BrowserWindowManager.Register(w);
        w.Show();
    }

    // ---- Observable property hooks ----

    partial void OnSelectedNodeChanged(OrgFolderNodeViewModel? value)
    {
        // Selecting any tree node leaves the trash view; a null selection (when the trash opens)
        // keeps it open.
        if (value is not null) IsTrashOpen = false;
        RenderSelectedFolder();
    }

    partial void OnIsLoadingChanged(bool value) => OnPropertyChanged(nameof(IsFolderEmpty));

    partial void OnMyRoleChanged(string value)
    {
        OnPropertyChanged(nameof(IsRoleKnown));
        OnPropertyChanged(nameof(CanOrganize));
        OnPropertyChanged(nameof(CanPurge));
        OnPropertyChanged(nameof(RoleTooltip));
        OnPropertyChanged(nameof(RestoreTooltip));
        OnPropertyChanged(nameof(CanImportNow));
        OnPropertyChanged(nameof(ImportTooltip));
        OnPropertyChanged(nameof(PurgeTooltip));
        _trash?.RefreshPermissions();
    }

    partial void OnIsGridViewChanged(bool value) => OnPropertyChanged(nameof(IsListView));

    /// <summary>Search is debounced (300 ms) before the folder re-renders.</summary>
    partial void OnSearchTextChanged(string value)
    {
        if (_searchDebounce is null)
        {
            _searchDebounce = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            // The timer fires once per pause: each keystroke restarts it, and the tick stops it
            // before rendering.
            _searchDebounce.Tick += (_, _) =>
            {
                _searchDebounce?.Stop();
                RenderSelectedFolder();
            };
        }
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }
}
