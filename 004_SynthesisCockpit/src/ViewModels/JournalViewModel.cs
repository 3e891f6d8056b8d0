/*
 * Loads a project's signed-event journal from the cloud API one cursor page at a time, groups the
 * events into calendar-day buckets for display, and offers type, actor, date-range and reservation
 * filters without ever writing anything back. A filter setter calls ReloadAsync, which takes a new
 * generation number, awaits the API off the UI thread and passes the page back through OnUi to
 * ApplyPage, which replaces the list. LoadMoreAsync reuses the cursor and the query of the last
 * successful reload, and appends rows instead of replacing them. Continuations drop their result
 * when the generation or the current project no longer matches. The _suppressReload flag lets
 * Load, FilterByReservation, ClearFilters and the option rebuilds change several filters at once
 * without each setter starting its own reload.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services;
using SynthesisCockpit.Services.Cloud;
using SynthesisCockpit.Views;
using LocalizationService = Lordador.UI.Helpers.LocalizationService;
using ViewModelBase = Lordador.UI.Helpers.ViewModelBase;

namespace SynthesisCockpit.ViewModels
{
    /// <summary>
    /// Логбук целиком — страница проекта, НЕ среза опенинга.
    /// Это лента подписанных действий в обратном хронологическом порядке,
    /// сгруппированных по календарному дню. Фильтры — тип, участник, период и вход.
    ///
    /// READ-ONLY. Никакой записи, отправки, согласования и сброса.
    ///
    /// Пейджинация — по курсору. Оркестрация ReloadAsync/LoadMoreAsync: поколение
    /// запроса, ConfigureAwait(false), возврат на UI через WpfDispatch, проверка
    /// проекта после await, замена всего списка при новом запросе.
    /// </summary>
    public class JournalViewModel : ViewModelBase
    {
        /// <summary>
        /// The same page size is used for the first page of a reload and for every cursor page that
        /// follows.
        /// </summary>
        private const int PageSize = 100;

        /// <summary>
        /// Queues a continuation on the WPF dispatcher without waiting for it. ReloadAsync and
        /// LoadMoreAsync await with ConfigureAwait(false), so their results arrive on a pool thread
        /// and must come through here before they touch observable collections or raise
        /// notifications. Exceptions are logged so that a failing continuation does not escape into
        /// the dispatcher loop.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OnUi(Action action)
        {
            RevitContextService.WpfDispatch.BeginInvoke((Action)(() =>
            {
                try { action(); }
                catch (Exception ex) { LogService.Error(ex, "JournalViewModel UI continuation failed"); }
            }));
        }

        /// <summary>
        /// Holds every loaded event in server order across all pages. It is kept apart from Groups
        /// so OnCultureChanged can rebuild the day buckets without fetching again.
        /// </summary>
        private readonly List<ScEvent> _events = new List<ScEvent>();
        /// <summary>
        /// Maps actor id to display name and is merged from every page. The keys ignore case, so
        /// ids match however the server cases them.
        /// </summary>
        private readonly Dictionary<string, string> _actors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The model passed to Load. BuildRow reads reservation numbers from it, and
        /// BuildActorOptions builds the actor filter from its Users.
        /// </summary>
        private SynthesisCockpit.Models.OpeningModel _model;
        /// <summary>
        /// The cursor for the next page. When it is null or empty, LoadMoreAsync returns without
        /// issuing a request.
        /// </summary>
        private string _nextCursor;
        /// <summary>
        /// While _suppressReload is true, filter setters update their state but start no reload.
        /// _hasLoadedOnce tells "never fetched" apart from "fetched and empty" for IsEmpty and
        /// Activate.
        /// </summary>
        private bool _hasMore, _isLoading, _hasLoadedOnce, _suppressReload;
        /// <summary>
        /// The query the visible list was fetched with. It is set only after a successful reload,
        /// so later pages use the same filters as the rows already shown.
        /// </summary>
        private EventQuery _listQuery;
        /// <summary>
        /// Set when the filters change without a reload, as FilterByReservation does. Activate then
        /// reloads, and ReloadAsync clears the flag.
        /// </summary>
        private bool _listDirty;
        private string _errorText;
        /// <summary>
        /// Load and every ReloadAsync increment this counter, and each continuation compares its
        /// captured value with it. A reload started later therefore discards any earlier reload or
        /// pending load-more.
        /// </summary>
        private int _generation;

        /// <summary>
        /// The day buckets bound by the view. Only AppendGroups fills them, and they are cleared by
        /// Load, by ApplyPage when it replaces the list, and by OnCultureChanged.
        /// </summary>
        public ObservableCollection<JournalDayGroup> Groups { get; } = new ObservableCollection<JournalDayGroup>();

        /// <summary>
        /// Each list starts with an "any" option whose Code is null. BuildQuery copies that null
        /// into the query field, so that field does not filter.
        /// </summary>
        public ObservableCollection<JournalFilterOption> TypeOptions { get; } = new ObservableCollection<JournalFilterOption>();
        public ObservableCollection<JournalFilterOption> ActorOptions { get; } = new ObservableCollection<JournalFilterOption>();

        /// <summary>Запрос на открытие входа по его Uid — обрабатывает владелец.</summary>
        public Action<string> OpenReservationRequested { get; set; }

        /// <summary>
        /// Текстовые поля «С/по»: открытие календаря по ▾, пустой
        /// выбор (×). У каждой стороны свой календарь
        /// (<see cref="JournalCalendarViewModel"/>); при открытии он показывает месяц
        /// выбранной даты. Открытие одного календаря всегда закрывает другой.
        /// </summary>
        public ICommand ToggleSinceCommand { get; }
        public ICommand ToggleUntilCommand { get; }
        public ICommand CloseCalendarsCommand { get; }
        public ICommand ClearSinceCommand { get; }
        public ICommand ClearUntilCommand { get; }
        public JournalCalendarViewModel SinceCalendar { get; } = new JournalCalendarViewModel();
        public JournalCalendarViewModel UntilCalendar { get; } = new JournalCalendarViewModel();

        public JournalViewModel()
        {
            // The new state is computed before the other calendar is closed, so opening one always
            // closes the other. ShowSelectedMonth runs only when the calendar is being opened.
            ToggleSinceCommand = new RelayCommand(() =>
            {
                var v = !IsSinceOpen;
                IsUntilOpen = false;
                IsSinceOpen = v;
                if (v) SinceCalendar.ShowSelectedMonth();
            });
            ToggleUntilCommand = new RelayCommand(() =>
            {
                var v = !IsUntilOpen;
                IsSinceOpen = false;
                IsUntilOpen = v;
                if (v) UntilCalendar.ShowSelectedMonth();
            });
            // Bound to the backdrop, so a press outside closes whichever calendar is open.
            CloseCalendarsCommand = new RelayCommand(() => { IsSinceOpen = false; IsUntilOpen = false; });
            ClearSinceCommand = new RelayCommand(() => SinceDate = null);
            ClearUntilCommand = new RelayCommand(() => UntilDate = null);

            // A picked date goes through the public setter, so it reloads unless suppressed and
            // then closes its own calendar.
            SinceCalendar.DateChosen += (_, d) => { SinceDate = d; IsSinceOpen = false; };
            UntilCalendar.DateChosen += (_, d) => { UntilDate = d; IsUntilOpen = false; };
            // Gives both calendars their dates and the field texts their values before any date is
            // chosen.
            SyncCalendars();

            // The returned task is discarded. ReloadAsync catches and logs failures of the fetch
            // itself and shows them as ErrorText.
            RefreshCommand = new RelayCommand(() => _ = ReloadAsync());
            // Enabled only while CanLoadMore is true. RaiseListState calls
            // InvalidateRequerySuggested so the enabled state is checked again after each state
            // change.
            LoadMoreCommand = new RelayCommand(() => _ = LoadMoreAsync(), () => CanLoadMore);
            ClearFiltersCommand = new RelayCommand(ClearFilters);
            // Removes only the reservation filter, keeps type, actor and dates, and reloads at
            // once.
            ClearReservationFilterCommand = new RelayCommand(() =>
            {
                _reservationUid = null; _reservationNumber = null;
                RaiseFilterState();
                _ = ReloadAsync();
            });
            // Available only for rows that carry a reservation; OpenReservation checks the row
            // again when it runs.
            OpenReservationCommand = new RelayCommand<JournalEventRow>(OpenReservation,
                r => r != null && r.HasReservation);

            // Варианты всегда есть — фильтры и очистка доступны сразу, а не только
            // после загрузки ленты:
            BuildTypeOptions(null);
            BuildActorOptions(null);
            // On a language switch, OnCultureChanged rebuilds the option labels and the day
            // grouping from events already loaded.
            LocalizationService.CultureChanged += (_, __) => OnCultureChanged();
        }

        /// <summary>
        /// Each calendar gets its own date plus the other side's date. The "С" calendar receives
        /// the "по" date as its third argument, and the "по" calendar receives the "С" date as its
        /// second. The field texts and × flags are then refreshed.
        /// </summary>
        private void SyncCalendars()
        {
            SinceCalendar.Update(_sinceDate, null, _untilDate);
            UntilCalendar.Update(_untilDate, _sinceDate, null);
            OnPropertyChanged(nameof(SinceText));
            OnPropertyChanged(nameof(UntilText));
            OnPropertyChanged(nameof(HasSince));
            OnPropertyChanged(nameof(HasUntil));
        }

        private JournalFilterOption _selectedType;
        /// <summary>Тип события. Меняет ПРИМЕНЁННЫЙ запрос → сразу перезагрузка с курсора в 0.</summary>
        public JournalFilterOption SelectedType
        {
            get { return _selectedType; }
            // A null value starts no reload, which covers the moment when the option list is being
            // rebuilt. Only a real selection, applied outside suppression, reloads.
            set { if (Set(ref _selectedType, value)) { RaiseFilterState(); if (!_suppressReload && value != null) _ = ReloadAsync(); } }
        }

        private JournalFilterOption _selectedActor;
        /// <summary>Участник. Меняет ПРИМЕНЁННЫЙ запрос → сразу перезагрузка с курсора в 0.</summary>
        public JournalFilterOption SelectedActor
        {
            get { return _selectedActor; }
            set { if (Set(ref _selectedActor, value)) { RaiseFilterState(); if (!_suppressReload && value != null) _ = ReloadAsync(); } }
        }

        private DateTime? _sinceDate;
        /// <summary>
        /// «С». Меняет ПРИМЕНЁННЫЙ запрос → сразу перезагрузка с курсора в 0.
        /// Без Enter и без «Применить». Хранится только день.
        /// </summary>
        public DateTime? SinceDate
        {
            get { return _sinceDate; }
            // Only the date part is stored, so a value with a time of day still filters by whole
            // days. Unlike type and actor, null here still reloads, because clearing a date is a
            // real change to the filter.
            set { if (Set(ref _sinceDate, value == null ? (DateTime?)null : value.Value.Date)) { RaiseFilterState(); if (!_suppressReload) _ = ReloadAsync(); } }
        }

        private DateTime? _untilDate;
        /// <summary>
        /// «по». Меняет ПРИМЕНЁННЫЙ запрос → сразу перезагрузка с курсора в 0.
        /// </summary>
        public DateTime? UntilDate
        {
            get { return _untilDate; }
            set { if (Set(ref _untilDate, value == null ? (DateTime?)null : value.Value.Date)) { RaiseFilterState(); if (!_suppressReload) _ = ReloadAsync(); } }
        }

        /// <summary>
        /// Built from a fresh BuildQuery, so it reflects the current filters even when they have
        /// not been fetched yet, as after FilterByReservation.
        /// </summary>
        public bool HasAnyFilter { get { return BuildQuery().HasAnyFilter; } }

        /// <summary>Открыт ли КАЛЕНДАРЬ «С»/«по».</summary>
        private bool _isSinceOpen;
        public bool IsSinceOpen
        {
            get { return _isSinceOpen; }
            // IsAnyCalendarOpen has no field of its own, so both open-state setters raise it.
            private set { if (Set(ref _isSinceOpen, value)) OnPropertyChanged(nameof(IsAnyCalendarOpen)); }
        }

        private bool _isUntilOpen;
        public bool IsUntilOpen
        {
            get { return _isUntilOpen; }
            private set { if (Set(ref _isUntilOpen, value)) OnPropertyChanged(nameof(IsAnyCalendarOpen)); }
        }

        /// <summary>
        /// Бэкдроп закрытия календаря. Открыт любой из двух — иначе, будь подложка
        /// привязана к одному флагу, открытый другой календарь остался бы без подложки
        /// и перестал закрываться внешним нажатием.
        /// </summary>
        public bool IsAnyCalendarOpen { get { return _isSinceOpen || _isUntilOpen; } }

        /// <summary>
        /// Подпись поля: без даты — «любая дата» (ключ «Jnl_AnyDate»),
        /// иначе короткая дата текущей культуры.
        /// </summary>
        public string SinceText
        {
            get
            {
                // The text is read anew on every notification, so after a culture change the "any
                // date" key and the date format follow the new culture.
                return !_sinceDate.HasValue
                    ? LocalizationService.GetString("Jnl_AnyDate")
                    : _sinceDate.Value.ToString("d", CultureInfo.CurrentCulture);
            }
        }
        public string UntilText
        {
            get
            {
                return !_untilDate.HasValue
                    ? LocalizationService.GetString("Jnl_AnyDate")
                    : _untilDate.Value.ToString("d", CultureInfo.CurrentCulture);
            }
        }

        /// <summary>Взведена ли дата — на неё стоит «×», чтобы снять её одним нажатием.</summary>
        public bool HasSince { get { return _sinceDate.HasValue; } }
        public bool HasUntil { get { return _untilDate.HasValue; } }

        private string _reservationUid;
        private string _reservationNumber;
        /// <summary>
        /// The filter is active only when the uid is non-empty. The number is used only for
        /// display.
        /// </summary>
        public bool HasReservationFilter { get { return !string.IsNullOrEmpty(_reservationUid); } }

        /// <summary>Чип фильтра по входу: «вход: 0007».</summary>
        public string ReservationFilterText
        {
            get
            {
                // A blank number shows a dash in the chip, while the filter still applies by uid.
                return HasReservationFilter
                    ? string.Format(LocalizationService.GetString("Jnl_ReservationChip"),
                        string.IsNullOrWhiteSpace(_reservationNumber) ? "—" : _reservationNumber)
                    : null;
            }
        }

        public bool IsLoading
        {
            get { return _isLoading; }
            // IsInitialLoading, IsRefreshing, IsEmpty and CanLoadMore all depend on _isLoading, so
            // any change re-raises the whole list state.
            private set { if (Set(ref _isLoading, value)) RaiseListState(); }
        }

        public string ErrorText
        {
            get { return _errorText; }
            private set
            {
                if (Set(ref _errorText, value))
                {
                    OnPropertyChanged(nameof(HasError));
                    // IsEmpty also requires that there is no error, so it has to be re-evaluated
                    // when the error appears or clears.
                    OnPropertyChanged(nameof(IsEmpty));
                }
            }
        }

        public bool HasError { get { return !string.IsNullOrEmpty(_errorText); } }
        /// <summary>
        /// Which loading indicator shows depends on whether any group is on screen. With 0 groups
        /// the full-page indicator shows; with 3 groups already shown, the quiet refresh indicator
        /// shows instead.
        /// </summary>
        public bool IsInitialLoading { get { return _isLoading && Groups.Count == 0; } }

        /// <summary>Перезагрузка уже показанной ленты: список на месте, тихий индикатор.</summary>
        public bool IsRefreshing { get { return _isLoading && Groups.Count > 0; } }

        /// <summary>
        /// True only when a load has completed, nothing is loading and there is no error. A feed
        /// that was never fetched or that failed is not reported as empty.
        /// </summary>
        public bool IsEmpty { get { return !_isLoading && _hasLoadedOnce && Groups.Count == 0 && !HasError; } }
        public bool HasEvents { get { return _events.Count > 0; } }
        public bool HasMore { get { return _hasMore; } }
        public bool CanLoadMore { get { return _hasMore && !_isLoading; } }

        /// <summary>
        /// Counts the events loaded so far across pages, not the total held on the server.
        /// </summary>
        public string LoadedCountText => string.Format(LocalizationService.GetString("Jnl_LoadedCount"), _events.Count);

        public ICommand RefreshCommand { get; }
        public ICommand LoadMoreCommand { get; }
        public ICommand ClearFiltersCommand { get; }
        public ICommand ClearReservationFilterCommand { get; }

        public ICommand OpenReservationCommand { get; }

        /// <summary>
        /// Resets the journal for a new model without fetching; the first fetch happens in
        /// Activate. Incrementing _generation makes any continuation still in flight for the
        /// previous model discard itself. Fields are written directly, and notifications are raised
        /// once at the end.
        /// </summary>
        public void Load(OpeningModel model)
        {
            try
            {
                _model = model;
                _generation++;
                _events.Clear(); _actors.Clear(); Groups.Clear();
                _nextCursor = null; _hasMore = false; _hasLoadedOnce = false;
                _isLoading = false; _errorText = null;
                _listQuery = null; _listDirty = false;

                // The option rebuilds reset the type and actor selections to "any" through their
                // setters. The flag keeps this reset from starting a reload before Activate runs.
                _suppressReload = true;
                try
                {
                    _sinceDate = null; _untilDate = null;
                    _reservationUid = null; _reservationNumber = null;
                    BuildTypeOptions(null);
                    BuildActorOptions(null);
                }
                finally { _suppressReload = false; }
                // The dates were cleared through their fields, so their notifications have to be
                // raised here by hand.
                OnPropertyChanged(nameof(SinceDate));
                OnPropertyChanged(nameof(UntilDate));
                OnPropertyChanged(nameof(IsLoading));
                OnPropertyChanged(nameof(ErrorText));
                OnPropertyChanged(nameof(HasError));
                RaiseFilterState();
                RaiseListState();
            }
            catch (Exception ex) { LogService.Error(ex, "JournalViewModel.Load failed"); }
        }

        /// <summary>
        /// Загружает ленту при первом показе, а также если запрос изменился, пока
        /// лента была скрыта. Иначе повторной загрузки нет.
        /// </summary>
        public void Activate()
        {
            // Reloads on first display or after FilterByReservation marked the list as dirty.
            // Otherwise the list already shown is kept.
            if (!_hasLoadedOnce || _listDirty) _ = ReloadAsync();
        }

        /// <summary>
        /// Фильтр по входу: тип, участник и период сбрасываются к «любым», вход
        /// становится единственным фильтром. Перезагрузка — при следующем показе.
        /// </summary>
        public void FilterByReservation(string uid, string number)
        {
            // The filter setters run under suppression, so none of them reloads. The reservation
            // fields are then set directly, and the list is refreshed by the next Activate.
            try
            {
                _suppressReload = true;
                try
                {
                    SelectedType = TypeOptions.FirstOrDefault();
                    SelectedActor = ActorOptions.FirstOrDefault();
                    SinceDate = null; UntilDate = null;
                }
                finally { _suppressReload = false; }

                // A blank uid becomes null, which leaves HasReservationFilter false. In that case
                // the call only resets the other filters.
                _reservationUid = string.IsNullOrWhiteSpace(uid) ? null : uid;
                _reservationNumber = number;
                _listDirty = true; // следующий видимый показ пересоберёт список под новый запрос
                RaiseFilterState();
            }
            catch (Exception ex) { LogService.Error(ex, "JournalViewModel.FilterByReservation failed"); }
        }

        public async Task ReloadAsync()
        {
            // Taking a new generation invalidates every earlier reload as well as any pending
            // load-more.
            int gen = ++_generation;
            _listDirty = false;
            // Without a cloud project or initialized services, the feed is just marked as loaded
            // with no request, and IsEmpty then depends on whatever groups are present.
            if (!CloudSession.IsCloudProject || !CloudServices.IsInitialized)
            {
                IsLoading = false; _hasLoadedOnce = true;
                RaiseListState();
                return;
            }
            // Неверный период — сообщение об ошибке без запроса.
            if (_sinceDate.HasValue && _untilDate.HasValue && _sinceDate.Value.Date > _untilDate.Value.Date)
            {
                IsLoading = false; _hasMore = false; _hasLoadedOnce = true;
                ErrorText = LocalizationService.GetString("Jnl_DateRangeInvalid");
                RaiseListState();
                return;
            }

            // Captured before the await so the continuation can confirm the user is still on the
            // same project.
            string projectId = CloudSession.CurrentProjectId;
            var query = BuildQuery();
            IsLoading = true; ErrorText = null;
            try
            {
                // A null cursor requests the first page.
                var res = await CloudServices.Api.ListProjectEventsPageAsync(projectId, query, null, PageSize).ConfigureAwait(false);
                OnUi(() =>
                {
                    // A newer reload or Load owns the list and the loading flag now, so this
                    // result touches nothing.
                    if (gen != _generation) return;
                    IsLoading = false;
                    // IsLoading is cleared before the project check, so a project switch does not
                    // leave the indicator spinning. Only the result is thrown away.
                    if (!IsSameProject(projectId)) return;
                    if (!res.Ok)
                    {
                        _hasMore = false;
                        LogService.Warning("JournalViewModel: reload failed ({Error})", res.Error);
                        ErrorText = LocalizationService.GetString("Jnl_LoadFailed");
                        RaiseListState();
                        return;
                    }
                    // Recorded only on success, so LoadMoreAsync keeps paging with the filters of
                    // the list actually shown.
                    _listQuery = query;
                    // The tuple holds, in order: the events, the actor map, the next cursor and
                    // the has-more flag. Passing true replaces the current list.
                    ApplyPage(res.Value.Item1, res.Value.Item2, res.Value.Item3, res.Value.Item4, true);
                });
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "JournalViewModel.ReloadAsync failed");
                OnUi(() =>
                {
                    if (gen != _generation) return;
                    IsLoading = false; _hasMore = false;
                    ErrorText = LocalizationService.GetString("Jnl_LoadFailed");
                    RaiseListState();
                });
            }
        }

        private async Task LoadMoreAsync()
        {
            // Does nothing while loading, when there are no more pages, when no cursor is stored
            // or when the services are not initialized.
            if (!CanLoadMore || string.IsNullOrEmpty(_nextCursor) || !CloudServices.IsInitialized) return;
            // The generation is not incremented here. A load-more therefore does not cancel
            // itself, but any reload started afterward discards its result.
            int gen = _generation;
            string projectId = CloudSession.CurrentProjectId;
            string cursor = _nextCursor;
            // Falls back to the current filters only when no reload has succeeded yet.
            var query = _listQuery ?? BuildQuery();
            IsLoading = true; ErrorText = null;
            try
            {
                var res = await CloudServices.Api.ListProjectEventsPageAsync(projectId, query, cursor, PageSize).ConfigureAwait(false);
                OnUi(() =>
                {
                    if (gen != _generation) return;
                    IsLoading = false;
                    if (!IsSameProject(projectId)) return;
                    // On failure the pages and cursor already shown stay in place, so Load more
                    // can be tried again.
                    if (!res.Ok)
                    {
                        LogService.Warning("JournalViewModel: load more failed ({Error})", res.Error);
                        ErrorText = LocalizationService.GetString("Jnl_LoadFailed");
                        return;
                    }
                    ApplyPage(res.Value.Item1, res.Value.Item2, res.Value.Item3, res.Value.Item4, false);
                });
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "JournalViewModel.LoadMoreAsync failed");
                OnUi(() => { if (gen != _generation) return; IsLoading = false; ErrorText = LocalizationService.GetString("Jnl_LoadFailed"); });
            }
        }

        /// <summary>
        /// With replace, the events, actor map and groups are cleared first. The actor names are
        /// merged before any rows are built, so BuildRow can resolve the names that arrived on this
        /// same page.
        /// </summary>
        private void ApplyPage(List<ScEvent> events, Dictionary<string, string> actors, string nextCursor, bool hasMore, bool replace)
        {
            if (replace)
            {
                _events.Clear(); _actors.Clear(); Groups.Clear();
            }
            if (actors != null)
                foreach (var kv in actors) _actors[kv.Key] = kv.Value;

            var fresh = events ?? new List<ScEvent>();
            _events.AddRange(fresh);
            AppendGroups(fresh);

            _nextCursor = nextCursor;
            // More pages require both the server flag and a non-empty cursor. For example, hasMore
            // true with a null cursor gives false, so LoadMore never requests a page without a
            // cursor.
            _hasMore = hasMore && !string.IsNullOrEmpty(nextCursor);
            _hasLoadedOnce = true;
            RaiseListState();
        }

        /// <summary>
        /// When a new page begins on the same day the previous page ended, its events continue the
        /// last existing bucket instead of opening a duplicate day header. DayGrouper.Split
        /// receives that bucket's day and marks such a chunk AppendToLast.
        /// </summary>
        private void AppendGroups(IEnumerable<ScEvent> events)
        {
            JournalDayGroup last = Groups.Count > 0 ? Groups[Groups.Count - 1] : null;
            foreach (var chunk in DayGrouper.Split(events, LocalDay, last?.Day))
            {
                if (chunk.AppendToLast && last != null)
                {
                    foreach (var ev in chunk.Items) last.Rows.Add(BuildRow(ev));
                    continue;
                }
                var group = new JournalDayGroup(chunk.Day, DayLabel(chunk.Day));
                foreach (var ev in chunk.Items) group.Rows.Add(BuildRow(ev));
                Groups.Add(group);
            }
        }

        private JournalEventRow BuildRow(ScEvent ev)
        {
            // The signed-in user's id is passed along so ActorLabel can tell the user's own events
            // apart.
            var resolved = ActorLabel.Resolve(ev.ActorId, _actors, CloudServices.Auth?.CurrentUser?.Id);
            string actorName = EventTypeLabelConverter.ActorText(resolved.Kind, resolved.Text);
            string outcome = EventPayload.DecisionOutcome(ev.Type, ev.Payload);

            // Мета строки: участник · роль (заглавными) · время.
            string role = string.IsNullOrWhiteSpace(ev.ActorRole)
                ? null
                : ev.ActorRole.Trim().ToUpperInvariant();
            // Produces text such as "name · EDITOR · 14:05". The time uses invariant 24-hour
            // format whatever the culture, and a missing role or timestamp drops its part.
            string meta = actorName + (role != null ? " · " + role : string.Empty) +
                          (ev.CreatedAtLocal.HasValue ? " · " + ev.CreatedAtLocal.Value.ToString("HH:mm", CultureInfo.InvariantCulture) : string.Empty);

            // Подпись входа — его номер из модели, иначе общая подпись.
            string label = null;
            if (!string.IsNullOrEmpty(ev.ReservationId))
            {
                // Searches the model's reservations for each row, comparing uids without regard to
                // case. If no number is found, the fallback label is used; rows without a
                // reservation id keep a null label.
                string number = _model?.Reservations?.FirstOrDefault(r =>
                    string.Equals(r.Uid, ev.ReservationId, StringComparison.OrdinalIgnoreCase))?.Number;
                label = string.IsNullOrWhiteSpace(number)
                    ? LocalizationService.GetString("Jnl_ReservationFallback")
                    : number;
            }

            // Инициалы — по имени участника; для своих событий — по имени из карты
            // участников, если оно там есть. Неизвестный участник — «?».
            string initialsName = resolved.Text;
            if (resolved.Kind == ActorLabelKind.Me && !string.IsNullOrEmpty(ev.ActorId)
                && _actors.TryGetValue(ev.ActorId, out var ownName) && !string.IsNullOrWhiteSpace(ownName))
            {
                initialsName = ownName;
            }
            // Only Named and Me actors get computed initials; any other kind shows "?". A blank
            // name falls back to the rendered actor text.
            string initials = resolved.Kind == ActorLabelKind.Named || resolved.Kind == ActorLabelKind.Me
                ? PermissionService.ComputeInitials(!string.IsNullOrWhiteSpace(initialsName)
                    ? initialsName
                    : actorName)
                : "?";
            // The colour is keyed by actor id, so one person keeps one colour across all rows. The
            // name is used only when the id is missing.
            var brush = MemberColorPalette.BrushForKey(!string.IsNullOrEmpty(ev.ActorId) ? ev.ActorId : actorName);

            return new JournalEventRow
            {
                Event = ev,
                ActorName = actorName,
                ActorInitials = initials,
                ActorBrush = brush,
                Sentence = EventTypeLabelConverter.Label(ev.Type),
                OutcomeTone = outcome,
                OutcomeText = OutcomeLabel(outcome),
                SummaryText = EventTypeLabelConverter.Summary(ev),
                QuoteText = EventPayload.QuoteText(ev.Payload),
                MetaText = meta,
                IsValidationReset = EventPayload.IsValidationReset(ev.Type, ev.Payload),
                ReservationUid = ev.ReservationId,
                ReservationLabel = label,
            };
        }

        /// <summary>
        /// Maps the three outcome codes to localized text. Any other code, including null, gives no
        /// outcome text.
        /// </summary>
        private static string OutcomeLabel(string outcome)
        {
            switch (outcome)
            {
                case "approved": return LocalizationService.GetString("Jnl_Outcome_Approved");
                case "rejected": return LocalizationService.GetString("Jnl_Outcome_Rejected");
                case "pending":  return LocalizationService.GetString("Jnl_Outcome_Pending");
                default:         return null;
            }
        }

        /// <summary>
        /// Events without a local timestamp are grouped under the day of DateTime.MinValue.
        /// </summary>
        private static DateTime LocalDay(ScEvent e) => (e?.CreatedAtLocal ?? DateTime.MinValue).Date;

        /// <summary>
        /// Compares against the local clock at the time the bucket is built. Labels such as "today"
        /// stay as they are until the groups are rebuilt by a reload or a culture change.
        /// </summary>
        private static string DayLabel(DateTime day)
        {
            DateTime today = DateTime.Now.Date;
            if (day == today) return LocalizationService.GetString("Jnl_Today");
            if (day == today.AddDays(-1)) return LocalizationService.GetString("Jnl_Yesterday");
            return day.ToString("d", CultureInfo.CurrentUICulture);
        }

        #region filters

        /// <summary>
        /// A null code or date in the query leaves that field out of the filter. The reservation
        /// filter is included alongside the others.
        /// </summary>
        private EventQuery BuildQuery() => new EventQuery
        {
            Type = _selectedType?.Code,
            ActorId = _selectedActor?.Code,
            ReservationId = _reservationUid,
            Since = _sinceDate,
            Until = _untilDate,
        };

        /// <summary>Варианты типа — только `KnownEventTypes.All`, фиксированный список.</summary>
        private void BuildTypeOptions(string keepCode)
        {
            // The previous flag is saved and restored rather than reset to false, so a call inside
            // Load's suppressed block does not end that suppression early.
            bool prev = _suppressReload;
            _suppressReload = true;
            try
            {
                TypeOptions.Clear();
                var any = new JournalFilterOption(null, LocalizationService.GetString("Jnl_AnyType"));
                TypeOptions.Add(any);

                foreach (var opt in KnownEventTypes.All
                    .Select(t => new JournalFilterOption(t, EventTypeLabelConverter.Label(t)))
                    .OrderBy(o => o.Label, StringComparer.CurrentCultureIgnoreCase))
                {
                    TypeOptions.Add(opt);
                }
                // Keeps the previous selection by code. If that code is no longer listed, or is
                // null, the selection falls back to "any".
                SelectedType = TypeOptions.FirstOrDefault(o => o.Code == keepCode) ?? any;
            }
            finally { _suppressReload = prev; }
        }

        /// <summary>
        /// Варианты участника — ТОЛЬКО из `_model.Users`: профили с Id, кроме
        /// неподтверждённых приглашений, без повторов по Id.
        /// label = Name ?? Email ?? Id — без суффиксов.
        /// </summary>
        private void BuildActorOptions(string keepId)
        {
            bool prev = _suppressReload;
            _suppressReload = true;
            try
            {
                ActorOptions.Clear();
                var any = new JournalFilterOption(null, LocalizationService.GetString("Jnl_AnyActor"));
                ActorOptions.Add(any);

                // A null model yields only the "any" option.
                var users = _model?.Users ?? new List<UserProfile>();
                // Duplicate ids, compared without regard to case, keep their first profile. The
                // label is the Name, else the Email, else the Id, and the options are sorted by
                // label in the current culture.
                var options = users
                    .Where(u => u != null && !string.IsNullOrEmpty(u.Id) && !u.IsPendingInvite)
                    .GroupBy(u => u.Id, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .Select(u => new JournalFilterOption(u.Id,
                        !string.IsNullOrWhiteSpace(u.Name) ? u.Name : (u.Email ?? u.Id)))
                    .OrderBy(o => o.Label, StringComparer.CurrentCultureIgnoreCase);

                foreach (var opt in options) ActorOptions.Add(opt);
                SelectedActor = ActorOptions.FirstOrDefault(o => string.Equals(o.Code, keepId, StringComparison.OrdinalIgnoreCase)) ?? any;
            }
            finally { _suppressReload = prev; }
        }

        /// <summary>«Очистить» — сбрасывает все фильтры, включая вход, и перезагружает ленту.</summary>
        private void ClearFilters()
        {
            try
            {
                // Every filter, including the reservation, is reset under suppression, and then
                // exactly one reload runs.
                _suppressReload = true;
                try
                {
                    SelectedType = TypeOptions.FirstOrDefault();
                    SelectedActor = ActorOptions.FirstOrDefault();
                    SinceDate = null; UntilDate = null;
                    _reservationUid = null; _reservationNumber = null;
                }
                finally { _suppressReload = false; }
                RaiseFilterState();
                _ = ReloadAsync();
            }
            catch (Exception ex) { LogService.Error(ex, "JournalViewModel.ClearFilters failed"); }
        }

        /// <summary>
        /// Язык переключён: пересобираются варианты фильтров (выбор сохраняется по коду),
        /// строки и группировка по дню из уже загруженных событий. Курсор и загруженные
        /// страницы остаются в силе; загрузку заново не запускаем.
        /// </summary>
        private void OnCultureChanged()
        {
            try
            {
                // The options are rebuilt by code because their labels change with the language;
                // the rebuilds suppress reloads themselves. The groups are then rebuilt from
                // _events, so day headers use the new culture.
                BuildTypeOptions(_selectedType?.Code);
                BuildActorOptions(_selectedActor?.Code);
                Groups.Clear();
                AppendGroups(_events);
                RaiseFilterState();
                RaiseListState();
            }
            catch (Exception ex) { LogService.Error(ex, "JournalViewModel.OnCultureChanged failed"); }
        }

        #endregion

        private void OpenReservation(JournalEventRow row)
        {
            try
            {
                // Checked again here because the command's CanExecute may not have been
                // re-evaluated before the call.
                if (row == null || !row.HasReservation) return;
                OpenReservationRequested?.Invoke(row.ReservationUid);
            }
            catch (Exception ex) { LogService.Error(ex, "JournalViewModel.OpenReservation failed"); }
        }

        /// <summary>
        /// Project ids are compared without regard to case.
        /// </summary>
        private static bool IsSameProject(string projectId)
        {
            return string.Equals(CloudSession.CurrentProjectId, projectId, StringComparison.OrdinalIgnoreCase);
        }

        private void RaiseFilterState()
        {
            // SyncCalendars also raises the date texts and × flags, so every filter change
            // refreshes the date fields as well.
            SyncCalendars();
            OnPropertyChanged(nameof(HasAnyFilter));
            OnPropertyChanged(nameof(HasReservationFilter));
            OnPropertyChanged(nameof(ReservationFilterText));
        }

        /// <summary>Все производные состояния списка — чтобы поведение следовало тем же гардам.</summary>
        private void RaiseListState()
        {
            OnPropertyChanged(nameof(IsInitialLoading));
            OnPropertyChanged(nameof(IsRefreshing));
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(HasEvents));
            OnPropertyChanged(nameof(HasMore));
            OnPropertyChanged(nameof(CanLoadMore));
            OnPropertyChanged(nameof(LoadedCountText));
            // Asks WPF to query CanExecute again, so Load more follows CanLoadMore once loading
            // ends.
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
