using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lordador.UI.Controls;
using Lordador.UI.Helpers;
using Production.Models;
using Production.Services.Data;
using Production.Services.Revit;
using Serilog;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Production.UI.ViewModels.Bcf;

namespace Production.UI.ViewModels.Dialogs;

/// <summary>
/// Creation flow for a new BCF topic.
/// </summary>
public sealed partial class CreateTopicDialogViewModel : ObservableObject
{
    private readonly IBcfTopicSource    _topics;
    private readonly IBcfDefinitionsSource? _definitions;
    private readonly IRevitViewpointService? _revit;
    private readonly BcfSession         _session;
    private readonly Guid               _orgId;
    private readonly BcfBreadcrumbContext _context;

    // The dispatcher captured at construction time is the UI thread. Assignee avatars are
    // fetched on a background thread and must be applied back on the UI thread.
    private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;

    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private string _topicType = string.Empty;
    public ObservableCollection<PriorityOption> Priorities { get; } = new();

    // Free-typed in an editable box; the list is only a source of suggestions.
    public ObservableCollection<string> TopicTypes { get; } = new();

    // Priority is OPEN-VOCABULARY: rebuilt from the server's
    // priority definitions when they load, with a built-in ladder as the fallback.
    [ObservableProperty]
    private PriorityOption? _selectedPriority;

    [ObservableProperty]
    private bool _isTitleInvalid;

    [ObservableProperty]
    private bool _isCreating;

    /// <summary>
    /// True when at least one SELECTABLE person candidate was provided.
    /// </summary>
    public bool CanPickAssignee => HasAssigneeCandidates;

    // ── Reference link — always the server ─────────────────────────────────────────────
    // Neither label is editable; the breadcrumb shows where the topic lands.
    [ObservableProperty]
    private string _breadcrumbLabel = string.Empty;

    [ObservableProperty]
    private string _refLabel = string.Empty;

    /// <summary>
    /// The assignee options: the author (or an "Unassigned" entry) first, then the candidates.
    /// </summary>
    public ObservableCollection<AssigneeOptionViewModel> Assignees { get; } = new();

    /// <summary>
    /// Hover reason for the Assignee row when no person can be picked; null otherwise.
    /// </summary>
    public string? AssigneeTooltip =>
        CanPickAssignee ? null : L("BcfTopicNew_AssigneeUnavailableTip");

    /// <summary>
    /// The most recently created topic; null before then.
    /// </summary>
    public BcfTopic? Created { get; private set; }

    /// <summary>
    /// Completes once the server's priority ladder is applied — or the request proved
    /// unusable and the ladder stays with the fallback.
    /// </summary>
    public Task PrioritiesLoaded { get; }

    /// <summary>Window closed from a command (Cancel / Create) rather than a user close.</summary>
    public event EventHandler<bool>? CloseRequested;

    // XAML-dialog pattern: message boxes are owned by the dialog window.
    public Func<Window?> DialogOwner { get; set; } = () => null;

    /// <summary>
    /// True while the built-in ladder is in place; once the server's definitions
    /// arrive they replace the list and this turns false.
    /// </summary>
    private bool _usingFallbackPriorities = true;

    public CreateTopicDialogViewModel(
        IBcfTopicSource topics,
        IBcfDefinitionsSource? definitions,
        BcfSession session,
        Guid orgId,
        BcfBreadcrumbContext context,
        IReadOnlyList<string> knownTypes,
        IRevitViewpointService? revit,
        IReadOnlyList<SqmMember>? assigneeCandidates = null,
        SqmMember? author = null)
    {
        _topics = topics;
        _definitions = definitions;
        _revit = revit;
        _session = session;
        _orgId = orgId;
        _context = context;

        // Assignees are built before RebuildLocalizedContent runs, because that pass relabels the
        // "Unassigned" row and raises AssigneeTooltip.
        BuildAssignees(assigneeCandidates, author);

        // Deduplicate case-insensitively (keep the first spelling seen) and drop blanks.
        foreach (var type in (knownTypes ?? new List<string>())
                     .Where(t => !string.IsNullOrWhiteSpace(t))
                     .Select(t => t.Trim())
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(t => t, StringComparer.CurrentCultureIgnoreCase))
            TopicTypes.Add(type);

        // The built-in ladder goes in before the localized labels and before the culture
        // subscription, so a culture change arriving early finds a populated list with a selection
        // to keep.
        RebuildPriorityFallback();
        RebuildLocalizedContent();
        LocalizationService.CultureChanged += OnCultureChanged;
        // Fire-and-forget started once the instance is fully initialized.
        PrioritiesLoaded = LoadPriorityLadderAsync();
    }

    // ── Assignee (server-sourced candidates) ───────────────────────────────────────────
    private void BuildAssignees(IReadOnlyList<SqmMember>? candidates, SqmMember? author)
    {
        foreach (var candidate in (candidates ?? new List<SqmMember>()))
        {
            // Null candidates are skipped so that every row has a member behind it.
            if (candidate is null) continue;
            var option = new AssigneeOptionViewModel(candidate);
            Assignees.Add(option);
            if (!string.IsNullOrWhiteSpace(candidate.AvatarUrl))
            {
                AvatarPhotoLoader.Load(
                    candidate.AvatarUrl,
                    _ui,
                    stillValid: () => true,
                    setImage: img => option.Image = img);
            }
        }

        // The author row. If the candidate list didn't carry them, make sure their
        // row is present and selected.
        AssigneeOptionViewModel? authorOption = null;
        if (author is not null)
        {
            foreach (var option in Assignees)
            {
                // An author already among the candidates is matched by UserId and selected where
                // they stand; they are not moved to the top.
                if (option.UserId == author.UserId) { authorOption = option; break; }
            }
        }

        // An author with an empty UserId gets no row, so the "Unassigned" entry is added and
        // selected instead.
        if (authorOption is null && author is not null && author.UserId != Guid.Empty)
        {
            authorOption = new AssigneeOptionViewModel(author);
            Assignees.Insert(0, authorOption);
            if (!string.IsNullOrWhiteSpace(author.AvatarUrl))
            {
                var row = authorOption;
                AvatarPhotoLoader.Load(
                    author.AvatarUrl,
                    _ui,
                    stillValid: () => true,
                    setImage: img => row.Image = img);
            }
        }

        // The "Unassigned" entry — used when there is no author row.
        if (authorOption is null)
        {
            // The label is set now and refreshed on each culture change by
            // RebuildLocalizedContent.
            var none = AssigneeOptionViewModel.Unassigned(L("BcfTopicNew_AssigneeNone"));
            Assignees.Insert(0, none);
            authorOption = none;
        }

        // After this, something is always selected: the author, or "Unassigned".
        SelectedAssignee = authorOption;
    }

    private bool HasAssigneeCandidates
    {
        get
        {
            foreach (var candidate in Assignees)
                if (candidate.IsPerson) return true;
            return false;
        }
    }

    /// <summary>
    /// The currently selected assignee option (person or Unassigned).
    /// </summary>
    [ObservableProperty]
    private AssigneeOptionViewModel? _selectedAssignee;

    public bool CanCreate => !IsCreating && !string.IsNullOrWhiteSpace(Title);

    partial void OnTitleChanged(string value)
    {
        // This only clears the invalid flag; it is set solely by a Create attempt, so an empty
        // field is not flagged before the user tries.
        if (!string.IsNullOrWhiteSpace(value)) IsTitleInvalid = false;
        // CanCreate is computed, so its change is raised by hand whenever Title or IsCreating
        // changes.
        OnPropertyChanged(nameof(CanCreate));
        CreateCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsCreatingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanCreate));
        CreateCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, false);

    [RelayCommand]
    private async Task Create()
    {
        // The flag is set here so the view can mark the empty title even though the command's
        // CanExecute already blocks blank titles.
        IsTitleInvalid = string.IsNullOrWhiteSpace(Title);
        if (IsTitleInvalid) return;

        // While set, CanCreate is false and the command is disabled, which prevents a second
        // submit during the await.
        IsCreating = true;
        try
        {
            var draft = new BcfTopicDraft
            {
                ProjectId = _session?.ProjectId ?? Guid.Empty,
                OrgId     = _orgId,
                BcfId     = _session?.Id ?? Guid.Empty,
                Title     = Title.Trim(),
                TopicType = string.IsNullOrWhiteSpace(TopicType) ? null : TopicType.Trim(),
                Priority  = SelectedPriority?.Priority ?? BcfPriority.Normal,
                AssignedTo = SelectedAssignee is { IsPerson: true } picked ? picked.UserId : null,
                Origin     = BcfOrigin.Revit,
                ModelName  = _revit?.ActiveDocumentName,
                RevitVersion = _revit?.ActiveRevitVersion,
            };

            // The call is not cancellable from the dialog; closing the window does not abort it.
            var result = await _topics.CreateTopicAsync(draft, CancellationToken.None);
            switch (result)
            {
                case DataResult<BcfTopic>.Ok ok:
                    Created = ok.Value;
                    // The dialog closes with true only on success. Every other outcome leaves it
                    // open so the user can retry.
                    CloseRequested?.Invoke(this, true);
                    break;

                case DataResult<BcfTopic>.Forbidden:
                    Warn(L("Bcf_ErrForbidden"));
                    break;

                case DataResult<BcfTopic>.Offline:
                    Warn(L("Bcf_ErrOffline"));
                    break;

                case DataResult<BcfTopic>.Failed failed:
                    Fail(L("Bcf_ErrGeneric"));
                    Log.Warning("CreateTopic failed: {Code} {Detail}", failed.Code, failed.Detail);
                    break;

                default:
                    Fail(L("Bcf_ErrGeneric"));
                    Log.Warning("CreateTopic returned an unexpected result: {Result}",
                        result?.GetType().Name ?? "<null>");
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "CreateTopic threw");
            Fail(L("Bcf_ErrGeneric"));
        }
        finally
        {
            // This runs after every outcome, including exceptions, so the Create button is always
            // re-enabled.
            IsCreating = false;
        }
    }

    // ── Priority ladder: server definitions, localized fallback ────────────────────────
    private async Task LoadPriorityLadderAsync()
    {
        // With no definitions source or an empty org id the task completes at once and the
        // fallback ladder stays, still following culture changes.
        if (_definitions is null || _orgId == Guid.Empty) return;

        IReadOnlyList<BcfPriorityDefinition> defs;
        try
        {
            defs = await _definitions.GetPriorityDefinitionsAsync(_orgId, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Best-effort: the fallback ladder is already in place.
            Log.Warning(ex, "GetPriorityDefinitions failed for org {OrgId}; keeping the built-in fallback", _orgId);
            return;
        }

        // A null or empty answer leaves the fallback in place, so _usingFallbackPriorities stays
        // true and culture changes keep relabeling it.
        if (defs is null || defs.Count == 0) return;

        Marshal(() =>
        {
            // The current choice is read inside the marshalled action, so a pick made while the
            // request was in flight is honored.
            var current = SelectedPriority?.Priority ?? BcfPriority.Normal;
            Priorities.Clear();
            // Entries are ordered by Rank, then SortOrder. Priority is derived from Rank, so two
            // definitions with the same rank map to the same priority, and the selection below
            // lands on the first of them.
            foreach (var def in defs.OrderBy(d => d.Rank).ThenBy(d => d.SortOrder))
            {
                Priorities.Add(new PriorityOption
                {
                    Priority = BcfPriorityRank.ToPriority(def.Rank),
                    Label = def.Label,
                    Rank = def.Rank,
                });
            }
            // Server labels come as given and are not rebuilt on culture change; only the fallback
            // is.
            _usingFallbackPriorities = false;
            // Keep the current choice when the server still offers it; otherwise the first.
            SelectedPriority =
                Priorities.FirstOrDefault(p => p.Priority == current) ??
                Priorities.FirstOrDefault();
        });
    }

    // ── Priority ladder: localized built-in fallback ──────────────────────────────────
    private void RebuildPriorityFallback()
    {
        var current = SelectedPriority?.Priority ?? BcfPriority.Normal;
        Priorities.Clear();
        foreach (var priority in new[]
                 {
                     BcfPriority.Critical, BcfPriority.Major,
                     BcfPriority.Normal, BcfPriority.Minor,
                 })
        {
            Priorities.Add(new PriorityOption
            {
                Priority = priority,
                Label = L(BcfEnums.LabelKey(priority)),
                Rank = BcfPriorityRank.ToRank(priority),
            });
        }
        _usingFallbackPriorities = true;
        // If the previous choice is absent, this falls back to Normal, which the built-in ladder
        // always contains.
        SelectedPriority = Priorities.FirstOrDefault(p => p.Priority == current)
                           ?? Priorities.FirstOrDefault(p => p.Priority == BcfPriority.Normal);
    }

    // ── Live localization: priorities, breadcrumb, reference and assignee labels ───────
    private void OnCultureChanged(object? sender, EventArgs e)
    {
        // Once the server ladder has replaced the fallback, a culture change leaves the priorities
        // untouched.
        if (_usingFallbackPriorities) RebuildPriorityFallback();
        RebuildLocalizedContent();
    }

    private bool _rebuildingLocalizedContent;

    private void RebuildLocalizedContent()
    {
        // This is a re-entrancy guard: setting the labels raises change notifications, and a
        // handler that triggers another rebuild returns here instead of recursing.
        if (_rebuildingLocalizedContent) return;
        _rebuildingLocalizedContent = true;

        try
        {
            // Breadcrumb: tenant › project › BCF name (plain text — no caret markup).
            var document = _session is null ? string.Empty : _session.Name;
            // When the context carries no org, project root or project name, the breadcrumb shows
            // only the BCF name.
            var hasTenant = _context is not null &&
                (!string.IsNullOrEmpty(_context.OrgName) ||
                 !string.IsNullOrEmpty(_context.ProjectRoot) ||
                 !string.IsNullOrEmpty(_context.ProjectName));
            BreadcrumbLabel = hasTenant
                ? LF("BcfTopicNew_Breadcrumb", _context.OrgName, _context.ProjectRoot, _context.ProjectName, document)
                : document;

            // Reference: always the server.
            RefLabel = L("BcfTopicNew_RefServer");

            // Assignee "Unassigned" placeholder follows the culture.
            foreach (var option in Assignees)
                if (!option.IsPerson)
                    option.DisplayName = L("BcfTopicNew_AssigneeNone");

            OnPropertyChanged(nameof(AssigneeTooltip));
        }
        finally
        {
            _rebuildingLocalizedContent = false;
        }
    }

    /// <summary>
    /// Unwires the culture subscription when the window closes.
    /// </summary>
    public void Detach()
    {
        // The subscription is on a static event, so without this call the view model stays
        // referenced and keeps reacting after the window closes.
        LocalizationService.CultureChanged -= OnCultureChanged;
    }

    private void Warn(string text) =>
        MessageDialog.Warning(text, null, DialogOwner?.Invoke());

    private void Fail(string text) =>
        MessageDialog.Error(text, null, DialogOwner?.Invoke());

    private static string L(string key) => Localizer.Instance[key];

    /// <summary>
    /// Formats a translation with arguments. Format failures degrade to the raw
    /// translation instead of throwing.
    /// </summary>
    private static string LF(string key, params object?[] args)
    {
        var pattern = Localizer.Instance[key];
        // A translation whose placeholders don't match the arguments is shown unformatted rather
        // than throwing out of the rebuild.
        try { return string.Format(pattern, args); }
        catch (FormatException) { return pattern; }
    }

    /// <summary>
    /// Marshal state mutations onto the UI thread. Button commands already run there, but
    /// the server-priority-ladder load completes on a background thread and
    /// must not touch the collections from there.
    /// </summary>
    private void Marshal(Action action)
    {
        // Off the UI thread the action is queued, not run inline, so the caller continues before
        // the collections change.
        if (_ui.CheckAccess()) action();
        else _ui.BeginInvoke(action);
    }
}
