/*
 * Drives the viewpoint strip, preview and capture actions for one BCF topic. Load indexes the
 * topic's viewpoint rows and builds thumbs for the rows the plate partition returns. It then picks
 * a selection and starts a background read of each row's stored artefacts, which are decoded into
 * two frozen bitmap sizes and attached back on the UI dispatcher. Capture, import, update and
 * annotation write blobs through the artefact writer, add or remove rows through the topic source,
 * then raise ViewpointsChanged so the owner reloads the panel. A generation counter lets async
 * continuations drop stale results, and IsBusy plus RaiseGuards keep command guards and per-thumb
 * action states in step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Lordador.UI.Controls;
using Lordador.UI.Helpers;
using Production.Models;
using Production.Services;
using Production.Services.Data;
using Production.Services.Data.Viewpoints;
using Production.Services.Revit;
using Production.UI.ViewModels.Annotation;
using Production.UI.Views.Annotation;
using Serilog;

namespace Production.UI.ViewModels.Bcf;

/// <summary>The VM behind <c>ViewpointPanel</c>: the horizontal thumbnail strip, the snapshot preview
/// behind it, and the snapshot button, for the selected topic.</summary>
/// <remarks>
/// The panel is the glue between two sources: the topic's viewpoint rows and the snapshot artefacts,
/// which are read through <see cref="ViewpointArtefactReader"/> and decoded off the UI thread.
/// <see cref="Load"/> wires them together.
/// </remarks>
public sealed partial class ViewpointPanelViewModel : ObservableObject
{
    // The panel's own decode widths: the strip tile and the preview.
    private const int ThumbDecodeWidth = 96;
    private const int PlateDecodeWidth = 1024;

    /// <summary>
    /// Used only to format the limit inside size messages; the size checks themselves go through
    /// BcfAttachmentLimits.Fits.
    /// </summary>
    private const long MaxAttachmentBytes = BcfAttachmentLimits.MaxAttachmentBytes;

    /// <summary>
    /// Topic source for adding and removing viewpoint rows; the Revit service captures, replays and
    /// reports the active document; the writer and reader move the per-viewpoint blobs.
    /// </summary>
    private readonly IBcfTopicSource _topics;
    private readonly IRevitViewpointService _revit;
    private readonly ViewpointArtefactWriter _writer;
    private readonly ViewpointArtefactReader _reader;
    private readonly ProductionPreferences _prefs;

    /// <summary>
    /// Captured on the constructing thread, so the view model must be created on the UI thread;
    /// Marshal uses it to bring background decode results back.
    /// </summary>
    private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;

    /// <summary>
    /// The topic set by the last Load; null after Clear, which disables capture and import. Long
    /// operations compare its Id to the one they started with to notice a topic switch.
    /// </summary>
    private BcfTopic? _topic;
    /// <summary>
    /// The org the blobs are read from and written to; operations copy it into a local before
    /// awaiting so a later Load cannot change it mid-flight.
    /// </summary>
    private Guid _orgId;
    /// <summary>
    /// The current user; IsMine compares each row's CreatedBy with this member's UserId.
    /// </summary>
    private SqmMember? _me;
    /// <summary>
    /// Topic whose artefacts and large previews are cached; when Load sees a different id it
    /// empties those two caches, while the small thumbnail cache is kept.
    /// </summary>
    private Guid _loadedTopicId;
    // Whether the loaded plate is a fall-back plate (PlatePartition); Update from view and Remove are
    // refused against it. Set in Load, cleared in Clear.
    private bool _plateIsFallback;
    /// <summary>
    /// Bumped by Load and Clear. Each async path captures the value it started under and discards
    /// its result if the counter has moved, so late work from a previous topic never touches the
    /// current strip.
    /// </summary>
    private int _generation;
    // Selecting a newly captured or imported viewpoint happens after the plate reloads.
    private Guid? _selectAfterLoad;
    /// <summary>
    /// Sentence waiting for the next Load of the topic stored in _hintAfterLoadTopic; Load shows it
    /// only when that topic is loaded and keeps it queued otherwise.
    /// </summary>
    private string? _hintAfterLoad;
    private Guid _hintAfterLoadTopic;
    /// <summary>
    /// Incremented whenever the user picks or replays a viewpoint; ReplayFirstLiveAsync drops its
    /// automatic replay if this changed while its lookups ran.
    /// </summary>
    private int _userSelection;
    /// <summary>
    /// When set, Fail passes sentences here instead of to HintText. Callers set it before a nested
    /// operation and clear it in finally, so that operation's failure reason can be folded into a
    /// combined message.
    /// </summary>
    private Action<string>? _failRedirect;

    public ViewpointPanelViewModel(
        IBcfTopicSource topics,
        IRevitViewpointService revit,
        ViewpointArtefactWriter writer,
        ViewpointArtefactReader reader,
        ProductionPreferences prefs)
    {
        _topics = topics;
        _revit = revit;
        _writer = writer;
        _reader = reader;
        _prefs = prefs;
    }

    /// <summary>
    /// Rebuilt on every Load from the plate rows only; _byGuid also holds rows the plate leaves
    /// out.
    /// </summary>
    public ObservableCollection<ViewpointThumbViewModel> Thumbs { get; } = new();

    /// <summary>The window that owns the panel's dialogs.</summary>
    public Func<Window?> DialogOwner { get; set; } = () => null;

    /// <summary>
    /// Null when no owner is supplied, in which case the file dialogs use their parameterless
    /// ShowDialog.
    /// </summary>
    private Window? Owner => DialogOwner?.Invoke();

    /// <summary>The selected thumb.</summary>
    [ObservableProperty]
    private ViewpointThumbViewModel? _selected;

    /// <summary>The decoded image behind the preview surface.</summary>
    [ObservableProperty]
    private BitmapSource? _largeImage;

    /// <summary>
    /// Set around capture, removal, import and annotation saving; every change runs RaiseGuards
    /// through OnIsBusyChanged.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Computed, so it has no notification of its own; OnLargeImageChanged and RaiseGuards raise
    /// it.
    /// </summary>
    public bool HasImage => LargeImage is not null;

    /// <summary>
    /// Depends on KindChip alone, which is why OnKindChipChanged raises it.
    /// </summary>
    public bool HasChips => !string.IsNullOrEmpty(KindChip);

    [ObservableProperty]
    private string _kindChip = string.Empty;

    [ObservableProperty]
    private string _elementsChip = string.Empty;

    /// <summary>
    /// The single status line under the strip; SelectInternal and RebuildLocalizedContent clear it.
    /// </summary>
    [ObservableProperty]
    private string? _hintText;

    /// <summary>
    /// These generated hooks forward notifications to the computed properties that depend on the
    /// changed field.
    /// </summary>
    partial void OnLargeImageChanged(BitmapSource? value) => OnPropertyChanged(nameof(HasImage));

    partial void OnKindChipChanged(string value) => OnPropertyChanged(nameof(HasChips));

    partial void OnIsBusyChanged(bool value) => RaiseGuards();

    /// <summary>
    /// Null until the background read has stored an artefact set for the selected row.
    /// </summary>
    public ViewpointArtefactSet? SelectedArtefacts =>
        Selected is null ? null : Find(Selected.Guid);

    /// <summary>The selected viewpoint's originating view name; null for an imported image or when the extras
    /// are missing.</summary>
    public string? SelectedOriginViewName =>
        SelectedArtefacts?.Extras?.Origin?.ViewKind == "image"
            ? null
            : SelectedArtefacts?.Extras?.Origin?.ViewName;

    // ---- Capture ---------------------------------------------------------------------------

    public bool CanCapture =>
        _topic is not null && _revit.HasActiveDocument && !IsBusy;

    /// <summary>
    /// The topic check comes first. When IsBusy is the only obstacle this returns null, so
    /// CapturePlateAsync and CaptureAttachmentAsync return without setting a hint.
    /// </summary>
    public string? CaptureTooltip
    {
        get
        {
            if (_topic is null)
            {
                return Localizer.Instance["Bcf_NoTopicTip"];
            }
            return _revit.HasActiveDocument ? null : Localizer.Instance["Bcf_NoDocumentTip"];
        }
    }

    // ---- Import ----

    /// <summary>Import is available once a topic is loaded and nothing else is running.</summary>
    public bool CanImport => _topic is not null && !IsBusy;

    /// <summary>
    /// Reports only the missing topic; import callers fall back to the busy sentence when this is
    /// null.
    /// </summary>
    public string? ImportTooltip => _topic is null ? Localizer.Instance["Bcf_NoTopicTip"] : null;

    /// <summary>
    /// Needs a selection, an idle panel, authorship and an editable layer in the cached artefacts.
    /// </summary>
    public bool CanAnnotate => Selected is not null && !IsBusy && CanAnnotateViewpoint(Selected.Guid);

    /// <summary>
    /// Whether the viewpoint can be annotated: the current user is its author and its artefact set holds an
    /// editable layer. The decision is sync and never probes storage.
    /// </summary>
    /// <param name="guid">Viewpoint id.</param>
    public bool CanAnnotateViewpoint(Guid guid)
    {
        // The row may be any loaded row, not only one shown on the plate; an unknown guid or
        // another author's row fails here.
        if (!_byGuid.TryGetValue(guid, out BcfViewpoint? viewpoint) || !IsMine(viewpoint))
        {
            return false;
        }
        // The set is null until LoadArtefactsAsync has read it, so annotation stays unavailable
        // for a row still loading.
        var set = Find(guid);
        return set is not null && set.HasEditableLayer;
    }

    public string? AnnotateTooltip =>
        Selected is null ? Localizer.Instance["Bcf_NoCaptureTip"] : AnnotateTooltipFor(Selected.Guid);

    /// <summary>Per-viewpoint "why can't I annotate" reason; null when annotation is available.</summary>
    public string? AnnotateTooltipFor(Guid guid)
    {
        // Checks run in the same order as CanAnnotateViewpoint, so the reason returned is the
        // first one that blocks annotation.
        if (!_byGuid.TryGetValue(guid, out BcfViewpoint? viewpoint))
        {
            return Localizer.Instance["Bcf_NoCaptureTip"];
        }
        if (!IsMine(viewpoint))
        {
            return Localizer.Instance["Ann_NotAuthor"];
        }
        var set = Find(guid);
        if (set is null || !set.HasEditableLayer)
        {
            return Localizer.Instance["Ann_LayerUnavailable"];
        }
        return null;
    }

    /// <summary>The org the current thumbs were read from; lets a caller check the panel is showing a given topic.</summary>
    public Guid LoadedOrgId => _orgId;

    /// <summary>
    /// False for guids that are not among the loaded rows and whenever no current user is set.
    /// </summary>
    public bool IsMine(Guid guid) => _byGuid.TryGetValue(guid, out BcfViewpoint? viewpoint) && IsMine(viewpoint);

    /// <summary>
    /// Takes the first thumb in strip order whose row has a snapshot key, or null when none does.
    /// </summary>
    public TopicCardImage? FirstPlateImage =>
        Thumbs.FirstOrDefault(t => !string.IsNullOrEmpty(t.Model.SnapshotKey)) is { } first
            ? TopicCardImage.Of(first.Model)
            : null;

    /// <summary>Raised when something has changed the thumb set, so the workspace can re-run its own state check.</summary>
    public event EventHandler? ViewpointsChanged;

    /// <summary>Raised when a thumbnail has been decoded and attached.</summary>
    public event EventHandler? ThumbnailDecoded;

    // ---- Loading ---------------------------------------------------------------------------

    public void Load(
        BcfTopic? topic,
        Guid orgId,
        IReadOnlyList<BcfViewpoint>? viewpoints,
        IReadOnlyList<BcfComment>? comments,
        Guid? pendingViewpointId,
        SqmMember? me)
    {
        // The new generation invalidates reads, decodes and replays started by earlier Loads.
        int generation = ++_generation;
        Guid topicId = topic is null ? Guid.Empty : topic.Id;
        // True only for a non-null topic that differs from the previous one, so reloading the same
        // topic after a capture does not trigger an automatic replay.
        bool topicSwitched = topic is not null && (_topic is null || _topic.Id != topicId);
        // Artefacts and large previews are per topic; _thumbCache is kept so a revisited topic's
        // tiles appear at once while their artefacts are read again.
        if (topicId != _loadedTopicId)
        {
            _artefacts.Clear();
            _largeCache.Clear();
            _loadedTopicId = topicId;
        }
        _topic = topic;
        _orgId = orgId;
        _me = me;

        // Remembered before Thumbs is cleared so the same viewpoint can be reselected after the
        // rebuild.
        Guid? previous = Selected?.Guid;
        IReadOnlyList<BcfViewpoint> all = viewpoints ?? new List<BcfViewpoint>();
        // Indexes every non-null row, including those the plate omits, so replay and annotation by
        // guid can reach them.
        _byGuid.Clear();
        foreach (var viewpoint in all)
        {
            if (viewpoint is not null)
            {
                _byGuid[viewpoint.Guid] = viewpoint;
            }
        }

        Thumbs.Clear();
        // The partition picks the strip rows from the viewpoints, comments and pending id;
        // IsFallback is kept so update and remove can be refused for this plate.
        PlateContents contents = PlatePartition.Contents(all, comments, pendingViewpointId);
        _plateIsFallback = contents.IsFallback;
        IReadOnlyList<BcfViewpoint> plate = contents.Viewpoints;
        foreach (var viewpoint in plate)
        {
            Thumbs.Add(new ViewpointThumbViewModel(viewpoint, IsMine(viewpoint)));
        }

        ViewpointThumbViewModel? target = null;
        // Selection priority is the queued guid from a capture, import or removal, then the
        // previous selection, then the first thumb, else nothing. The queued guid is consumed even
        // when it is not on the new plate.
        if (_selectAfterLoad.HasValue)
        {
            Guid wanted = _selectAfterLoad.Value;
            target = Thumbs.FirstOrDefault(t => t.Guid == wanted);
            _selectAfterLoad = null;
        }
        if (target is null && previous.HasValue)
        {
            target = Thumbs.FirstOrDefault(t => t.Guid == previous.Value);
        }
        SelectInternal(target ?? Thumbs.FirstOrDefault());

        // A queued hint for this topic wins. Otherwise a topic switch with thumbs either explains
        // that no document is open or starts the automatic replay.
        if (_hintAfterLoad is not null && topic is not null && _hintAfterLoadTopic == topic.Id)
        {
            HintText = _hintAfterLoad;
            _hintAfterLoad = null;
        }
        else if (topicSwitched && Thumbs.Count > 0)
        {
            if (!_revit.HasActiveDocument)
            {
                HintText = L("Bcf_ShowSkippedNoDocument");
            }
            else
            {
                // Fire-and-forget; ReplayFirstLiveAsync catches and logs its own exceptions.
                _ = ReplayFirstLiveAsync(generation, orgId, plate);
            }
        }

        // Covers every row, not only the plate. A cached thumbnail attaches immediately, and any
        // row without an artefact set in this topic's cache is queued for reading.
        var present = all.Where(v => v is not null).ToList();
        var pending = new List<BcfViewpoint>();
        foreach (var viewpoint in present)
        {
            if (_thumbCache.ContainsKey(viewpoint.Guid))
            {
                Attach(generation, viewpoint.Guid);
            }
            if (!_artefacts.ContainsKey(viewpoint.Guid))
            {
                pending.Add(viewpoint);
            }
        }
        if (pending.Count > 0)
        {
            // Task.Run keeps the reads and decodes off the UI thread; results come back through
            // Marshal.
            _ = Task.Run(() => LoadArtefactsAsync(generation, orgId, pending));
        }
        RaiseGuards();
    }

    public void Clear()
    {
        // Invalidates in-flight work but keeps the caches and _loadedTopicId, so a later Load of
        // the same topic reuses the artefacts already read.
        _generation++;
        _topic = null;
        _me = null;
        _plateIsFallback = false;
        _byGuid.Clear();
        Thumbs.Clear();
        Selected = null;
        LargeImage = null;
        KindChip = string.Empty;
        ElementsChip = string.Empty;
        HintText = null;
        RaiseGuards();
    }

    /// <summary>
    /// Empties all three caches and every queued selection or hint, and bumps _userSelection so a
    /// pending automatic replay is dropped. Failures are logged, not rethrown.
    /// </summary>
    public void ResetForAccountChange()
    {
        try
        {
            Clear();
            _artefacts.Clear();
            _largeCache.Clear();
            _thumbCache.Clear();
            _loadedTopicId = Guid.Empty;
            _orgId = Guid.Empty;
            _selectAfterLoad = null;
            _hintAfterLoad = null;
            _hintAfterLoadTopic = Guid.Empty;
            _userSelection++;
            IsBusy = false;
            RaiseGuards();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Production: la purge de la planche de captures a échoué");
        }
    }

    // ---- Replay ----------------------------------------------------------------------------

    [RelayCommand]
    private async Task SelectThumb(ViewpointThumbViewModel? thumb)
    {
        // A null thumb from the view is ignored.
        if (thumb is null)
        {
            return;
        }
        // Counts as a user choice, so an automatic replay still resolving will not override it.
        _userSelection++;
        SelectInternal(thumb);
        await ReplayAsync(thumb.Model, null, _generation);
    }

    [RelayCommand]
    private async Task ReplayViewpoint(Guid guid)
    {
        // Replays without changing the strip selection; unknown guids are ignored.
        if (!_byGuid.TryGetValue(guid, out BcfViewpoint? viewpoint))
        {
            return;
        }
        _userSelection++;
        await ReplayAsync(viewpoint, null, _generation);
    }

    /// <summary>
    /// Replays a viewpoint in the active Revit document. Extras come from the cached set when
    /// present, otherwise from the reader on a pool thread. ConfigureAwait(true) brings the
    /// continuation back to the UI context before HintText is set.
    /// </summary>
    private async Task ReplayAsync(BcfViewpoint model, ViewpointExtras? extras, int generation)
    {
        if (!_revit.HasActiveDocument)
        {
            HintText = L("Bcf_ShowSkippedNoDocument");
            return;
        }
        try
        {
            if (extras is null)
            {
                var set = Find(model.Guid);
                if (set is not null)
                {
                    extras = set.Extras;
                }
                else
                {
                    Guid orgId = _orgId;
                    extras = await Task.Run(() => _reader.ReadExtrasAsync(orgId, model, CancellationToken.None)).ConfigureAwait(true);
                }
            }
            ShowResult result = await _revit.ShowViewpointAsync(model, extras, _prefs.SnapCamera, CancellationToken.None);
            // A Load or Clear during the replay makes its result stale, so no hint is shown for
            // it.
            if (generation != _generation)
            {
                return;
            }
            HintText = DescribeReplay(result);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Viewpoint replay threw");
            if (generation == _generation)
            {
                HintText = LF("Bcf_ShowFailedUnexpected", ex.Message);
            }
        }
    }

    /// <summary>
    /// Picks the first plate viewpoint worth replaying after a topic switch. Extras missing from
    /// the cache are read first, then Revit is asked which origin views still exist, and
    /// PlatePartition.FirstReplayable makes the choice. The captured stamp lets the replay stand
    /// aside if the user picked a viewpoint meanwhile.
    /// </summary>
    private async Task ReplayFirstLiveAsync(int generation, Guid orgId, IReadOnlyList<BcfViewpoint> plate)
    {
        try
        {
            int stamp = _userSelection;
            // Both arrays are indexed like plate; known marks entries already filled from cached
            // artefact sets.
            var extras = new ViewpointExtras?[plate.Count];
            var known = new bool[plate.Count];
            for (int i = 0; i < plate.Count; i++)
            {
                var set = Find(plate[i].Guid);
                if (set is not null)
                {
                    extras[i] = set.Extras;
                    known[i] = true;
                }
            }

            // Missing extras are read one at a time on a pool thread, and the loop stops early
            // once the generation moves.
            await Task.Run(async () =>
            {
                for (int i = 0; i < plate.Count; i++)
                {
                    if (known[i])
                    {
                        continue;
                    }
                    if (generation != _generation)
                    {
                        return;
                    }
                    extras[i] = await _reader.ReadExtrasAsync(orgId, plate[i], CancellationToken.None).ConfigureAwait(false);
                }
            }).ConfigureAwait(true);
            if (generation != _generation)
            {
                return;
            }

            // Null ids are kept so each index still matches plate; only the distinct non-null ids
            // are sent to Revit.
            var ids = extras.Select(PlatePartition.OriginViewId).ToList();
            var wanted = ids.Where(id => id != null).Distinct(StringComparer.Ordinal).ToList();
            // Skips the Revit query when no extras name an origin view.
            IReadOnlyCollection<string> existing = wanted.Count == 0
                ? Array.Empty<string>()
                : await _revit.ExistingViewsAsync(wanted, CancellationToken.None).ConfigureAwait(true);
            // Both the panel state and the user's own choice are rechecked after the last await.
            if (generation != _generation || stamp != _userSelection)
            {
                return;
            }
            if (!_revit.HasActiveDocument)
            {
                HintText = L("Bcf_ShowSkippedNoDocument");
                return;
            }

            // A row counts as replayable when it has a camera or its extras carry a drawing view.
            var replayable = plate
                .Select((p, i) => p.Camera != null || (extras[i] != null && extras[i]!.DrawingView != null))
                .ToList();
            // Outcomes other than Replay and OriginViewsGone leave the selection and hint
            // unchanged.
            ReplayChoice choice = PlatePartition.FirstReplayable(
                ids,
                new HashSet<string>(existing, StringComparer.Ordinal),
                replayable);
            switch (choice.Outcome)
            {
                case ReplayOutcome.Replay:
                    BcfViewpoint target = plate[choice.Index];
                    var thumb = Thumbs.FirstOrDefault(t => t.Guid == target.Guid);
                    // The chosen row may have left the strip while the lookups ran.
                    if (thumb is null)
                    {
                        return;
                    }
                    SelectInternal(thumb);
                    await ReplayAsync(target, extras[choice.Index], generation);
                    return;
                case ReplayOutcome.OriginViewsGone:
                    HintText = L("Bcf_OriginViewGone");
                    return;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Topic-switch replay threw");
        }
    }

    // ---- Capture commands -----------------------------------------------------------------

    [RelayCommand(CanExecute = nameof(CanCapture))]
    private async Task Capture()
    {
        await CapturePlateAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Captures onto the loaded topic at the next plate sort order and raises ViewpointsChanged, so
    /// the owner reloads and the new row appears; returns the new guid or null.
    /// </summary>
    public async Task<Guid?> CapturePlateAsync()
    {
        if (!CanCapture)
        {
            if (CaptureTooltip is not null)
            {
                Fail(CaptureTooltip);
            }
            return null;
        }
        BcfViewpoint? row = await CaptureCoreAsync(_topic!.Id, _orgId, NextPlateSortOrder(), true, true);
        return row?.Guid;
    }

    /// <summary>
    /// Same capture without raising ViewpointsChanged; the caller receives the row and decides when
    /// to reload.
    /// </summary>
    public async Task<BcfViewpoint?> CaptureAttachmentAsync()
    {
        if (!CanCapture)
        {
            if (CaptureTooltip is not null)
            {
                Fail(CaptureTooltip);
            }
            return null;
        }
        return await CaptureCoreAsync(_topic!.Id, _orgId, NextPlateSortOrder(), true, false);
    }

    /// <summary>
    /// Captures for a topic that may not be loaded yet, so the topic guard is off and the sort
    /// order is 0. Failures are collected through the redirect and queued as a hint shown when that
    /// topic next loads.
    /// </summary>
    public async Task CaptureForNewTopicAsync(BcfTopic? topic, Guid orgId)
    {
        if (topic is null)
        {
            return;
        }
        if (!_revit.HasActiveDocument)
        {
            SetHintAfterLoad(topic.Id, LF("Bcf_CreatedWithoutCapture", L("Bcf_CaptureFailedNoDocument")));
            return;
        }
        if (IsBusy)
        {
            SetHintAfterLoad(topic.Id, LF("Bcf_CreatedWithoutCapture", L("Bcf_BusyTip")));
            return;
        }
        string? reason = null;
        _failRedirect = s => reason = s;
        try
        {
            if (await CaptureCoreAsync(topic.Id, orgId, 0, false, false) is null)
            {
                SetHintAfterLoad(topic.Id, LF("Bcf_CreatedWithoutCapture", reason ?? L("Bcf_ErrGeneric")));
            }
        }
        finally
        {
            _failRedirect = null;
        }
    }

    private void SetHintAfterLoad(Guid topicId, string text)
    {
        _hintAfterLoad = text;
        _hintAfterLoadTopic = topicId;
    }

    /// <summary>
    /// Runs a Revit capture and persists it. guardTopic drops the result if the loaded topic
    /// changed while the capture ran; raiseChanged is passed through to PersistAsync. IsBusy covers
    /// the whole call and is reset in finally.
    /// </summary>
    private async Task<BcfViewpoint?> CaptureCoreAsync(Guid topicId, Guid orgId, int sortOrder, bool guardTopic, bool raiseChanged)
    {
        IsBusy = true;
        RaiseGuards();
        try
        {
            CaptureResult capture = await _revit.CaptureActiveViewAsync(CancellationToken.None);
            // FailureSentence turns the capture's failure key, and the byte count for the
            // too-large case, into the shown sentence.
            if (!capture.IsSuccess)
            {
                Fail(FailureSentence(capture));
                return null;
            }
            if (guardTopic && (_topic is null || _topic.Id != topicId))
            {
                Log.Information("A capture was dropped: the topic changed while it was in flight ({TopicId})", topicId);
                return null;
            }
            return await PersistAsync(
                topicId,
                orgId,
                capture.Value.SnapshotPng,
                capture.Value.Camera,
                capture.Value.Components,
                capture.Value.Extras,
                capture.Value.SuggestedLabel,
                sortOrder,
                raiseChanged);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Viewpoint capture threw");
            Fail(L("Bcf_ErrGeneric"));
            return null;
        }
        finally
        {
            IsBusy = false;
            RaiseGuards();
        }
    }

    [RelayCommand]
    private async Task UpdateFromView(ViewpointThumbViewModel? thumb)
    {
        if (thumb is null || _topic is null)
        {
            return;
        }
        string? refusal = UpdateRefusal(thumb);
        if (refusal is not null)
        {
            HintText = refusal;
            return;
        }
        Guid topicId = _topic.Id;
        Guid orgId = _orgId;
        Guid oldGuid = thumb.Guid;
        // Artefacts not yet cached are read so the confirmation below can tell whether an
        // annotation would be lost.
        ViewpointArtefactSet? set = Find(oldGuid);
        if (set is null)
        {
            try
            {
                set = await Task.Run(() => _reader.ReadAsync(orgId, thumb.Model, CancellationToken.None)).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Artefacts could not be read before an update from view");
            }
        }
        // Confirmation is asked when the artefacts could not be read or hold an annotation or
        // annotation failure.
        if (set is null || set.Annotation is not null || set.AnnotationFailure is not null)
        {
            if (!MessageDialog.Confirm(L("Bcf_UpdateFromViewConfirm"), null, null, null, MessageSeverity.Warning, Owner))
            {
                return;
            }
        }

        // guardTopic is on, so a topic switch during the capture returns null and nothing is
        // removed.
        BcfViewpoint? row = await CaptureCoreAsync(topicId, orgId, thumb.Model.SortOrder, true, false);
        if (row is null)
        {
            return;
        }
        string? reason = null;
        _failRedirect = s => reason = s;
        bool removed;
        try
        {
            removed = await RemoveCoreAsync(topicId, orgId, oldGuid, false);
        }
        finally
        {
            _failRedirect = null;
        }
        if (!removed)
        {
            SetHintAfterLoad(topicId, reason ?? L("Bcf_ErrGeneric"));
        }
        // The new row is selected on the reload triggered below, whether or not the old one was
        // removed.
        _selectAfterLoad = row.Guid;
        NotifyViewpointsChanged();
    }

    [RelayCommand]
    private async Task RemoveCapture(ViewpointThumbViewModel? thumb)
    {
        if (thumb is null || _topic is null)
        {
            return;
        }
        string? refusal = RemoveRefusal(thumb);
        if (refusal is not null)
        {
            HintText = refusal;
            return;
        }
        if (!MessageDialog.Confirm(L("Bcf_RemoveCaptureConfirm"), null, L("Bcf_RemoveCapture"), null, MessageSeverity.Warning, Owner))
        {
            return;
        }
        Guid topicId = _topic.Id;
        Guid orgId = _orgId;
        List<Guid> order = Thumbs.Select(t => t.Guid).ToList();
        Guid? neighbour = PlatePartition.NeighbourAfterRemoval(order, order.IndexOf(thumb.Guid));
        bool wasSelected = Selected is not null && Selected.Guid == thumb.Guid;
        IsBusy = true;
        RaiseGuards();
        bool removed;
        try
        {
            removed = await RemoveCoreAsync(topicId, orgId, thumb.Guid, false);
        }
        finally
        {
            IsBusy = false;
            RaiseGuards();
        }
        if (!removed)
        {
            return;
        }
        if (wasSelected)
        {
            _selectAfterLoad = neighbour;
        }
        NotifyViewpointsChanged();
    }

    /// <summary>
    /// Deletes the row, then its blobs, then its cache entries. NotFound counts as success, so a
    /// row already gone still has its blobs and caches cleared. quiet suppresses Fail but every
    /// failure is still logged; IsBusy is left to the caller.
    /// </summary>
    public async Task<bool> RemoveCoreAsync(Guid topicId, Guid orgId, Guid viewpointGuid, bool quiet)
    {
        try
        {
            DataResult<Unit> result = await _topics.RemoveViewpointAsync(topicId, viewpointGuid, CancellationToken.None);
            if (result is not DataResult<Unit>.Ok && result is not DataResult<Unit>.NotFound)
            {
                if (result is DataResult<Unit>.Forbidden)
                {
                    if (!quiet)
                    {
                        Fail(L("Bcf_ErrForbidden"));
                    }
                    Log.Warning("RemoveViewpoint refused for {Guid}", viewpointGuid);
                    return false;
                }
                if (result is DataResult<Unit>.Offline)
                {
                    if (!quiet)
                    {
                        Fail(L("Bcf_ErrOffline"));
                    }
                    Log.Warning("RemoveViewpoint offline for {Guid}", viewpointGuid);
                    return false;
                }
                var failed = result as DataResult<Unit>.Failed;
                Log.Warning("RemoveViewpoint failed: {Code} {Detail}", failed is null ? "<unknown>" : failed.Code, failed?.Detail);
                if (!quiet)
                {
                    Fail(L("Bcf_ErrGeneric"));
                }
                return false;
            }
            // Blobs are deleted only after the row removal succeeded.
            await Task.Run(() => _writer.DeleteAllAsync(orgId, topicId, viewpointGuid, CancellationToken.None)).ConfigureAwait(true);
            _artefacts.Remove(viewpointGuid);
            _thumbCache.Remove(viewpointGuid);
            _largeCache.Remove(viewpointGuid);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Viewpoint removal threw for {Guid}", viewpointGuid);
            if (!quiet)
            {
                Fail(L("Bcf_ErrGeneric"));
            }
            return false;
        }
    }

    private string? UpdateRefusal(ViewpointThumbViewModel thumb)
    {
        // The plate protection check comes first, then authorship, busy state and the active
        // document, which update needs for its capture; the first refusal found is returned.
        string? key = PlateProtection.RefusalKey(_plateIsFallback, thumb.Model.ExtrasJson);
        if (key is not null)
        {
            return L(key);
        }
        if (!thumb.IsMine)
        {
            return L("Bcf_NotCaptureAuthor");
        }
        if (IsBusy)
        {
            return L("Bcf_BusyTip");
        }
        if (!_revit.HasActiveDocument)
        {
            return L("Bcf_NoDocumentTip");
        }
        return null;
    }

    private string? RemoveRefusal(ViewpointThumbViewModel thumb)
    {
        // Same order as UpdateRefusal without the document check, since removal does not touch
        // Revit.
        string? key = PlateProtection.RefusalKey(_plateIsFallback, thumb.Model.ExtrasJson);
        if (key is not null)
        {
            return L(key);
        }
        if (!thumb.IsMine)
        {
            return L("Bcf_NotCaptureAuthor");
        }
        if (IsBusy)
        {
            return L("Bcf_BusyTip");
        }
        return null;
    }

    /// <summary>
    /// Called from RaiseGuards, so every guard refresh recomputes each thumb's action states and
    /// tooltips.
    /// </summary>
    public void RefreshThumbStates()
    {
        foreach (var thumb in Thumbs)
        {
            thumb.ApplyActionState(UpdateRefusal(thumb), RemoveRefusal(thumb), L("Bcf_RemoveCapture"));
        }
    }

    // ---- Import commands ------------------------------------------------------------------

    [RelayCommand(CanExecute = nameof(CanImport))]
    private async Task Import()
    {
        // Rechecked because the command can run after its guard has gone stale.
        if (!CanImport)
        {
            return;
        }
        var dialog = new OpenFileDialog
        {
            Filter = L("Bcf_ImportFilter"),
            Multiselect = true,
            CheckFileExists = true,
        };
        Window? owner = Owner;
        // The owner overload is used only when an owner window is available.
        bool? picked = owner is not null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
        if (!picked.GetValueOrDefault())
        {
            return;
        }
        await ImportPathsAsync(dialog.FileNames);
    }

    /// <summary>
    /// Attaches one picked image without raising ViewpointsChanged and returns the new row.
    /// Failures are shown as a warning dialog rather than as the hint, and PersistAsync's reason is
    /// collected through the redirect.
    /// </summary>
    public async Task<BcfViewpoint?> AttachImageAsync()
    {
        if (!CanImport)
        {
            Fail(ImportTooltip ?? L("Bcf_BusyTip"));
            return null;
        }
        var dialog = new OpenFileDialog
        {
            Filter = L("Bcf_ImportFilter"),
            Multiselect = false,
            CheckFileExists = true,
        };
        Window? owner = Owner;
        bool? picked = owner is not null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
        if (!picked.GetValueOrDefault())
        {
            return null;
        }
        string path = dialog.FileName;
        // _topic is read again after the dialog closes rather than before it opens.
        if (_topic is null)
        {
            Fail(L("Bcf_NoTopicTip"));
            return null;
        }
        Guid topicId = _topic.Id;
        Guid orgId = _orgId;
        string? refusal = RefuseImage(path);
        if (refusal is not null)
        {
            Refuse(refusal);
            return null;
        }
        byte[] bytes;
        try
        {
            // The file is read before IsBusy is set; a read failure is reported with the file name
            // only.
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "An attached image could not be read: {Path}", path);
            Refuse(LF("Bcf_ImportUnreadable", SafeName(path)));
            return null;
        }

        IsBusy = true;
        RaiseGuards();
        string? storeRefusal = null;
        _failRedirect = s => storeRefusal = s;
        try
        {
            BcfViewpoint? row = await PersistAsync(topicId, orgId, bytes, null, null, ImageExtras(path), SafeNameWithoutExtension(path), NextPlateSortOrder(), false);
            if (row is null)
            {
                Refuse(storeRefusal ?? LF("Bcf_ImportFailed", SafeName(path)));
            }
            return row;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "An attached image could not be stored: {Path}", path);
            Refuse(LF("Bcf_ImportFailed", SafeName(path)));
            return null;
        }
        finally
        {
            _failRedirect = null;
            IsBusy = false;
            RaiseGuards();
        }
    }

    /// <summary>
    /// Shows the sentence as a warning dialog owned by the panel's window.
    /// </summary>
    private void Refuse(string sentence)
    {
        MessageDialog.Warning(sentence, null, Owner);
    }

    /// <summary>Import image files picked or dropped by the user.</summary>
    public async Task ImportPathsAsync(string[]? paths)
    {
        if (paths is null || paths.Length == 0)
        {
            return;
        }
        if (!CanImport)
        {
            Fail(ImportTooltip ?? L("Bcf_BusyTip"));
            return;
        }
        Guid topicId = _topic!.Id;
        Guid orgId = _orgId;
        IsBusy = true;
        RaiseGuards();
        int added = 0;
        var refusals = new List<string>();
        int nextSortOrder = NextPlateSortOrder();
        try
        {
            for (int i = 0; i < paths.Length; i++)
            {
                string path = paths[i];
                // If the topic changes between files, every remaining file, the current one
                // included, is listed as abandoned and the loop stops.
                if (_topic is null || _topic.Id != topicId)
                {
                    for (int j = i; j < paths.Length; j++)
                    {
                        refusals.Add(LF("Bcf_ImportAbandonedTopicChanged", SafeName(paths[j])));
                    }
                    break;
                }
                try
                {
                    string? refusal = RefuseImage(path);
                    if (refusal is not null)
                    {
                        refusals.Add(refusal);
                        continue;
                    }
                    byte[] bytes;
                    try
                    {
                        bytes = File.ReadAllBytes(path);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        Log.Warning(ex, "Imported image could not be read: {Path}", path);
                        refusals.Add(LF("Bcf_ImportUnreadable", SafeName(path)));
                        continue;
                    }
                    // raiseChanged is on, so the owner is notified after each stored file.
                    if (await PersistAsync(topicId, orgId, bytes, null, null, ImageExtras(path), SafeNameWithoutExtension(path), nextSortOrder++, true) is not null)
                    {
                        added++;
                        continue;
                    }
                    refusals.Add(LF("Bcf_ImportFailed", SafeName(path)));
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Imported image could not be added: {Path}", path);
                    refusals.Add(LF("Bcf_ImportFailed", SafeName(path)));
                }
            }
        }
        finally
        {
            IsBusy = false;
            RaiseGuards();
        }

        // Nothing is shown when every file was stored. Otherwise the summary gives the count added
        // and the count refused, followed by one bullet line per refusal.
        if (refusals.Count == 0)
        {
            return;
        }
        var summary = new StringBuilder(LF("Bcf_ImportSummary", added, refusals.Count));
        foreach (string refusal in refusals)
        {
            summary.Append('\n').Append("• ").Append(refusal);
        }
        MessageDialog.Warning(summary.ToString(), null, Owner);
    }

    /// <summary>
    /// The "image" view kind is what SelectedOriginViewName and RebuildChips test to treat a row as
    /// an imported picture.
    /// </summary>
    private static ViewpointExtras ImageExtras(string path) => new()
    {
        Origin = new ViewOrigin { ViewKind = "image", ViewUniqueId = "-", ViewName = SafeName(path) },
    };

    // ---- Preview and annotation -----------------------------------------------------------

    [RelayCommand]
    private void ViewLarge()
    {
        if (Selected is null)
        {
            return;
        }
        ShowLarge(Selected.Guid);
    }

    [RelayCommand]
    private void ZoomViewpoint(Guid guid)
    {
        ShowLarge(guid);
    }

    /// <summary>
    /// Opens the full snapshot from the cached artefact set in AnnotationWindow with no layer.
    /// Until the set is read, or when it has no snapshot, the missing-image hint is shown instead.
    /// </summary>
    private void ShowLarge(Guid guid)
    {
        if (!_byGuid.TryGetValue(guid, out BcfViewpoint? viewpoint))
        {
            return;
        }
        byte[]? snapshot = Find(guid)?.Snapshot;
        if (snapshot is null)
        {
            HintText = L(PlateProtection.MissingImageKey(viewpoint.SnapshotKey));
            return;
        }
        var vm = new AnnotationViewModel(snapshot, null, viewpoint.Label, true);
        AnnotationWindow.ShowFor(Owner, vm);
    }

    [RelayCommand]
    private async Task Annotate()
    {
        // Rechecked because the command carries no CanExecute guard.
        if (!CanAnnotate)
        {
            return;
        }
        await AnnotateGuidAsync(Selected!.Guid);
    }

    [RelayCommand]
    private async Task AnnotateViewpoint(Guid guid)
    {
        await AnnotateGuidAsync(guid);
    }

    /// <summary>
    /// Rechecks the topic, busy state, row and annotatability, then opens the editor on the
    /// original image and its existing layer. The save runs only when the window reports success
    /// and produced a flattened PNG.
    /// </summary>
    private async Task AnnotateGuidAsync(Guid guid)
    {
        if (_topic is null)
        {
            return;
        }
        if (IsBusy)
        {
            HintText = L("Bcf_BusyTip");
            return;
        }
        if (!_byGuid.TryGetValue(guid, out BcfViewpoint? viewpoint))
        {
            return;
        }
        if (!CanAnnotateViewpoint(guid))
        {
            // The same reason the tooltip would show is put in the hint.
            HintText = AnnotateTooltipFor(guid);
            return;
        }
        var set = Find(guid);
        if (set is null || !set.HasEditableLayer)
        {
            HintText = L("Ann_LayerUnavailable");
            return;
        }
        Guid topicId = _topic.Id;
        Guid orgId = _orgId;
        var vm = new AnnotationViewModel(set.Original, set.Annotation, viewpoint.Label, false);
        if (!AnnotationWindow.ShowFor(Owner, vm) || vm.FlattenedPng is null)
        {
            return;
        }
        await SaveAnnotationAsync(viewpoint, topicId, orgId, vm.FlattenedPng, vm.Result);
    }

    /// <summary>
    /// The flattened snapshot is replaced first; if that fails nothing has changed. The thumbnail
    /// and the layer JSON follow. A layer that cannot be serialised or stored only sets a hint,
    /// because the flattened image is already saved. replaced selects the message and, in finally,
    /// drops the caches and raises ViewpointsChanged so the next Load rereads the artefacts.
    /// </summary>
    private async Task SaveAnnotationAsync(BcfViewpoint viewpoint, Guid topicId, Guid orgId, byte[] flattened, AnnotationLayer layer)
    {
        Guid viewpointGuid = viewpoint.Guid;
        bool replaced = false;
        IsBusy = true;
        RaiseGuards();
        try
        {
            // The editor is modal and the topic may have changed while it was open, so the save is
            // abandoned.
            if (_topic is null || _topic.Id != topicId)
            {
                Log.Information("An annotation was abandoned: the topic changed while the editor was open ({TopicId})", topicId);
                Fail(L("Bcf_ErrGeneric"));
                return;
            }
            BlobWriteResult flat = await _writer.ReplaceAsync(orgId, viewpoint, "snapshot.png", flattened, CancellationToken.None);
            if (!flat.IsSuccess)
            {
                Log.Warning("Annotation of viewpoint {Guid} was not saved: {Code}", viewpointGuid, flat.FailureCode);
                Fail(AnnotationFailureSentence(flat.FailureCode, flattened));
                return;
            }
            replaced = true;
            await _writer.ReplaceThumbnailAsync(orgId, viewpoint, flattened, CancellationToken.None);

            byte[]? layerBytes = null;
            try
            {
                // Serialisation errors are caught here so they lead to the layer-not-stored hint
                // rather than the outer catch.
                layerBytes = Encoding.UTF8.GetBytes(AnnotationLayerCodec.Serialize(layer));
            }
            catch (ViewpointDataException ex)
            {
                Log.Warning(ex, "Annotation layer could not be serialised");
            }
            BlobWriteResult? stored = layerBytes is null
                ? null
                : await _writer.WriteAsync(orgId, topicId, viewpointGuid, "annotation.json", layerBytes, CancellationToken.None);
            if (stored is null || !stored.IsSuccess)
            {
                if (stored is not null)
                {
                    Log.Warning("Annotation layer could not be stored: {Code}", stored.FailureCode);
                }
                HintText = L("Ann_LayerNotStored");
            }
        }
        catch (ViewpointDataException ex)
        {
            Log.Warning(ex, "Annotation layer could not be serialised");
            Fail(L(replaced ? "Ann_LayerNotStored" : "Ann_SaveFailed"));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Annotation save threw");
            Fail(L(replaced ? "Ann_LayerNotStored" : "Bcf_ErrGeneric"));
        }
        finally
        {
            if (replaced)
            {
                _artefacts.Remove(viewpointGuid);
                _thumbCache.Remove(viewpointGuid);
                _largeCache.Remove(viewpointGuid);
                NotifyViewpointsChanged();
            }
            IsBusy = false;
            RaiseGuards();
        }
    }

    // ---- Persistence ----------------------------------------------------------------------

    private async Task<BcfViewpoint?> PersistAsync(
        Guid topicId,
        Guid orgId,
        byte[]? png,
        BcfCamera? camera,
        BcfComponents? components,
        ViewpointExtras? extras,
        string? label,
        int sortOrder,
        bool raiseChanged)
    {
        // A null image is measured as zero bytes.
        int size = png is null ? 0 : png.Length;
        if (!BcfAttachmentLimits.Fits(size))
        {
            Fail(LF("Bcf_CaptureFailedTooLarge", FormatMebibytes(size), FormatMebibytes(MaxAttachmentBytes)));
            return null;
        }

        Guid guid = Guid.NewGuid();
        BlobWriteResult flat = await _writer.WriteAsync(orgId, topicId, guid, "snapshot.png", png, CancellationToken.None);
        if (!flat.IsSuccess)
        {
            Fail(StoreSentence(flat.FailureCode));
            return null;
        }
        BlobWriteResult original = await _writer.WriteAsync(orgId, topicId, guid, "snapshot.original.png", png, CancellationToken.None);
        if (!original.IsSuccess)
        {
            Fail(StoreSentence(original.FailureCode));
            return null;
        }
        // The thumbnail key may be null; the row is still added with it.
        string? thumbKey = await _writer.WriteThumbnailAsync(orgId, topicId, guid, png, CancellationToken.None);

        // Extras are best effort: a serialisation or store failure is logged and the row is added
        // anyway, without extras JSON when serialisation failed.
        string? extrasJson = null;
        if (extras is not null)
        {
            try
            {
                extrasJson = ViewpointExtrasCodec.Serialize(extras);
            }
            catch (ViewpointDataException ex)
            {
                Log.Warning(ex, "Viewpoint extras could not be serialised for {Guid}", guid);
            }
            if (extrasJson is not null)
            {
                BlobWriteResult stored = await _writer.WriteAsync(orgId, topicId, guid, "extras.json", Encoding.UTF8.GetBytes(extrasJson), CancellationToken.None);
                if (!stored.IsSuccess)
                {
                    Log.Warning("Viewpoint extras could not be stored: {Code}", stored.FailureCode);
                }
            }
        }

        DataResult<BcfViewpoint> result = await _topics.AddViewpointAsync(new BcfViewpointDraft
        {
            TopicId = topicId,
            Guid = guid,
            Camera = camera,
            Components = components,
            SnapshotKey = flat.Key,
            ThumbKey = thumbKey,
            ExtrasJson = extrasJson,
            RevitVersion = _revit?.ActiveRevitVersion,
            Label = label,
            SortOrder = sortOrder,
        }, CancellationToken.None);

        // Each non-Ok result maps to its own sentence, and unknown results log their code and
        // detail.
        if (result is DataResult<BcfViewpoint>.Ok ok)
        {
            if (raiseChanged)
            {
                NotifyViewpointsChanged();
            }
            return ok.Value;
        }
        if (result is DataResult<BcfViewpoint>.Forbidden)
        {
            Fail(L("Bcf_ErrForbidden"));
            return null;
        }
        if (result is DataResult<BcfViewpoint>.Offline)
        {
            Fail(L("Bcf_ErrOffline"));
            return null;
        }
        if (result is DataResult<BcfViewpoint>.NotFound)
        {
            Fail(L("Bcf_ErrNotFound"));
            return null;
        }
        var failed = result as DataResult<BcfViewpoint>.Failed;
        Log.Warning("AddViewpoint failed: {Code} {Detail}", failed is null ? "<unknown>" : failed.Code, failed?.Detail);
        Fail(L("Bcf_ErrGeneric"));
        return null;
    }

    /// <summary>
    /// Checks a path for blankness, a supported extension, existence and size, in that order. It
    /// returns the first refusal sentence or null. Any exception while measuring the file is
    /// reported as unreadable.
    /// </summary>
    private string? RefuseImage(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return L("Bcf_ImportNotAnImage");
        }
        string? extension;
        try
        {
            extension = Path.GetExtension(path);
        }
        catch (ArgumentException)
        {
            return LF("Bcf_ImportNotAnImageNamed", SafeName(path));
        }
        if (!ImageAttachmentRules.IsSupportedExtension(extension))
        {
            return LF("Bcf_ImportNotAnImageNamed", SafeName(path));
        }
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                return LF("Bcf_ImportUnreadable", SafeName(path));
            }
            if (!BcfAttachmentLimits.Fits(info.Length))
            {
                return LF("Bcf_ImportTooLarge", SafeName(path), FormatMebibytes(info.Length), FormatMebibytes(MaxAttachmentBytes));
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Imported file could not be measured: {Path}", path);
            return LF("Bcf_ImportUnreadable", SafeName(path));
        }
        return null;
    }

    /// <summary>
    /// Returns "?" for null or empty input and the whole path when Path rejects it, so messages
    /// always have something to name.
    /// </summary>
    private static string SafeName(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "?";
        }
        try
        {
            return Path.GetFileName(path);
        }
        catch (ArgumentException)
        {
            return path;
        }
    }

    private static string SafeNameWithoutExtension(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "?";
        }
        try
        {
            return Path.GetFileNameWithoutExtension(path);
        }
        catch (ArgumentException)
        {
            return path;
        }
    }

    /// <summary>
    /// Formats to at most two decimals in the current culture; 1.5 MiB shows as "1.5" or "1,5"
    /// depending on the culture.
    /// </summary>
    private static string FormatMebibytes(long bytes) =>
        BcfAttachmentLimits.ToMebibytes(bytes).ToString("0.##", CultureInfo.CurrentCulture);

    // ---- Selection --------------------------------------------------------------------------

    private void SelectInternal(ViewpointThumbViewModel? thumb)
    {
        foreach (var t in Thumbs)
        {
            t.IsSelected = ReferenceEquals(t, thumb);
        }
        Selected = thumb;
        HintText = null;
        ApplySelectedImage();
        RebuildChips();
        RaiseGuards();
    }

    private void ApplySelectedImage()
    {
        if (Selected is null)
        {
            LargeImage = null;
            OnPropertyChanged(nameof(HasImage));
            return;
        }
        // Null until the large preview is decoded; Attach calls this again once it arrives.
        LargeImage = _largeCache.TryGetValue(Selected.Guid, out BitmapSource? large) ? large : null;
        OnPropertyChanged(nameof(HasImage));
    }

    // ---- Artefacts ---------------------------------------------------------------------------

    /// <summary>The artefact sets read for the loaded viewpoints.</summary>
    private readonly Dictionary<Guid, ViewpointArtefactSet> _artefacts = new();

    // Frozen BitmapSources decoded off the UI thread: a small one for the strip, a wider one for the preview.
    private readonly Dictionary<Guid, BitmapSource> _thumbCache = new();
    /// <summary>
    /// Also emptied on topic change, unlike _thumbCache, which lives until account reset or the row
    /// is removed or re-annotated.
    /// </summary>
    private readonly Dictionary<Guid, BitmapSource> _largeCache = new();

    /// <summary>Four viewpoints load at a time.</summary>
    private readonly SemaphoreSlim _decodeGate = new(4, 4);

    /// <summary>
    /// Every non-null row from the last Load, keyed by guid, for lookups by guid from commands and
    /// authorship checks.
    /// </summary>
    private readonly Dictionary<Guid, BcfViewpoint> _byGuid = new();

    /// <summary>
    /// Runs on a pool thread. It reads each row's artefacts and decodes both sizes there, then
    /// commits the results on the UI thread through Marshal. The generation is checked before the
    /// read, after decoding and again inside the marshalled action. A failing row is logged and the
    /// loop moves on.
    /// </summary>
    private async Task LoadArtefactsAsync(int generation, Guid orgId, IReadOnlyList<BcfViewpoint> viewpoints)
    {
        foreach (var viewpoint in viewpoints)
        {
            if (generation != _generation)
            {
                return;
            }
            // The return statements inside the try still release the gate through finally.
            await _decodeGate.WaitAsync().ConfigureAwait(false);
            try
            {
                Guid guid = viewpoint.Guid;
                ViewpointArtefactSet set = await _reader.ReadAsync(orgId, viewpoint, CancellationToken.None).ConfigureAwait(false);
                // The same snapshot bytes are decoded twice, once per width; either result can be
                // null when decoding fails.
                BitmapSource? thumb = Decode(set.Snapshot, ThumbDecodeWidth);
                BitmapSource? large = Decode(set.Snapshot, PlateDecodeWidth);
                if (generation != _generation)
                {
                    return;
                }
                Marshal(() =>
                {
                    if (generation != _generation)
                    {
                        return;
                    }
                    _artefacts[guid] = set;
                    if (thumb is not null)
                    {
                        _thumbCache[guid] = thumb;
                    }
                    if (large is not null)
                    {
                        _largeCache[guid] = large;
                    }
                    Attach(generation, guid);
                });
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Viewpoint artefacts could not be loaded for {Guid}", viewpoint.Guid);
            }
            finally
            {
                _decodeGate.Release();
            }
        }
    }

    /// <summary>
    /// Runs on the UI thread. It puts the cached thumbnail on its tile and raises ThumbnailDecoded
    /// even for rows outside the plate. When the row is selected it refreshes the preview, chips
    /// and guards, and sets the missing-image hint if artefacts exist but no preview decoded.
    /// </summary>
    private void Attach(int generation, Guid guid)
    {
        if (generation != _generation)
        {
            return;
        }
        var thumb = Thumbs.FirstOrDefault(t => t.Guid == guid);
        if (_thumbCache.TryGetValue(guid, out BitmapSource? image))
        {
            if (thumb is not null)
            {
                thumb.Image = image;
            }
            ThumbnailDecoded?.Invoke(this, EventArgs.Empty);
        }
        if (Selected is not null && Selected.Guid == guid)
        {
            ApplySelectedImage();
            RebuildChips();
            RaiseGuards();
            if (!HasImage && Find(guid) is not null)
            {
                HintText = L(PlateProtection.MissingImageKey(Selected.Model.SnapshotKey));
            }
        }
    }

    /// <summary>
    /// OnLoad makes EndInit read the whole stream, so the stream can be disposed immediately.
    /// Freeze lets the bitmap cross from the pool thread to the UI. Setting only DecodePixelWidth
    /// keeps the aspect ratio, so a 4000×3000 snapshot at width 96 decodes to 96×72. Empty input
    /// and decode errors return null.
    /// </summary>
    private static BitmapSource? Decode(byte[]? bytes, int decodeWidth)
    {
        if (bytes is null || bytes.Length == 0)
        {
            return null;
        }
        try
        {
            var image = new BitmapImage();
            using (var stream = new MemoryStream(bytes))
            {
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                if (decodeWidth > 0)
                {
                    image.DecodePixelWidth = decodeWidth;
                }
                image.EndInit();
                image.Freeze();
            }
            return image;
        }
        catch (Exception ex) when (ex is NotSupportedException || ex is ArgumentException || ex is FileFormatException || ex is IOException)
        {
            Log.Warning(ex, "A viewpoint snapshot could not be decoded");
            return null;
        }
    }

    // ---- Chips and sentences --------------------------------------------------------------

    private void RebuildChips()
    {
        // Picks the kind chip: an imported image, a 3D view with or without a section box when the
        // row has a camera, otherwise a 2D view named by its origin kind. Before the artefacts are
        // read the kind is unknown, so a camera-less row shows the "other" label. The element
        // count is 0 when no components are selected.
        if (Selected is null)
        {
            KindChip = string.Empty;
            ElementsChip = string.Empty;
            OnPropertyChanged(nameof(HasChips));
            return;
        }
        BcfViewpoint model = Selected.Model;
        var set = Find(Selected.Guid);
        string? kind = set?.Extras?.Origin?.ViewKind;
        bool hasSectionBox = set?.Extras?.SectionBox is not null;
        if (string.Equals(kind, "image", StringComparison.Ordinal))
        {
            KindChip = L("Bcf_ViewpointChipImage");
        }
        else if (model.Camera is not null)
        {
            KindChip = hasSectionBox ? L("Bcf_ViewpointChip3DBox") : L("Bcf_ViewpointChip3D");
        }
        else
        {
            KindChip = LF("Bcf_ViewpointChip2D", L(ViewKindKey(kind)));
        }
        int elements = model.Components?.Selected?.Length ?? 0;
        ElementsChip = LF("Bcf_ViewpointElements", elements);
        OnPropertyChanged(nameof(HasChips));
    }

    /// <summary>
    /// Unrecognised or missing kinds fall back to the "other" key.
    /// </summary>
    private static string ViewKindKey(string? kind) => kind switch
    {
        "plan" => "Bcf_ViewKindPlan",
        "section" => "Bcf_ViewKindSection",
        "elevation" => "Bcf_ViewKindElevation",
        "sheet" => "Bcf_ViewKindSheet",
        _ => "Bcf_ViewKindOther",
    };

    /// <summary>
    /// A failure gives its key, formatted with the detail when there is one. A success with notes
    /// joins one sentence per note with " · ", localising any ShowNoteLabel argument first; a
    /// success with no notes gives null.
    /// </summary>
    private string? DescribeReplay(ShowResult? result)
    {
        if (result is null)
        {
            return null;
        }
        if (!result.IsSuccess)
        {
            if (!string.IsNullOrEmpty(result.FailureDetail))
            {
                return LF(result.FailureKey, result.FailureDetail);
            }
            return L(result.FailureKey);
        }
        if (result.Notes is null || result.Notes.Count == 0)
        {
            return null;
        }
        var sentences = result.Notes.Select(n =>
        {
            if (n.Args is not null && n.Args.Length != 0)
            {
                return LF(n.Key, n.Args.Select(arg => arg is ShowNoteLabel label ? L(label.Key) : arg).ToArray());
            }
            return L(n.Key);
        });
        return string.Join(" · ", sentences);
    }

    /// <summary>
    /// The too-large detail is parsed as a byte count with invariant culture; unparsable text shows
    /// as 0.
    /// </summary>
    private string FailureSentence(CaptureResult result)
    {
        if (string.Equals(result.FailureKey, "Bcf_CaptureFailedTooLarge", StringComparison.Ordinal))
        {
            bool parsed = long.TryParse(result.FailureDetail, NumberStyles.Integer, CultureInfo.InvariantCulture, out long bytes);
            return LF("Bcf_CaptureFailedTooLarge", FormatMebibytes(parsed ? bytes : 0L), FormatMebibytes(MaxAttachmentBytes));
        }
        return L(result.FailureKey);
    }

    /// <summary>
    /// Only the too-large key takes sizes, measured from the flattened PNG that failed to save.
    /// </summary>
    private string AnnotationFailureSentence(string? failureCode, byte[]? flattened)
    {
        string key = AnnotationSaveFailures.MessageKeyFor(failureCode);
        if (!string.Equals(key, "Ann_SaveTooLarge", StringComparison.Ordinal))
        {
            return L(key);
        }
        return LF(key, FormatMebibytes(flattened is null ? 0 : flattened.Length), FormatMebibytes(MaxAttachmentBytes));
    }

    /// <summary>
    /// A dash stands in for the size in the too-large case because the store code carries no byte
    /// count; unknown codes fall back to the generic write failure.
    /// </summary>
    private string StoreSentence(string? failureCode) => failureCode switch
    {
        "offline" => L("Bcf_ErrOffline"),
        "forbidden" => L("Bcf_ErrForbidden"),
        "too_large" => LF("Bcf_CaptureFailedTooLarge", "—", FormatMebibytes(MaxAttachmentBytes)),
        "bad_key" => L("Bcf_StoreFailedBadKey"),
        "not_found" => L("Bcf_StoreFailedNotFound"),
        _ => L("Bcf_StoreFailedWrite"),
    };

    public void NotifyViewpointsChanged() => ViewpointsChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Computed from the strip's rows only, not every loaded row.
    /// </summary>
    private int NextPlateSortOrder() => PlatePartition.NextSortOrder(Thumbs.Select(t => t.Model));

    // ---- Localization ------------------------------------------------------------------------

    public void DetachLocalization() { }

    /// <summary>
    /// The hint is cleared because it was built in the previous language; chips and guard tooltips,
    /// including per-thumb states, are rebuilt.
    /// </summary>
    public void RebuildLocalizedContent()
    {
        RebuildChips();
        RaiseGuards();
        HintText = null;
    }

    private static string L(string key) => Localizer.Instance[key];

    /// <summary>
    /// A format that does not match the arguments throws FormatException, and the unformatted
    /// template is returned instead of failing.
    /// </summary>
    private static string LF(string key, params object[] args)
    {
        string format = Localizer.Instance[key];
        try
        {
            return string.Format(format, args);
        }
        catch (FormatException)
        {
            return format;
        }
    }

    // ---- Helpers ---------------------------------------------------------------------------

    private ViewpointArtefactSet? Find(Guid guid) => _artefacts.TryGetValue(guid, out var set) ? set : null;

    /// <summary>The thumbnail the strip is showing for <paramref name="guid"/>, or null while it still decodes.</summary>
    public BitmapSource? ThumbFor(Guid guid) => _thumbCache.TryGetValue(guid, out var thumb) ? thumb : null;

    /// <summary>
    /// False whenever no current user is set, which blocks authorship-gated actions.
    /// </summary>
    private bool IsMine(BcfViewpoint viewpoint) => _me is not null && viewpoint.CreatedBy == _me.UserId;

    /// <summary>Shows a failure as the hint, or hands it to the current redirect.</summary>
    private void Fail(string sentence)
    {
        // Only one redirect exists at a time; operations that install one clear it in finally.
        if (_failRedirect is not null)
        {
            _failRedirect(sentence);
            return;
        }
        HintText = sentence;
    }

    /// <summary>
    /// The computed guard properties have no backing fields, so every point that changes their
    /// inputs must call this. It also refreshes command CanExecute and each thumb's action state.
    /// </summary>
    private void RaiseGuards()
    {
        OnPropertyChanged(nameof(CanCapture));
        OnPropertyChanged(nameof(CaptureTooltip));
        OnPropertyChanged(nameof(CanImport));
        OnPropertyChanged(nameof(ImportTooltip));
        OnPropertyChanged(nameof(CanAnnotate));
        OnPropertyChanged(nameof(AnnotateTooltip));
        OnPropertyChanged(nameof(HasImage));
        OnPropertyChanged(nameof(HasChips));
        OnPropertyChanged(nameof(SelectedArtefacts));
        OnPropertyChanged(nameof(SelectedOriginViewName));
        CaptureCommand.NotifyCanExecuteChanged();
        ImportCommand.NotifyCanExecuteChanged();
        RefreshThumbStates();
        ViewLargeCommand.NotifyCanExecuteChanged();
        AnnotateCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Runs inline when already on the UI thread; otherwise it queues the action with BeginInvoke
    /// and returns without waiting, so the background loop goes on to the next row.
    /// </summary>
    private void Marshal(Action action)
    {
        if (_ui.CheckAccess())
        {
            action();
            return;
        }
        _ui.BeginInvoke(action);
    }
}
