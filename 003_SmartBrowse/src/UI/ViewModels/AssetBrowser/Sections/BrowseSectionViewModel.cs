/*
 * Drives the asset browse section by loading library sources and asset records, building one
 * folder tree per visible source, and filling the center with card groups for either the selected
 * folder or a search across all assets. Data is loaded in the constructor and again whenever the
 * library raises SourcesChanged, posted to the dispatcher captured at construction. SetData then
 * rebuilds the tree, focuses a source and rebuilds the center. Each center build cancels the
 * previous pass through a shared CancellationTokenSource, queues cards and adds them in batches at
 * background priority, fetching thumbnails per batch through a four-slot semaphore. Commands on
 * the selected card extract, load, place or open the family through the optional load and dialog
 * services, and log failures instead of throwing.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using SmartBrowse.Infrastructure;
using SmartBrowse.Models;
using SmartBrowse.Services.Asset;
using SmartBrowse.Services.Dialog;
using SmartBrowse.Services.Load;
using SmartBrowse.UI.Data;
using SmartBrowse.UI.Data.Mock;
using SmartBrowse.UI.ViewModels.Common;
using Lordador.UI.Helpers;

namespace SmartBrowse.UI.ViewModels.AssetBrowser.Sections;

/// <summary>Browse (Assets) section — source tree + signature card grid.</summary>
public partial class BrowseSectionViewModel : LocalizedSectionViewModel
{
    /// <summary>
    /// Caps the cards created per center build. With 750 matches, 600 cards are created, the result
    /// count still reads 750, and a render notice is shown.
    /// </summary>
    private const int MaxRenderCards = 600; // render cap
    /// <summary>
    /// Pixel size requested from the thumbnail service for each card preview.
    /// </summary>
    private const int ThumbSize = 96;

    private readonly IAssetLibrarySource _library;
    private readonly IDialogService? _dialog;
    private readonly IShellThumbnailService? _thumbs;
    private readonly ISmartLoadService? _load;
    /// <summary>
    /// Dispatcher of the thread that constructed the view model. Later reloads and card batches are
    /// posted to it, so the bound collections are changed on that thread.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _uiDispatcher;

    /// <summary>
    /// Full snapshot from the last load. Tree counts, browsing and search all filter this list
    /// rather than querying the library again.
    /// </summary>
    private IReadOnlyList<AssetRecord> _allAssets = [];
    private IReadOnlyList<LibrarySource> _sources = [];

    /// <summary>
    /// Owned by BuildCenter, which cancels and replaces it on every build, so card batches and
    /// thumbnail results from an earlier folder or search stop being applied.
    /// </summary>
    private CancellationTokenSource? _thumbCts;
    /// <summary>
    /// Backing field of SelectedSource. ActivateSource writes it directly and raises the
    /// notification itself, so that path does not re-enter FocusSource.
    /// </summary>
    private FolderNode? _selectedSource;

    /// <summary>
    /// The parameterless path wires a mock library with no dialog, thumbnail or load service. Batch
    /// thumbnail loading is therefore skipped and the load commands only log.
    /// </summary>
    public BrowseSectionViewModel()
        : this(new MockAssetLibrarySource(), null, null, null)
    {
    }

    public BrowseSectionViewModel(IAssetLibrarySource library, IDialogService? dialog = null,
        IShellThumbnailService? thumbs = null, ISmartLoadService? load = null)
    {
        _library = library;
        _dialog = dialog;
        _thumbs = thumbs;
        _load = load;
        // Captured here, so the view model must be created on the UI thread for the later
        // BeginInvoke calls to reach that thread.
        _uiDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        // Subscribing before the first load starts means a source change raised during that load
        // triggers another full reload.
        _library.SourcesChanged += OnSourcesChanged;
        // Fire-and-forget: the constructor returns before any data arrive. LoadAsync catches and
        // logs its own failures, and the view fills in once SetData raises its notifications.
        _ = LoadAsync();
    }

    /// <summary>One top-level node per library source (browsable root).</summary>
    public IReadOnlyList<FolderNode> FolderRoots { get; private set; } = [];

    /// <summary>Arborescence de la source active (affichée en permanence).</summary>
    private IReadOnlyList<FolderNode> _activeSourceFolders = [];

    /// <summary>Source active — alimente l'arbre permanent et le panneau des détails.</summary>
    public FolderNode? SelectedSource
    {
        get => _selectedSource;
        set
        {
            // Reference comparison guard: reselecting the same node neither notifies nor
            // refocuses, so the expansion state the user left is kept.
            if (_selectedSource == value) return;
            _selectedSource = value;
            OnPropertyChanged();
            // A null assignment only clears the field and notifies; the tree and the center keep
            // their last content.
            if (value != null) FocusSource(value);
        }
    }

    /// <summary>Sous-dossiers de la source active (arborescence permanente).</summary>
    public IReadOnlyList<FolderNode> ActiveSourceFolders => _activeSourceFolders;
    public bool HasActiveSourceFolders => _activeSourceFolders.Count > 0;

    /// <summary>Clic sur l'en-tête d'une source : affiche son arbre permanent.</summary>
    [RelayCommand]
    private void SelectSource(FolderNode? root)
    {
        if (root == null) return;
        FocusSource(root);
    }

    /// <summary>Installe comme source active et affiche les cartes d'un dossier avec contenu.</summary>
    private void FocusSource(FolderNode root)
    {
        // Order matters. ActivateSource collapses the tree and clears selection first, RevealTo
        // then opens only the path to the target, and BuildCenter runs last because it reads
        // _selectedFolder.
        ActivateSource(root);
        var target = FindFirstWithContent(root);
        _selectedFolder = target;
        // When the root itself has direct assets, nothing is expanded or selected. Otherwise the
        // loop stops at the first child whose subtree holds the target.
        if (target != null && !ReferenceEquals(target, root))
        {
            foreach (var child in root.Children)
                if (RevealTo(child, target)) break;
        }
        BuildCenter();
    }

    /// <summary>Premier nœud à partir de la racine avec des assets directs (racine sinon).</summary>
    private static FolderNode? FindFirstWithContent(FolderNode? root)
    {
        if (root == null) return null;
        // A root with 3 direct assets is returned as is. A root with none returns the first
        // descendant, in depth-first child order, that has direct assets. With no assets anywhere,
        // the root itself is returned.
        if (root.DirectCount > 0) return root;
        return FirstWithDirect(root.Children) ?? root;
    }

    /// <summary>
    /// Preorder search in child order, which is alphabetical after SortChildren. Returns the first
    /// node holding at least one asset directly, or null.
    /// </summary>
    private static FolderNode? FirstWithDirect(IEnumerable<FolderNode> nodes)
    {
        foreach (var c in nodes)
        {
            if (c.DirectCount > 0) return c;
            var deep = FirstWithDirect(c.Children);
            if (deep != null) return deep;
        }
        return null;
    }

    /// <summary>Déplie et surligne le chemin racine→cible, en coupant les branches inutiles.</summary>
    private static bool RevealTo(FolderNode node, FolderNode target)
    {
        // Marks the target selected and, while unwinding, expands each ancestor below the starting
        // node. The source root is never expanded here because FocusSource starts from its
        // children.
        if (ReferenceEquals(node, target)) { node.IsSelected = true; return true; }
        foreach (var c in node.Children)
            if (RevealTo(c, target)) { node.IsExpanded = true; return true; }
        return false;
    }

    /// <summary>Clic branche : focalise (déplie le chemin, affiche les cartes du dossier).</summary>
    [RelayCommand]
    private void SelectFolder(FolderNode? node)
    {
        if (node == null) return;
        // Only the center is rebuilt; expansion and tree selection flags are left as they are.
        _selectedFolder = node;
        BuildCenter();
    }

    /// <summary>Active une source : son arbre permanent s'affiche, les autres se rabattent.</summary>
    private void ActivateSource(FolderNode root)
    {
        // IsActiveSource is set on every root, true only for the chosen one. Selection is cleared
        // in every root's subtree, so only one highlight remains after RevealTo.
        foreach (var r in FolderRoots)
        {
            r.IsActiveSource = ReferenceEquals(r, root);
            ClearTreeSelection(r.Children);
        }
        _activeSourceFolders = root.Children;
        // Collapsing the whole active tree first means each focus starts from a closed tree, with
        // only the revealed path left open.
        SetExpandedAll(_activeSourceFolders, false);
        OnPropertyChanged(nameof(ActiveSourceFolders));
        OnPropertyChanged(nameof(HasActiveSourceFolders));
        // Written to the field rather than the property, because the setter would call FocusSource
        // again and recurse.
        _selectedSource = root;
        OnPropertyChanged(nameof(SelectedSource));
    }

    private static void ClearTreeSelection(IEnumerable<FolderNode> nodes)
    {
        foreach (var n in nodes)
        {
            n.IsSelected = false;
            ClearTreeSelection(n.Children);
        }
    }

    [RelayCommand]
    private void ExpandAllFolders() => SetExpandedAll(_activeSourceFolders, true);

    [RelayCommand]
    private void CollapseAllFolders() => SetExpandedAll(_activeSourceFolders, false);

    /// <summary>
    /// Recursive over the full subtree; depth equals the number of path segments in the asset
    /// folders.
    /// </summary>
    private static void SetExpandedAll(IEnumerable<FolderNode> nodes, bool expanded)
    {
        foreach (var n in nodes)
        {
            n.IsExpanded = expanded;
            SetExpandedAll(n.Children, expanded);
        }
    }

    /// <summary>Dossier sélectionné (cartes affichées au centre).</summary>
    private FolderNode? _selectedFolder;

    // Source to select once the data is reloaded after an add.
    private string? _pendingSelectSourceId;

    /// <summary>Add a source (CTA tree, admin) — FolderPicker → register; the new source is selected on reload.</summary>
    [RelayCommand]
    private async Task AddSource()
    {
        // Without a dialog service there is no folder picker, so the command does nothing.
        if (_dialog == null) return;
        try
        {
            var path = _dialog.ShowFolderPicker(L("Action_AddSource"));
            // A dismissed picker, giving a null or blank path, ends here without touching the
            // library.
            if (string.IsNullOrWhiteSpace(path)) return;
            var result = await _library.AddSourceAsync(path);
            if (!result.Success)
            {
                // ErrorKey is passed to L as a localization key and is dereferenced as non-null
                // whenever Success is false.
                _dialog.ShowError(L("Action_AddSource"), L(result.ErrorKey!));
                return;
            }
            // Register (BD): DataChanged → SetData → select the new source in the tree (PM).
            _pendingSelectSourceId = result.SourceId;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Asset: add source failed");
            _dialog.ShowError(L("Action_AddSource"), ex.Message);
        }
    }

    // ── Center ───────────────────────────────────────────
    public ObservableCollection<CardGroupViewModel<AssetCardViewModel>> Groups { get; } = [];

    /// <summary>
    /// Every change rebuilds the center, so each keystroke cancels the previous build and restarts
    /// batching.
    /// </summary>
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private bool _isGridView = true;
    [ObservableProperty] private string _renderNotice = string.Empty;

    partial void OnSearchTextChanged(string value) => BuildCenter();

    partial void OnIsGridViewChanged(bool value) => OnPropertyChanged(nameof(IsListView));

    partial void OnRenderNoticeChanged(string value) => OnPropertyChanged(nameof(HasRenderNotice));

    /// <summary>
    /// Inverse view over the single stored IsGridView flag. Setting IsListView to true stores
    /// IsGridView false, and OnIsGridViewChanged raises IsListView's notification.
    /// </summary>
    public bool IsListView
    {
        get => !IsGridView;
        set => IsGridView = !value;
    }
    /// <summary>
    /// Count of all matches before the render cap, set by BuildCenter. It is a plain field, so
    /// BuildCenter raises ResultCountText itself.
    /// </summary>
    private int _resultCount;
    public string ResultCountText => LF("Browse_ResultsCount", _resultCount);
    public bool HasRenderNotice => !string.IsNullOrEmpty(RenderNotice);
    public bool IsLibraryEmpty => _sources.Count == 0;
    public int TotalAssets => _allAssets.Count;
    public int SourceCount => _sources.Count;

    // ── Public data access (asset attribution editor) ──
    public IReadOnlyList<AssetRecord> Assets => _allAssets;
    public IReadOnlyList<LibrarySource> SourcesList => _sources;

    /// <summary>Raised after the sources and assets have been (re)loaded.</summary>
    public event EventHandler? DataLoaded;

    // ── Family card selection (center "Family" detail zone, live values) ──
    [ObservableProperty] private AssetCardViewModel? _selectedFamily;

    /// <summary>Card click: selects the family (center detail zone).</summary>
    [RelayCommand]
    private void SelectFamily(AssetCardViewModel? card)
    {
        try
        {
            // Clears the selection flag of every other card across all groups; a null card
            // deselects them all.
            foreach (var c in Groups.SelectMany(g => g.Cards))
                c.IsSelected = ReferenceEquals(c, card);
            // Set after the flags so bindings see a consistent selection. BuildCenter resets it to
            // null so the first batch can pick a new card.
            SelectedFamily = card;
            // Lazy thumbnail: render only the clicked family (shell) — no mass extraction.
            if (card != null && card.Preview == null)
                _ = LoadThumbAsync(card, CancellationToken.None);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Asset Browser: card selection failed");
        }
    }

    /// <summary>Share request, raised to the host.</summary>
    public event EventHandler? RequestPublish;

    [RelayCommand]
    private void ShareToDalrebexBrowse()
    {
        // Only raises the event; any further action is up to subscribers.
        RequestPublish?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Charger — extraction if needed, Smart Load, then placement.</summary>
    [RelayCommand]
    private async Task LoadFamily()
    {
        // Captured once so that a selection change during the awaits below does not switch the
        // family being loaded.
        var card = SelectedFamily;
        if (card == null) return;
        try
        {
            // Extraction lazy — le .rfa d'une vignette rattrapée n'est pas encore local.
            if (!card.Model.IsExtracted)
                await _library.ExtractFileAsync(card.Model);

            // Read after extraction, since the comment above notes the file is not yet local
            // before it.
            var path = card.Model.FilePath;
            if (_load == null || string.IsNullOrEmpty(path))
            {
                Log.Information("Asset: Charger {Name} (preview — pas de chargement)", card.Name);
                return;
            }
            var result = await _load.LoadFamilyAsync(new FamilyLoadRequest(path));
            // Placement runs only on success. A cancelled load is silent, and a null result is
            // neither placed nor logged.
            if (result != null && result.Success)
            {
                // The TypeId from the load result is handed back to the load service's placement
                // entry through the lambda.
                await PostDownloadPlacement.TryPlaceAsync(result.TypeId, id => _load.EnterPlacementAsync(id));
            }
            else if (result != null && !result.Cancelled)
            {
                Log.Warning("Asset: Smart Load échoué pour {Name}: {Msg}", card.Name, result?.Message);
            }
        }
        catch (Exception ex) { Log.Error(ex, "Asset: load family failed"); }
    }

    /// <summary>Edit family — ouvre la famille dans un document Revit séparé.</summary>
    [RelayCommand]
    private async Task EditFamily()
    {
        var card = SelectedFamily;
        if (card == null) return;
        // No extraction is attempted here, unlike LoadFamily, so the command depends on FilePath
        // already being set.
        var path = card.Model.FilePath;
        if (_load == null || string.IsNullOrEmpty(path))
        {
            Log.Information("Asset: Edit family {Name} (preview — pas de document)", card.Name);
            return;
        }
        try
        {
            var res = await _load.OpenExternalFamilyAsync(path);
            // An error is shown only for a failed result with non-empty error text; other failures
            // are silent.
            if (res != null && !res.Success && !string.IsNullOrEmpty(res.Error))
                _dialog?.ShowError(L("Action_EditFamily"), res.Error);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Asset: edit family failed");
            _dialog?.ShowError(L("Action_EditFamily"), ex.Message);
        }
    }

    [RelayCommand]
    private void PreviewFamily()
    {
        Log.Information("Asset: Aperçu (à câbler)");
    }

    [RelayCommand]
    private void OpenLocation()
    {
        var path = SelectedFamily?.Model.FilePath;
        if (string.IsNullOrEmpty(path)) return;
        // Explorer's /select switch opens the containing folder with the file highlighted. A path
        // that is not on disk does nothing.
        try { if (System.IO.File.Exists(path)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true }); }
        catch (Exception ex) { Log.Error(ex, "Asset: open location failed"); }
    }

    [RelayCommand]
    private async Task Reindex()
    {
        // Per-source reindex is the gear ; here, refresh all sources.
        try
        {
            // Sources are re-read from the library rather than taken from _sources, and reindexed
            // one after another. The first exception stops the remaining ones.
            var sources = await _library.GetSourcesAsync();
            foreach (var s in sources)
                await _library.ReindexSourceAsync(s.Id);
        }
        catch (Exception ex) { Log.Error(ex, "Asset Browser: reindex-all failed"); }
    }

    // ── Data ─────────────────────────────────────────────
    private async Task LoadAsync()
    {
        try
        {
            // Sources are fetched before assets and both must succeed. Any exception only logs and
            // leaves the previous data in place.
            var sources = await _library.GetSourcesAsync();
            var assets = await _library.GetAssetsAsync();
            SetData(sources, assets);
        }
        catch (Exception ex) { Log.Error(ex, "Asset Browser: load failed"); }
    }

    /// <summary>Source changes: reload the data on the UI thread.</summary>
    private void OnSourcesChanged(object? sender, EventArgs e)
    {
        // The reload is posted to the captured dispatcher because SetData mutates bound
        // collections, whatever thread raised the event.
        if (_uiDispatcher != null)
        {
            _uiDispatcher.BeginInvoke(new Action(() => _ = LoadAsync()));
            return;
        }
        _ = LoadAsync();
    }

    private void SetData(IReadOnlyList<LibrarySource> sources, IReadOnlyList<AssetRecord> assets)
    {
        // Null lists are normalized to empty, so tree building and search never see null.
        _sources = sources ?? [];
        _allAssets = assets ?? [];
        BuildFolderTree();
        // The pending id from AddSource is consumed once, whether or not it is found. The fallback
        // is the first root with any asset, then the first root at all.
        var target = _pendingSelectSourceId == null
            ? null : FolderRoots.FirstOrDefault(r => r.SourceId == _pendingSelectSourceId);
        _pendingSelectSourceId = null;
        target ??= FolderRoots.FirstOrDefault(r => r.TotalCount > 0) ?? FolderRoots.FirstOrDefault();
        if (target != null)
        {
            FocusSource(target);
        }
        else
        {
            // With no visible source, the tree and the selected folder are cleared and the center
            // is rebuilt empty.
            _activeSourceFolders = [];
            _selectedFolder = null;
            OnPropertyChanged(nameof(ActiveSourceFolders));
            OnPropertyChanged(nameof(HasActiveSourceFolders));
            BuildCenter();
        }
        OnPropertyChanged(nameof(IsLibraryEmpty));
        OnPropertyChanged(nameof(TotalAssets));
        OnPropertyChanged(nameof(SourceCount));
        // Raised last, after every notification, so listeners read the new Assets and SourcesList.
        DataLoaded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Build one root per source, each containing its own folder tree.</summary>
    private void BuildFolderTree()
    {
        var roots = new List<FolderNode>();
        // Disabled sources are skipped in every case; offline ones only when the preference hides
        // them. A shown offline source still gets its indexed assets.
        var hideOffline = SmartBrowse.Infrastructure.AssetBrowserPreferences.HideOfflineSources;
        foreach (var src in _sources.Where(s => s.IsEnabled && (!hideOffline || s.IsOnline)))
        {
            // BDD-per-source read path: the library is already loaded by source ; filter
            // is the key guard against a stray file from another source (PM).
            var files = _allAssets.Where(a => a.SourceId == src.Id).ToList();
            // Icon follows source type, not online state: online vs offline
            // is the tree background tint; an offline network volume keeps the server glyph.
            var srcRoot = new FolderNode(src.Name, string.Empty, src.Id, isSourceRoot: true)
            {
                SourcePath = src.RootPath,
                IsOnlineSource = src.IsOnline,
                IconKey = src.SourceType == LibrarySourceType.Network ? "Icon.Server" : "Icon.Book"
            };
            // Keyed by backslash-joined relative path, ignoring case. The empty key maps to the
            // source root, so the root also receives counts in the loop below.
            var byPath = new Dictionary<string, FolderNode>(StringComparer.OrdinalIgnoreCase) { [string.Empty] = srcRoot };

            // Each distinct non-empty folder creates its missing ancestors. Assets with an empty
            // folder stay on the root.
            foreach (var rel in files.Select(a => a.RelativeFolder ?? string.Empty)
                                     .Where(r => r.Length > 0).Distinct())
                EnsurePath(byPath, srcRoot, src.Id, rel);

            // Cumulative counts: a branch includes its sub-folders.
            foreach (var node in byPath.Values)
            {
                // Each node scans all of the source's files. For files in A, in A\B, and twice in
                // A\B\C, A gets TotalCount 4 and DirectCount 1, and A\B gets 3 and 1.
                node.TotalCount = files.Count(a => IsUnderOrEqual(a.RelativeFolder ?? string.Empty, node.RelativePath));
                node.DirectCount = files.Count(a => string.Equals(
                    a.RelativeFolder ?? string.Empty, node.RelativePath, StringComparison.OrdinalIgnoreCase));
            }
            SortChildren(srcRoot);
            roots.Add(srcRoot);
        }
        FolderRoots = roots;
        OnPropertyChanged(nameof(FolderRoots));
    }

    /// <summary>
    /// Splits on both slash kinds and rebuilds keys with backslashes, so 'A/B' yields nodes 'A' and
    /// 'A\B', each added once under its parent. Empty segments from doubled separators are skipped.
    /// </summary>
    private static void EnsurePath(Dictionary<string, FolderNode> byPath, FolderNode root, string sourceId, string rel)
    {
        var segs = rel.Split(['\\', '/']);
        var cur = root;
        var acc = string.Empty;
        foreach (var seg in segs)
        {
            if (seg.Length == 0) continue;
            acc = acc.Length == 0 ? seg : acc + "\\" + seg;
            if (!byPath.TryGetValue(acc, out var node))
            {
                node = new FolderNode(seg, acc, sourceId, isSourceRoot: false);
                byPath[acc] = node;
                cur.Children.Add(node);
            }
            cur = node;
        }
    }

    private static void SortChildren(FolderNode node)
    {
        // Children are reordered by rebuilding the collection, and the recursion sorts every
        // level.
        var sorted = node.Children.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        node.Children.Clear();
        foreach (var c in sorted) { node.Children.Add(c); SortChildren(c); }
    }

    public sealed partial class FolderNode : ObservableObject
    {
        public string Name { get; }
        /// <summary>
        /// Backslash-joined path from the source root, empty for the root itself. It is the key for
        /// counts, browsing and group titles.
        /// </summary>
        public string RelativePath { get; }
        public string SourcePath { get; set; } = string.Empty;
        public string SourceId { get; }
        public bool IsSourceRoot { get; }
        public bool IsOnlineSource { get; set; } = true;
        public string IconKey { get; set; } = "Icon.Book"; // source type icon

        /// <summary>Assets of this branch (own + sub-folders, cumulative — displayed count).</summary>
        [ObservableProperty]
        private int _totalCount;

        /// <summary>
        /// Assets whose folder equals this node exactly. FindFirstWithContent relies on it, while
        /// TotalCount is what gets displayed.
        /// </summary>
        public int DirectCount { get; set; }
        public string CountText => TotalCount.ToString();
        /// <summary>
        /// Offline sources show a localized status string instead of the count.
        /// </summary>
        public string StatusText => IsOnlineSource
            ? TotalCount.ToString()
            : LocalizationService.GetString("Status_Offline");
        public ObservableCollection<FolderNode> Children { get; } = [];

        [ObservableProperty]
        private bool _isExpanded;

        [ObservableProperty]
        private bool _isSelected;

        /// <summary>Source sous pilotage : son arbre permanent est affiché.</summary>
        [ObservableProperty]
        private bool _isActiveSource;

        /// <summary>
        /// Source roots pass an empty relative path and isSourceRoot true. Name, path, source id
        /// and root flag are fixed after construction.
        /// </summary>
        public FolderNode(string name, string relativePath, string sourceId, bool isSourceRoot)
        {
            Name = name;
            RelativePath = relativePath;
            SourceId = sourceId;
            IsSourceRoot = isSourceRoot;
        }
    }

    /// <summary>
    /// Matches whole segments: folder 'A' covers 'A' and 'A\B' but not 'AB'. An empty folder covers
    /// everything.
    /// </summary>
    private static bool IsUnderOrEqual(string rel, string folder)
    {
        if (folder.Length == 0) return true;
        if (string.Equals(rel, folder, StringComparison.OrdinalIgnoreCase)) return true;
        return rel.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase);
    }

    private void BuildCenter()
    {
        try
        {
            // Cancel the previous build/thumbnail pass before clearing the groups.
            _thumbCts?.Cancel();
            // New token per build. Pump callbacks and thumbnail loads bound to the old token stop
            // at their next check.
            _thumbCts = new CancellationTokenSource();
            var token = _thumbCts.Token;

            Groups.Clear();
            // Trimmed so that whitespace-only text browses instead of searching.
            var needle = (SearchText ?? string.Empty).Trim();
            // Search = whole library (any case, any source) ; empty term
            // reduces to the selected folder (browse).
            IEnumerable<AssetRecord> result = needle.Length > 0
                ? _allAssets.Where(a => SearchMatch(a, needle))
                : SelectedFolderFiles();
            // Materialized once so the count, the cap and the grouping all use the same snapshot.
            var matching = result.ToList();
            _resultCount = matching.Count;

            var truncated = matching.Count > MaxRenderCards;
            RenderNotice = truncated ? LF("Asset_RenderCap", MaxRenderCards) : string.Empty;
            var toRender = truncated
                ? matching.Take(MaxRenderCards).ToList()
                : matching;
            OnPropertyChanged(nameof(ResultCountText));

            // Create all groups synchronously (tree/counts complete), and cards progressively.
            var pending = new Queue<KeyValuePair<CardGroupViewModel<AssetCardViewModel>, AssetRecord>>();
            // Grouped after truncation, so headers cover only rendered cards. Groups are ordered
            // by folder path and cards by name.
            foreach (var g in toRender.GroupBy(a => a.RelativeFolder ?? string.Empty)
                                      .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase))
            {
                // Titles are upper-cased for display; the count passed is the group's rendered
                // card count.
                var vm = new CardGroupViewModel<AssetCardViewModel>(FolderGroupTitle(g.Key).ToUpperInvariant(), g.Count());
                Groups.Add(vm);
                foreach (var a in g.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase))
                    pending.Enqueue(new KeyValuePair<CardGroupViewModel<AssetCardViewModel>, AssetRecord>(vm, a));
            }

            // Cleared before pumping so the first batch selects its first card as the new detail.
            SelectedFamily = null;
            PumpCards(pending, token);
        }
        catch (Exception ex) { Log.Error(ex, "Asset Browser: build center failed"); }
    }

    /// <summary>
    /// Injects a batch of cards per UI pump then yields (DispatcherPriority.Background) for
    /// input responsiveness (v13.2). Thumbnails are loaded only for the batch (incremental).
    /// </summary>
    private void PumpCards(
        Queue<KeyValuePair<CardGroupViewModel<AssetCardViewModel>, AssetRecord>> pending,
        CancellationToken token, int batchSize = 24)
    {
        // A rebuild between batches cancels the token, so callbacks still queued for the old build
        // exit without adding cards.
        if (token.IsCancellationRequested) return;

        var batch = new List<AssetCardViewModel>(batchSize);
        // For example, 60 queued records give batches of 24, 24 and 12, each posted back as a
        // separate background dispatcher operation.
        for (int i = 0; i < batchSize && pending.Count > 0; i++)
        {
            var (group, rec) = pending.Dequeue();
            var vm = new AssetCardViewModel(rec);
            group.Cards.Add(vm);
            batch.Add(vm);
        }

        // First rendered card is selected (center detail zone) without interruption of the user's nav.
        if (SelectedFamily == null && batch.Count > 0) SelectFamily(batch[0]);
        // Thumbnails are requested only for this batch's cards, after they are added to their
        // groups.
        LoadThumbnails(batch, token);

        if (pending.Count > 0 && !token.IsCancellationRequested)
        {
            _uiDispatcher.BeginInvoke(new Action(() => PumpCards(pending, token, batchSize)),
                                      System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>Browse mode: assets of the selected folder and its sub-folders.</summary>
    private IEnumerable<AssetRecord> SelectedFolderFiles()
    {
        // With no folder selected, the browse result is empty.
        if (_selectedFolder == null) return [];
        var sid = _selectedFolder.SourceId;
        var path = _selectedFolder.RelativePath;
        // Filtered by source id as well as path, because the same relative path can exist in
        // several sources.
        return _allAssets.Where(a => a.SourceId == sid && IsUnderOrEqual(a.RelativeFolder ?? string.Empty, path));
    }

    /// <summary>
    /// With 'Doors' selected, folder 'Doors' gives the node's name, 'Doors\Wood' gives 'Wood', and
    /// an unrelated path during search is returned whole. An empty folder takes the source name
    /// when a root is selected, and the unclassified label otherwise.
    /// </summary>
    private string FolderGroupTitle(string rel)
    {
        if (string.IsNullOrEmpty(rel))
            return _selectedFolder?.IsSourceRoot == true ? _selectedFolder.Name
                : L("Category_Unclassified");
        var anchor = _selectedFolder?.RelativePath ?? string.Empty;
        if (anchor.Length > 0)
        {
            if (string.Equals(rel, anchor, StringComparison.OrdinalIgnoreCase)) return _selectedFolder!.Name;
            if (rel.StartsWith(anchor + "\\", StringComparison.OrdinalIgnoreCase)) return rel.Substring(anchor.Length + 1);
        }
        return rel;
    }

    /// <summary>Local search: name OR relative path.</summary>
    private static bool SearchMatch(AssetRecord a, string needle)
    {
        // Case-insensitive substring match on either the name or the relative folder.
        return a.Name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0
            || (a.RelativeFolder ?? string.Empty).IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>Lazily fetches thumbnails for the given cards on the background.</summary>
    private void LoadThumbnails(IEnumerable<AssetCardViewModel> cards, CancellationToken ct)
    {
        // Without a thumbnail service, batches get no previews. Cards that already have a preview
        // are not fetched again.
        if (_thumbs == null) return;
        foreach (var card in cards)
            if (card.Preview == null) _ = LoadThumbAsync(card, ct);
    }

    // Throttles concurrent shell extractions.
    private readonly SemaphoreSlim _thumbGate = new(4);

    private async Task LoadThumbAsync(AssetCardViewModel card, CancellationToken ct)
    {
        ImageSource? img;
        // The wait is cancellable. A cancelled wait returns before the try block below, so Release
        // only runs when a slot was actually taken.
        try { await _thumbGate.WaitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        try
        {
            if (ct.IsCancellationRequested) return;
            // ConfigureAwait(false) lets the code after the awaits run off the UI thread, which is
            // why Preview is set through a dispatcher post.
            img = await _thumbs!.GetThumbnailAsync(card.Model.FilePath, ThumbSize).ConfigureAwait(false);
            if (img == null || ct.IsCancellationRequested) return;
            _uiDispatcher.BeginInvoke(new Action(() =>
            {
                // Checked again on the UI thread because a rebuild may have cancelled the token
                // between fetching and posting.
                if (!ct.IsCancellationRequested) card.Preview = img;
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            // Failures are logged at debug level and leave the card without a preview.
            Log.Debug(ex, "Asset Browser: thumbnail load failed for {Path}", card.Model.FilePath);
        }
        finally { _thumbGate.Release(); }
    }

    /// <summary>
    /// After a language change, only the result count text is raised again.
    /// </summary>
    protected override void RebuildLocalizedContent() => OnPropertyChanged(nameof(ResultCountText));
}
