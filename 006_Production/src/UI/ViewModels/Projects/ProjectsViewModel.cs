using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Production.Models;
using Production.Services.Data;
using Production.Services.Data.Supabase;
using Serilog;

namespace Production.UI.ViewModels.Projects;

/// <summary>
/// Mirrors the web portal's ProjectsView: an organisation picker over the flat SQM Project rows,
/// an office filter, a search box, the All / With BCF / Mine quick filters and the expandable tree
/// (root row → children). Selecting a row shows its BCF sessions.
/// </summary>
public sealed partial class ProjectsViewModel : SectionViewModelBase
{
    private readonly IProductionPortfolioSource _portfolio;
    private readonly IBcfSessionSource _sessions;
    private readonly IClock _clock;
    private readonly DispatcherTimer _searchDebounce;
    private Guid? _selectedCompanyId;
    private bool _espacesFailed;
    private bool _multiOrgWarned;
    private SqmMember? _currentMember;
    private Guid _rosterOrgId;
    private Guid _rosterUserId;
    private int _teamAvatarGen;
    private int _participantAvatarGen;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private ProjectFilter _filter;

    [ObservableProperty]
    private string _subtitleLabel = string.Empty;

    [ObservableProperty]
    private OrgRowViewModel? _selectedOrg;

    [ObservableProperty]
    private ProjectRowViewModel? _selectedRow;

    [ObservableProperty]
    private EspaceRowViewModel? _selectedEspace;

    [ObservableProperty]
    private string _espaceCountLabel = string.Empty;

    [ObservableProperty]
    private string _espacesErrorLabel = string.Empty;

    [ObservableProperty]
    private bool _isEmptyEspace;

    [ObservableProperty]
    private string _sessionCountLabel = string.Empty;

    [ObservableProperty]
    private string _filterAllLabel = string.Empty;

    [ObservableProperty]
    private string _selectedParentLabel = string.Empty;

    [ObservableProperty]
    private string _selectedMetaLabel = string.Empty;

    /// <summary>The organisations the user belongs to.</summary>
    public ObservableCollection<OrgRowViewModel> Organisations { get; } = [];

    /// <summary>
    /// The portfolio office filter, populated per organisation from its companies. Selection is
    /// the company id; null means every office.
    /// </summary>
    public ObservableCollection<EspaceRowViewModel> Espaces { get; } = [];

    /// <summary>Flat, ordered rows; child visibility is re-derived from <see cref="_expandedRoots"/>.</summary>
    public ObservableCollection<ProjectRowViewModel> Rows { get; } = [];

    /// <summary>The session cards of the selected project.</summary>
    public ObservableCollection<BcfSessionCardViewModel> Sessions { get; } = [];

    /// <summary>Opens a session read-only in the context editor (view-only).</summary>
    public event EventHandler<BcfSession>? SessionOpenRequested;

    /// <summary>Opens the session creator for a project.</summary>
    public event EventHandler<SqmProject>? CreateSessionRequested;

    public bool IsAllFilter => Filter == ProjectFilter.All;
    public bool IsWithBcfFilter => Filter == ProjectFilter.WithBcf;
    public bool IsMineFilter => Filter == ProjectFilter.Mine;
    public bool HasSelection => SelectedRow is not null;
    public bool HasSessions => Sessions.Count > 0;

    /// <summary>
    /// The organisation and project the workspace is showing. Null until the first organisation
    /// is selected.
    /// </summary>
    public sealed class ProjectContext
    {
        /// <summary>The selected organisation; null only before organisations have loaded.</summary>
        public SqmOrgSummary? Org { get; init; }

        /// <summary>The selected project, null until the team picks one.</summary>
        public SqmProject? Project { get; init; }
    }

    /// <summary>Fires whenever the workspace organisation or project changes.</summary>
    public event EventHandler<ProjectContext>? ContextChanged;

    private void RaiseContext() => ContextChanged?.Invoke(this,
        new ProjectContext { Org = SelectedOrg?.Model, Project = SelectedRow?.Model });

    /// <summary>The UI dispatcher, captured at construction; load results are marshalled back to it.</summary>
    private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;

    private IReadOnlyList<SqmProject> _projects = [];
    private IReadOnlyList<SqmCompany> _companies = [];
    private IReadOnlyList<SqmStatusDef> _statusDefs = [];
    private readonly HashSet<Guid> _expandedRoots = [];
    private IReadOnlyList<BcfSession> _allSessions = [];
    private IReadOnlyList<SqmMember> _members = [];
    private string _loadFailure = string.Empty;
    private bool _rebuildingLocalizedContent;

    public ProjectsViewModel(IProductionPortfolioSource portfolio, IBcfSessionSource sessions,
        IClock clock)
    {
        _portfolio = portfolio;
        _sessions = sessions;
        _clock = clock;

        // Each keystroke restarts this 300 ms timer, so the rows rebuild once typing pauses; the
        // tick stops it so it fires only once per pause.
        _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _searchDebounce.Tick += (_, _) =>
        {
            _searchDebounce.Stop();
            RebuildRows();
        };

        // The load starts from the constructor without being awaited; its failures are caught and
        // shown through the load status.
        _ = LoadAsync();
    }

    /// <summary>The loaded project, for title bar / context enrichment.</summary>
    public SqmProject? FindProject(Guid? id)
        => id.HasValue ? _projects.FirstOrDefault(p => p.Id == id.Value) : null;

    /// <summary>
    /// The account changed: the data is signed-in-only, so the signed-out state shows no residue
    /// and the next sign-in neither flashes nor renders the previous member's content. The loaders
    /// drop stale results (generations); this is their purge.
    /// </summary>
    public void ResetForAccountChange()
    {
        // Any exception is logged and swallowed so an account change never fails because of this
        // screen.
        try
        {
            ResetForAccountChangeCore();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Production: la purge de l'écran Projets a échoué");
        }
    }

    private void ResetForAccountChangeCore()
    {
        // Bumping every generation first makes any load or avatar decode still in flight discard
        // its result when it marshals back.
        _loadGen++;
        _orgGen++;
        _teamAvatarGen++;
        _participantAvatarGen++;
        _searchDebounce.Stop();
        _projects = [];
        _allSessions = [];
        _members = [];
        _currentMember = null;
        _rosterOrgId = Guid.Empty;
        _rosterUserId = Guid.Empty;
        _statusDefs = [];
        _expandedRoots.Clear();
        _companies = [];
        _selectedCompanyId = null;
        _espacesFailed = false;
        Espaces.Clear();
        SelectedEspace = null;
        IsEmptyEspace = false;
        Organisations.Clear();
        Rows.Clear();
        Sessions.Clear();
        SelectedOrg = null;
        SelectedRow = null;
        SearchText = string.Empty;
        Filter = ProjectFilter.All;
        // Setting SearchText above restarts the debounce through OnSearchTextChanged, so the timer
        // is stopped again to keep a rebuild from firing after the purge.
        _searchDebounce.Stop();
        EspaceCountLabel = string.Empty;
        EspacesErrorLabel = string.Empty;
        SessionCountLabel = string.Empty;
        FilterAllLabel = string.Empty;
        SubtitleLabel = string.Empty;
        SelectedParentLabel = string.Empty;
        SelectedMetaLabel = string.Empty;
        _loadFailure = string.Empty;
        _sessionsCapturedAt = null;
        _rosterUnavailable = false;
        ApplyLoadStatus();
        IsBusy = false;
        // HasSelection and HasSessions are computed properties, so they need explicit change
        // notifications after the collections and selection are cleared.
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(HasSessions));
    }

    [RelayCommand]
    private async Task Refresh() => await LoadAsync();

    /// <summary>Shows one organisation's projects and marks it as the selected one.</summary>
    [RelayCommand]
    private void SelectOrg(OrgRowViewModel? org)
    {
        if (org is null)
        {
            return;
        }

        foreach (var other in Organisations)
        {
            // Reference equality marks exactly one row selected, even when two rows carry equal
            // data.
            other.IsSelected = ReferenceEquals(other, org);
        }
        SelectedOrg = org;
        _ = LoadOrgAsync(org.Model.OrgId);
        RaiseContext();
    }

    /// <summary>Picks a portfolio office ("Tous les espaces" clears the filter); pure state over the
    /// already-loaded portfolio, the web portal's selection model.</summary>
    [RelayCommand]
    private void SelectEspace(EspaceRowViewModel? espace)
    {
        if (espace is null)
        {
            return;
        }

        foreach (var other in Espaces)
        {
            other.IsSelected = ReferenceEquals(other, espace);
        }
        SelectedEspace = espace;
        _selectedCompanyId = espace.CompanyId;
        RebuildRows();
    }

    [RelayCommand]
    private void SelectRow(ProjectRowViewModel? row)
    {
        if (row is null) return;
        foreach (var other in Rows)
            other.IsSelected = ReferenceEquals(other, row);
        SelectedRow = row;
        RebuildSessions();
        RaiseContext();
    }

    [RelayCommand]
    private void ToggleExpand(ProjectRowViewModel? row)
    {
        // Rows without children ignore the toggle, so only real parents enter the expanded set.
        if (row is null || !row.HasChildren) return;
        row.IsExpanded = !row.IsExpanded;
        if (row.IsExpanded) _expandedRoots.Add(row.Model.Id);
        else _expandedRoots.Remove(row.Model.Id);
        ApplyVisibility();
    }

    [RelayCommand]
    private void SetFilter(string? filter)
    {
        // Unknown names are ignored and leave the current filter in place; matching ignores case.
        if (!Enum.TryParse<ProjectFilter>(filter, ignoreCase: true, out var parsed)) return;
        Filter = parsed;
    }

    [RelayCommand]
    private void OpenSession(BcfSessionCardViewModel? card)
    {
        if (card is null) return;
        SessionOpenRequested?.Invoke(this, card.Model);
    }

    /// <summary>"Nouvelle session" on the selected project.</summary>
    [RelayCommand]
    private void CreateSession()
    {
        if (SelectedRow is null) return;
        CreateSessionRequested?.Invoke(this, SelectedRow.Model);
    }

    [RelayCommand]
    private void OpenWeb()
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://app.lordador.example/app/production") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Opening the web portal failed");
        }
    }

    /// <summary>First leg: the organisations of the signed-in member; the first one is then selected.</summary>
    private async Task LoadAsync()
    {
        // Each call takes a new generation; only the newest load may apply its result, and an
        // account reset also advances it.
        var gen = ++_loadGen;
        IsBusy = true;
        try
        {
            IReadOnlyList<SqmOrgSummary> orgs;
            try
            {
                orgs = await _portfolio.GetOrganisationsAsync(CancellationToken.None);
                var loaded = orgs;
                // The result is applied on the UI dispatcher because it mutates bound collections;
                // the generation is checked there, after the await, where a reset could have run
                // in between.
                Marshal(() =>
                {
                    if (gen != _loadGen)
                    {
                        // The account changed while this load was in flight; a new load already runs.
                        return;
                    }

                    _loadFailure = string.Empty;
                    ApplyLoadStatus();
                    Organisations.Clear();
                    foreach (var o in loaded)
                    {
                        Organisations.Add(new OrgRowViewModel(
                            o,
                            LF("Proj_OrgSub",
                                L(o.KindKey),
                                o.MemberCount)));
                    }

                    // Only the first organisation is shown; the warning is logged once per view
                    // model, not on every refresh.
                    if (loaded.Count > 1 && !_multiOrgWarned)
                    {
                        _multiOrgWarned = true;
                        Log.Warning(
                            "Projects: {Count} organisations returned for the account; using the first",
                            loaded.Count);
                    }

                    var first = Organisations.FirstOrDefault();
                    if (first is not null)
                    {
                        // Selecting the organisation starts the second load leg; an account with
                        // no organisations stops here with an empty list.
                        SelectOrg(first); // loads companies / projects / status defs
                    }
                });
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Projects load failed");
                Marshal(() =>
                {
                    if (gen != _loadGen)
                    {
                        return;
                    }

                    _loadFailure = ErrorSentence(ex);
                    ApplyLoadStatus();
                });
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private int _loadGen;

    /// <summary>Load generation for org switching: a late read from a superseded org is discarded.</summary>
    private int _orgGen;

    /// <summary>Timestamp of the snapshot behind the sessions/participants (not projects, statuses or companies).</summary>
    private DateTimeOffset? _sessionsCapturedAt;
    private bool _rosterUnavailable;

    private async Task LoadOrgAsync(Guid orgId)
    {
        // An organisation switch while a read is in flight advances this generation, so the older
        // read is dropped when it lands.
        var gen = ++_orgGen;
        IsBusy = true;
        try
        {
            ProjectsOrgLoadResult result;
            try
            {
                result = await ProjectsOrgLoad.RunAsync(_portfolio, _sessions, orgId, CancellationToken.None);
                var projects = result.Projects;
                var sessions = result.Sessions;
                var companies = result.Companies;
                var defs = result.StatusDefs;
                var espacesFailed = result.EspacesFailed;
                IReadOnlyList<SqmMember>? freshMembers = result.Members;
                SqmMember? freshMe = result.CurrentMember;
                var rosterReadFailed = result.RosterReadFailed;
                Marshal(() =>
                {
                    if (gen != _orgGen)
                    {
                        return; // the org switched while this load was in flight
                    }

                    _projects = projects;
                    _allSessions = sessions;
                    _companies = companies;
                    _statusDefs = defs;
                    _espacesFailed = espacesFailed;
                    // Espaces are rebuilt before the rows because RebuildEspaces may reset the
                    // company filter that RebuildRows applies.
                    RebuildEspaces();
                    // The roster must be applied before RebuildRows, since the Mine filter and the
                    // participant avatars read _members and _currentMember.
                    var rosterIncomplete = ApplyRoster(orgId, freshMembers, freshMe, rosterReadFailed);
                    _loadFailure = string.Empty;
                    _sessionsCapturedAt = sessions.CapturedAt;
                    _rosterUnavailable = rosterIncomplete;
                    ApplyLoadStatus();
                    RebuildRows();
                });
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Organisation load failed");
                Marshal(() =>
                {
                    if (gen != _orgGen)
                    {
                        return;
                    }

                    _loadFailure = ErrorSentence(ex);
                    ApplyLoadStatus();
                });
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Applies a roster leg's outcome within the load generation's single marshal, keeping the
    /// earlier roster only when it belongs to the same organisation and signed-in user. Returns
    /// whether the roster must be reported incomplete.
    /// </summary>
    private bool ApplyRoster(
        Guid orgId,
        IReadOnlyList<SqmMember>? freshMembers,
        SqmMember? freshMe,
        bool readFailed)
    {
        // Roster retention is decided once, here, from explicit provenance (org + signed-in user)
        // — never inferred from whether a roster happens to be cached.
        var signedInUserId = CurrentSignedInUserId();
        // Keeping the earlier roster is allowed only when both the organisation and the signed-in
        // user match the ones it was read for, so a partial read never shows another account's or
        // organisation's members.
        var retainRoster = RosterRetention.MayKeep(_rosterOrgId, orgId, _rosterUserId, signedInUserId);
        var hasMembers = freshMembers is not null || retainRoster;
        var hasMe = freshMe is not null || (retainRoster && _currentMember is not null);
        // A fresh read always wins; without one, the old value survives only under retention,
        // otherwise it is cleared.
        _currentMember = freshMe ?? (retainRoster ? _currentMember : null);
        _members = freshMembers ?? (retainRoster ? _members : []);
        // Provenance is recorded only when some roster data is held; an empty provenance means the
        // next call can never retain anything.
        _rosterOrgId = hasMembers || hasMe ? orgId : Guid.Empty;
        _rosterUserId = hasMembers || hasMe ? signedInUserId : Guid.Empty;
        return RosterRetention.MustReportIncomplete(readFailed, hasMembers, hasMe);
    }

    /// <summary>The signed-in user, or empty before sign-in / when no identity is available.</summary>
    private static Guid CurrentSignedInUserId()
    {
        try
        {
            // Before the shared auth is set up there is no user; reading it then would throw, so
            // empty is returned.
            if (!Lordador.Auth.Supabase.SharedAuth.IsInitialized)
            {
                return Guid.Empty;
            }

            var id = Lordador.Auth.Supabase.SharedAuth.Service.CurrentUser?.Id;
            // A missing or non-GUID id also yields empty, which never matches a real user in
            // roster provenance.
            return !string.IsNullOrWhiteSpace(id) && Guid.TryParse(id, out var parsed)
                ? parsed
                : Guid.Empty;
        }
        catch
        {
            return Guid.Empty;
        }
    }

    /// <summary>
    /// The snapshot note appears only when the sessions came with a capture time.
    /// </summary>
    private void ApplyLoadStatus() => ApplyStatus(_loadFailure,
        _sessionsCapturedAt is { } at
            ? LF("Prod_OfflineSnapshot", Moment(at))
            : string.Empty,
        _rosterUnavailable ? L("Prod_RosterUnavailable") : string.Empty);

    /// <summary>A transport failure shows the fixed load-error sentence; any other shows its message.</summary>
    private static string ErrorSentence(Exception ex)
        => ex is SqmTransportException
            ? L("Pointage_ErrLoad")
            : ex.Message;

    /// <summary>Flattens the ordered tree into rows: every root sorted by its newest project, a root
    /// shown when it matches the search/quick filter or a child does, its children indented after it.</summary>
    private void RebuildRows()
    {
        var currentId = SelectedRow?.Model.Id;
        Rows.Clear();
        // A new generation of team bitmaps on every rebuild, so an older load still in flight cannot
        // overwrite the avatars rendered just above.
        _teamAvatarGen++;

        var roots = EspaceFilter.ActiveRoots(_projects, _selectedCompanyId)
            .OrderByDescending(p => p.UpdatedAt)
            .ToList();

        var searching = !string.IsNullOrWhiteSpace(SearchText);

        foreach (var root in roots)
        {
            var children = _projects.Where(p => p.ParentId == root.Id)
                .OrderByDescending(p => p.UpdatedAt).ToList();
            // A root stays when it or any child passes, so a matching child keeps its parent in
            // the list even if the parent itself fails the search or quick filter.
            var rootMatches = Passes(root);
            var childMatches = children.Any(Passes);
            if (!rootMatches && !childMatches) continue;

            var rootRow = BuildRow(root, false, children.Count > 0);
            // While searching, a root with a matching child opens on its own so the hit is
            // visible; clearing the search falls back to the roots the user toggled open.
            rootRow.IsExpanded = _expandedRoots.Contains(root.Id) || (searching && childMatches);
            Rows.Add(rootRow);
            foreach (var child in children.Where(Passes))
            {
                Rows.Add(BuildRow(child, true, false));
            }
        }

        ApplyVisibility();
        // "Aucun projet dans cet espace" only when the espace has no active projects; search or the
        // quick filter emptying the view has its own (absent) message, as in the web portal.
        IsEmptyEspace = _selectedCompanyId.HasValue
                        && EspaceFilter.ActiveRoots(_projects, _selectedCompanyId).Count == 0;

        // The previous selection is looked up by id because every rebuild creates new row objects;
        // if it was filtered out, the first visible row takes over, and an empty list clears the
        // selection and the session cards.
        var target = (currentId is { } cid ? Rows.FirstOrDefault(r => r.Model.Id == cid) : null)
                     ?? Rows.FirstOrDefault(r => r.IsVisible);
        if (target is not null) SelectRow(target);
        else
        {
            SelectedRow = null;
            Sessions.Clear();
            OnPropertyChanged(nameof(HasSessions));
        }

        // The count strings and the selection labels are derived from the rows just rebuilt, so
        // refresh them here or the visible list goes stale.
        RebuildLocalizedContent();
    }

    /// <summary>(Re)loads the portfolio espaces from the retained companies list; the counts are the
    /// web portal's (every project per company). A selection that no longer exists falls back to
    /// every office.</summary>
    private void RebuildEspaces()
    {
        var keep = _selectedCompanyId;
        var counts = EspaceFilter.CountsByEspace(_projects);
        Espaces.Clear();
        Espaces.Add(new EspaceRowViewModel(null, L("Proj_EspaceAll"),
            EspaceFilter.CountActiveRoots(_projects, null)));
        foreach (var company in EspaceFilter.Order(_companies))
        {
            Espaces.Add(new EspaceRowViewModel(company, company.Name,
                counts.TryGetValue(company.Id, out var count) ? count : 0));
        }

        // A kept company id that is gone from the new list falls back to index 0, the "all
        // offices" row, which always exists.
        var selected = Espaces.FirstOrDefault(e => e.CompanyId == keep) ?? Espaces[0];
        selected.IsSelected = true;
        SelectedEspace = selected;
        _selectedCompanyId = selected.CompanyId;
        EspaceCountLabel = _companies.Count.ToString();
        EspacesErrorLabel = _espacesFailed ? L("Proj_EspacesUnavailable") : string.Empty;
    }

    private bool Passes(SqmProject p)
    {
        if (Filter == ProjectFilter.WithBcf && SessionsOf(p).Count == 0) return false;
        // With no known current member the Mine filter lets every project through rather than
        // hiding them all.
        if (Filter == ProjectFilter.Mine && _currentMember is not null
            && !p.TeamIds.Contains(_currentMember.UserId)) return false;

        var q = SearchText?.Trim();
        if (string.IsNullOrEmpty(q)) return true;
        return (p.Name ?? string.Empty).Contains(q, StringComparison.OrdinalIgnoreCase)
               || (p.RefCode ?? string.Empty).Contains(q, StringComparison.OrdinalIgnoreCase)
               || (p.CompanyName ?? string.Empty).Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A child is visible when its parent is toggled open; root rows always show.</summary>
    private void ApplyVisibility()
    {
        ProjectRowViewModel? currentRoot = null;
        foreach (var row in Rows)
        {
            if (!row.IsChild)
            {
                currentRoot = row;
                row.IsVisible = true;
            }
            else
            {
                // A child before any root would have no parent row and stays visible.
                row.IsVisible = currentRoot is null || currentRoot.IsExpanded;
            }
        }
    }

    /// <summary>The web portal's rule: the BCF sessions whose Project.ID is in LinkedProjectIDs.</summary>
    private List<BcfSession> SessionsOf(SqmProject project)
        => SessionPlacement.For(project, _allSessions);

    private static bool HasCompanyData(SqmProject p)
        => !string.IsNullOrEmpty(p.CompanyName);

    private ProjectRowViewModel BuildRow(SqmProject p, bool isChild, bool hasChildren)
    {
        var bcfs = SessionsOf(p);
        var aggregated = TopicCountAggregation.TryAggregate(bcfs, out var addedTotal, out var addedOpen);
        // The children derive from the same portfolio already in memory (parent_id exactly as the
        // web portal filters it).
        var children = _projects.Where(x => x.ParentId == p.Id).ToList();
        var childCount = children.Count;

        var metaLabel = childCount > 0
            ? HasCompanyData(p)
                ? LF("Proj_MetaWithChildren", childCount, p.CompanyName!, p.ModelCount)
                : LF("Proj_MetaWithChildrenNoData", childCount)
            : HasCompanyData(p)
                ? LF("Proj_Meta", p.CompanyName!, p.ModelCount)
                : string.Empty;

        // Participants: the named team members of this project.
        var teamMembers = _members.Where(m => p.TeamIds.Contains(m.UserId)).ToList();
        var avatars = teamMembers.Select(m => new AvatarViewModel(m)).ToArray();
        var teamGen = _teamAvatarGen;
        for (var i = 0; i < teamMembers.Count; i++)
        {
            // Only members with a photo load a bitmap; one from a superseded rebuild is dropped.
            if (string.IsNullOrWhiteSpace(teamMembers[i].AvatarUrl))
            {
                continue;
            }

            var avatar = avatars[i];
            AvatarPhotoLoader.Load(teamMembers[i].AvatarUrl, _ui,
                () => teamGen == _teamAvatarGen, image => avatar.Image = image);
        }

        // Both default and MinValue mean no recorded modification, so no relative-time label and
        // never "very recent".
        var hasLastModification = p.UpdatedAt != default && p.UpdatedAt != DateTimeOffset.MinValue;
        var age = _clock.Now - p.UpdatedAt;

        return new ProjectRowViewModel(p, isChild, hasChildren,
            bcfCount: bcfs.Count,
            totalTopics: addedTotal,
            openTopics: addedOpen,
            hasTopicCounts: aggregated,
            teamAvatars: avatars,
            lastActivityLabel: hasLastModification ? RelativeTime.Label(age) : string.Empty,
            isHot: hasLastModification && age < TimeSpan.FromMinutes(30),
            metaLine: metaLabel,
            bcfCountLabel: LF("Proj_BcfCount", bcfs.Count),
            topicsLabel: aggregated ? $"{addedTotal}/{addedOpen}" : string.Empty,
            status: ProjectStatusRule.ForRow(_statusDefs, p, children));
    }

    /// <summary>The selected project's BCF sessions, newest activity first (null sorts last), name as tie-breaker.</summary>
    private void RebuildSessions()
    {
        Sessions.Clear();
        if (SelectedRow is null)
        {
            OnPropertyChanged(nameof(HasSessions));
            return;
        }

        // New load generation for the participant bitmaps of this project: a previous project's
        // photo decode still in flight simply keeps no reference instead of landing on the next.
        var participantAvatarGen = ++_participantAvatarGen;
        var ordered = SessionsOf(SelectedRow.Model)
            .OrderByDescending(s => s.LastActivityAt)
            .ThenBy(s => s.Name, StringComparer.Ordinal)
            .ToList();
        foreach (var s in ordered)
        {
            // Participants: the members who are participants of this session.
            var participants = _members.Where(m => s.ParticipantIds.Contains(m.UserId)).ToList();
            var avatars = participants.Select(m => new AvatarViewModel(m)).ToArray();
            for (var i = 0; i < participants.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(participants[i].AvatarUrl))
                {
                    continue;
                }

                var avatar = avatars[i];
                AvatarPhotoLoader.Load(participants[i].AvatarUrl, _ui,
                    () => participantAvatarGen == _participantAvatarGen,
                    image => avatar.Image = image);
            }

            // Counts show only when both totals are known; one without the other leaves both
            // labels empty.
            var hasCounts = s.TopicsTotal.HasValue && s.TopicsOpen.HasValue;

            Sessions.Add(new BcfSessionCardViewModel(
                s,
                statusLabel: L(s.Status == BcfSessionStatus.Active ? "Proj_SessionActive" : "Proj_SessionArchived"),
                topicsLabel: hasCounts ? LF("Proj_TopicsCount", s.TopicsTotal!.Value) : string.Empty,
                openLabel: hasCounts ? LF("Proj_OpenCount", s.TopicsOpen!.Value) : string.Empty,
                updatedLabel: s.LastActivityAt.HasValue
                    ? RelativeTime.Label(_clock.Now - s.LastActivityAt.Value)
                    : string.Empty,
                participantAvatars: avatars));
        }

        SessionCountLabel = Sessions.Count.ToString();
        OnPropertyChanged(nameof(HasSessions));
    }

    protected override void RebuildLocalizedContent()
    {
        // Outside a rebuild, re-run the row pipeline so the espace selector, rows, counts and meta
        // lines are all read through L() again.
        if (!_rebuildingLocalizedContent)
        {
            _rebuildingLocalizedContent = true;
            try
            {
                // Espaces stays empty until an organisation's load has run RebuildEspaces, so a
                // language change before then does not invent an office list.
                if (Espaces.Count > 0)
                {
                    RebuildEspaces();
                }
                RebuildRows();
            }
            finally
            {
                _rebuildingLocalizedContent = false;
            }

            return;
        }

        // Only root rows are counted, so a root with three phases counts once, and hidden children
        // under collapsed roots do not change the count.
        FilterAllLabel = LF("Proj_FilterAll", Rows.Count(r => !r.IsChild));
        SubtitleLabel = LF("Proj_Subtitle", Rows.Count(r => !r.IsChild));
        ApplyLoadStatus();
        if (SelectedRow is not null)
        {
            var selectedParent = _projects.FirstOrDefault(p => p.Id == SelectedRow.Model.ParentId);
            SelectedParentLabel = selectedParent?.Name ?? string.Empty;
            SelectedMetaLabel = HasCompanyData(SelectedRow.Model)
                ? LF("Proj_SelectedMeta", SelectedRow.Model.CompanyName!, SelectedRow.Model.Phase,
                    SelectedRow.Model.ModelCount)
                : SelectedRow.Model.Phase;
        }
        else
        {
            SelectedParentLabel = string.Empty;
            SelectedMetaLabel = string.Empty;
        }

        OnPropertyChanged(nameof(SelectedParentLabel));
        OnPropertyChanged(nameof(SelectedMetaLabel));

        // Card count/last-activity labels are baked at build time, so rebuild once to re-retrieve
        // the relative-time strings too.
        RebuildSessions();
    }

    partial void OnSearchTextChanged(string value)
    {
        // Web portal parity: the list filter is debounced 300 ms.
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    partial void OnFilterChanged(ProjectFilter value)
    {
        OnPropertyChanged(nameof(IsAllFilter));
        OnPropertyChanged(nameof(IsWithBcfFilter));
        OnPropertyChanged(nameof(IsMineFilter));
        RebuildRows();
    }

    partial void OnSelectedRowChanged(ProjectRowViewModel? value)
    {
        OnPropertyChanged(nameof(HasSelection));
        RebuildLocalizedContent();
    }

    /// <summary>Runs the action on the UI dispatcher: inline when already there, queued otherwise.</summary>
    private void Marshal(Action action)
    {
        // Already on the UI thread, the action runs synchronously; from elsewhere it is queued and
        // runs later.
        if (_ui.CheckAccess())
        {
            action();
            return;
        }

        _ = _ui.BeginInvoke(action);
    }
}
