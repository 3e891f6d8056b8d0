/*
 * Lists a project's published lot models grouped by lot, matches each against a local folder and
 * the links in the open Revit document, and runs Download, Link and Replace on the checked rows. A
 * load works in three steps. RefreshAsync reads its inputs on the UI thread. LoadCoreAsync then
 * reads the document, resolves the folder, lists the models and builds rows on a pool thread.
 * Apply writes the result back on the UI thread, but only if no newer load has started. An action
 * first plans the checked rows with ModelRowRules and copies the state it needs into an ActionRun.
 * It then runs its worker off the UI thread, reports progress through one coalesced dispatcher
 * post, shows a recap and reloads. The host must call Attach to get session and ownership events,
 * and Dispose to release them. LoadPreview fills the same state with no session at all.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Lordador.UI.Helpers;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services;
using SynthesisCockpit.Services.Cloud;
using SynthesisCockpit.Services.Cloud.Logic.LotModels;
using SynthesisCockpit.Services.Freshness;
using SynthesisCockpit.Services.LotModels;
using DispatcherPriority = System.Windows.Threading.DispatcherPriority;
using WpfDispatcher = System.Windows.Threading.Dispatcher;

namespace SynthesisCockpit.ViewModels;

/// <summary>
/// The "Maquettes du projet" tab: keeps a project's lot models in Revit — download the published
/// versions into a local folder, and link, reload or replace models in the currently open document.
/// </summary>
public sealed class ProjectModelsViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// The project id is appended to this prefix, so each project keeps its own chosen folder.
    /// RefreshAsync reads the key and ApplyFolderChoiceAsync writes it.
    /// </summary>
    const string FolderSettingPrefix = "synthesis.modelsFolder.";

    /// <summary>Fallback swatch colour when a lot has no colour.</summary>
    const string FallbackLotHex = "#4A9EFF";

    /// <summary>Asks the host to close the view that shows this tab.</summary>
    public event EventHandler CloseRequested;

    /// <summary>Owner window handle for native dialogs.</summary>
    public Func<nint> OwnerHandle { get; set; }

    /// <summary>
    /// Captured in the constructor from the current thread, so the view model must be built on the
    /// UI thread. Every bound change made after an await goes back through this dispatcher, via
    /// OnUiAsync or PostProgress.
    /// </summary>
    private readonly WpfDispatcher _ui;
    private readonly string _projectId;
    private readonly string _projectName;

    /// <summary>Every data load (initial, refresh-after-action, folder change) bumps this; a completion
    /// that finds a newer value in it is stale and dropped.</summary>
    private int _generation;
    /// <summary>
    /// Checked by every async continuation and event handler before it touches state, so work that
    /// finishes after the tab closed is dropped.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// One source per action run. RunActionCoreAsync disposes the previous one and creates a new
    /// one. Cancel and Dispose cancel whichever is current.
    /// </summary>
    private CancellationTokenSource _cts;

    /// <summary>
    /// Set only by LoadPreview. It turns RefreshAsync and CheckDocumentAsync into no-ops, makes
    /// SessionStillOurs return true and keeps WritesBlocked false.
    /// </summary>
    private bool _preview;

    /// <summary>Release the event subscriptions that would otherwise keep the VM alive.</summary>
    public void Dispose()
    {
        // Dispose may run more than once; only the first call unsubscribes.
        if (_disposed)
            return;
        _disposed = true;

        try
        {
            // Cancel on a source that has already been disposed throws ObjectDisposedException,
            // which is swallowed here.
            _cts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        // Mirrors the subscriptions: the culture handler from the constructor, and the main view
        // model and ownership handlers from Attach.
        LocalizationService.CultureChanged -= OnCultureChanged;
        if (MainViewModel.Instance != null)
            MainViewModel.Instance.PropertyChanged -= OnMainPropertyChanged;
        try
        {
            DocumentOwnershipService.ActiveDecisionChanged -= OnOwnershipChanged;
        }
        catch (Exception)
        {
            // Nothing to release.
        }
    }

    public ProjectModelsViewModel(string projectId, string projectName)
    {
        // The command predicates below read the live state. WPF re-queries them whenever
        // RaiseActionState or CanCancel calls InvalidateRequerySuggested.
        _ui = WpfDispatcher.CurrentDispatcher;
        _projectId = projectId;
        _projectName = projectName ?? "";

        // Refresh is refused while an action, a load or a folder probe runs. The task is discarded
        // because RefreshAsync catches its own failures.
        RefreshCommand = new RelayCommand(() => _ = RefreshAsync(), () => !IsBusy && !IsLoading && !_probingFolder);
        // Download, Link and Replace share CanRun, which builds a full plan for the current
        // checked rows on every re-query.
        DownloadCommand = new RelayCommand(() => _ = RunActionAsync(ModelAction.Download), () => CanRun(ModelAction.Download));
        LinkCommand = new RelayCommand(() => _ = RunActionAsync(ModelAction.Link), () => CanRun(ModelAction.Link));
        ReplaceCommand = new RelayCommand(() => _ = RunActionAsync(ModelAction.Replace), () => CanRun(ModelAction.Replace));
        CancelCommand = new RelayCommand(Cancel, () => CanCancel);
        ChangeFolderCommand = new RelayCommand(ChangeFolder, () => !IsBusy && !_probingFolder);
        OpenFolderCommand = new RelayCommand(OpenFolder, () => !string.IsNullOrEmpty(_folder));
        OpenWebCommand = new RelayCommand(OpenWeb);
        OpenPublishCommand = new RelayCommand(OpenPublish);
        // Dismissing only drops the recap object; RebuildRecap then empties the lines and hides
        // the panel.
        DismissRecapCommand = new RelayCommand(() => { _recap = null; RebuildRecap(); });
        // Closing is left to the host through the event. Dispose is not called from here.
        CloseCommand = new RelayCommand(() => CloseRequested?.Invoke(this, EventArgs.Empty));

        // Only the culture event is wired at construction, so the preview window still re-renders
        // its text on a language change.
        LocalizationService.CultureChanged += OnCultureChanged;
    }

    /// <summary>Interactive wiring — called only by the host UserControl (never by the preview
    /// window), so the preview stays free of session side effects.</summary>
    internal void Attach()
    {
        // Dispose removes both of these handlers again.
        if (MainViewModel.Instance != null)
            MainViewModel.Instance.PropertyChanged += OnMainPropertyChanged;
        try
        {
            DocumentOwnershipService.ActiveDecisionChanged += OnOwnershipChanged;
        }
        catch (Exception ex)
        {
            // A failure in the ownership service must not take the tab with it.
            LogService.Warning("Maquettes du projet: ownership event unavailable ({Message})", ex.Message);
        }
    }

    // ──────────────────────────────────────────────────────────────
    // Header
    // ──────────────────────────────────────────────────────────────

    public string ProjectName => _projectName;

    /// <summary>"Active document: {0}" / "No active document" — null until the first document read
    /// skips the line.</summary>
    public string DocumentText
    {
        get
        {
            // _linksKnown stays false when the document read failed. A failed read therefore hides
            // the line instead of claiming that no document is open.
            if (!_loadedOnce || !_linksKnown)
                return null;
            if (!_hasDocument)
                return LocalizationService.GetString("Mdl_Document_None");
            // The title comes from the last applied load, not from a live read.
            return SafeFormat(LocalizationService.GetString("Mdl_Document"), _docTitle ?? "");
        }
    }

    public bool HasDocumentText => DocumentText != null;

    /// <summary>
    /// Empty while the folder is undetermined.
    /// </summary>
    public string FolderPath => _folder ?? "";

    /// <summary>
    /// The default flag only shows while a folder is actually set.
    /// </summary>
    public bool FolderIsDefault => _folderIsDefault && !string.IsNullOrEmpty(_folder);

    /// <summary>The undetermined-folder line, or the unusable-folder warning; null when the folder is
    /// fine.</summary>
    public string FolderMessage
    {
        get
        {
            // The key is chosen in Apply (undetermined or not writable) or in
            // ApplyFolderChoiceAsync (a rejected pick). The argument, when present, is the folder
            // path put into the text.
            if (_folderMessageKey == null)
                return null;
            string t = LocalizationService.GetString(_folderMessageKey);
            return _folderMessageArg != null ? SafeFormat(t, _folderMessageArg) : t;
        }
    }

    public bool HasFolderMessage => _folderMessageKey != null;

    /// <summary>
    /// Document and folder state copied from the last applied LoadResult in Apply. _probingFolder
    /// is the exception: it is set only while ApplyFolderChoiceAsync checks a picked folder.
    /// </summary>
    private bool _hasDocument;
    private bool _linksKnown;
    private string _docKey;
    private string _folder;
    private bool _folderIsDefault;
    private bool _folderUsable;
    private string _folderMessageKey;
    private string _folderMessageArg;
    private string _listError;
    private bool _revitError;
    private string _docTitle;
    private bool _probingFolder;

    // ──────────────────────────────────────────────────────────────
    // State
    // ──────────────────────────────────────────────────────────────

    private IReadOnlyList<ModelRow> _rows = new List<ModelRow>();
    /// <summary>
    /// Maps a model id to its resolved local file path, including models not downloaded yet.
    /// MakeRowVm reads it, and each action takes its own copy.
    /// </summary>
    private Dictionary<string, string> _localPathByModel = new(StringComparer.Ordinal);
    /// <summary>
    /// Null after a failed list or when no folder is known. ShowEmpty and the personal-lot line
    /// both depend on it being set.
    /// </summary>
    private LotModelsSnapshot _snapshot;
    /// <summary>
    /// Lot codes, labels and colours from the open model. They are captured in RefreshAsync and
    /// used by RebuildGroups for group titles and brushes.
    /// </summary>
    private List<LotEntry> _lots = new();
    /// <summary>
    /// Keeps CheckDocumentAsync from overlapping itself when ownership events arrive in quick
    /// succession.
    /// </summary>
    private bool _checkingDocument;

    /// <summary>Error text for a failed list build (or null); drives the error block once the load is done.</summary>
    public string ErrorText
    {
        get
        {
            // Both errors can show at once, one per line. For example, a list error plus a failed
            // Revit read gives the localized list sentence, a newline, then the Revit line.
            var parts = new List<string>();
            if (_listError != null)
                parts.Add(ErrorSentence(_listError));
            if (_revitError)
                parts.Add(LocalizationService.GetString("Mdl_Err_RevitUnavailable"));
            return parts.Count > 0 ? string.Join(Environment.NewLine, parts) : null;
        }
    }

    /// <summary>
    /// Matches ErrorText: true exactly when ErrorText is non-null.
    /// </summary>
    public bool HasError => _listError != null || _revitError;

    private bool _isLoading;

    public bool IsLoading
    {
        get => _isLoading;
        // Set returns true only on a real change, so list state is raised once per transition.
        private set { if (Set(ref _isLoading, value)) RaiseListState(); }
    }

    private bool _loadedOnce;

    /// <summary>
    /// Counts groups, not rows. RebuildGroups never adds an empty group.
    /// </summary>
    public bool HasRows => Groups.Count > 0;

    /// <summary>"No models published for this project." — only after a successful, completed load.</summary>
    public bool ShowEmpty => _loadedOnce && !IsLoading && !HasRows && _listError == null && _snapshot != null;

    /// <summary>
    /// The spinner shows only while nothing is listed yet. A refresh keeps the current rows visible
    /// instead of blanking them.
    /// </summary>
    public bool ShowLoading => IsLoading && !HasRows;

    /// <summary>
    /// Cleared and refilled by RebuildGroups: one group per lot in first-seen order, then at most
    /// one trailing untracked group.
    /// </summary>
    public ObservableCollection<ModelLotGroupViewModel> Groups { get; } = new();

    // ──────────────────────────────────────────────────────────────
    // Action bar
    // ──────────────────────────────────────────────────────────────

    private bool _isBusy;

    public bool IsBusy
    {
        get => _isBusy;
        // Busy changes affect every tooltip and action command, so both are re-evaluated.
        private set { if (Set(ref _isBusy, value)) RaiseActionState(); }
    }

    private bool _canCancel;

    /// <summary>True while a running download can still be cancelled.</summary>
    public bool CanCancel
    {
        get => _canCancel;
        // Only the command states change here; no tooltip depends on this flag.
        private set { if (Set(ref _canCancel, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    private string _progressLabel;

    public string ProgressLabel
    {
        get => _progressLabel;
        // Null hides the label line. Download items set it to an "i / n" text, and Revit steps set
        // it to the Revit progress text.
        private set => Set(ref _progressLabel, value);
    }

    private double _progressValue;

    /// <summary>0-100, meaningful only with a known expected total.</summary>
    public double ProgressValue
    {
        get => _progressValue;
        private set => Set(ref _progressValue, value);
    }

    private bool _progressIndeterminate;

    public bool ProgressIndeterminate
    {
        get => _progressIndeterminate;
        private set => Set(ref _progressIndeterminate, value);
    }

    private string _progressBytes;

    /// <summary>"{0} / {1} MB" for downloads (null for indeterminate steps).</summary>
    public string ProgressBytes
    {
        get => _progressBytes;
        private set => Set(ref _progressBytes, value);
    }

    /// <summary>Latest download progress from the worker thread — coalesced to one pending post so a
    /// fast disk cannot flood the dispatcher queue.</summary>
    private readonly object _progressGate = new();
    /// <summary>
    /// All guarded by _progressGate. A negative byte count means the step is indeterminate.
    /// _progressExpected persists when a report passes a negative total. _progressPosted is 1 while
    /// a dispatcher post is queued and 0 otherwise, and is switched only with Interlocked.
    /// </summary>
    private long _pendingBytes;
    private string _pendingLabel;
    private long _progressExpected;
    private int _progressPosted;

    /// <summary>
    /// Follows _recap, which is cleared when an action starts or the recap is dismissed.
    /// </summary>
    public bool IsRecapVisible => _recap != null;

    public string RecapSummary
    {
        get
        {
            // The counts feed the format in a fixed order: downloaded, updated, linked, replaced,
            // skipped, failed.
            if (_recap == null)
                return null;
            return SafeFormat(LocalizationService.GetString("Mdl_Recap_Summary"),
                _recap.Downloaded, _recap.Updated, _recap.Linked, _recap.Replaced, _recap.Skipped, _recap.Failed);
        }
    }

    /// <summary>Header check-box over the checkable rows: true = all checked, false = none,
    /// null = mixed. Setting it from the UI checks/unchecks every checkable row.</summary>
    public bool? AllChecked
    {
        get
        {
            // With no checkable row the box reads false, never mixed. For example, 3 checkable
            // rows with 2 checked give null, and with 3 checked give true.
            var checkable = CheckableRows().ToList();
            if (checkable.Count == 0)
                return false;
            int on = checkable.Count(r => r.IsChecked);
            if (on == 0)
                return false;
            return on == checkable.Count ? true : null;
        }
        set
        {
            // A null coming from the UI's third state unchecks everything. Rows are set silently,
            // then one OnRowChecked raises the box and the action state once.
            bool v = value == true;
            foreach (var r in CheckableRows())
                r.SetCheckedSilently(v);
            OnRowChecked();
        }
    }

    // Per-button tooltips: an unavailable button explains why.
    public string DownloadTooltip => ActionTooltip(ModelAction.Download);
    /// <summary>
    /// These three are re-raised together in RaiseActionState whenever busy state, checks or
    /// ownership change.
    /// </summary>
    public string LinkTooltip => ActionTooltip(ModelAction.Link);
    public string ReplaceTooltip => ActionTooltip(ModelAction.Replace);

    public ICommand RefreshCommand { get; }
    public ICommand DownloadCommand { get; }
    public ICommand LinkCommand { get; }
    public ICommand ReplaceCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand ChangeFolderCommand { get; }
    public ICommand OpenFolderCommand { get; }
    public ICommand OpenWebCommand { get; }
    public ICommand OpenPublishCommand { get; }

    // ──────────────────────────────────────────────────────────────
    // Own-lot publish reminder
    // ──────────────────────────────────────────────────────────────

    /// <summary>True when the session has a personal lot code.</summary>
    public bool HasMyLot => !string.IsNullOrEmpty(CloudSession.MyLotCode);

    /// <summary>
    /// Computed only when CloudSession.IsBe holds and a snapshot has been applied. Otherwise it is
    /// null, which hides the reminder line.
    /// </summary>
    private LotPublishState MyLotState => CloudSession.IsBe && _snapshot != null
        ? ModelPublishReminder.ForLot(_snapshot, CloudSession.MyLotCode)
        : null;

    public bool HasMyLotLine => MyLotState != null;

    /// <summary>
    /// The null state is passed straight to PublishReminderText when the line is hidden.
    /// </summary>
    public string MyLotLine => PublishReminderText.Line(MyLotState);

    /// <summary>Warning treatment once the lot's changes reach the project's threshold.</summary>
    public bool MyLotLineIsAlert
    {
        get
        {
            var st = MyLotState;
            // The project's threshold is read on each get. For example, with a threshold of 5, a
            // lot with 5 changes gets the alert treatment and one with 4 does not.
            return st != null && st.Changed >= ModelPublishReminder.Threshold(CloudProjectLoader.SettingsFor(_projectId));
        }
    }

    // ──────────────────────────────────────────────────────────────
    // Recap
    // ──────────────────────────────────────────────────────────────

    private ModelRecap _recap;

    public ObservableCollection<ModelRecapLineViewModel> RecapLines { get; } = new();

    public ICommand DismissRecapCommand { get; }

    public ICommand CloseCommand { get; }

    // ──────────────────────────────────────────────────────────────
    // Data load
    // ──────────────────────────────────────────────────────────────

    /// <summary>Re-read the document and folder and re-list the models; only the latest load is
    /// applied.</summary>
    public async Task RefreshAsync()
    {
        // SessionStillOurs may raise CloseRequested as a side effect when the project or model no
        // longer matches.
        if (_disposed || _preview || !SessionStillOurs())
            return;

        // Each load takes the next generation number. Only the load holding the latest number may
        // apply its result.
        int gen = ++_generation;
        IsLoading = true;

        // Inputs read on the calling thread; the load itself runs off it.
        Dictionary<string, string> lotByUid = LotByUid(MainViewModel.Instance?.CurrentModel);
        // The lots and the reservation map are read from the main view model here, before the
        // thread hop, so the worker never touches UI-bound objects.
        var lots = MainViewModel.Instance?.CurrentModel?.Lots?.ToList() ?? new List<LotEntry>();
        // The current folder and its default flag are copied so the worker sees the values as they
        // were when the load began.
        string folder = _folder, stored = null;
        bool folderIsDefault = _folderIsDefault;
        // An unreadable setting is logged and the load goes on with the folder already in use.
        try { stored = UiSettingsStore.Get(FolderSettingPrefix + _projectId); }
        catch (Exception ex) { LogService.Warning("Maquettes du projet: folder setting unreadable ({Message})", ex.Message); }

        LoadResult r;
        try
        {
            // Revit, disk and network work runs on a pool thread. ConfigureAwait(false) leaves the
            // continuation off the UI thread, and OnUiAsync below brings the result back.
            r = await Task.Run(() => LoadCoreAsync(lotByUid, folder, folderIsDefault, stored)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogService.Error(ex, "Maquettes du projet: refresh failed");
            // An escaped failure still produces a result. It keeps the previous folder and has no
            // snapshot, so Apply shows the generic error with no rows.
            r = new LoadResult { ListError = "unexpected", RevitFailed = false, Folder = folder, FolderIsDefault = folderIsDefault };
        }

        await OnUiAsync(() =>
        {
            if (_disposed || gen != _generation) // a newer load is in flight
                return;
            try
            {
                // Apply runs on the UI thread because it fills the bound Groups collection.
                Apply(r, lots);
            }
            catch (Exception ex)
            {
                // If building rows throws, the error block still appears and loading stops, so the
                // tab does not keep spinning.
                LogService.Error(ex, "Maquettes du projet: rows could not be built");
                _listError = "unexpected";
                IsLoading = false;
                RaiseAllState();
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// The steps run in order: document read, folder choice, writability probe, cloud list, row
    /// build. A failed document read only sets RevitFailed; the folder and the list are still
    /// resolved.
    /// </summary>
    private async Task<LoadResult> LoadCoreAsync(
        IReadOnlyDictionary<string, string> lotByUid, string folder, bool folderIsDefault, string stored)
    {
        var r = new LoadResult();

        try
        {
            r.Doc = await ModelsDocumentGateway.ReadAsync(lotByUid).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogService.Warning("Maquettes du projet: document read failed ({Type}: {Message})", ex.GetType().Name, ex.Message);
            r.RevitFailed = true;
        }

        // A stored setting always wins. A layout default is computed only when no folder is known
        // yet and the document was read. Otherwise the previous folder carries over, so after a
        // first load the default stays in use without being recomputed.
        if (!string.IsNullOrWhiteSpace(stored))
        {
            folder = stored.Trim();
            folderIsDefault = false;
        }
        else if (folder == null && r.Doc != null)
        {
            // The default depends on whether the document is workshared and on its central path,
            // and falls back on the user's Documents folder.
            folder = ModelFileLayout.DefaultFolder(r.Doc.IsWorkshared, r.Doc.CentralPath, _projectName,
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            folderIsDefault = true;
        }

        r.Folder = folder;
        r.FolderIsDefault = folderIsDefault;
        // Without a folder the probe is skipped and the folder counts as unusable.
        r.FolderUsable = folder != null && FolderProbe.IsWritable(folder);

        // A failed list returns early with Snapshot null and empty rows, so Apply shows only the
        // error.
        var res = await CloudServices.Api.ListLotModelsAsync(_projectId).ConfigureAwait(false);
        if (!res.Ok)
        {
            LogService.Warning("Maquettes du projet: listModels failed ({Error}, {Status})", res.Error, res.Status);
            r.ListError = res.Error;
            return r;
        }
        // Without a folder the snapshot is left unset. ShowEmpty therefore stays false and Apply
        // shows the undetermined-folder line instead.
        if (folder == null)
            return r; // no folder → no rows, but the load does not error

        r.Snapshot = res.Value;
        // A corrupt manifest is only logged. Its local copies then read as unknown in the built
        // rows.
        var manifest = ModelsManifest.Load(folder);
        if (manifest.WasCorrupt)
            LogService.Warning("Maquettes du projet: manifest unreadable in {Folder} — local copies read as unknown", folder);
        var links = r.Doc?.Links ?? new List<DocLink>();
        // The build takes a file probe; the probing runs here, off the UI thread.
        r.Rows = ModelRowBuilder.Build(r.Snapshot, manifest, folder, links, path => ProbeFile(path));
        // Held "not reloaded" flags for the open document.
        string docKey = r.Doc?.DocKey;
        // The document key from this load decides which held flags apply. A failed document read
        // passes a null key.
        NotReloadedLinks.Apply(r.Rows, id => NotReloadedLinks.IsNotReloaded(docKey, id));
        // Every model with an id gets a path, including ones never downloaded, because Link and
        // Replace look paths up here instead of in the rows.
        foreach (var m in r.Snapshot.Models)
            if (m?.Id != null)
                r.LocalPaths[m.Id] = LocalPathOf(folder, manifest, m);
        return r;
    }

    /// <summary>Result of one load.</summary>
    private sealed class LoadResult
    {
        /// <summary>
        /// Null when the document read threw; RevitFailed is set in that case.
        /// </summary>
        public ModelsDocInfo Doc;
        public bool RevitFailed;
        public string Folder;
        public bool FolderIsDefault;
        public bool FolderUsable;
        public LotModelsSnapshot Snapshot;
        public string ListError;
        /// <summary>
        /// Starts empty so the early returns in LoadCoreAsync still leave a valid result.
        /// </summary>
        public IReadOnlyList<ModelRow> Rows = new List<ModelRow>();
        public Dictionary<string, string> LocalPaths = new(StringComparer.Ordinal);
    }

    private void Apply(LoadResult r, List<LotEntry> lots)
    {
        // Every field is written before RebuildGroups, because MakeRowVm reads _rows, _snapshot,
        // _linksKnown and _localPathByModel.
        _loadedOnce = true;
        _lots = lots ?? new List<LotEntry>();
        _hasDocument = r.Doc?.HasDocument ?? false;
        _linksKnown = r.Doc != null;
        _docKey = r.Doc?.DocKey;
        _docTitle = r.Doc?.Title;
        _revitError = r.RevitFailed;
        _listError = r.ListError;
        _folder = r.Folder;
        _folderIsDefault = r.FolderIsDefault;
        _folderUsable = r.FolderUsable;
        // The undetermined line takes precedence. A known but unwritable folder gets the warning
        // with its path, and a usable folder clears any message, including an earlier rejected
        // pick.
        if (r.Folder == null)
        {
            _folderMessageKey = "Mdl_Folder_Undetermined";
            _folderMessageArg = null;
        }
        else if (!r.FolderUsable)
        {
            _folderMessageKey = "Mdl_FolderNotWritable";
            _folderMessageArg = r.Folder;
        }
        else
        {
            _folderMessageKey = null;
            _folderMessageArg = null;
        }
        _snapshot = r.Snapshot;
        // Rows built against an older snapshot are never shown once the list has failed.
        _rows = r.Snapshot != null ? r.Rows : new List<ModelRow>();
        _localPathByModel = r.LocalPaths;
        RebuildGroups();
        // Loading ends after the groups exist, so ShowLoading and ShowEmpty never flash between
        // the two states.
        IsLoading = false;
        RaiseAllState();
    }

    /// <summary>Thread-safe file probe: (exists, byte length). A probe that throws returns
    /// <c>(true, -1L)</c> — exists with unknown size, which is not the same as absent.</summary>
    private static (bool exists, long length) ProbeFile(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            return fi.Exists ? (true, fi.Length) : (false, 0L);
        }
        catch (Exception)
        {
            return (true, -1L);
        }
    }

    /// <summary>On-disk path of a model's local file — manifest value first, then layout default.</summary>
    private static string LocalPathOf(string folder, ModelsManifest manifest, LotModel m)
    {
        // A manifest path is used only when ResolveInFolder accepts it inside the folder;
        // otherwise the layout default is used.
        var entry = manifest?.Find(m.Id);
        string resolved = entry != null && !string.IsNullOrEmpty(entry.RelativePath)
            ? ModelFileLayout.ResolveInFolder(folder, entry.RelativePath) : null;
        if (resolved != null)
            return resolved;
        string rel = ModelFileLayout.LocalRelativePath(m.LotCode, m.Name);
        // When the default path cannot be resolved it is combined directly. An ArgumentException
        // from a bad name falls back to the folder itself.
        try { return ModelFileLayout.ResolveInFolder(folder, rel) ?? Path.Combine(folder, rel); }
        catch (ArgumentException) { return folder; }
    }

    /// <summary>Reservation uid → lot code, from the open model's reservations.</summary>
    private static Dictionary<string, string> LotByUid(OpeningModel model)
    {
        // Uids are matched case-insensitively. Entries missing a uid or a lot are skipped, and a
        // repeated uid keeps its last lot.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in model?.Reservations ?? new List<ReservationEntry>())
            if (!string.IsNullOrEmpty(r?.Uid) && !string.IsNullOrEmpty(r.Lot))
                dict[r.Uid] = r.Lot;
        return dict;
    }

    // ──────────────────────────────────────────────────────────────
    // Groups / rows
    // ──────────────────────────────────────────────────────────────

    private void RebuildGroups()
    {
        // Preserve the current check state across a rebuild so a background load does not uncheck
        // a row the user just ticked.
        var keep = new HashSet<string>(
            AllRowVms().Where(r => r.IsChecked).Select(r => r.Key), StringComparer.Ordinal);

        Groups.Clear();

        // Only published rows are grouped, by lot code, case-insensitively. A null code joins a
        // group keyed "".
        var published = _rows.Where(r => r.Kind == ModelRowKind.Published);
        foreach (var g in published.GroupBy(r => r.LotCode ?? "", StringComparer.OrdinalIgnoreCase))
        {
            // A lot missing from the model's list gets the fallback colour and a title equal to
            // its code.
            var lot = _lots.FirstOrDefault(l => string.Equals(l.Code, g.Key, StringComparison.OrdinalIgnoreCase));
            var (full, soft) = LotBrushes(lot?.ColorHex);
            // A label is appended only when it adds something. For example, code "A" with label
            // "Alpha" gives "A — Alpha", while a label equal to the code, in any case, gives just
            // "A".
            string title = string.IsNullOrWhiteSpace(lot?.Label) || string.Equals(lot.Label, g.Key, StringComparison.OrdinalIgnoreCase)
                ? g.Key
                : $"{g.Key} — {lot.Label}";
            var vm = new ModelLotGroupViewModel { LotCode = g.Key, Title = title, LotBrush = full, LotSoftBrush = soft };
            foreach (var row in g)
                vm.Rows.Add(MakeRowVm(row, full, soft, keep));
            Groups.Add(vm);
        }

        // Untracked rows share one trailing group with no lot brushes.
        var untracked = _rows.Where(r => r.Kind == ModelRowKind.Untracked).ToList();
        if (untracked.Count > 0)
        {
            var vm = new ModelLotGroupViewModel
            {
                Title = LocalizationService.GetString("Mdl_Group_Untracked"),
                IsUntrackedGroup = true,
            };
            foreach (var row in untracked)
                vm.Rows.Add(MakeRowVm(row, null, null, keep));
            Groups.Add(vm);
        }

        // Raising list state also re-raises AllChecked and the action state, since checkable rows
        // may have changed.
        RaiseListState();
    }

    private ModelRowViewModel MakeRowVm(ModelRow row, Brush full, Brush soft, HashSet<string> keep)
    {
        string local = null;
        if (row.Model?.Id != null)
            _localPathByModel.TryGetValue(row.Model.Id, out local);
        // Each row view model gets all rows and the snapshot to work out its own state, and calls
        // OnRowChecked when the user ticks it.
        var vm = new ModelRowViewModel(row, _rows, _snapshot, local, _linksKnown, full, soft, OnRowChecked);
        // Restoring the tick silently keeps a rebuild from firing one check notification per row.
        if (keep.Contains(vm.Key))
            vm.SetCheckedSilently(true);
        return vm;
    }

    private IEnumerable<ModelRowViewModel> AllRowVms() => Groups.SelectMany(g => g.Rows);

    private IEnumerable<ModelRowViewModel> CheckableRows() => AllRowVms().Where(r => r.IsCheckable);

    /// <summary>
    /// All checked rows are returned, checkable or not; ModelRowRules.Plan decides what is
    /// eligible.
    /// </summary>
    private List<ModelRow> CheckedRows() => AllRowVms().Where(r => r.IsChecked).Select(r => r.Row).ToList();

    private void OnRowChecked()
    {
        // AllChecked has no backing field, so any row change must raise it by hand.
        OnPropertyChanged(nameof(AllChecked));
        RaiseActionState();
    }

    private static (Brush full, Brush soft) LotBrushes(string hex)
    {
        Color c;
        try
        {
            // An empty or unparsable lot colour falls back on the default swatch. The fallback
            // itself always parses.
            c = (Color)ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(hex) ? FallbackLotHex : hex);
        }
        catch (Exception)
        {
            c = (Color)ColorConverter.ConvertFromString(FallbackLotHex);
        }
        // The full brush drops any alpha from the parsed colour. The soft brush uses alpha 0x26,
        // about 15% opacity, for tinted backgrounds.
        var full = new SolidColorBrush(Color.FromRgb(c.R, c.G, c.B));
        // Frozen brushes can be shared by every row of the group and read from any thread.
        full.Freeze();
        var soft = new SolidColorBrush(Color.FromArgb(0x26, c.R, c.G, c.B));
        soft.Freeze();
        return (full, soft);
    }

    // ──────────────────────────────────────────────────────────────
    // Actions — plan, confirm, execute, recap
    // ──────────────────────────────────────────────────────────────

    /// <summary>Document writes gate on the ownership decision; an unreadable decision counts as
    /// blocked. The preview never blocks.</summary>
    private bool WritesBlocked
    {
        get
        {
            if (_preview)
                return false;
            // If the ownership service throws, writes count as blocked.
            try { return DocumentOwnershipService.BlocksActiveWrites; }
            catch (Exception) { return true; }
        }
    }

    /// <summary>
    /// A fresh context per call, so WritesBlocked reflects the ownership decision at the moment of
    /// planning.
    /// </summary>
    private ModelActionContext Context() => new()
    {
        FolderUsable = _folderUsable,
        HasDocument = _hasDocument,
        LinksKnown = _linksKnown,
        WritesBlocked = WritesBlocked,
    };

    private bool CanRun(ModelAction action)
    {
        // Any running action, load or folder probe disables every action.
        if (IsBusy || IsLoading || _probingFolder || _disposed)
            return false;
        // The button is enabled only when the plan finds at least one eligible row.
        var plan = ModelRowRules.Plan(action, CheckedRows(), _rows, Context());
        return plan.Eligible.Count > 0;
    }

    private string ActionTooltip(ModelAction action)
    {
        // Checks run in a fixed order, and the first match wins: busy, folder, document, links,
        // blocked writes, nothing checked, nothing eligible, then the action's normal text.
        if (IsBusy)
            return LocalizationService.GetString("Mdl_Tip_Busy");
        if (!_folderUsable)
        {
            // With an unusable folder, Link and Replace always get the folder line. Download keeps
            // its normal text when its plan still finds eligible rows.
            if (action != ModelAction.Download || !CanRun(ModelAction.Download))
                return LocalizationService.GetString("Mdl_Tip_FolderUnusable");
        }
        if (action != ModelAction.Download)
        {
            if (!_hasDocument)
                return LocalizationService.GetString("Mdl_Tip_NoDocument");
            if (!_linksKnown)
                return LocalizationService.GetString("Mdl_Tip_LinksUnknown");
            if (WritesBlocked)
            {
                string held = null;
                try { held = DocumentOwnershipService.ActiveBlockedTooltip; }
                catch (Exception) { /* the generic line below covers it */ }
                return held ?? LocalizationService.GetString("Mdl_Tip_Blocked");
            }
        }
        var checkedRows = CheckedRows();
        if (checkedRows.Count == 0)
            return LocalizationService.GetString("Mdl_Tip_NothingChecked");
        var plan = ModelRowRules.Plan(action, checkedRows, _rows, Context());
        if (plan.Eligible.Count == 0)
        {
            // Each distinct skip reason key is localized once and the results are joined with ";
            // ". For example, three rows skipped for two reasons give two phrases.
            string reasons = string.Join("; ", plan.Skipped.Select(x => x.Item2).Distinct()
                .Select(k => LocalizationService.GetString(k)));
            return SafeFormat(LocalizationService.GetString("Mdl_Tip_NoneEligible"), reasons);
        }
        return action switch
        {
            ModelAction.Download => LocalizationService.GetString("Mdl_Tip_Download"),
            ModelAction.Link => LocalizationService.GetString("Mdl_Tip_Link"),
            _ => LocalizationService.GetString("Mdl_Tip_Replace"),
        };
    }

    /// <summary>Fire-and-forget entry from the command: catches anything that escapes the action
    /// body (would otherwise be an unobserved fault and a stuck busy state).</summary>
    private async Task RunActionAsync(ModelAction action)
    {
        try
        {
            await RunActionCoreAsync(action).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogService.Error(ex, "Maquettes du projet: {Action} aborted", action);
            await OnUiAsync(() =>
            {
                if (_disposed)
                    return;
                // Clears the busy and cancel state left by the aborted body, so the buttons come
                // back.
                IsBusy = false;
                CanCancel = false;
            }).ConfigureAwait(false);
        }
    }

    private async Task RunActionCoreAsync(ModelAction action)
    {
        // The state is re-checked because the command may fire after it changed, and a wrong
        // session closes the tab instead.
        if (_disposed || IsBusy || IsLoading || !SessionStillOurs())
            return;

        // The plan is rebuilt from the current checks, not the one CanRun computed.
        var plan = ModelRowRules.Plan(action, CheckedRows(), _rows, Context());
        if (plan.Eligible.Count == 0)
            return;

        var recap = new ModelRecap();
        // Rows the plan skipped are recorded first, so the recap lists them even when the run is
        // cancelled.
        foreach (var (row, reason) in plan.Skipped)
            recap.AddSkip(SubjectOf(row), reason);

        // The previous source is disposed and replaced. Cancel and Dispose always reach the
        // current one.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        // The worker reads only this snapshot, never the view model's fields. The local paths are
        // copied so a load applied mid-run cannot change them.
        var run = new ActionRun
        {
            Action = action,
            Items = plan.Eligible,
            All = _rows,
            Recap = recap,
            Folder = _folder,
            DocKey = _docKey,
            LinksKnown = _linksKnown,
            Blocked = WritesBlocked,
            LocalPaths = new Dictionary<string, string>(_localPathByModel),
            Token = _cts.Token,
        };

        // The previous recap is hidden while the new run works.
        _recap = null;
        RebuildRecap();
        // Values left by the previous run are reset under the lock, so the first post of this run
        // cannot show them.
        lock (_progressGate)
        {
            _pendingLabel = null;
            _pendingBytes = 0;
            _progressExpected = 0;
        }
        IsBusy = true;
        CanCancel = action == ModelAction.Download; // the cancellable bit is the download
        SetProgress(null, 0, false, null);

        try
        {
            // Each worker runs on a pool thread; ConfigureAwait(false) keeps the continuation off
            // the UI thread.
            switch (action)
            {
                case ModelAction.Download:
                    await Task.Run(() => DownloadCoreAsync(run)).ConfigureAwait(false);
                    break;
                case ModelAction.Link:
                    await Task.Run(() => LinkCoreAsync(run)).ConfigureAwait(false);
                    break;
                case ModelAction.Replace:
                    await Task.Run(() => ReplaceCoreAsync(run)).ConfigureAwait(false);
                    break;
            }
        }
        catch (Exception ex)
        {
            LogService.Error(ex, "Maquettes du projet: {Action} failed", action);
            // A failure that escapes the worker becomes one recap line with the "—" subject.
            // Results already recorded stay in the recap.
            recap.AddFailure("—", "unexpected", ex.Message);
        }

        await OnUiAsync(() =>
        {
            // When the tab closed mid-action, the recap and the scan request are dropped. The
            // refresh below is refused by its own disposed check.
            if (_disposed) // closed mid-action: drop the UI follow-through
                return;
            IsBusy = false;
            CanCancel = false;
            SetProgress(null, 0, false, null);
            _recap = recap;
            RebuildRecap();
            // Request a freshness scan only when the document was actually written to.
            if (run.WroteToDocument)
            {
                try { FreshnessService.RequestScan(MainViewModel.Instance?.CurrentModel); }
                catch (Exception ex) { LogService.Warning("Maquettes du projet: freshness scan not requested ({Message})", ex.Message); }
            }
        }).ConfigureAwait(false);

        // A reload afterwards shows new files, links and flags. It goes through OnUiAsync so
        // RefreshAsync reads its inputs on the UI thread.
        await OnUiAsync(() => RefreshAsync()).ConfigureAwait(false);
    }

    private sealed class ActionRun
    {
        public ModelAction Action;
        public List<ModelRow> Items;
        public IReadOnlyList<ModelRow> All;
        public ModelRecap Recap;
        public string Folder;
        public string DocKey;
        public bool LinksKnown;
        /// <summary>
        /// Captured once when the run starts, so ownership changes during the run are not seen by
        /// it.
        /// </summary>
        public bool Blocked;
        public Dictionary<string, string> LocalPaths;
        public CancellationToken Token;
        /// <summary>Set once the run wrote to the Revit document (unload, reload, link, re-point).</summary>
        public bool WroteToDocument;
    }

    // — Download / Download-and-link —

    private async Task DownloadCoreAsync(ActionRun run)
    {
        // Items are processed one at a time. Cancellation is checked before each item and after
        // each presign. For example, cancelling before the third of five items (i = 2) records 3
        // as not processed.
        int n = run.Items.Count;
        for (int i = 0; i < n; i++)
        {
            if (run.Token.IsCancellationRequested)
            {
                run.Recap.AddNotProcessed(n - i);
                return;
            }

            var row = run.Items[i];
            var m = row.Model;
            var ver = m.Current;
            string name = SubjectOf(row);

            // Reload-only: the file already is the published version — no download, only a reload.
            if (ModelRowRules.IsReloadOnly(row))
            {
                // A byte count of -1 makes the bar indeterminate for the Revit step.
                PostProgress(SafeFormat(LocalizationService.GetString("Mdl_Progress_Item"), i + 1, n, name), -1, 0);
                await ReloadOnlyAsync(run, row, name).ConfigureAwait(false);
                continue;
            }
            // Each item restarts at 0 bytes with the version's size as the total, under "i + 1 of
            // n".
            PostProgress(SafeFormat(LocalizationService.GetString("Mdl_Progress_Item"), i + 1, n, name), 0, ver.SizeBytes);

            var presign = await CloudServices.Api.PresignVersionDownloadAsync(_projectId, ver.Id, run.Token).ConfigureAwait(false);
            if (run.Token.IsCancellationRequested)
            {
                run.Recap.AddNotProcessed(n - i);
                return;
            }
            if (!presign.Ok)
            {
                LogService.Warning("Maquettes du projet: presign failed for {Model} v{Version} ({Error})", m.Name, ver.VersionNo, presign.Error);
                run.Recap.AddFailure(name, presign.Error);
                continue;
            }

            // The manifest is re-read for each item so entries saved by earlier swaps in this run
            // are seen. A corrupt manifest gives no previous entry.
            var manifest = ModelsManifest.Load(run.Folder);
            var previous = manifest.WasCorrupt ? null : manifest.Find(m.Id);
            if (previous != null && !string.IsNullOrEmpty(previous.RelativePath)
                && ModelFileLayout.ResolveInFolder(run.Folder, previous.RelativePath) == null)
            {
                // A path that resolves outside the folder is ignored and the swap falls back to the
                // layout default.
                LogService.Warning("Maquettes du projet: manifest path outside the folder ignored for {Model}: {Path}", m.Name, previous.RelativePath);
                previous = null;
            }
            // The new entry keeps the previous relative path when there is one, so the file stays
            // where an existing link points. Otherwise it takes the layout default. The version
            // number prefers the presign's number when it is positive.
            var next = new ManifestEntry
            {
                ModelId = m.Id,
                LotCode = m.LotCode,
                ModelName = m.Name,
                VersionId = ver.Id,
                VersionNo = presign.Value.VersionNo > 0 ? presign.Value.VersionNo : ver.VersionNo,
                RelativePath = previous != null && !string.IsNullOrEmpty(previous.RelativePath)
                    ? previous.RelativePath
                    : ModelFileLayout.LocalRelativePath(m.LotCode, m.Name),
                SizeBytes = presign.Value.SizeBytes,
            };

            // The presign's size replaces the total estimated from the version; the label is kept.
            PostProgress(null, 0, presign.Value.SizeBytes);
            // Byte reports from the download pass -1 as total, so the total set just above stays.
            var progress = new BytesProgress(this);
            var result = await ModelFileUpdater.DownloadAndSwapAsync(
                presign.Value.DownloadUrl, presign.Value.SizeBytes, run.Folder, previous, next, progress, run.Token).ConfigureAwait(false);

            // The item being downloaded counts as not processed, along with every item after it.
            if (result.Cancelled)
            {
                run.Recap.AddNotProcessed(n - i);
                return;
            }

            // A loaded link can be unloaded and reloaded around the swap. A link held unloaded
            // only needs its flag cleared after a swap.
            bool linked = run.LinksKnown
                && row.Link == LinkState.Linked
                && row.LinkTypeId.HasValue
                && !row.LinkUnloaded;
            bool linkedUnloaded = run.LinksKnown
                && row.Link == LinkState.Linked
                && row.LinkUnloaded;

            // Old file locked by a loaded link: unload it, retry the swap, then reload the link.
            if (result.Outcome == SwapOutcome.FileInUse && linked)
            {
                // With writes blocked, the link is not unloaded: the downloaded file is discarded,
                // the old file stays, and the recap explains why.
                if (run.Blocked)
                {
                    // Writes are blocked: no unload, the old file stays.
                    ModelFileUpdater.Discard(result);
                    run.Recap.AddFileResult(name, result.Outcome, result.ManifestSaved, result.Error, result.Detail);
                    run.Recap.AddNote(name, "Mdl_Note_UnloadDeclinedForeign");
                    continue;
                }

                PostProgress(LocalizationService.GetString("Mdl_Progress_Revit"), -1, 0);
                // Unloading frees the lock on the old file so the swap can be retried.
                var un = await SafeRevit(() => ModelsDocumentGateway.UnloadAsync(run.DocKey, row.LinkTypeId.Value)).ConfigureAwait(false);
                if (un.Ok)
                {
                    run.WroteToDocument = true;
                    // The first result is kept so the pending download can still be discarded if
                    // the retry throws.
                    var inUse = result;
                    LinkOutcome re;
                    try
                    {
                        try
                        {
                            // The retry runs on a pool thread because it works on disk.
                            result = await Task.Run(
                                    () => ModelFileUpdater.RetrySwap(inUse, run.Folder, previous, next))
                                .ConfigureAwait(false);
                            if (result.Outcome == SwapOutcome.FileInUse)
                                ModelFileUpdater.Discard(result); // still locked: the on-disk file is not the new one
                        }
                        catch (Exception ex)
                        {
                            LogService.Error(ex, "Maquettes du projet: swap retry failed for {Model}", m.Name);
                            ModelFileUpdater.Discard(inUse);
                            result = new ModelFileResult { Outcome = SwapOutcome.Failed, Error = "swap_failed", Detail = ex.Message };
                        }
                    }
                    finally
                    {
                        // Reload regardless of outcome — the link is re-established with whatever
                        // file is now on disk.
                        re = await SafeRevit(() => ModelsDocumentGateway.ReloadAsync(run.DocKey, row.LinkTypeId.Value)).ConfigureAwait(false);
                    }
                    // The recap gets the retry's outcome, not the first FileInUse.
                    run.Recap.AddFileResult(name, result.Outcome, result.ManifestSaved, result.Error, result.Detail);
                    if (result.Succeeded)
                        NotReloadedLinks.MarkSwapped(m.Id);
                    // A reload clears the held flag. A failed reload after a good swap gets a
                    // note. A failed reload after a failed swap leaves the link unloaded and says
                    // so.
                    if (re.Ok)
                        NotReloadedLinks.ClearForDocument(run.DocKey, m.Id);
                    else if (result.Succeeded)
                        // A failed swap already carries its own error row, so only a successful one
                        // gets the reload failure.
                        AddReloadFailed(run.Recap, name, re);
                    else
                    {
                        LogService.Warning("Maquettes du projet: {Model} left unloaded ({Error}: {Detail})", name, re.Error, re.Detail);
                        run.Recap.AddNote(name, "Mdl_Note_UnloadedNotReloaded");
                    }
                    continue;
                }
                // A failed unload falls through to the path below, where the locked swap is
                // discarded and recorded as file in use.
                LogService.Warning("Maquettes du projet: unload before swap failed for {Model} ({Error}: {Detail})", m.Name, un.Error, un.Detail);
            }

            // A swap still blocked by a lock leaves the pending download unused; it is discarded.
            if (result.Outcome == SwapOutcome.FileInUse)
                ModelFileUpdater.Discard(result);

            run.Recap.AddFileResult(name, result.Outcome, result.ManifestSaved, result.Error, result.Detail);
            if (result.Succeeded)
            {
                // The swap is marked for the model whether or not any link reloads it.
                NotReloadedLinks.MarkSwapped(m.Id);
                // A swap under a link that is held unloaded: the flag for this document goes.
                if (linkedUnloaded)
                    NotReloadedLinks.ClearForDocument(run.DocKey, m.Id);
                if (linked) // loaded link: reload it so it picks up the new file
                {
                    // With writes blocked, the new file stays on disk and the recap says the
                    // reload was skipped.
                    if (run.Blocked)
                    {
                        // Writes are blocked: keep the new file, say so in the recap.
                        run.Recap.AddNote(name, "Mdl_Note_ReloadSkippedForeign");
                        continue;
                    }
                    PostProgress(LocalizationService.GetString("Mdl_Progress_Revit"), -1, 0);
                    var re = await SafeRevit(() => ModelsDocumentGateway.ReloadAsync(run.DocKey, row.LinkTypeId.Value)).ConfigureAwait(false);
                    // The reload attempt counts as a write whatever its outcome, so a freshness
                    // scan is still requested.
                    run.WroteToDocument = true;
                    if (re.Ok)
                        NotReloadedLinks.ClearForDocument(run.DocKey, m.Id);
                    else
                        AddReloadFailed(run.Recap, name, re);
                }
            }
        }
    }

    /// <summary>"Reload only" for a model whose file already is the published version: the link is
    /// reloaded when no checkout blocks the write; otherwise the reason goes to the recap.</summary>
    private async Task ReloadOnlyAsync(ActionRun run, ModelRow row, string name)
    {
        // A blocked run skips the reload with the blocked reason. Nothing is written and no scan
        // is requested.
        if (run.Blocked)
        {
            run.Recap.AddSkip(name, "Mdl_Skip_Blocked");
            return;
        }
        PostProgress(LocalizationService.GetString("Mdl_Progress_Revit"), -1, 0);
        // The link is reloaded from its current file; nothing is downloaded on this path.
        var re = await SafeRevit(() => ModelsDocumentGateway.ReloadAsync(run.DocKey, row.LinkTypeId.Value)).ConfigureAwait(false);
        if (re.Ok)
        {
            run.WroteToDocument = true;
            NotReloadedLinks.ClearForDocument(run.DocKey, row.Model.Id);
            run.Recap.AddNote(name, "Mdl_Note_LinkReloaded");
        }
        else
        {
            LogService.Warning("Maquettes du projet: reload-only failed for {Model} ({Error}: {Detail})", name, re.Error, re.Detail);
            run.Recap.AddFailure(name, re.Error, re.Detail);
        }
    }

    /// <summary>Logs a failed automatic reload and adds a note-level recap line for it.</summary>
    private static void AddReloadFailed(ModelRecap recap, string name, LinkOutcome o)
    {
        // Recorded as a note rather than a failure, because the file itself was updated.
        LogService.Warning("Maquettes du projet: reload failed for {Model} ({Error}: {Detail})", name, o.Error, o.Detail);
        recap.AddNote(name, "Mdl_Note_ReloadFailed", ErrorSentence(o.Error));
    }

    // — Link / Replace (document side) —

    /// <summary>One Revit batch for the whole selection.</summary>
    private async Task LinkCoreAsync(ActionRun run)
    {
        // Rows without a local path fail with file_missing before the batch. All other paths go to
        // Revit in a single call.
        PostProgress(LocalizationService.GetString("Mdl_Progress_Revit"), -1, 0);
        var byPath = new Dictionary<string, ModelRow>(StringComparer.OrdinalIgnoreCase);
        var paths = new List<string>();
        foreach (var row in run.Items)
        {
            if (!run.LocalPaths.TryGetValue(row.Model.Id, out var path) || string.IsNullOrEmpty(path))
            {
                run.Recap.AddFailure(SubjectOf(row), "file_missing");
                continue;
            }
            // Paths are matched case-insensitively when outcomes come back.
            byPath[path] = row;
            paths.Add(path);
        }
        // When every row failed the path lookup, no Revit call is made.
        if (paths.Count == 0)
            return;

        IReadOnlyList<LinkOutcome> results;
        try
        {
            results = await ModelsDocumentGateway.CreateLinksAsync(run.DocKey, paths).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogService.Warning("Maquettes du projet: link batch not run ({Type}: {Message})", ex.GetType().Name, ex.Message);
            // A batch that throws fails every submitted path with revit_unavailable and the
            // exception text.
            foreach (var path in paths)
                run.Recap.AddFailure(SubjectOf(byPath[path]), "revit_unavailable", ex.Message);
            return;
        }
        foreach (var o in results)
        {
            // An outcome whose path matches no row is named by its file name instead.
            string subject = o.Path != null && byPath.TryGetValue(o.Path, out var row) ? SubjectOf(row) : SafeName(o.Path);
            if (o.Ok)
            {
                run.Recap.AddLinked();
                run.WroteToDocument = true;
                // A fresh link starts without a "not reloaded" flag.
                if (o.Path != null && byPath.TryGetValue(o.Path, out var linked) && linked.Model?.Id != null)
                    NotReloadedLinks.ClearForDocument(run.DocKey, linked.Model.Id);
                // The origin fallback is noted in the recap so a wrong placement is findable later.
                if (o.UsedOriginFallback)
                    run.Recap.AddNote(subject, "Mdl_Recap_OriginFallback");
            }
            else
            {
                LogService.Warning("Maquettes du projet: link failed for {Path} ({Error}: {Detail})", o.Path, o.Error, o.Detail);
                run.Recap.AddFailure(subject, o.Error, o.Detail);
            }
        }
    }

    /// <summary>One re-point batch: each checked link is pointed at its candidate model's local file.</summary>
    private async Task ReplaceCoreAsync(ActionRun run)
    {
        // Each checked link row is paired with the local file of its candidate published row from
        // ModelRowRules.CandidateRow. Rows with no candidate path, or no link type id, fail with
        // file_missing.
        PostProgress(LocalizationService.GetString("Mdl_Progress_Revit"), -1, 0);
        var pairs = new List<(long typeId, string path)>();
        var byType = new Dictionary<long, string>();
        var modelByType = new Dictionary<long, string>();
        foreach (var row in run.Items)
        {
            var candidate = ModelRowRules.CandidateRow(row, run.All);
            string matchedPath = null;
            if (candidate != null && candidate.Model?.Id != null)
                run.LocalPaths.TryGetValue(candidate.Model.Id, out matchedPath);
            string subject = SubjectOf(row);
            if (string.IsNullOrEmpty(matchedPath) || !row.LinkTypeId.HasValue)
            {
                run.Recap.AddFailure(subject, "file_missing");
                continue;
            }
            // Link type ids key the pairs. The two maps turn each outcome's TypeId back into a
            // recap subject and a model id.
            pairs.Add((row.LinkTypeId.Value, matchedPath));
            byType[row.LinkTypeId.Value] = subject;
            modelByType[row.LinkTypeId.Value] = candidate.Model.Id;
        }
        // Each skipped row already has its own recap line.
        if (pairs.Count == 0)
            return; // all skipped (each already had its own recap row)

        IReadOnlyList<LinkOutcome> outcomes;
        try
        {
            outcomes = await ModelsDocumentGateway.RepointAsync(run.DocKey, pairs).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogService.Warning("Maquettes du projet: re-point batch not run ({Type}: {Message})", ex.GetType().Name, ex.Message);
            // A batch that throws fails every pair with revit_unavailable.
            foreach (var p in pairs)
                run.Recap.AddFailure(byType[p.typeId], "revit_unavailable", ex.Message);
            return;
        }
        foreach (var o in outcomes)
        {
            // An outcome whose type id is unknown is named by its file name instead.
            string subject = byType.TryGetValue(o.TypeId, out var s) ? s : SafeName(o.Path);
            if (o.Ok)
            {
                run.Recap.AddReplaced();
                run.WroteToDocument = true;
                // After a re-point, the held flag of the new model for this document is cleared.
                if (modelByType.TryGetValue(o.TypeId, out var modelId))
                    NotReloadedLinks.ClearForDocument(run.DocKey, modelId);
            }
            else
            {
                LogService.Warning("Maquettes du projet: re-point failed for {Type} ({Error}: {Detail})", o.TypeId, o.Error, o.Detail);
                run.Recap.AddFailure(subject, o.Error, o.Detail);
            }
        }
    }

    /// <summary>Last-resort containment for Revit calls that throw: a thrown call counts as a
    /// "Revit unavailable" outcome, so the work done on disk before still stands.</summary>
    private static async Task<LinkOutcome> SafeRevit(Func<Task<LinkOutcome>> hop)
    {
        try
        {
            // A null outcome counts as revit_error.
            return await hop().ConfigureAwait(false) ?? new LinkOutcome { Error = "revit_error" };
        }
        catch (Exception ex)
        {
            LogService.Warning("Maquettes du projet: Revit hop failed ({Type}: {Message})", ex.GetType().Name, ex.Message);
            return new LinkOutcome { Error = "revit_unavailable", Detail = ex.Message };
        }
    }

    // ──────────────────────────────────────────────────────────────
    // Cancel / progress / recap
    // ──────────────────────────────────────────────────────────────

    private void Cancel()
    {
        // Cancel only signals the token. The download worker notices it between steps or inside
        // the transfer.
        try { _cts?.Cancel(); }
        catch (ObjectDisposedException) { }
        // The button disables at once, even before the worker stops.
        CanCancel = false;
    }

    /// <summary>Progress from the worker thread: latest values win, one dispatcher post at most in
    /// flight. A negative expected total keeps the current one.</summary>
    private void PostProgress(string label, long bytes, long expected)
    {
        // A null label keeps the previous one. A negative total keeps the current total, while the
        // byte count is always replaced.
        lock (_progressGate)
        {
            if (label != null)
                _pendingLabel = label;
            _pendingBytes = bytes;
            if (expected >= 0)
                _progressExpected = expected;
        }
        // Exchange returns the old flag. When a post is already queued, this call stops here and
        // the queued post reads these newest values.
        if (Interlocked.Exchange(ref _progressPosted, 1) == 1)
            return;
        _ui.BeginInvoke(() =>
        {
            // The flag is reset before the values are read, so a report arriving now schedules
            // another post instead of being lost.
            Interlocked.Exchange(ref _progressPosted, 0);
            // A post that lands after the run ended or the tab closed is ignored; the final reset
            // already ran.
            if (_disposed || !IsBusy)
                return;
            string l;
            long b, e;
            lock (_progressGate)
            {
                l = _pendingLabel;
                b = _pendingBytes;
                e = _progressExpected;
            }
            // A negative byte count means indeterminate. The total is passed only when it is
            // positive and the byte count is known.
            SetProgress(l, b, b < 0, e > 0 && b >= 0 ? e : null);
        }, DispatcherPriority.Background);
    }

    private void SetProgress(string label, long bytes, bool indeterminate, long? expected)
    {
        ProgressLabel = label;
        ProgressIndeterminate = indeterminate;
        if (indeterminate || expected == null || expected <= 0)
        {
            ProgressValue = 0;
            ProgressBytes = null;
            return;
        }
        // The value is clamped to 0-100. For example, 52,428,800 of 104,857,600 bytes gives 50,
        // shown as "50.0" and "100.0" MB in the current culture.
        ProgressValue = Math.Max(0, Math.Min(100, bytes * 100.0 / expected.Value));
        ProgressBytes = SafeFormat(LocalizationService.GetString("Mdl_Progress_Bytes"),
            (bytes / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.CurrentCulture),
            (expected.Value / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.CurrentCulture));
    }

    private sealed class BytesProgress(ProjectModelsViewModel vm) : IProgress<long>
    {
        /// <summary>
        /// Each report keeps the label and the total and updates only the bytes.
        /// </summary>
        public void Report(long value) => vm.PostProgress(null, value, -1);
    }

    private void RebuildRecap()
    {
        // The lines are rebuilt from the recap every time; a null recap leaves the list empty.
        RecapLines.Clear();
        if (_recap != null)
        {
            foreach (var line in _recap.Lines)
                RecapLines.Add(RecapLineVm(line));
            // Items left unprocessed by a cancel appear as one closing skip-style line with their
            // count.
            if (_recap.NotProcessed > 0)
                RecapLines.Add(new ModelRecapLineViewModel
                {
                    IsSkip = true,
                    Text = SafeFormat(LocalizationService.GetString("Mdl_Recap_Cancelled"), _recap.NotProcessed),
                });
        }
        OnPropertyChanged(nameof(IsRecapVisible));
        OnPropertyChanged(nameof(RecapSummary));
    }

    private static ModelRecapLineViewModel RecapLineVm(RecapLine line)
    {
        var vm = new ModelRecapLineViewModel
        {
            IsFailure = line.Kind == RecapLineKind.Failure,
            IsSkip = line.Kind == RecapLineKind.Skip,
            IsNote = line.Kind == RecapLineKind.Note,
            Tooltip = string.IsNullOrWhiteSpace(line.Detail) ? null : line.Detail,
        };
        // For a note, the subject is argument {0} of the note's text and its own arguments follow.
        // Failures and skips are formatted first, then wrapped with the subject in the shared
        // recap line.
        if (line.Kind == RecapLineKind.Note)
        {
            object[] noteArgs = new object[] { line.Subject }.Concat(line.Args ?? Array.Empty<object>()).ToArray();
            vm.Text = SafeFormat(LocalizationService.GetString(line.Key), noteArgs);
        }
        else
        {
            string reason = SafeFormat(LocalizationService.GetString(line.Key), line.Args ?? Array.Empty<object>());
            vm.Text = SafeFormat(LocalizationService.GetString("Mdl_Recap_Line"), line.Subject, reason);
        }
        return vm;
    }

    // ──────────────────────────────────────────────────────────────
    // Mutable folder
    // ──────────────────────────────────────────────────────────────

    private void ChangeFolder()
    {
        // The folder cannot change during an action, because the run already holds the old folder.
        if (IsBusy || _disposed)
            return;
        string picked;
        try
        {
            // The picker runs modally on the UI thread. Without an owner handle, IntPtr.Zero is
            // passed.
            picked = NativeFolderPicker.Pick(LocalizationService.GetString("Mdl_Folder_PickTitle"), OwnerHandle?.Invoke() ?? IntPtr.Zero);
        }
        catch (Exception ex)
        {
            LogService.Warning("Maquettes du projet: folder picker failed ({Message})", ex.Message);
            return;
        }
        if (string.IsNullOrWhiteSpace(picked))
            return;
        // The pick is probed before it is used; see ApplyFolderChoiceAsync.
        _ = ApplyFolderChoiceAsync(picked.Trim());
    }

    /// <summary>Validate the chosen folder off-thread before persisting it: a non-writable pick keeps
    /// the setting untouched and names the folder in the warning.</summary>
    private async Task ApplyFolderChoiceAsync(string picked)
    {
        _probingFolder = true; // hold Download/Refresh off until the probe resolves the state
        RaiseActionState();
        bool usable;
        // A probe that throws counts as not writable.
        try { usable = await Task.Run(() => FolderProbe.IsWritable(picked)).ConfigureAwait(false); }
        catch (Exception) { usable = false; }
        await OnUiAsync(() =>
        {
            // The probe flag is cleared before the disposed check, so the commands are released in
            // every case.
            _probingFolder = false;
            RaiseActionState();
            if (_disposed)
                return;
            if (IsBusy)
            {
                // An action opened mid-probe must not get its folder swapped under it.
                LogService.Warning("Maquettes du projet: folder choice ignored, an action is running");
                return;
            }
            if (!usable)
            {
                LogService.Warning("Maquettes du projet: chosen folder not writable {Folder}", picked);
                // A rejected pick leaves the setting and the current folder untouched; only the
                // message changes and names the pick.
                _folderMessageKey = "Mdl_FolderRejected";
                _folderMessageArg = picked;
                RaiseAllState();
                return;
            }
            // A setting that cannot be saved still applies for this session.
            try { UiSettingsStore.Set(FolderSettingPrefix + _projectId, picked); }
            catch (Exception ex) { LogService.Warning("Maquettes du projet: folder setting not saved ({Message})", ex.Message); }
            LogService.Info("Maquettes du projet: folder set to {Folder} for project {ProjectId}", picked, _projectId);
            _folder = picked;
            _folderIsDefault = false;
            // The refresh reads the stored setting again, which now holds this folder and wins
            // over any default.
            _ = RefreshAsync();
        }).ConfigureAwait(false);
    }

    private void OpenFolder()
    {
        // Starts from the configured folder. Nothing opens when no folder is set.
        string dir = _folder;
        try
        {
            // Folders are created lazily: walk up to the nearest existing ancestor before shelling out.
            while (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                dir = Path.GetDirectoryName(dir);
            if (string.IsNullOrEmpty(dir))
                return;
            // Opened through the shell, which shows it in the file browser.
            Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
        }
        catch (Exception ex) { LogService.Warning("Maquettes du projet: open folder failed ({Message})", ex.Message); }
    }

    private void OpenWeb()
    {
        try
        {
            // The project id is part of the page address.
            Process.Start(new ProcessStartInfo($"https://lordador.com/app/synthesis/{_projectId}/models") { UseShellExecute = true });
        }
        catch (Exception ex) { LogService.Warning("Maquettes du projet: open web page failed ({Message})", ex.Message); }
    }

    /// <summary>Opens the web models page on the user's own lot, ready to import.</summary>
    private void OpenPublish()
    {
        string code = CloudSession.MyLotCode;
        if (string.IsNullOrEmpty(code))
            return;
        try
        {
            // The lot code is escaped before it goes into the query string.
            Process.Start(new ProcessStartInfo($"https://lordador.com/app/synthesis/{_projectId}/models?lot={Uri.EscapeDataString(code)}&import=1") { UseShellExecute = true });
        }
        catch (Exception ex) { LogService.Warning("Maquettes du projet: open publish page failed ({Message})", ex.Message); }
    }

    // ──────────────────────────────────────────────────────────────
    // Ambient guards (project switch / closed document mid-flight)
    // ──────────────────────────────────────────────────────────────

    /// <summary>True while this tab still serves the right project and a live model; otherwise asks the
    /// host to close the view.</summary>
    private bool SessionStillOurs()
    {
        if (_preview)
            return true;
        var m = MainViewModel.Instance;
        // Both the session's project and the current model's cloud project must match this tab,
        // compared case-insensitively.
        bool ok = string.Equals(CloudSession.CurrentProjectId, _projectId, StringComparison.OrdinalIgnoreCase)
                  && m?.CurrentModel != null
                  && string.Equals(m.CurrentModel.CloudProjectId, _projectId, StringComparison.OrdinalIgnoreCase);
        // A mismatch asks the host to close the tab.
        if (!ok)
            CloseRequested?.Invoke(this, EventArgs.Empty);
        return ok;
    }

    private void OnMainPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (_disposed)
            return;
        // An empty property name means every property changed, so it is checked too.
        if (e.PropertyName == nameof(MainViewModel.HasProject) || e.PropertyName == nameof(MainViewModel.CurrentProjectName)
            || string.IsNullOrEmpty(e.PropertyName))
            SessionStillOurs();
    }

    /// <summary>Ownership decision changed: re-render the button states and tooltips and check whether
    /// the active document is still the one loaded.</summary>
    private void OnOwnershipChanged(object sender, EventArgs e)
    {
        if (_disposed)
            return;
        // Ownership affects WritesBlocked, so the tooltips and command states are refreshed at
        // once.
        RaiseActionState();
        _ = CheckDocumentAsync();
    }

    /// <summary>When the active Revit document's identity differs from the one the load happened on,
    /// reload.</summary>
    internal async Task CheckDocumentAsync()
    {
        // Skipped before the first load and during an action; an action finishes with its own
        // refresh.
        if (_disposed || _preview || _checkingDocument || !_loadedOnce || IsBusy)
            return;
        _checkingDocument = true;
        string key = null;
        // The key is read without a UI-thread hop. An unreadable key is logged at debug level.
        try { key = await ModelsDocumentGateway.ActiveDocKeyAsync().ConfigureAwait(false); }
        catch (Exception ex) { LogService.Debug("Maquettes du projet: active document key unreadable ({Message})", ex.Message); }
        await OnUiAsync(() =>
        {
            _checkingDocument = false;
            // An unknown key triggers no refresh; a later event can try again.
            if (_disposed || key == null || IsBusy)
                return;
            // The keys are compared ordinally. A load with no document key compares as "", so any
            // non-empty key triggers a refresh.
            if (string.Equals(key, _docKey ?? "", StringComparison.Ordinal))
                return;
            LogService.Info("Maquettes du projet: active document changed — refreshing");
            _ = RefreshAsync();
        }).ConfigureAwait(false);
    }

    private void OnCultureChanged(object sender, EventArgs e)
    {
        if (_disposed)
            return;
        // Group titles, row texts and recap lines hold already localized strings, so they are
        // rebuilt rather than only re-raised.
        RebuildGroups();
        RebuildRecap();
        RaiseAllState();
    }

    // ──────────────────────────────────────────────────────────────
    // Property notification helpers
    // ──────────────────────────────────────────────────────────────

    private void RaiseListState()
    {
        // Raises flow down: RaiseAllState calls this, and this calls RaiseActionState.
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(ShowEmpty));
        OnPropertyChanged(nameof(ShowLoading));
        OnPropertyChanged(nameof(AllChecked));
        RaiseActionState();
    }

    private void RaiseActionState()
    {
        OnPropertyChanged(nameof(DownloadTooltip));
        OnPropertyChanged(nameof(LinkTooltip));
        OnPropertyChanged(nameof(ReplaceTooltip));
        // Asks WPF to re-run every command's CanExecute.
        CommandManager.InvalidateRequerySuggested();
    }

    private void RaiseAllState()
    {
        OnPropertyChanged(nameof(FolderPath));
        OnPropertyChanged(nameof(DocumentText));
        OnPropertyChanged(nameof(HasDocumentText));
        OnPropertyChanged(nameof(FolderIsDefault));
        OnPropertyChanged(nameof(FolderMessage));
        OnPropertyChanged(nameof(HasFolderMessage));
        OnPropertyChanged(nameof(ErrorText));
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(RecapSummary));
        OnPropertyChanged(nameof(HasMyLotLine));
        OnPropertyChanged(nameof(MyLotLine));
        OnPropertyChanged(nameof(MyLotLineIsAlert));
        RaiseListState();
    }

    // ──────────────────────────────────────────────────────────────
    // Dispatcher / error-text helpers
    // ──────────────────────────────────────────────────────────────

    private Task OnUiAsync(Action a)
    {
        // On the UI thread the action runs inline, which keeps the caller's order; from any other
        // thread it is queued on the dispatcher.
        if (_ui.CheckAccess())
        {
            a();
            return Task.CompletedTask;
        }
        return _ui.InvokeAsync(a).Task;
    }

    /// <summary>
    /// Unwrap makes the caller wait for the inner task too, not just for its start on the
    /// dispatcher.
    /// </summary>
    private Task OnUiAsync(Func<Task> a) => _ui.CheckAccess() ? a() : _ui.InvokeAsync(a).Task.Unwrap();

    /// <summary>Raw error code → localized sentence ("Mdl_Err_*"); unknown → "Mdl_Err_Generic".</summary>
    internal static string ErrorSentence(string code)
    {
        // An unknown code goes into the generic sentence, shown as "?" when it is null.
        string key = LotModelsErrorKeys.ForCode(code);
        return key != null ? LocalizationService.GetString(key) : SafeFormat(LocalizationService.GetString("Mdl_Err_Generic"), code ?? "?");
    }

    /// <summary>Recap-line subject: the model name, or the file name for link-only rows.</summary>
    private static string SubjectOf(ModelRow row)
    {
        if (row == null)
            return "—";
        // Untracked rows have no model, so their link file name is used.
        return row.Kind == ModelRowKind.Published ? (row.Model?.Name ?? "—") : SafeName(row.LinkPath);
    }

    private static string SafeName(string path)
    {
        if (string.IsNullOrEmpty(path))
            return "—";
        // Forward slashes become backslashes, so "a/b/c.rvt" gives "c.rvt". An invalid path
        // returns the raw text.
        try { return Path.GetFileName(path.Replace('/', '\\')); }
        catch (ArgumentException) { return path; }
    }

    private static string SafeFormat(string format, params object[] args)
    {
        if (format == null)
            return "";
        // A broken translation template returns its raw text instead of throwing.
        try { return string.Format(CultureInfo.CurrentCulture, format, args); }
        catch (FormatException) { return format; }
    }

    // ──────────────────────────────────────────────────────────────
    // Design preview ingress
    // ──────────────────────────────────────────────────────────────

    internal void LoadPreview(
        LotModelsSnapshot snapshot,
        ModelsManifest manifest,
        string folder,
        bool folderUsable,
        IReadOnlyList<DocLink> links,
        Func<string, (bool exists, long length)> probe,
        List<LotEntry> lots,
        string listError,
        ModelRecap recap,
        IEnumerable<string> notReloadedModelIds = null)
    {
        // Marks the view model as a preview, which turns off session checks, ownership blocking
        // and reloads.
        _preview = true;
        // A fixed document stands in for Revit, and a list error empties the snapshot just as a
        // failed cloud list would.
        var r = new LoadResult
        {
            Doc = new ModelsDocInfo
            {
                HasDocument = true,
                DocKey = "preview",
                Title = "SKY TOWER_SYN.rvt",
                Links = links ?? new List<DocLink>(),
            },
            Folder = folder,
            FolderIsDefault = true,
            FolderUsable = folderUsable,
            Snapshot = listError == null ? snapshot : null,
            ListError = listError,
        };
        if (r.Snapshot != null)
        {
            // The caller's probe replaces ProbeFile, so rows render without touching disk.
            r.Rows = ModelRowBuilder.Build(snapshot, manifest, folder, r.Doc.Links, probe);
            // Design preview: mark the designated held links so the tick variant renders.
            var flagged = new HashSet<string>(notReloadedModelIds ?? Array.Empty<string>(), StringComparer.Ordinal);
            // Only the given model ids show the held "not reloaded" flag.
            NotReloadedLinks.Apply(r.Rows, flagged.Contains);
            foreach (var m in snapshot.Models)
                r.LocalPaths[m.Id] = LocalPathOf(folder, manifest, m);
        }
        // The same Apply path as a live load, so the preview renders with the real bindings.
        Apply(r, lots);
        // Design only: pre-check two rows so the preview shows checked action states.
        foreach (var vm in CheckableRows().Take(2))
            vm.SetCheckedSilently(true);
        // One notification covers the two rows checked silently above.
        OnRowChecked();
        _recap = recap;
        // The recap is shown as it was passed in, with no run behind it.
        RebuildRecap();
    }
}
