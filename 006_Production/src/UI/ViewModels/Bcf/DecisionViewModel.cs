using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lordador.UI.Controls;
using Lordador.UI.Helpers;
using Production.Models;
using Production.Services;
using Production.Services.Data;
using Serilog;

namespace Production.UI.ViewModels.Bcf;

/// <summary>
/// The Decision block of the detail pane: status, priority, assignee, the read-only
/// author, the confirmed delete and a resolve action.
///
/// Resolve pushes a Solved status through UpdateTopicHeaderAsync. There is no
/// "resolve needs the model" precondition.
/// </summary>
public sealed partial class DecisionViewModel : ObservableObject
{
    /// <summary>
    /// Dispatcher the async avatar loads resume on — captured on the UI thread that
    /// constructs this view model.
    /// </summary>
    private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;
    private readonly IBcfTopicSource _topics;
    private readonly IBcfDefinitionsSource _definitions;
    private readonly ProductionPreferences _prefs;
    private BcfTopic? _topic;
    private bool _suppressStatusPush;
    private bool _suppressPriorityPush;
    /// <summary>
    /// True while the built-in priority set is displayed. It decides whether a culture change
    /// rebuilds the priority options.
    /// </summary>
    private bool _usingFallbackPriorities = true;

    /// <summary>
    /// Bumped on every Load and Clear. A pending author avatar load is applied only while its
    /// captured value still matches.
    /// </summary>
    private int _authorAvatarGen;
    /// <summary>
    /// Bumped on every priority load and Clear. A definitions fetch that returns after either is
    /// discarded.
    /// </summary>
    private int _priorityGen;
    [ObservableProperty] private StatusOption? _selectedStatus;
    [ObservableProperty] private PriorityOption? _selectedPriority;
    // Initialised empty (non-null) so every trim/compare path stays null-safe.
    [ObservableProperty] private string _authorName = string.Empty;
    [ObservableProperty] private string _authorInitials = string.Empty;
    [ObservableProperty] private bool _isExternalAuthor;

    /// <summary>
    /// The author's avatar for the read-only author block. Null = unknown → no avatar:
    /// the Initials remain the fallback. The generation guard (captured in Load via
    /// _authorAvatarGen) drops a late load after this dialog reloads on another topic.
    /// </summary>
    [ObservableProperty] private ImageSource? _authorImage;
    // The project members the assignee dropdown offers for the current topic.
    private IReadOnlyList<SqmMember> _assigneeCandidates = new List<SqmMember>();

    /// <summary>
    /// Assignee dropdown — one row per candidate member, preceded by an Unassigned row when
    /// the topic has no assignee, or by an unknown row when its assignee is not among the
    /// candidates.
    /// </summary>
    public ObservableCollection<AssigneeOptionViewModel> AssigneeOptions { get; } = new();

    public ObservableCollection<StatusOption> StatusOptions { get; } = new();

    public ObservableCollection<PriorityOption> PriorityOptions { get; } = new();

    /// <summary>
    /// Generation guard for the async assignee avatar photo load, captured in
    /// <see cref="ApplyAssignee"/> exactly like <see cref="_authorAvatarGen"/>: a reload on another
    /// topic (or a clear) bumps it so that topic's in-flight image drops instead of
    /// painting onto the next one.
    /// </summary>
    private int _assigneeAvatarGen;

    private bool _suppressAssigneePush;

    [ObservableProperty] private AssigneeOptionViewModel? _selectedAssignee;

    /// <summary>
    /// Display snapshot of the CURRENT assignee selection, the same snapshot contract as
    /// <see cref="AuthorName"/>/<see cref="AuthorInitials"/>.
    /// </summary>
    [ObservableProperty] private string _assigneeName = string.Empty;
    [ObservableProperty] private string _assigneeInitials = string.Empty;
    [ObservableProperty] private string _assigneeBrushKey = string.Empty;
    [ObservableProperty] private bool _canDelete;
    [ObservableProperty] private string _deleteTooltip = string.Empty;
    [ObservableProperty] private bool _isSaving;

    /// <summary>
    /// The selected assignee's avatar for the avatar block above the assignee name.
    /// Null = unknown → the initials remain the fallback.
    /// </summary>
    [ObservableProperty] private ImageSource? _assigneeImage;

    public bool HasAuthorImage => AuthorImage != null;
    public bool HasAssigneeImage => AssigneeImage != null;

    public bool IsNotSaving => !IsSaving;

    /// <summary>Resolve stays clickable: the rule is NO "resolve needs the model" precondition.</summary>
    public bool CanResolve =>
        _topic != null
        && _topic.TopicStatus is not (BcfTopicStatus.Solved or BcfTopicStatus.Closed);

    /// <summary>A save in flight freezes the Resolve input.</summary>
    public bool CanResolveNow => CanResolve && IsNotSaving;

    /// <summary>Why Resolve is unavailable — null while the topic can be resolved.</summary>
    public string? ResolveTooltip => CanResolve ? null : Localizer.Instance["Bcf_ResolveTip"];

    /// <summary>Whether at least one person row is offered.</summary>
    private bool HasAssigneeCandidates
    {
        get
        {
            // Counts person rows only. A lone Unassigned or unknown row does not make the combo
            // editable.
            foreach (var candidate in AssigneeOptions)
            {
                if (candidate.IsPerson) return true;
            }

            return false;
        }
    }

    /// <summary>
    /// The assignee combobox is editable only with a loaded topic, at least one person row
    /// and no save in flight.
    /// </summary>
    public bool CanEditAssignee => IsNotSaving && _topic != null && HasAssigneeCandidates;

    /// <summary>Why the combobox is frozen — null while the control is editable.</summary>
    public string? AssigneeTooltip => CanEditAssignee
        ? null
        : HasAssigneeCandidates
            ? Localizer.Instance["Bcf_AssigneeSavingTip"]
            : Localizer.Instance["Bcf_AssigneeUnavailableTip"];

    /// <summary>Raised with the updated topic, or with null when the topic is gone.</summary>
    public event EventHandler<BcfTopic>? TopicChanged;

    public DecisionViewModel(IBcfTopicSource topics, ProductionPreferences prefs,
        IBcfDefinitionsSource definitions)
    {
        _topics = topics;
        _prefs = prefs;
        _definitions = definitions;
        RebuildStatusOptions();
        // The built-in priorities are the first-paint options; the org's definitions replace
        // them once loaded. The priority fallback is never empty, so first paint cannot hide
        // the control.
        RebuildPriorityOptionsFallback();
        // This is a static event. DetachLocalization must undo this subscription, or the view
        // model stays rooted.
        LocalizationService.CultureChanged += OnCultureChanged;
    }

    /// <summary>Rebuilds the combobox options from the fixed vocabulary on a culture change
    /// so an open dialog re-labels its statuses and assignee(s).</summary>
    private void OnCultureChanged(object? sender, EventArgs e)
    {
        RebuildStatusOptions();
        // Only the built-in priorities are re-labelled. Org definitions carry their own labels.
        if (_usingFallbackPriorities)
        {
            RebuildPriorityOptionsFallback();
        }

        if (_topic != null)
        {
            // Re-projects the rows so the Unassigned and unknown labels follow the new culture.
            // This also bumps the avatar generation and reloads the row avatars.
            ApplyAssignee(_topic);
        }
    }

    /// <summary>UNSUBSCRIBES from the culture feed. MUST be called when the owning dialog
    /// closes: the feed is a static event, so a still-subscribed handler would keep this
    /// ViewModel — and the closed dialog with it — rooted for the Revit session.
    /// Symmetric with the <see cref="OnCultureChanged"/> subscription.</summary>
    public void DetachLocalization()
    {
        LocalizationService.CultureChanged -= OnCultureChanged;
    }

    public void Load(BcfTopic topic, string authorName, string authorInitials, bool canDelete,
        string deleteTooltip, string? authorAvatarUrl = null,
        IReadOnlyList<SqmMember>? assigneeCandidates = null, bool authorIsExternal = false)
    {
        _topic = topic;
        // A null list becomes empty so that ApplyAssignee and HasAssigneeCandidates can enumerate
        // without checks.
        _assigneeCandidates = assigneeCandidates ?? new List<SqmMember>();
        // The candidates must be assigned before this call, because the rows and the selection are
        // built from _assigneeCandidates.
        ApplyAssignee(topic);
        AuthorName = authorName;
        AuthorInitials = authorInitials;
        IsExternalAuthor = authorIsExternal;
        CanDelete = canDelete;
        DeleteTooltip = deleteTooltip;

        // The author's avatar, resolved ASYNC. The avatar generation discards a late load
        // when a reload happens mid-fetch; a failed load / absent avatar keeps the
        // Initials fallback rendered in the view.
        AuthorImage = null;
        // The pre-incremented value is captured by the closure and compared with the field when
        // the image lands. Any later Load or Clear makes them differ.
        var avatarGen = ++_authorAvatarGen;
        if (!string.IsNullOrWhiteSpace(authorAvatarUrl))
        {
            AvatarPhotoLoader.Load(
                authorAvatarUrl,
                _ui,
                () => avatarGen == _authorAvatarGen,
                image => AuthorImage = image);
        }

        // Projecting the current value into the combos must not echo into a push.
        _suppressStatusPush = true;
        // The flag is read synchronously by OnSelectedStatusChanged, which fires inside this
        // setter. Resetting it straight after is therefore enough.
        SelectedStatus = FindOption(topic.TopicStatus);
        _suppressStatusPush = false;

        _suppressPriorityPush = true;
        SelectedPriority = FindPriorityOption(topic.Priority);
        _suppressPriorityPush = false;

        RaiseResolveState();
        // Priority options come from the org's priority definitions at load time;
        // fire-and-forget.
        _ = LoadPriorityOptionsAsync(topic);
    }

    /// <summary>
    /// Security purge for an account change: abandon late per-topic work and clear user-visible
    /// assignment/resolve state, then fall back to the built-in priorities.
    /// </summary>
    public void ResetForAccountChange()
    {
        try
        {
            // Clear must run before the fallback rebuild. Clear nulls SelectedPriority, so the
            // rebuild captures null and re-selects nothing. Clear also bumps _priorityGen, so an
            // in-flight org load cannot overwrite the fallback.
            Clear();
            RebuildPriorityOptionsFallback();
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so an account change is never interrupted by this
            // block.
            Log.Error(ex, "Production: la purge du bloc Décision a échoué");
        }
    }

    /// <summary>No topic selected — empty the block.</summary>
    public void Clear()
    {
        _topic = null;
        AuthorName = string.Empty;
        AuthorInitials = string.Empty;
        IsExternalAuthor = false;
        AuthorImage = null;
        // Bump SYNCHRONOUSLY: a still-live async author-avatar load must be discarded the
        // instant this topic is forgotten, exactly like the priority generation.
        _authorAvatarGen++;
        CanDelete = false;
        DeleteTooltip = string.Empty;
        // Lazy priority metadata from the selection just cleared must never repopulate the
        // dialog — the generation bump keeps that dead.
        _priorityGen++;

        // The assignee is topic-scoped: the candidates, the rows and the selection are all
        // dropped with the topic.
        _assigneeAvatarGen++;
        _assigneeCandidates = new List<SqmMember>();
        _suppressAssigneePush = true;
        // Clearing the rows can null the bound selection, so the suppression must already be set
        // here.
        AssigneeOptions.Clear();
        SelectedAssignee = null;
        _suppressAssigneePush = false;
        AssigneeName = string.Empty;
        AssigneeInitials = string.Empty;
        AssigneeBrushKey = string.Empty;
        AssigneeImage = null;
        RaiseAssigneeState();

        // Both flags are set before both assignments, so neither cleared combo fires a push.
        _suppressStatusPush = true;
        _suppressPriorityPush = true;
        SelectedStatus = null;
        SelectedPriority = null;
        _suppressStatusPush = false;
        _suppressPriorityPush = false;

        RaiseResolveState();
    }

    /// <summary>
    /// One-field header push of the status; the priority and assignee keep the topic's values.
    /// </summary>
    private Task PushStatusAsync(BcfTopicStatus status)
    {
        // These fallbacks only satisfy the parameter types. PushHeaderAsync returns before
        // building a patch whenever _topic is null.
        return PushHeaderAsync(status, _topic?.Priority ?? BcfPriority.Normal, _topic?.AssignedTo);
    }

    /// <summary>
    /// The same one-field header push as <see cref="PushStatusAsync"/>, for the priority.
    /// </summary>
    private Task PushPriorityAsync(BcfPriority priority)
    {
        return PushHeaderAsync(_topic?.TopicStatus ?? BcfTopicStatus.Open, priority, _topic?.AssignedTo);
    }

    /// <summary>
    /// The same one-field header push, for the assignee.
    /// </summary>
    private Task PushAssigneeAsync(Guid assignedTo)
    {
        return PushHeaderAsync(
            _topic?.TopicStatus ?? BcfTopicStatus.Open,
            _topic?.Priority ?? BcfPriority.Normal,
            assignedTo);
    }

    /// <summary>
    /// The one-field header push. Optimistic: the combo already carries the new value; the
    /// server verdict reconciles, overrides or reverts it.
    /// </summary>
    private async Task PushHeaderAsync(
        BcfTopicStatus status, BcfPriority priority, Guid? assignedTo)
    {
        var target = _topic;
        if (target == null)
        {
            return;
        }

        // Captured before the await because _topic can be replaced while the request is in flight.
        // This snapshot supplies the topic id for the stale check, the concurrency token and the
        // state that Revert restores.
        var previous = target;
        // While true, OnIsSavingChanged freezes Resolve and the assignee combo. The finally block
        // resets it even if the call throws.
        IsSaving = true;
        try
        {
            var patch = new BcfTopicHeaderPatch
            {
                TopicId = previous.Id,
                OrgId = previous.OrgId,
                ProjectId = previous.ProjectId,
                TopicStatus = status,
                PreviousStatus = previous.TopicStatus,
                Priority = priority,
                AssignedTo = assignedTo,
                DueDate = previous.DueDate
            };

            // Passes the token of the snapshot, not of the latest topic. A change made elsewhere
            // since then surfaces as a Conflict carrying the current server topic.
            var result = await _topics.UpdateTopicHeaderAsync(
                patch,
                previous.UpdatedAtToken,
                CancellationToken.None);

            // The user moved to another topic while this was in flight — don't paint the
            // answer onto the new selection; only announce the settled topic.
            if (_topic == null || _topic.Id != previous.Id)
            {
                // Stale path: the reader still learns the settled topic so its list stays current.
                // Forbidden, Offline and Failed have nothing to announce and nothing to revert
                // here.
                if (result is DataResult<BcfTopic>.Ok staleOk)
                {
                    TopicChanged?.Invoke(this, staleOk.Value);
                }
                else if (result is DataResult<BcfTopic>.Conflict staleConflict)
                {
                    TopicChanged?.Invoke(this, staleConflict.Current);
                }

                return;
            }

            switch (result)
            {
                case DataResult<BcfTopic>.Ok ok:
                    Apply(ok.Value);
                    return;

                case DataResult<BcfTopic>.Conflict conflict:
                    // The server stays authoritative through the combo: immediate
                    // server-wins reconciliation.
                    Apply(conflict.Current);
                    // Apply runs first so the combos already show the server's values behind the
                    // modal dialog.
                    MessageDialog.Info(Localizer.Instance["Bcf_ErrConflict"], owner: null);
                    return;

                case DataResult<BcfTopic>.NotFound:
                    MessageDialog.Info(Localizer.Instance["Bcf_ErrNotFound"], owner: null);
                    // The reader's refresh path settles the new reality from here.
                    TopicChanged?.Invoke(this, null);
                    return;

                case DataResult<BcfTopic>.Forbidden:
                    Revert(previous);
                    MessageDialog.Warning(Localizer.Instance["Bcf_ErrForbidden"], owner: null);
                    return;

                case DataResult<BcfTopic>.Offline:
                    Revert(previous);
                    MessageDialog.Warning(Localizer.Instance["Bcf_ErrOffline"], owner: null);
                    return;

                case DataResult<BcfTopic>.Failed failed:
                    Revert(previous);
                    MessageDialog.Error(Localizer.Instance["Bcf_ErrGeneric"], owner: null);
                    Log.Warning(
                        "UpdateTopicHeader failed: {Code} {Detail}",
                        failed.Code, failed.Detail);
                    return;

                default:
                    // None now, and a future verdict type must never go silent.
                    Revert(previous);
                    MessageDialog.Error(Localizer.Instance["Bcf_ErrGeneric"], owner: null);
                    Log.Warning(
                        "UpdateTopicHeader: unhandled verdict {Verdict}",
                        result?.GetType().Name);
                    return;
            }
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// Projects the server's topic: reconciles the combos, the assignee rows and the resolve
    /// state, then announces the topic to the reader.
    /// </summary>
    private void Apply(BcfTopic server)
    {
        // _topic must be updated first. RaiseResolveState and the change handlers that fire during
        // re-selection compare against it.
        _topic = server;

        _suppressStatusPush = true;
        _suppressPriorityPush = true;
        SelectedStatus = FindOption(server.TopicStatus);
        SelectedPriority = FindPriorityOption(server.Priority);
        _suppressStatusPush = false;
        _suppressPriorityPush = false;

        ApplyAssignee(server);
        RaiseResolveState();
        TopicChanged?.Invoke(this, server);
    }

    private void Revert(BcfTopic previous)
    {
        // No TopicChanged here. The reader still holds the pre-push topic, so there is nothing new
        // to announce.
        _topic = previous;

        _suppressStatusPush = true;
        _suppressPriorityPush = true;
        SelectedStatus = FindOption(previous.TopicStatus);
        SelectedPriority = FindPriorityOption(previous.Priority);
        _suppressStatusPush = false;
        _suppressPriorityPush = false;

        ApplyAssignee(previous);
        RaiseResolveState();
    }

    /// <summary>
    /// (Re)projects the assignee rows for <paramref name="topic"/>: the candidate members
    /// plus a leading Unassigned or unknown row, and re-selects the current assignee by
    /// <see cref="SqmMember.UserId"/>. The suppression keeps the projection from echoing a
    /// push.
    /// </summary>
    private void ApplyAssignee(BcfTopic? topic)
    {
        // Bump synchronously so a still-live async avatar load for the PREVIOUS
        // topic is discarded the instant the projection changes.
        var generation = ++_assigneeAvatarGen;

        // Stays null only for a null topic. In that case no leading row is added and only the
        // candidate rows remain.
        var selection = topic == null
            ? null
            : AssigneeSelection.Resolve(topic.AssignedTo, _assigneeCandidates);

        // The current assignee, when it resolves to a candidate person.
        var resolved = selection?.Kind == AssigneeSelectionKind.Person ? selection.Person : null;

        _suppressAssigneePush = true;
        AssigneeOptions.Clear();
        if (selection?.Kind == AssigneeSelectionKind.Empty)
        {
            AssigneeOptions.Add(AssigneeOptionViewModel.Unassigned(
                Localizer.Instance["Bcf_AssigneeNone"]));
        }
        else if (selection?.Kind == AssigneeSelectionKind.Unresolved)
        {
            AssigneeOptions.Add(AssigneeOptionViewModel.Unresolved(
                selection.UnresolvedUserId,
                Localizer.Instance["Bcf_AssigneeUnknown"]));
        }

        foreach (var candidate in _assigneeCandidates)
        {
            if (candidate != null)
            {
                AssigneeOptions.Add(new AssigneeOptionViewModel(candidate));
            }
        }

        AssigneeOptionViewModel? selected = null;
        foreach (var option in AssigneeOptions)
        {
            // With no resolved person, this picks the first non-person row: the leading Unassigned
            // or unknown row. With a null topic there is no such row, so the selection stays null.
            if (resolved != null ? option.IsPerson && option.UserId == resolved.UserId : !option.IsPerson)
            {
                selected = option;
                break;
            }
        }

        SelectedAssignee = selected;
        _suppressAssigneePush = false;

        AssigneeName = selected?.DisplayName ?? string.Empty;
        AssigneeInitials = selected?.Initials ?? string.Empty;
        AssigneeBrushKey = selected?.ColourBrushKey ?? string.Empty;

        // Async avatar load per row, mirroring the author-avatar seam above.
        // Failure/absence keeps the Initials fallback; a generation mismatch (reload on
        // another topic, or a clear) discards the late image instead of painting it onto
        // the next topic.
        AssigneeImage = null;
        foreach (var option in AssigneeOptions)
        {
            if (string.IsNullOrWhiteSpace(option.AvatarUrl))
            {
                continue;
            }

            var row = option;
            AvatarPhotoLoader.Load(
                option.AvatarUrl,
                _ui,
                () => generation == _assigneeAvatarGen,
                image =>
                {
                    row.Image = image;
                    // The user may have picked another row before the image arrived. The image
                    // then stays on its own row, and AssigneeImage is not overwritten.
                    if (ReferenceEquals(row, SelectedAssignee))
                    {
                        AssigneeImage = image;
                    }
                });
        }

        RaiseAssigneeState();
    }

    /// <summary>The assignee combobox freezes while a save is in flight (same rule as Resolve).</summary>
    private void RaiseAssigneeState()
    {
        OnPropertyChanged(nameof(CanEditAssignee));
        OnPropertyChanged(nameof(AssigneeTooltip));
    }

    private void RaiseResolveState()
    {
        OnPropertyChanged(nameof(CanResolve));
        OnPropertyChanged(nameof(CanResolveNow));
        OnPropertyChanged(nameof(ResolveTooltip));
    }

    partial void OnSelectedStatusChanged(StatusOption? value)
    {
        if (_suppressStatusPush || value == null || _topic == null)
        {
            return;
        }

        // Re-selecting the value the topic already has never sends a push.
        if (value.Status == _topic.TopicStatus)
        {
            return;
        }

        _ = PushStatusAsync(value.Status);
    }

    partial void OnSelectedPriorityChanged(PriorityOption? value)
    {
        if (_suppressPriorityPush || value == null || _topic == null)
        {
            return;
        }

        if (value.Priority == _topic.Priority)
        {
            return;
        }

        _ = PushPriorityAsync(value.Priority);
    }

    partial void OnAuthorImageChanged(ImageSource? value)
    {
        OnPropertyChanged(nameof(HasAuthorImage));
    }

    partial void OnSelectedAssigneeChanged(AssigneeOptionViewModel? value)
    {
        if (_suppressAssigneePush || value == null || _topic == null)
        {
            return;
        }

        // Only a person row can be pushed; the Unassigned/unknown rows are display-only.
        if (!value.IsPerson)
        {
            return;
        }

        // With no current assignee, any person row is pushed.
        if (_topic.AssignedTo.HasValue && _topic.AssignedTo.Value == value.UserId)
        {
            return;
        }

        _ = PushAssigneeAsync(value.UserId);
    }

    partial void OnAssigneeImageChanged(ImageSource? value)
    {
        OnPropertyChanged(nameof(HasAssigneeImage));
    }

    partial void OnIsSavingChanged(bool value)
    {
        OnPropertyChanged(nameof(IsNotSaving));
        OnPropertyChanged(nameof(CanResolveNow));
        // The assignee editor also freezes while a save is in flight.
        RaiseAssigneeState();
    }

    [RelayCommand]
    private async Task Resolve()
    {
        // A push already in flight wins. The status it is sending would otherwise race this Solved
        // push.
        if (IsSaving)
        {
            return;
        }

        // Deliberately NO model precondition.
        await PushStatusAsync(BcfTopicStatus.Solved);
    }

    [RelayCommand]
    private async Task Delete()
    {
        if (_topic == null || !CanDelete || IsSaving)
        {
            return;
        }

        // Without the preference, delete runs on the first click.
        if (_prefs.ConfirmDelete)
        {
            var confirmed = MessageDialog.Confirm(
                Localizer.Instance["Bcf_DeleteConfirm"],
                owner: null);
            if (!confirmed)
            {
                return;
            }
        }

        // Runs against the topic that was loaded when the click arrived.
        var result = await _topics.DeleteTopicAsync(_topic.Id, CancellationToken.None);
        if (ReportDeleteResult(result))
        {
            TopicChanged?.Invoke(this, null);
        }
    }

    /// <summary>
    /// Surfaces one delete verdict. Returns whether the thread went — a concurrently
    /// deleted thread (NotFound) and a successful removal both clear the detail surface
    /// (a 404 on delete reads as already-gone rather than a silent error).
    /// </summary>
    internal static bool ReportDeleteResult(DataResult<Unit> result)
    {
        switch (result)
        {
            case DataResult<Unit>.Ok:
                return true;

            case DataResult<Unit>.NotFound:
                // Already gone (usually a concurrent delete): the outcome is what the
                // click wanted, so the thread still leaves the surface — told, not alarmed.
                MessageDialog.Info(Localizer.Instance["Bcf_ErrNotFound"], owner: null);
                return true;

            case DataResult<Unit>.Forbidden:
                MessageDialog.Warning(Localizer.Instance["Bcf_ErrForbidden"], owner: null);
                return false;

            case DataResult<Unit>.Offline:
                MessageDialog.Warning(Localizer.Instance["Bcf_ErrOffline"], owner: null);
                return false;

            case DataResult<Unit>.Failed failed:
                MessageDialog.Error(Localizer.Instance["Bcf_ErrGeneric"], owner: null);
                Log.Warning("DeleteTopic failed: {Code} {Detail}", failed.Code, failed.Detail);
                return false;

            default:
                MessageDialog.Info(Localizer.Instance["Bcf_ErrConflict"], owner: null);
                Log.Warning("DeleteTopic: unhandled verdict {Verdict}", result?.GetType().Name);
                return true;
        }
    }

    private StatusOption? FindOption(BcfTopicStatus status)
    {
        foreach (var option in StatusOptions)
        {
            if (option.Status == status)
            {
                return option;
            }
        }

        return null;
    }

    private PriorityOption? FindPriorityOption(BcfPriority priority)
    {
        foreach (var option in PriorityOptions)
        {
            if (option.Priority == priority)
            {
                return option;
            }
        }

        return null;
    }

    private void RebuildStatusOptions()
    {
        // Captured by value before the old option objects are discarded. The re-selection finds
        // the matching new instance by enum value.
        var current = SelectedStatus?.Status;
        StatusOptions.Clear();
        foreach (var status in new[] { BcfTopicStatus.Open, BcfTopicStatus.InProgress, BcfTopicStatus.Solved, BcfTopicStatus.Closed })
        {
            StatusOptions.Add(new StatusOption { Status = status, Label = Localizer.Instance[status.LabelKey()] });
        }

        // A rebuild re-selects the current status and must not push it back to the server.
        _suppressStatusPush = true;
        // FindOption returns null when the status is no longer offered, leaving the combo empty.
        SelectedStatus = current != null ? FindOption(current.Value) : null;
        _suppressStatusPush = false;

        RaiseResolveState();
    }

    /// <summary>The built-in set — the first-paint and still-loading fallback, never empty.</summary>
    private void RebuildPriorityOptionsFallback()
    {
        var current = SelectedPriority?.Priority;
        PriorityOptions.Clear();
        foreach (var priority in new[] { BcfPriority.Critical, BcfPriority.Major, BcfPriority.Normal, BcfPriority.Minor })
        {
            PriorityOptions.Add(new PriorityOption
            {
                Priority = priority,
                Label = Localizer.Instance[priority.LabelKey()],
                Rank = BcfPriorityRank.ToRank(priority)
            });
        }

        _suppressPriorityPush = true;
        // Same rule as for statuses: a rebuild re-selects by value and never pushes.
        SelectedPriority = current != null ? FindPriorityOption(current.Value) : null;
        _suppressPriorityPush = false;
        // Marks the built-in set as active, so a culture change re-labels these options.
        _usingFallbackPriorities = true;
    }

    /// <summary>
    /// The org's priority set — sorted by <c>(Rank, SortOrder)</c>, with the dropdown
    /// re-selected on the topic's current priority. Fires once per <see cref="Load"/>.
    /// When the load fails or returns nothing, the built-in fallback options stay in place.
    /// </summary>
    private async Task LoadPriorityOptionsAsync(BcfTopic topic)
    {
        // Bumped before the await. A later Load or a Clear bumps it again, and the check after the
        // fetch then drops this result.
        var gen = ++_priorityGen;

        IReadOnlyList<BcfPriorityDefinition> definitions;
        try
        {
            definitions = await _definitions.GetPriorityDefinitionsAsync(
                topic.OrgId,
                CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Fallback stays: the built-in options remain valid.
            Log.Warning(
                ex,
                "GetPriorityDefinitions failed for org {OrgId}; keeping the built-in fallback",
                topic.OrgId);
            return;
        }

        // Torn AFTER the fetch: the dialog was cleared, or the user moved to another topic
        // while the definitions were loading.
        if (gen != _priorityGen || _topic == null || _topic.Id != topic.Id)
        {
            return;
        }

        // Defensive: an empty set must never replace the fallback options.
        if (definitions == null || definitions.Count == 0)
        {
            Log.Warning(
                "GetPriorityDefinitions returned empty for org {OrgId}; keeping the built-in fallback",
                topic.OrgId);
            return;
        }

        // Reads _topic.Priority after the await rather than topic.Priority. A header push applied
        // during the fetch is then the value that gets re-selected, not the one at Load time.
        var current = _topic.Priority;

        PriorityOptions.Clear();
        // Several definitions can share a Rank and map to the same BcfPriority. FindPriorityOption
        // returns the first match, so within a rank the lowest SortOrder is the one re-selected.
        // For example, (Rank 1, SortOrder 2), (1, 1) and (2, 0) list as (1,1), (1,2), (2,0).
        foreach (var definition in definitions
                     .OrderBy(d => d.Rank)
                     .ThenBy(d => d.SortOrder))
        {
            PriorityOptions.Add(new PriorityOption
            {
                Priority = BcfPriorityRank.ToPriority(definition.Rank),
                Label = definition.Label,
                Rank = definition.Rank
            });
        }
        // From here on, a culture change leaves the org's labels alone, since they are not
        // localization keys.
        _usingFallbackPriorities = false;

        _suppressPriorityPush = true;
        // Stays null when no loaded definition maps to the topic's priority. The combo then shows
        // no selection, and no push is sent.
        SelectedPriority = FindPriorityOption(current);
        _suppressPriorityPush = false;
    }
}
