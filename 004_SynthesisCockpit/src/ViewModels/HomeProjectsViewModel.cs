/*
 * Loads the signed-in user's cloud projects into card view models and shows a filtered, sorted
 * view of them. LoadAsync fetches the list, builds one card per project into _all and calls Apply.
 * Apply rebuilds Projects from _all whenever the filter, sort or search text changes. A generation
 * counter, bumped by each load and by Reset, lets a late response see that it is stale and drop
 * its result. Cards load their cover images on their own, and opening a card's detail creates a
 * ProjectDetailViewModel that closes itself through RequestClose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Lordador.UI.Helpers;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Services;
using SynthesisCockpit.Services.Cloud;

namespace SynthesisCockpit.ViewModels
{
    /// <summary>
    /// The home screen of a signed-in user with no project open: the gallery of the cloud projects
    /// they belong to (sc-projects list), filtered and sorted; a card opens its project (binding
    /// it to the active document) or its detail page; a new project can be created.
    /// </summary>
    public sealed class HomeProjectsViewModel : ViewModelBase
    {
        /// <summary>
        /// Holds every card of the last successful load; Projects is the filtered, sorted view of
        /// it.
        /// </summary>
        private List<ProjectCardViewModel> _all = new List<ProjectCardViewModel>();
        /// <summary>
        /// Generation of the current load, compared after the await in LoadAsync.
        /// </summary>
        private int _gen;

        public ObservableCollection<ProjectCardViewModel> Projects { get; } = new ObservableCollection<ProjectCardViewModel>();

        public ICommand RefreshCommand { get; }
        public ICommand CreateProjectCommand { get; }
        public ICommand SetFilterCommand { get; }
        public ICommand SetSortCommand { get; }

        public HomeProjectsViewModel()
        {
            // Refresh is disabled while a load is running. The load task is started and not
            // awaited.
            RefreshCommand = new RelayCommand(() => _ = LoadAsync(), () => !IsLoading);
            CreateProjectCommand = new RelayCommand(() => CloudProjectFlows.CreateProject());
            // A string that names no enum value, compared case-insensitively, leaves the filter
            // unchanged; the same holds for the sort.
            SetFilterCommand = new RelayCommand<string>(s => { if (Enum.TryParse(s, true, out HomeFilter f)) Filter = f; });
            SetSortCommand = new RelayCommand<string>(s => { if (Enum.TryParse(s, true, out HomeSort o)) Sort = o; });
        }

        private HomeFilter _filter = HomeFilter.All;
        public HomeFilter Filter { get => _filter; set { if (Set(ref _filter, value)) Apply(); } }

        private HomeSort _sort = HomeSort.Activity;
        public HomeSort Sort { get => _sort; set { if (Set(ref _sort, value)) Apply(); } }

        private string _searchText;
        public string SearchText { get => _searchText; set { if (Set(ref _searchText, value)) Apply(); } }

        private bool _isLoading;
        /// <summary>
        /// IsEmpty depends on the loading flag, so its change is raised too.
        /// </summary>
        public bool IsLoading { get => _isLoading; private set { Set(ref _isLoading, value); OnPropertyChanged(nameof(IsEmpty)); } }

        private string _errorText;
        public string ErrorText { get => _errorText; private set { Set(ref _errorText, value); OnPropertyChanged(nameof(HasError)); } }
        public bool HasError => !string.IsNullOrEmpty(_errorText);

        /// <summary>
        /// The gallery counts as empty only when a load has finished without error and no card
        /// passes the filter.
        /// </summary>
        public bool IsEmpty => !_isLoading && !HasError && Projects.Count == 0;

        private ProjectDetailViewModel _detail;
        /// <summary>The project detail page shown over the gallery; null when closed.</summary>
        public ProjectDetailViewModel Detail
        {
            get => _detail;
            private set { Set(ref _detail, value); OnPropertyChanged(nameof(IsDetailOpen)); }
        }
        public bool IsDetailOpen => _detail != null;

        /// <summary>The home screen became visible: (re)loads the gallery.</summary>
        public void OnHomeEntered() => _ = LoadAsync();

        /// <summary>Signed out or project opened: forgets the gallery.</summary>
        public void Reset()
        {
            // Bumping the generation makes any load still running end without touching the
            // gallery.
            _gen++;
            _all.Clear();
            Projects.Clear();
            Detail?.Cancel();
            Detail = null;
            ErrorText = null;
            IsLoading = false;
        }

        public void OpenDetail(ProjectCardViewModel card)
        {
            if (card == null) return;
            var detail = new ProjectDetailViewModel();
            // Closing cancels the page's work before the page is dropped.
            detail.RequestClose += () => { detail.Cancel(); Detail = null; };
            Detail = detail;
            // The detail page is shown at once and fills itself as its own load proceeds.
            detail.LoadAsync(card);
        }

        private async Task LoadAsync()
        {
            // Without initialized cloud services nothing happens, and the loading and error state
            // stay as they were.
            if (!CloudServices.IsInitialized) return;
            int gen = ++_gen;
            IsLoading = true;
            ErrorText = null;
            ScResult<ScMyProjects> res = null;
            // A thrown call leaves res null, which is reported below as a network error.
            try { res = await CloudServices.Api.ListMyProjectsAsync(); }
            catch (Exception ex) { LogService.Warning("Home gallery load failed: {Message}", ex.Message); }
            // A Reset or a newer load has run meanwhile, so this response is discarded.
            if (gen != _gen) return;
            IsLoading = false;
            if (res == null || !res.Ok)
            {
                ErrorText = CloudProjectFlows.MapCloudError(res?.Error ?? "network");
                return;
            }
            var v = res.Value;
            _all = v.Projects.Where(p => p != null).Select(p =>
            {
                // A project missing from the lookups gets a null role and lot, no cover and no
                // activity.
                v.MembershipByProject.TryGetValue(p.Id ?? "", out var m);
                v.CoverUrls.TryGetValue(p.Id ?? "", out var cover);
                // The card's date is the last activity when known, else the creation date, else
                // DateTime.MinValue, which RelativeTime shows as empty.
                bool hasActivity = v.LastActivityAt.TryGetValue(p.Id ?? "", out var last);
                var card = new ProjectCardViewModel(p.Id, p.Name, m?.Role, m?.LotCode, p.Status, p.RevitVersion,
                    hasActivity ? last : p.CreatedAt ?? DateTime.MinValue, hasActivity, OpenDetail);
                // Covers load in the background, and a card shows without one until it arrives.
                if (!string.IsNullOrEmpty(cover)) _ = card.LoadCoverAsync(cover);
                return card;
            }).ToList();
            Apply();
        }

        private void Apply()
        {
            IEnumerable<ProjectCardViewModel> q = _all;
            // The Archived filter shows only archived cards; every other filter hides them.
            if (_filter == HomeFilter.Archived) q = q.Where(c => c.IsArchived);
            else q = q.Where(c => !c.IsArchived);
            // Recent keeps cards with known activity less than 30 days old; for example, activity
            // 29 days ago stays and activity 31 days ago goes.
            if (_filter == HomeFilter.Recent) q = q.Where(c => c.HasActivity && DateTime.UtcNow - c.LastActivityUtc < TimeSpan.FromDays(30));
            if (!string.IsNullOrWhiteSpace(_searchText))
                q = q.Where(c => (c.Name ?? "").IndexOf(_searchText.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0);
            // Name sorts A to Z. Any other sort puts the latest date first, with the creation date
            // standing in where activity is unknown.
            q = _sort == HomeSort.Name
                ? q.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
                : q.OrderByDescending(c => c.LastActivityUtc);
            // Projects is rebuilt in full each time so the view matches _all under the current
            // settings.
            Projects.Clear();
            foreach (var c in q) Projects.Add(c);
            OnPropertyChanged(nameof(IsEmpty));
        }

        /// <summary>"today", "yesterday", "3 days ago"… in the UI language; empty for no date.</summary>
        public static string RelativeTime(DateTime utc)
        {
            if (utc == DateTime.MinValue) return string.Empty;
            // A date whose kind is not Local is taken as UTC before conversion.
            var local = utc.Kind == DateTimeKind.Local ? utc : DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
            // Days are counted between calendar dates, not elapsed time; for example, 23:00
            // yesterday seen at 01:00 today gives 1 and is shown as yesterday.
            int days = (DateTime.Now.Date - local.Date).Days;
            // Today and any future date show the same text.
            if (days <= 0) return LocalizationService.GetString("Jnl_Today");
            if (days == 1) return LocalizationService.GetString("Jnl_Yesterday");
            // From 2 to 29 days the day-count text is used; the fallback applies when the key has
            // no translation.
            if (days < 30) return string.Format(CultureInfo.CurrentUICulture, TrOr("Home_DaysAgo", "il y a {0} j"), days);
            // From 30 days on, the short date of the UI culture is shown.
            return local.ToString("d", CultureInfo.CurrentUICulture);
        }

        private static string TrOr(string key, string fallback)
        {
            var s = LocalizationService.GetString(key);
            // A missing key comes back empty or as the key itself, and both mean there is no
            // translation.
            return string.IsNullOrEmpty(s) || s == key ? fallback : s;
        }
    }

    /// <summary>One project card of the home gallery.</summary>
    public sealed class ProjectCardViewModel : ViewModelBase
    {
        public ProjectCardViewModel(string projectId, string name, string role, string lotCode, string status,
            string revitVersion, DateTime lastActivityUtc, bool hasActivity, Action<ProjectCardViewModel> openDetail)
        {
            ProjectId = projectId;
            Name = name ?? string.Empty;
            Initials = PermissionService.ComputeInitials(Name);
            // syn and str become SYN and STR in any letter case, and no role shows nothing. Any
            // other role is shown as BE, with its lot code appended when known; for example, lot
            // code L2 gives "BE · L2".
            RolePill = string.Equals(role, "syn", StringComparison.OrdinalIgnoreCase) ? "SYN"
                : string.Equals(role, "str", StringComparison.OrdinalIgnoreCase) ? "STR"
                : string.IsNullOrEmpty(role) ? string.Empty
                : string.IsNullOrEmpty(lotCode) ? "BE" : "BE · " + lotCode;
            IsArchived = string.Equals(status, "archived", StringComparison.OrdinalIgnoreCase);
            // The constructor chooses Neutral for archived projects, Active for those with known
            // activity and None otherwise; Attention is not chosen here.
            StateKind = IsArchived ? CardStateKind.Neutral : hasActivity ? CardStateKind.Active : CardStateKind.None;
            RevitVersion = revitVersion;
            LastActivityUtc = lastActivityUtc;
            HasActivity = hasActivity;
            OpenCommand = new RelayCommand(() => CloudProjectFlows.OpenChosenProject(ProjectId, Name));
            DetailCommand = new RelayCommand(() => openDetail?.Invoke(this));
        }

        public string ProjectId { get; }
        public string Name { get; }
        public string Initials { get; }
        public string RolePill { get; }
        public bool IsArchived { get; }
        public CardStateKind StateKind { get; }
        public string StateText => StateTextOf(StateKind);
        public string RevitVersion { get; }
        public DateTime LastActivityUtc { get; }
        public bool HasActivity { get; }
        public string LastActivityText => HomeProjectsViewModel.RelativeTime(LastActivityUtc);
        public ICommand OpenCommand { get; }
        public ICommand DetailCommand { get; }

        private ImageSource _cover;
        public ImageSource Cover { get => _cover; private set { Set(ref _cover, value); OnPropertyChanged(nameof(HasCover)); } }
        public bool HasCover => _cover != null;

        internal async Task LoadCoverAsync(string url)
        {
            try
            {
                // Each cover uses its own client, which gives up after 10 seconds.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                var data = await http.GetByteArrayAsync(url);
                var img = new BitmapImage();
                img.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the stream is no longer needed
                // afterwards.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.StreamSource = new System.IO.MemoryStream(data);
                img.EndInit();
                // Freezing lets the image be used from threads other than the one that built it.
                img.Freeze();
                Cover = img;
            }
            catch (Exception ex) { LogService.Debug("Project cover not loaded: {Message}", ex.Message); }
        }

        public static string StateTextOf(CardStateKind kind)
        {
            switch (kind)
            {
                case CardStateKind.Active: return Tr("Card_State_Active", "Actif");
                case CardStateKind.Attention: return Tr("Card_State_Attention", "À traiter");
                case CardStateKind.Neutral: return Tr("Card_State_Archived", "Archivé");
                default: return string.Empty;
            }
        }

        private static string Tr(string key, string fallback)
        {
            var s = LocalizationService.GetString(key);
            return string.IsNullOrEmpty(s) || s == key ? fallback : s;
        }
    }

    /// <summary>One lot of the project detail page.</summary>
    public sealed class DetailLotViewModel
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string ColorHex { get; set; }
        public CardStateKind DotBrushKind { get; set; }
    }

    /// <summary>One recent event of the project detail page; its texts follow the UI language.</summary>
    public sealed class DetailActivityViewModel : ViewModelBase
    {
        private readonly string _type;
        private readonly DateTime? _createdAt;

        public DetailActivityViewModel(string type, DateTime? createdAt, string actor)
        {
            _type = type;
            _createdAt = createdAt;
            Actor = actor;
        }

        public string Actor { get; }
        public bool HasActor => !string.IsNullOrEmpty(Actor);
        public string Label => EventTypeLabelConverter.Label(_type);
        public string WhenText => _createdAt.HasValue ? HomeProjectsViewModel.RelativeTime(_createdAt.Value) : string.Empty;

        /// <summary>
        /// Label and WhenText are computed from the stored type and date, so raising them makes
        /// bindings re-read them in the new language.
        /// </summary>
        public void RaiseLocalizedChanged()
        {
            OnPropertyChanged(nameof(Label));
            OnPropertyChanged(nameof(WhenText));
        }
    }
}
