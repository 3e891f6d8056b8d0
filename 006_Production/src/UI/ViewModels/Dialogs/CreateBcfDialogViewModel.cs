/*
 * Holds the state of a dialog that creates a review session. It checks a name and an optional
 * review date, builds a draft from the picked project and participants, and sends it to the
 * session source. The dialog closes only when the source returns Ok. Construction starts two
 * asynchronous reads: the org's project list, which seeds the picker, and an import-access check
 * for the starting project. Each project pick rebuilds the breadcrumb and first-topic label and
 * reloads participants. It re-checks import access only when the org differs. A .bcfzip file is
 * read off the UI thread. Generation counters drop answers from superseded picks, and Marshal
 * brings results back to the dispatcher captured at construction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Production.Models;
using Production.Services.Cloud;
using Production.Services.Data;
using Production.Services.Data.Bcfzip;
using Production.UI.ViewModels.Bcf;
using Production.UI.ViewModels.Import;
using Lordador.UI.Helpers;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Lordador.UI.Controls;

namespace Production.UI.ViewModels.Dialogs
{
    /// <summary>
    /// The Create BCF Session dialog (<c>CreateBcfDialog.xaml</c>): names a session, picks its project
    /// and participants and may carry a .bcfzip file along. The project picker drives a live
    /// participant refresh; the first-topic number is a best-effort label here, the session row is
    /// the authority.
    /// </summary>
    public sealed partial class CreateBcfDialogViewModel : ObservableObject
    {
        private readonly IBcfSessionSource _sessions;
        private readonly IProductionPortfolioSource? _portfolio;
        private readonly SqmProject _project;
        /// <summary>
        /// Maps a project id to the reference shown as the first topic number; when it is null, or
        /// returns null or empty, FirstTopicLabel uses the server-assigned wording instead.
        /// </summary>
        private readonly Func<Guid, string?>? _nextRefFor;
        private string? _nextRef;
        private readonly BcfBreadcrumbContext _breadcrumb;
        /// <summary>
        /// Starts empty so RebuildBreadcrumb and the participant defaults have a list before the
        /// load lands; replaced by the org's project list, or an empty list when the source returns
        /// null.
        /// </summary>
        private IReadOnlyList<SqmProject> _allProjects = new List<SqmProject>();
        /// <summary>
        /// Whatever thread runs the constructor is taken as the UI thread; Marshal, UiResume and
        /// the avatar loader all post back to this dispatcher.
        /// </summary>
        private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;
        /// <summary>
        /// Setting properties inside RebuildLocalizedContent raises notifications, so a nested
        /// rebuild started during one is skipped rather than run twice.
        /// </summary>
        private bool _rebuildingLocalizedContent;

        /// <summary>Raised to close the drawer — true once a session was created.</summary>
        public event EventHandler<bool>? CloseRequested;

        [ObservableProperty] private string _name = string.Empty;
        [ObservableProperty] private string _objective = string.Empty;
        [ObservableProperty] private string _reviewDateText = string.Empty;
        [ObservableProperty] private bool _notifyParticipants = true;
        [ObservableProperty] private bool _guestsCanCreateTopics;
        /// <summary>
        /// Set by CreateAsync and cleared by OnNameChanged and OnReviewDateTextChanged, so an error
        /// shows until the user edits the field.
        /// </summary>
        [ObservableProperty] private bool _isNameInvalid;
        [ObservableProperty] private bool _isReviewDateInvalid;
        [ObservableProperty] private bool _isCreating;
        [ObservableProperty] private string _participantsCountLabel = string.Empty;
        [ObservableProperty] private string _firstTopicLabel = string.Empty;
        [ObservableProperty] private string _dateHint = string.Empty;
        [ObservableProperty] private string _breadcrumbLabel = string.Empty;
        [ObservableProperty] private ProjectOptionViewModel? _selectedProject;

        /// <summary>
        /// A computed property with no backing field, so OnNameChanged, OnIsCreatingChanged and
        /// OnIsReadingFileChanged raise its change by hand.
        /// </summary>
        public bool CanCreate => !IsCreating && !IsReadingFile && !string.IsNullOrWhiteSpace(Name);
        public ObservableCollection<ProjectOptionViewModel> Projects { get; } = new();
        public ObservableCollection<ParticipantPickViewModel> Participants { get; } = new();

        /// <summary>The file the drawer holds — read and proven before it may ride along with Create.</summary>
        private readonly IBcfImportSink? _importSink;
        [ObservableProperty] private string _importFilePath = string.Empty;
        [ObservableProperty] private string _importFileLine = string.Empty;
        [ObservableProperty] private string _importFileError = string.Empty;
        /// <summary>
        /// Localized text of the refusal key; null while the access answer allows a file.
        /// </summary>
        [ObservableProperty] private string? _importAccessReason;
        [ObservableProperty] private bool _isReadingFile;
        /// <summary>
        /// False from the start of each access check until the newest answer lands; CanChooseFile
        /// stays false meanwhile.
        /// </summary>
        private bool _importAccessKnown;
        // The access, the project it was judged against and whose session it was read for.
        private string? _importAccessKey;
        /// <summary>
        /// Bumped by every access check; only the check whose number still matches may write its
        /// answer.
        /// </summary>
        private int _importAccessGen;
        /// <summary>
        /// Org of the most recently requested check, set before its answer arrives, so
        /// OnSelectedProjectChanged starts a new check only when the org changes.
        /// </summary>
        private Guid _importAccessOrg;
        /// <summary>
        /// User id and org the landed answer was for; both go back to Guid.Empty when a new check
        /// starts.
        /// </summary>
        private Guid _importJudgedFor;
        private Guid _importJudgedOrg;

        /// <summary>
        /// Read once at the start of each access check and stored only if that check's answer
        /// lands.
        /// </summary>
        internal Func<Guid> SignedInUserReader { get; set; } = BcfViewModel.CurrentSignedInUserId;
        internal Guid ImportJudgedFor => _importJudgedFor;
        internal Guid ImportJudgedOrg => _importJudgedOrg;

        private bool MayCarry
        {
            get
            {
                // Passes the org of the project Create would write to (the picked one, else the
                // fixed one, else Guid.Empty), so the carried file is judged against the same org
                // the draft uses.
                return ImportEntryRules.MayCarryFile(_importAccessKnown, _importAccessKey, _importJudgedOrg,
                    (SelectedProject?.Model ?? _project)?.OrgId ?? Guid.Empty);
            }
        }

        /// <summary>What Create would carry — nothing until the access has been judged.</summary>
        internal BcfArchive? CarriedImportArchive => MayCarry ? ImportArchive : null;
        internal string CarriedImportFilePath => MayCarry ? ImportFilePath : string.Empty;

        /// <summary>
        /// False until the first access answer lands; passing IsReadingFile keeps a second file
        /// from starting while one is being read.
        /// </summary>
        public bool CanChooseFile => _importAccessKnown && ImportEntryRules.CanChooseFile(_importAccessKey, IsCreating, IsReadingFile);
        public BcfArchive? ImportArchive { get; private set; }

        // One generation number for the participant question — the project may switch twice and
        // the answer that lands last may belong to neither.
        private int _participantsGen;

        /// <summary>
        /// False during a read even while an earlier archive is still held, so the view never shows
        /// a file that is about to be replaced.
        /// </summary>
        public bool HasImportFile => ImportArchive != null && !IsReadingFile;
        public bool HasImportError => !string.IsNullOrEmpty(ImportFileError);
        public bool ShowDropPrompt => !HasImportFile && !IsReadingFile;

        /// <summary>
        /// The window the file dialog and message boxes are owned by; a host supplies it.
        /// </summary>
        public Func<Window?> DialogOwner { get; set; } = () => null;

        /// <summary>The tile just created, once a create lands; null until then.</summary>
        public BcfSession? Created { get; private set; }

        /// <summary>
        /// Completes once the project list has been read and the picker seeded.
        /// </summary>
        public Task ParticipantsLoaded { get; }

        /// <summary>
        /// The project-scoped core — a fixed project, the breadcrumb and the project picker over the same form.
        /// </summary>
        internal CreateBcfDialogViewModel(IBcfSessionSource sessions,
            IProductionPortfolioSource portfolio, SqmProject project,
            BcfBreadcrumbContext breadcrumb, Func<Guid, string?>? nextRefFor = null,
            IBcfImportSink? importSink = null)
        {
            _importSink = importSink;
            _sessions = sessions;
            _portfolio = portfolio;
            _project = project;
            // A null context becomes the empty one so RebuildBreadcrumb can read its names.
            _breadcrumb = breadcrumb ?? BcfBreadcrumbContext.Empty;
            _nextRefFor = nextRefFor;
            // Computed before RebuildLocalizedContent so FirstTopicLabel is right from the first
            // paint.
            _nextRef = project is null ? null : nextRefFor?.Invoke(project.Id);
            // SelectedProject is still null here, so the breadcrumb starts from the context's
            // names.
            RebuildLocalizedContent();
            // A static event; Detach removes this handler.
            LocalizationService.CultureChanged += OnCultureChanged;
            // The participant read itself is started by the selection change during seeding and
            // runs on without being awaited by this task.
            ParticipantsLoaded = LoadProjectsAndParticipantsAsync();
            // Runs on its own; CanChooseFile stays false until its answer is marshalled back.
            if (project is not null) RefreshImportAccessAsync(project);
        }

        [RelayCommand]
        private void Cancel() => CloseRequested?.Invoke(this, false);

        /// <summary>
        /// Writes the session with its picked participants. A refusal or an unreachable server keeps
        /// the dialog open; only a landed session closes it.
        /// </summary>
        [RelayCommand]
        private async Task CreateAsync()
        {
            // The name is checked before the date, so an empty name reports only the name.
            IsNameInvalid = string.IsNullOrWhiteSpace(Name);
            if (IsNameInvalid) return;

            // Blank date text means no review date; text that does not parse flags the field and
            // stops before anything is sent.
            DateTime? due = null;
            if (!string.IsNullOrWhiteSpace(ReviewDateText))
            {
                if (TryParseReviewDate(ReviewDateText, out var parsed))
                {
                    due = parsed;
                    IsReviewDateInvalid = false;
                }
                else
                {
                    IsReviewDateInvalid = true;
                    return;
                }
            }

            // Raises CanCreate and CanChooseFile through OnIsCreatingChanged, so a second Create
            // or a new file cannot start while the request runs.
            IsCreating = true;
            try
            {
                // Falls back to the fixed project; with neither, the draft carries Guid.Empty for
                // both ids.
                var target = SelectedProject?.Model ?? _project;
                // The name is trimmed, a blank objective becomes null, and only ticked
                // participants are sent.
                var draft = new BcfSessionDraft
                {
                    ProjectId = target?.Id ?? Guid.Empty,
                    OrgId = target?.OrgId ?? Guid.Empty,
                    Name = Name.Trim(),
                    Objective = string.IsNullOrWhiteSpace(Objective) ? null : Objective.Trim(),
                    ReviewDate = due,
                    ParticipantIds = Participants.Where(p => p.IsPicked).Select(p => p.UserId).ToArray(),
                    NotifyParticipants = NotifyParticipants,
                    GuestsCanCreateTopics = GuestsCanCreateTopics
                };

                // Sent with no cancellation, so closing the dialog does not stop a request already
                // on its way.
                var result = await _sessions.CreateSessionAsync(draft, CancellationToken.None);
                switch (result)
                {
                    // Only Ok records the session and closes with true; every other branch shows a
                    // message and keeps the form as typed so the user can retry.
                    case DataResult<BcfSession>.Ok ok:
                        Created = ok.Value;
                        CloseRequested?.Invoke(this, true);
                        break;
                    case DataResult<BcfSession>.Forbidden:
                        Warn(Localizer.Instance["Bcf_ErrForbidden"]);
                        break;
                    case DataResult<BcfSession>.Offline:
                        Warn(Localizer.Instance["Bcf_ErrOffline"]);
                        break;
                    // The user sees the generic text while the code and detail go to the log.
                    case DataResult<BcfSession>.Failed fail:
                        Fail(Localizer.Instance["Bcf_ErrGeneric"]);
                        Serilog.Log.Warning("CreateSession failed: {Code} {Detail}", fail.Code, fail.Detail);
                        break;
                    // Also catches a null result, logged with an empty type name.
                    default:
                        Fail(Localizer.Instance["Bcf_ErrGeneric"]);
                        Serilog.Log.Warning("CreateSession returned an unexpected result: {Result}",
                            result?.GetType().Name);
                        break;
                }
            }
            catch (Exception ex)
            {
                // A thrown exception is handled like a Failed result.
                Serilog.Log.Warning(ex, "CreateSession threw");
                Fail(Localizer.Instance["Bcf_ErrGeneric"]);
            }
            finally
            {
                // Runs on every path, so the form is usable again after any refusal or error.
                IsCreating = false;
            }
        }

        /// <summary>
        /// ImportArchive has no change notification of its own, so it and the two properties
        /// derived from it are raised here together.
        /// </summary>
        private void RaiseFileState()
        {
            OnPropertyChanged(nameof(ImportArchive));
            OnPropertyChanged(nameof(HasImportFile));
            OnPropertyChanged(nameof(ShowDropPrompt));
        }

        /// <summary>
        /// Leaves ImportFileError alone; each caller decides whether the error stays or goes.
        /// </summary>
        private void ClearImportFile()
        {
            ImportArchive = null;
            ImportFilePath = string.Empty;
            ImportFileLine = string.Empty;
            RaiseFileState();
        }

        /// <summary>"Remove file" — the prompt returns; nothing was ever imported.</summary>
        [RelayCommand]
        private void RemoveFile()
        {
            // Unlike ClearImportFile alone, this also clears the error line.
            ClearImportFile();
            ImportFileError = string.Empty;
        }

        /// <summary>"Browse…" — a .bcfzip picker, then the same read a drop does.</summary>
        [RelayCommand]
        private async Task BrowseAsync()
        {
            // The button is hidden once the access is known to refuse, the command obeys the same rule
            if (!CanChooseFile) return;
            try
            {
                // With no owner the picker opens unowned.
                var owner = DialogOwner?.Invoke();
                var dialog = new OpenFileDialog
                {
                    Filter = L("Import_FileFilter"),
                    CheckFileExists = true,
                    Multiselect = false
                };
                var picked = owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
                // ShowDialog returns null or false on cancel; the current file and error are kept.
                if (picked != true) return;
                await SetFile(dialog.FileName);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Choosing a BCF file failed");
                ImportFileError = L("Import_ErrFile");
            }
        }

        /// <summary>
        /// Files dropped on the drawer — the import rules pick the .bcfzip of the set; a drop
        /// without one says so.
        /// </summary>
        public async Task OnFilesDropped(IEnumerable<string> paths)
        {
            try
            {
                // The drop path checks the same rule as Browse, so a drop while access is unknown
                // or refused does nothing.
                if (!CanChooseFile) return;
                // When no path qualifies, the error is shown and any file already held is kept.
                var chosen = ImportEntryRules.PickDropped(paths);
                if (chosen is null)
                {
                    ImportFileError = L("Import_ErrNotBcf");
                    return;
                }
                await SetFile(chosen);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Dropping a BCF file failed");
                ImportFileError = L("Import_ErrFile");
            }
        }

        /// <summary>
        /// Reads the chosen file off the UI thread; a read that lands after the access no longer
        /// allows a file is dropped.
        /// </summary>
        public async Task SetFile(string path)
        {
            // Public, so it enforces the rule itself as well.
            if (!CanChooseFile) return;

            ImportFileError = string.Empty;
            // While true, HasImportFile and the drop prompt are hidden and Create is disabled.
            IsReadingFile = true;
            try
            {
                var read = await Task.Run(() => BcfImportCoordinator.ReadFile(path));
                // Returns to the UI dispatcher before touching bound state.
                await new UiResume(_ui);
                if (read.Archive is null)
                {
                    // IsReadingFile is still true here, which would make CanChooseFile false, so
                    // reading is ignored; if access was re-judged or refused during the read, the
                    // result is dropped without touching the form.
                    if (!CanChooseFileIgnoringReading()) return;
                    ClearImportFile();
                    // A read without a failure line gets the generic file error.
                    ImportFileError = (read.FailureLine ?? new UiLine("Import_ErrFile")).Format(L);
                    return;
                }
                if (!CanChooseFileIgnoringReading()) return;
                ImportFilePath = path;
                ImportArchive = read.Archive;
                // Formatted with L so a culture change can rebuild the same line in
                // RebuildLocalizedContent.
                ImportFileLine = ImportPreviewRules.FileChosen(Path.GetFileName(path), read.Archive).Format(L);
                RaiseFileState();
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Reading a BCF file failed");
                ClearImportFile();
                ImportFileError = L("Import_ErrFile");
            }
            finally { IsReadingFile = false; }
        }

        /// <summary>
        /// Same test as CanChooseFile with the read-in-progress term forced false.
        /// </summary>
        private bool CanChooseFileIgnoringReading()
            => _importAccessKnown && ImportEntryRules.CanChooseFile(_importAccessKey, IsCreating, false);

        /// <summary>
        /// Decides whether the signed-in user may import into the picked project's organization,
        /// before they choose a file. An unreadable role stays refused; only the latest call lands.
        /// </summary>
        private async Task RefreshImportAccessAsync(SqmProject project)
        {
            if (project is null) return;
            // The counter is bumped before the first await, so a later pick always outnumbers this
            // one.
            var gen = ++_importAccessGen;
            var judgedFor = SignedInUserReader();
            // Recorded before the answer so a second pick in the same org does not start a
            // duplicate check.
            _importAccessOrg = project.OrgId;
            // While the new answer is pending, access is unknown and any file or error from the
            // old org is dropped, since it was accepted under a different answer.
            _importAccessKnown = false;
            _importJudgedFor = Guid.Empty;
            _importJudgedOrg = Guid.Empty;
            ClearImportFile();
            ImportFileError = string.Empty;
            OnPropertyChanged(nameof(CanChooseFile));
            try
            {
                string? role = null;
                // Without a portfolio source the role stays null and RefusalKey decides on that.
                if (_portfolio is not null)
                {
                    try
                    {
                        var member = await _portfolio.GetCurrentMemberAsync(project.OrgId, CancellationToken.None);
                        role = member?.Role;
                    }
                    catch (Exception ex)
                    {
                        // The inner catch keeps a failed role read from skipping RefusalKey.
                        Serilog.Log.Warning(ex, "Import access: the role could not be read; the import stays refused");
                    }
                }
                // A null key means a file may be chosen; otherwise it names the localized refusal.
                // The sink check counts only an explicit true, so a missing sink counts as no
                // write.
                var key = ImportAccess.RefusalKey(role, _importSink?.MayWriteTo(project.OrgId) == true);
                Marshal(() =>
                {
                    // A stale answer is discarded; _importAccessKnown stays false until the newest
                    // check lands.
                    if (gen != _importAccessGen) return;
                    _importAccessKey = key;
                    _importJudgedFor = judgedFor;
                    _importJudgedOrg = project.OrgId;
                    _importAccessKnown = true;
                    ImportAccessReason = key is null ? null : L(key);
                    // A refusal also drops any file and error still held.
                    if (key is not null)
                    {
                        ClearImportFile();
                        ImportFileError = string.Empty;
                    }
                    OnPropertyChanged(nameof(CanChooseFile));
                });
            }
            catch (Exception ex)
            {
                // Errors thrown before the marshalled step leave the access unknown, so
                // CanChooseFile stays false.
                Serilog.Log.Warning(ex, "Import access could not be decided; the import stays refused");
            }
        }

        /// <summary>
        /// Friendly project paths ("Program / Coordination") in the picker, then the dialog's own
        /// project (or the first) is picked, which reads its participant set.
        /// </summary>
        private async Task LoadProjectsAndParticipantsAsync()
        {
            // Without a project or portfolio source the picker stays empty, participants never
            // load and ParticipantsLoaded completes at once.
            if (_project is null || _portfolio is null) return;
            try
            {
                // A null list is treated as empty.
                _allProjects = await _portfolio.GetProjectsAsync(_project.OrgId, CancellationToken.None) ?? new List<SqmProject>();
                var options = BuildProjectOptions(_allProjects);
                Marshal(() =>
                {
                    Projects.Clear();
                    foreach (var option in options) Projects.Add(option);
                    // The dialog's own project is preferred; if it is missing from the org list,
                    // the first option is picked.
                    var selected = Projects.FirstOrDefault(o => o.Model.Id == _project.Id)
                                   ?? Projects.FirstOrDefault();
                    // Setting SelectedProject runs OnSelectedProjectChanged, which rebuilds the
                    // breadcrumb and loads participants; with no options the breadcrumb is rebuilt
                    // from the context.
                    if (selected is not null) SelectedProject = selected;
                    else RebuildBreadcrumb();
                });
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Projects load failed");
            }
        }

        /// <summary>
        /// Roots in name order; their direct children beneath each with "Root / Child" labels —
        /// depth stays one level.
        /// </summary>
        private static List<ProjectOptionViewModel> BuildProjectOptions(IReadOnlyList<SqmProject> all)
        {
            // Roots "b" and "A", with "x" under "A", give "A", "A / x", "b". Grandchildren, and
            // projects whose parent is not a root in the list, never appear.
            var options = new List<ProjectOptionViewModel>();
            if (all is null) return options;
            foreach (var root in all.Where(p => p.ParentId is null)
                                    .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
            {
                options.Add(new ProjectOptionViewModel(root, root.Name));
                foreach (var child in all
                             .Where(p => p.ParentId == root.Id)
                             .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
                    options.Add(new ProjectOptionViewModel(child, $"{root.Name} / {child.Name}"));
            }
            return options;
        }

        /// <summary>Org, parent (or ref code) and name of the picked project; the context's names before one is picked.</summary>
        private void RebuildBreadcrumb()
        {
            // Before any project is picked, the context supplies all three names.
            if (SelectedProject is null)
            {
                BreadcrumbLabel = LF("BcfNew_Breadcrumb", _breadcrumb.OrgName, _breadcrumb.ProjectRoot, _breadcrumb.ProjectName);
                return;
            }
            var project = SelectedProject.Model;
            // The parent is looked up in the loaded list; a project whose parent is missing there
            // has no parent name.
            var parentName = _allProjects?
                .FirstOrDefault(p => project.ParentId is { } pid && p.Id == pid)?.Name;
            // Without a parent name the ref code is used, and without that an empty string.
            var root = string.IsNullOrEmpty(parentName) ? project.RefCode ?? string.Empty : parentName;
            BreadcrumbLabel = LF("BcfNew_Breadcrumb", _breadcrumb.OrgName, root, project.Name);
        }

        /// <summary>
        /// Reads the org's members and the people assigned across the loaded projects, then
        /// default-picks them (ParticipantDefaults). Only the latest project pick lands.
        /// </summary>
        private async Task LoadParticipantsAsync(SqmProject project)
        {
            // With no portfolio source the participant list stays as it is.
            if (project is null || _portfolio is null) return;
            // Bumped before the awaits, so switching projects twice leaves only the last read able
            // to land.
            var gen = ++_participantsGen;
            try
            {
                // Org members and the ids assigned across the loaded projects are both read before
                // anything touches the list.
                var orgMembers = await _portfolio.GetOrgMembersAsync(project.OrgId, CancellationToken.None);
                var assigned = await ParticipantDefaults.CollectAssignedIdsAsync(
                    _portfolio, project, _allProjects, CancellationToken.None);
                var defaults = ParticipantDefaults.Compute(orgMembers, assigned);
                Marshal(() =>
                {
                    // An older read that lands after a newer pick is dropped whole.
                    if (gen != _participantsGen) return;
                    // Old rows are unsubscribed before Clear so removed rows no longer update the
                    // count.
                    foreach (var old in Participants) old.PickChanged -= OnParticipantPickChanged;
                    Participants.Clear();
                    foreach (var c in defaults)
                    {
                        var vm = new ParticipantPickViewModel(c.Member, c.IsDefaultPicked);
                        vm.PickChanged += OnParticipantPickChanged;
                        Participants.Add(vm);
                        // Only rows with a non-blank URL start a load; the predicate tells the
                        // loader whether this list is still the current one when the image
                        // arrives.
                        if (!string.IsNullOrWhiteSpace(c.Member.AvatarUrl))
                            AvatarPhotoLoader.Load(c.Member.AvatarUrl!, _ui,
                                () => gen == _participantsGen,
                                img => vm.Image = img);
                    }
                    // Defaults are applied through the constructor, not by PickChanged, so the
                    // count is set once here.
                    RefreshParticipantsCount();
                });
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Participants load failed");
            }
        }

        private void OnParticipantPickChanged(object? sender, EventArgs e) => RefreshParticipantsCount();

        private void RefreshParticipantsCount()
        {
            // Three ticked of five rows reads "3 / 5".
            ParticipantsCountLabel = $"{Participants.Count(p => p.IsPicked)} / {Participants.Count}";
        }

        /// <summary>The current UI culture's date first, then dd/MM/yyyy; the time of day is dropped.</summary>
        internal static bool TryParseReviewDate(string? text, out DateTime value)
        {
            // On failure the out value is default.
            value = default;
            if (string.IsNullOrWhiteSpace(text)) return false;
            var s = text.Trim();
            // The UI culture is tried first; day-first text such as a day above 12 under a
            // month-first culture still parses through the fixed dd/MM/yyyy fallback.
            if (DateTime.TryParse(s, CultureInfo.CurrentUICulture, DateTimeStyles.None, out value) ||
                DateTime.TryParseExact(s, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
            {
                // Any time of day in the text is dropped, so the review date is always at
                // midnight.
                value = value.Date;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Used for refusals and an unreachable server.
        /// </summary>
        private void Warn(string message)
            => MessageDialog.Warning(message, null, DialogOwner?.Invoke());
        /// <summary>
        /// Used for failures and unexpected results.
        /// </summary>
        private void Fail(string message)
            => MessageDialog.Error(message, null, DialogOwner?.Invoke());

        /// <summary>
        /// Runs inline when already on the UI thread; otherwise it is queued, and the caller
        /// continues before it runs.
        /// </summary>
        private void Marshal(System.Action action)
        {
            if (_ui.CheckAccess()) action();
            else _ui.BeginInvoke(action);
        }

        private void OnCultureChanged(object? sender, EventArgs e) => RebuildLocalizedContent();

        private void RebuildLocalizedContent()
        {
            if (_rebuildingLocalizedContent) return;
            _rebuildingLocalizedContent = true;
            try
            {
                // The same rule OnSelectedProjectChanged uses, applied to the current _nextRef.
                FirstTopicLabel = string.IsNullOrEmpty(_nextRef)
                    ? L("BcfNew_FirstTopicServer")
                    : LF("BcfNew_FirstTopic", _nextRef);
                DateHint = L("BcfNew_DateHint");
                RebuildBreadcrumb();
                // The refusal reason and the file line are rebuilt from their stored key and
                // archive so they follow the new culture.
                if (_importAccessKey is not null) ImportAccessReason = L(_importAccessKey);
                if (ImportArchive is not null)
                    ImportFileLine = ImportPreviewRules.FileChosen(Path.GetFileName(ImportFilePath), ImportArchive).Format(L);
            }
            finally
            {
                _rebuildingLocalizedContent = false;
            }
        }

        /// <summary>Detach the translation and every per-row subscription the drawer put on its lists.</summary>
        public void Detach()
        {
            // The lists keep their rows; only the handlers are removed.
            LocalizationService.CultureChanged -= OnCultureChanged;
            foreach (var p in Participants) p.PickChanged -= OnParticipantPickChanged;
        }

        private static string L(string key) => Localizer.Instance[key];

        /// <summary>
        /// A translation whose placeholders do not match the arguments shows its raw template
        /// instead of throwing.
        /// </summary>
        private static string LF(string key, params object[] args)
        {
            var format = Localizer.Instance[key];
            try { return string.Format(format, args); }
            catch (FormatException) { return format; }
        }

        partial void OnNameChanged(string value)
        {
            // Only a non-blank name clears the error; clearing the field does not set it, since
            // that waits for the next Create.
            if (!string.IsNullOrWhiteSpace(value)) IsNameInvalid = false;
            OnPropertyChanged(nameof(CanCreate));
        }

        partial void OnReviewDateTextChanged(string value)
        {
            // Any edit clears the flag; the text is parsed again only on the next Create.
            if (IsReviewDateInvalid) IsReviewDateInvalid = false;
        }

        partial void OnIsCreatingChanged(bool value)
        {
            OnPropertyChanged(nameof(CanCreate));
            OnPropertyChanged(nameof(CanChooseFile));
        }

        partial void OnSelectedProjectChanged(ProjectOptionViewModel? value)
        {
            RebuildBreadcrumb();
            if (value?.Model is not null)
            {
                // The first-topic number is looked up again for each pick, since it is per
                // project.
                _nextRef = _nextRefFor?.Invoke(value.Model.Id);
                FirstTopicLabel = string.IsNullOrEmpty(_nextRef)
                    ? L("BcfNew_FirstTopicServer")
                    : LF("BcfNew_FirstTopic", _nextRef);
                // Not awaited; the generation counter keeps an earlier pick's answer from landing
                // over this one.
                LoadParticipantsAsync(value.Model);
                // Picks within one org keep the current access answer and any chosen file; only an
                // org change re-judges and clears them.
                if (value.Model.OrgId != _importAccessOrg) RefreshImportAccessAsync(value.Model);
            }
        }

        partial void OnImportFileErrorChanged(string value) => OnPropertyChanged(nameof(HasImportError));

        /// <summary>
        /// Every property that depends on a read in progress is raised here, both when it starts
        /// and when it ends.
        /// </summary>
        partial void OnIsReadingFileChanged(bool value)
        {
            OnPropertyChanged(nameof(CanCreate));
            OnPropertyChanged(nameof(CanChooseFile));
            OnPropertyChanged(nameof(ShowDropPrompt));
            OnPropertyChanged(nameof(HasImportFile));
        }
    }
}
