using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SmartBrowse.Models.Cloud;
using SmartBrowse.Services.Cloud;
using SmartBrowse.Services.DalrebexBrowse;
using SmartBrowse.UI.Logic.Cloud;
using SmartBrowse.UI.Views.Shared;
using Serilog;

namespace SmartBrowse.UI.ViewModels.Shared.Cloud
{
    /// <summary>
    /// The detail dialog for one cloud family: loads its detail, gallery, documents, comments
    /// and versions, and carries the like, save and rating taken on it.
    /// </summary>
    public sealed partial class CloudFamilyDetailViewModel : ObservableObject
    {
        private const string NoRating = "–";

        private readonly IFamilyDetailClient _detailClient;
        private readonly IFamilySocialClient _social;
        private readonly CloudImageLoader _images;
        // Only the newest open may fill the window; older answers are dropped.
        private readonly LatestRequestGate _gate = new();
        private readonly HashSet<string> _likeInFlight = new(StringComparer.Ordinal);
        private readonly HashSet<string> _saveInFlight = new(StringComparer.Ordinal);
        // Counted across the open, not per attempt: a like, a save and a rating each complete
        // while the detail is still being asked for, and each of them is more real than what it
        // read.
        private readonly CompletionMarks _marks = new();
        private readonly Dictionary<string, RateOutcome> _lastRate = new(StringComparer.Ordinal);

        private string? _pendingId;
        private int[] _histogram = new int[5];

        public CloudFamilyDetailViewModel(
            IFamilyDetailClient detailClient,
            IFamilySocialClient socialClient,
            CloudImageLoader images)
        {
            _detailClient = detailClient ?? throw new ArgumentNullException(nameof(detailClient));
            _social = socialClient ?? throw new ArgumentNullException(nameof(socialClient));
            _images = images ?? throw new ArgumentNullException(nameof(images));

            Gallery = new ImageGalleryViewModel(images);
            Comments = new CommentThreadViewModel(detailClient, socialClient, images);
            Versions = new VersionListViewModel();

            // The same clock the like, save and rating stamp against: a comment posted after the
            // detail answered is still being added, though the read was taken later.
            Comments.Marks = _marks;
            // An unset provider, or one that returns null, gives the thread an empty year.
            Comments.RunningYear = () => RunningYear?.Invoke() ?? string.Empty;
            Comments.RateRequested = RateAsync;
            Comments.CountDelta += OnCommentCountDelta;

            Versions.DownloadVersion = DownloadVersionAsync;
        }

        /// <summary>
        /// Downloads the given item, optionally pinned to one of its versions.
        /// </summary>
        public Func<CloudFamilyItemViewModel, string?, Task>? DownloadHandler { get; set; }

        /// <summary>
        /// Sends a star rating for the family and returns what the backend then says — never
        /// the number that was sent. Null means it was not recorded.
        /// </summary>
        public Func<string, int, Task<RatingResult?>>? RateHandler { get; set; }

        /// <summary>
        /// Resolves a manufacturer card for a family.
        /// </summary>
        public Func<string?, ManufacturerCardViewModel?>? ManufacturerResolver { get; set; }

        /// <summary>
        /// Returns the very VM instance the host holds for a family id, or null. Similar
        /// families reuse that instance, so they share its preview and state.
        /// </summary>
        public Func<string, CloudFamilyItemViewModel?>? FamilyResolver { get; set; }

        /// <summary>
        /// Supplies the comment thread's running year; empty when unset.
        /// </summary>
        public Func<string>? RunningYear { get; set; }

        /// <summary>
        /// Whether this window may name the family's producer at all.
        /// </summary>
        public bool ShowPublisher { get; set; }

        /// <summary>
        /// Opens the family for editing. Null hides the affordance entirely — a hosting window
        /// without a manufacturer package cannot manage anything, so showing a button that
        /// would do nothing is worse than not offering one.
        /// </summary>
        public Action<string>? ManageHandler { get; set; }

        /// <summary>
        /// Sends a report on a family, as <c>ReportHandler(familyId, reportType, description)</c>.
        /// Null hides the affordance, as for <see cref="ManageHandler"/>.
        /// </summary>
        public Func<string, string, string, Task>? ReportHandler { get; set; }

        /// <summary>
        /// Invoked as <c>PublisherProfileHandler(ownerId, ownerHandle)</c>.
        /// </summary>
        public Action<string, string>? PublisherProfileHandler { get; set; }

        /// <summary>
        /// Raised with the family once it has been put on screen.
        /// </summary>
        public event Action<CloudFamilyItemViewModel>? ItemShown;
        public event Action? Closed;

        /// <summary>
        /// Raised after a like, a save, a rating or a comment count change on a family, so the
        /// host can repaint the instance it holds.
        /// </summary>
        public event Action<CloudFamilyItemViewModel>? SocialChanged;

        [ObservableProperty]
        private CloudFamilyItemViewModel? _item;

        public ImageGalleryViewModel Gallery { get; }
        public CommentThreadViewModel Comments { get; }
        public VersionListViewModel Versions { get; }
        public ObservableCollection<DocumentRowViewModel> Documents { get; } = new();
        public ObservableCollection<LinkRowViewModel> Links { get; } = new();
        public ObservableCollection<string> Tags { get; } = new();
        public ObservableCollection<CloudFamilyItemViewModel> Similar { get; } = new();

        /// <summary>
        /// Which host the family is being shown in; a family its scope rules refuse is not
        /// shown.
        /// </summary>
        public string HostScope { get; set; } = string.Empty;

        [ObservableProperty]
        private bool _isOpen;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private string _errorText = string.Empty;

        [ObservableProperty]
        private string _socialErrorText = string.Empty;

        [ObservableProperty]
        private DetailTab _activeTab;

        /// <summary>
        /// The rating the signed-in user has given this family, or 0 while they have not.
        /// </summary>
        [ObservableProperty]
        private int _myStars;

        public string HeaderText => Item?.CategoryLabel ?? string.Empty;

        public string TitleText => Item?.Name ?? string.Empty;

        public string SubtitleText
            => Item is not { HasRevit: true } ? Item?.SubtitleText ?? string.Empty
                : Item.SubtitleText + " · " + Item.RevitText;

        /// <summary>
        /// With no family, the dash is shown instead of a rating.
        /// </summary>
        public string RatingText => Item?.RatingText ?? NoRating;
        public string RatingsCountText => CloudText.LF("Cloud_RatingsCount", Item?.Model.RatingCount ?? 0);
        public string DownloadsText => (Item?.Model.Downloads ?? 0).ToString("N0", CultureInfo.CurrentUICulture);
        public string LikesText => (Item?.LikesCount ?? 0).ToString("N0", CultureInfo.CurrentUICulture);
        public string CommentsText => (Item?.CommentsCount ?? 0).ToString("N0", CultureInfo.CurrentUICulture);
        public string VersionsCountText => Versions.CountText;

        public bool IsLiked => Item?.IsLiked ?? false;
        public bool IsSaved => Item?.IsSaved ?? false;

        public string SaveLabel => IsSaved ? CloudText.L("Cloud_Saved") : CloudText.L("Action_Save");

        public string Description => Item?.Model.About ?? string.Empty;
        /// <summary>
        /// A description of only whitespace counts as none.
        /// </summary>
        public bool HasDescription => Description.Trim().Length > 0;

        public bool HasDocuments => Documents.Count > 0;
        public string DocumentsCountText => Documents.Count.ToString(CultureInfo.InvariantCulture);

        public bool HasError => !string.IsNullOrEmpty(ErrorText);
        public bool HasSocialError => !string.IsNullOrEmpty(SocialErrorText);

        public bool IsOverviewTab => ActiveTab == DetailTab.Overview;
        public bool IsCommentsTab => ActiveTab == DetailTab.Comments;
        public bool IsVersionsTab => ActiveTab == DetailTab.Versions;

        public bool HasManufacturer => Manufacturer != null;

        /// <summary>Blank while a different family is being asked for.</summary>
        [ObservableProperty]
        private ManufacturerCardViewModel? _manufacturer;

        /// <summary>
        /// The publisher's avatar for the family on screen; null until it has loaded.
        /// </summary>
        [ObservableProperty]
        private ImageSource? _publisherAvatar;

        /// <summary>Whether the family's owner is named here: only where the host allows it,
        /// the scope rules say so and the owner has a name.</summary>
        public bool HasPublisher
            => ShowPublisher
               && FamilyScopeRules.ShowsPublisher(Item?.Model)
               && !string.IsNullOrWhiteSpace(Item?.Model.OwnerName);

        public string PublisherName => Item?.Model.OwnerName ?? string.Empty;

        /// <summary>
        /// The handle shown under the name, kept apart so a missing one shows nothing.
        /// </summary>
        public string PublisherHandle => Item?.Model.OwnerHandle ?? string.Empty;
        public bool HasPublisherHandle => PublisherHandle.Length > 0;

        public string PublisherInitials
            => CloudText.Initials(PublisherName);

        [RelayCommand]
        private void OpenPublisher()
        {
            var item = Item;
            // The CanOpenPublisher check guarantees a handler and an owner id before the
            // null-forgiving call.
            if (item == null || !CanOpenPublisher) return;
            try { PublisherProfileHandler!(item.Model.OwnerId, item.Model.OwnerHandle); }
            catch (Exception ex) { Log.Error(ex, "Detail: open publisher profile failed for {Id}", item.Id); }
        }

        // Loaded against the family the result was asked for, and dropped when that is no
        // longer the one on screen.
        private void LoadPublisherAvatar(CloudFamilyItemViewModel? item)
        {
            // The avatar is cleared first so a previous publisher's image never shows under a new
            // one.
            PublisherAvatar = null;
            if (!ShowPublisher || item == null ||
                string.IsNullOrEmpty(item.Model.OwnerId) ||
                string.IsNullOrEmpty(item.Model.OwnerAvatarUrl)) return;

            // The cancel predicate drops the load once another family is on screen, and the
            // callback checks again. This is needed because RaiseAll calls this method on every
            // refresh.
            _images.Load("ua:" + item.Model.OwnerId, item.Model.OwnerAvatarUrl, 96,
                img => { if (ReferenceEquals(item, Item)) PublisherAvatar = img; },
                () => !ReferenceEquals(item, Item));
        }

        /// <summary>
        /// Whether the producer's profile can be opened; a family without an owner id has
        /// none to go to.
        /// </summary>
        public bool CanOpenPublisher
            => HasPublisher
               && PublisherProfileHandler != null
               && !string.IsNullOrEmpty(Item?.Model.OwnerId);

        public bool HasLinks => Links.Count > 0;
        public bool HasTags => Tags.Count > 0;
        public bool HasSimilar => Similar.Count > 0;

        // The one button a signed-in manufacturer gets goes from the backend's own verdict,
        // never from recomputing ownership here.
        public bool CanManage => FamilyScopeRules.CanManage(Item?.Model, ManageHandler != null);

        // Hidden where the one button already says the same thing — a second affordance saying
        // it again shared the space with the download the person came here for.
        public bool ShowSocialActions => !CanManage;

        [RelayCommand]
        private void Manage()
        {
            var item = Item;
            // CanManage already requires a handler, so the call below cannot reach a null one.
            if (item == null || !CanManage) return;
            try { ManageHandler!(item.Id); }
            catch (Exception ex) { Log.Error(ex, "Detail: manage failed for {Id}", item.Id); }
        }

        public bool CanReport => ReportHandler != null;

        /// <summary>
        /// Asks the reason and description in the report dialog, then sends them for the family
        /// on screen; cancelling sends nothing.
        /// </summary>
        [RelayCommand]
        private async Task Report()
        {
            var item = Item;
            if (item == null || ReportHandler == null) return;
            var dialog = new ReportFamilyDialog(item.Name);
            if (dialog.ShowDialog() != true) return;
            try
            {
                SocialErrorText = string.Empty;
                await ReportHandler(item.Id, dialog.ReportType, dialog.Description);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Detail: report failed for {Id}", item.Id);
                if (ReferenceEquals(item, Item)) SocialErrorText = CloudText.ErrorMessage("network");
            }
        }

        /// <summary>
        /// Opens the dialog for this family. Resets everything to empty first and logs rather
        /// than throwing: this is reached from a tile click, and an exception there would go to
        /// the dispatcher as unhandled.
        /// </summary>
        public void Show(CloudFamilyItemViewModel item, DetailTab tab = DetailTab.Overview)
        {
            // A null item closes the dialog instead of opening an empty one.
            if (item == null) { Close(); return; }
            // A family the host's scope refuses is not shown.
            if (!AcceptsHostScope(item.Model)) return;
            try
            {
                // Beginning a new generation cancels and outdates every earlier load. The stamp is
                // taken afterwards, so writes that complete from here on count as newer than this
                // open's read.
                var ct = _gate.Begin(out var gen);
                // Marks set after this value outrank the detail fetched under it. Marks set before
                // it do not.
                var stamp = _marks.Now;
                _pendingId = item.Id;

                IsOpen = true;
                Item = item;
                ActiveTab = tab;
                ErrorText = string.Empty;
                SocialErrorText = string.Empty;

                // The row's own data fills the dialog at once, before the fetch answers. The load
                // below only overwrites it when the answer is still current.
                FillFromRow(item, gen);
                RaiseItemShown(item);
                // This is fire-and-forget: LoadDetailAsync catches its own failures and checks the
                // generation before writing anything.
                _ = LoadDetailAsync(item, ct, gen, stamp);
            }
            catch (Exception ex)
            {
                // A failure here is logged and shown as an error, so a tile click never throws
                // into the dispatcher.
                Log.Error(ex, "Detail: showing {Id} failed", item.Id);
                ErrorText = CloudText.L("Cloud_DetailLoadError");
            }
        }

        /// <summary>
        /// Opens the dialog from a family id: the host's own instance when it holds one,
        /// otherwise the family the backend's detail describes.
        /// </summary>
        public async Task ShowByIdAsync(string familyId, DetailTab tab)
        {
            if (string.IsNullOrEmpty(familyId)) return;
            // The 0 marks that no generation was begun yet. In that case a failure in the resolver
            // or in Show is only logged and must not set an error over another open.
            var gen = 0;
            try
            {
                // A tile the host already holds is shown as it is.
                var tile = FamilyResolver?.Invoke(familyId);
                // Show does its own scope check, so a held tile is checked there, not here.
                if (tile != null) { Show(tile, tab); return; }

                var ct = _gate.Begin(out gen);
                var stamp = _marks.Now;
                _pendingId = familyId;

                IsOpen = true;
                Item = null;
                ActiveTab = tab;
                ErrorText = string.Empty;
                SocialErrorText = string.Empty;
                ClearContent();
                // The thread is keyed by id: a thumbnail-only item for the same family should
                // not wipe comments that were just loaded for it.
                if (!string.Equals(Comments.FamilyId, familyId, StringComparison.Ordinal))
                    Comments.Clear();
                IsLoading = true;

                var result = await FetchDetailAsync(familyId, ct);
                // An answer that arrives after a newer open or a close is dropped without touching
                // loading state, because the newer open owns it.
                if (!_gate.IsCurrent(gen)) return;
                IsLoading = false;

                // A successful answer without a family reads as unavailable, the same as a
                // not-found code.
                if (!result.Ok || result.Value?.Family == null)
                {
                    ErrorText = DetailError(result.Ok ? "family_not_found" : result.ErrorCode);
                    return;
                }

                // Checked against the row the backend returned.
                if (!AcceptsHostScope(result.Value.Family)) { Close(); return; }

                var item = new CloudFamilyItemViewModel(result.Value.Family,
                    it => Show(it, DetailTab.Overview), DownloadFromTile);
                Item = item;
                FillFromRow(item, gen);
                RaiseItemShown(item);
                Apply(item, result.Value, gen, stamp);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Detail (by id) failed for {Id}", familyId);
                // Only the open that is still current reports the failure.
                if (gen != 0 && _gate.IsCurrent(gen))
                {
                    IsLoading = false;
                    ErrorText = CloudText.L("Cloud_DetailLoadError");
                }
            }
        }

        private bool AcceptsHostScope(CloudFamilyItem? family)
        {
            if (FamilyScopeRules.HostAccepts(HostScope, family)) return true;
            Log.Warning("Detail: refused family {Id} of scope {Scope} in a {Host} window",
                family?.Id, family?.EffectiveScope, HostScope);
            return false;
        }

        /// <summary>Clears the open family without disposing the shared loaders.</summary>
        public void Close()
        {
            // Invalidating the gate first makes every in-flight load and image callback see itself
            // as superseded before the fields are cleared.
            _gate.Invalidate();
            _pendingId = null;
            IsLoading = false;
            Item = null;
            IsOpen = false;
            ErrorText = string.Empty;
            SocialErrorText = string.Empty;
            ClearContent();
            Comments.Clear();
            // After the fields are down.
            try { Closed?.Invoke(); }
            catch (Exception ex) { Log.Error(ex, "Detail: Closed handler failed"); }
        }

        /// <summary>
        /// Logout and an account change: nothing shown so far is this account's to keep — a
        /// like in flight cannot survive the switch either, so the stamps go with the cache.
        /// </summary>
        public void Reset()
        {
            // Close runs first so pending loads are dropped before the marks they compare against
            // go away.
            Close();
            // Clearing the marks and the remembered ratings means the new account's first read is
            // taken as it comes.
            _marks.Clear();
            _lastRate.Clear();
        }

        private void FillFromRow(CloudFamilyItemViewModel item, int gen)
        {
            ClearContent();
            // The thread is prepared with the row's comment count so the count shows before the
            // detail's comments arrive.
            Comments.Prepare(item.Id, item.CommentsCount);
            Gallery.ShowPlaceholder(item, Superseded(gen));
            // The manufacturer must be resolved before FillLinks, which reads Manufacturer for the
            // website link.
            Manufacturer = ManufacturerResolver?.Invoke(item.ManufacturerId);
            FillLinks(item);
            RaiseAll();
        }

        private void ClearContent()
        {
            // A fresh array is used rather than clearing the old one, so a new open never adds
            // votes onto the previous family's buckets.
            _histogram = new int[5];
            MyStars = 0;
            Manufacturer = null;
            Gallery.Clear();
            Versions.Clear();
            Documents.Clear();
            Links.Clear();
            Tags.Clear();
            Similar.Clear();
            RaiseAll();
        }

        /// <summary>
        /// Whether the generation this work began under has been replaced by a newer open —
        /// late textures or similar rows must not land under another family.
        /// </summary>
        private Func<bool> Superseded(int gen) => () => !_gate.IsCurrent(gen);

        /// <summary>
        /// Asks the backend for the detail; a thrown failure comes back as a network error.
        /// </summary>
        private async Task<CloudResult<FamilyDetail>> FetchDetailAsync(string familyId, System.Threading.CancellationToken ct)
        {
            // A thrown failure, cancellation included, comes back as a "network" result, so
            // callers only handle results.
            try { return await _detailClient.GetDetailAsync(familyId, ct); }
            catch (Exception ex)
            {
                // Logged rather than swallowed, so a dead endpoint can be told apart from one
                // that simply sent nothing.
                Log.Warning(ex, "Detail load failed for {Id}", familyId);
                return CloudResult<FamilyDetail>.Fail("network", 0);
            }
        }

        private async Task LoadDetailAsync(CloudFamilyItemViewModel item, System.Threading.CancellationToken ct, int gen, int stamp)
        {
            try
            {
                IsLoading = true;
                var result = await FetchDetailAsync(item.Id, ct);

                // Dropped outright when superseded: the newer open owns this window from here.
                if (!_gate.IsCurrent(gen)) return;

                IsLoading = false;

                // The row content filled by Show stays on screen, and only the error line appears.
                if (!result.Ok || result.Value == null)
                {
                    // The row's own content stays; a full failure says so and offers retry.
                    ErrorText = DetailError(result.Ok ? "bad_response" : result.ErrorCode);
                    return;
                }

                Apply(item, result.Value, gen, stamp);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Detail: applying {Id} failed", item.Id);
                if (_gate.IsCurrent(gen))
                {
                    IsLoading = false;
                    ErrorText = CloudText.L("Cloud_DetailLoadError");
                }
            }
        }

        /// <summary>The same vocabulary the grids speak, and one case above it: a family the
        /// backend refuses to show to this viewer has to read differently from one that simply
        /// got no rows back — they are opposite answers to "why is there nothing here".</summary>
        private static string DetailError(string? code)
            => code switch
            {
                "family_not_found" => CloudText.L("Cloud_FamilyUnavailable"),
                "unauthorized" or "suspended" => CloudText.ErrorMessage(code),
                _ => CloudText.L("Cloud_DetailLoadError"),
            };

        private void Apply(CloudFamilyItemViewModel item, FamilyDetail d, int gen, int stamp)
        {
            var superseded = Superseded(gen);
            var id = item.Id;

            // A write the user made counts across the whole open: the detail read may have been
            // taken while that write was in flight, and then it does not override it.
            var likeFresh = _likeInFlight.Contains(id) || _marks.ChangedSince("like:" + id, stamp);
            var saveFresh = _saveInFlight.Contains(id) || _marks.ChangedSince("save:" + id, stamp);
            // Rating freshness needs both a remembered outcome and a completion after the stamp. A
            // remembered outcome from an earlier open alone does not outrank a newer read.
            var rateFresh = _lastRate.TryGetValue(id, out var rated) && _marks.ChangedSince("rate:" + id, stamp);

            if (d.Family != null)
            {
                if (!rateFresh)
                {
                    item.Model.RatingAverage = d.Family.RatingAverage;
                    item.Model.RatingCount = d.Family.RatingCount;
                }
                item.Model.Downloads = d.Family.Downloads;

                if (!likeFresh)
                {
                    item.LikesCount = d.Family.LikesCount;
                    item.IsLiked = d.Family.ILiked;
                }
                if (!saveFresh)
                    item.IsSaved = d.Family.ISaved;

                item.CommentsCount = d.Family.CommentsCount;
                item.RefreshRating();
            }

            // The superseded check travels with the gallery load so late images for an older open
            // are dropped.
            Gallery.Load(d.Gallery, item, superseded);

            Documents.Clear();
            // Document rows report into the social error line only while their family is on
            // screen.
            var reportTo = ReportFor(item);
            var isManufacturer = item.Model.IsManufacturer;
            var publisher = isManufacturer ? item.Model.ManufacturerName : item.Model.OwnerName;
            foreach (var doc in d.Documents ?? new List<FamilyDocument>())
                if (doc != null)
                    Documents.Add(new DocumentRowViewModel(doc, id, reportTo, isManufacturer, publisher, item.Name));

            Versions.Load(d.Versions);

            _histogram = NormalizeHistogram(d.RatingHistogram);

            // A vote taken during this open outweighs the detail's echo, which may predate it:
            // the echoed vote is moved out of the histogram and the remembered one counted.
            var myStars = d.MyStars;
            // Example: the detail echoes 4 stars but this open recorded 2. The 4-star bucket loses
            // one and the 2-star bucket gains one, so the histogram matches the stars and average
            // taken from the remembered outcome.
            if (rateFresh)
            {
                // The decrement is skipped when the echoed vote is outside 1–5 or its bucket is
                // already zero, so no bucket goes negative.
                if (myStars is >= 1 and <= 5 && _histogram[myStars - 1] > 0)
                    _histogram[myStars - 1]--;
                // Stars in a remembered outcome are always 1–5, because RateAsync returns early
                // for anything else before it stores one.
                _histogram[rated.Stars - 1]++;
                myStars = rated.Stars;
                item.Model.RatingAverage = rated.Average;
                item.Model.RatingCount = rated.Count;
                item.RefreshRating();
            }
            MyStars = myStars;

            Comments.Load(id, d.Comments, _histogram,
                item.Model.RatingAverage, item.Model.RatingCount,
                myStars, item.CommentsCount, stamp);

            Similar.Clear();
            // Similar rows pass through the scope rules against the open family, and blank or
            // id-less rows are skipped.
            foreach (var s in FamilyScopeRules.FilterSimilar(d.Similar, item.Model))
            {
                if (s == null || string.IsNullOrEmpty(s.Id)) continue;
                // The host's own instance is reused when it holds one, so the tile and the dialog
                // share preview and like state. A new instance is built only for families the host
                // does not hold.
                var tile = FamilyResolver?.Invoke(s.Id)
                    ?? new CloudFamilyItemViewModel(s, it => Show(it, DetailTab.Overview), DownloadFromTile);
                Similar.Add(tile);
                // A preview is only requested when the shared instance has none yet.
                if (tile.Preview == null)
                    _images.Load("f:" + tile.Id, tile.ThumbnailUrl, 200,
                        img => tile.Preview = img, superseded);
            }

            RaiseAll();
        }

        /// <summary>
        /// The result is always five non-negative buckets. Example: null gives [0,0,0,0,0], and
        /// [3,-1] gives [3,0,0,0,0]. Entries past the fifth are ignored.
        /// </summary>
        private static int[] NormalizeHistogram(int[]? h)
        {
            var result = new int[5];
            if (h == null) return result;
            for (var i = 0; i < 5 && i < h.Length; i++) result[i] = Math.Max(0, h[i]);
            return result;
        }

        private Task DownloadFromTile(CloudFamilyItemViewModel it)
            => DownloadHandler != null ? DownloadHandler(it, null) : Task.CompletedTask;

        private void RaiseItemShown(CloudFamilyItemViewModel item)
        {
            try { ItemShown?.Invoke(item); }
            catch (Exception ex) { Log.Error(ex, "Detail: ItemShown handler failed for {Id}", item.Id); }
        }

        private void RaiseSocialChanged(CloudFamilyItemViewModel item)
        {
            try { SocialChanged?.Invoke(item); }
            catch (Exception ex) { Log.Error(ex, "Detail: SocialChanged handler failed for {Id}", item.Id); }
        }

        [RelayCommand]
        private void CloseDetail()
        {
            try { Close(); } catch (Exception ex) { Log.Error(ex, "Detail: close failed"); }
        }

        [RelayCommand]
        private void SelectTab(string tab)
        {
            ActiveTab = tab switch
            {
                "comments" => DetailTab.Comments,
                "versions" => DetailTab.Versions,
                _ => DetailTab.Overview,
            };
        }

        [RelayCommand]
        private async Task Download()
        {
            var item = Item;
            if (item == null || DownloadHandler == null) return;
            try { await DownloadHandler(item, null); }
            catch (Exception ex)
            {
                Log.Error(ex, "Detail download failed for {Id}", item.Id);
                // The error shows only if the family that failed is still the one on screen.
                if (ReferenceEquals(item, Item)) SocialErrorText = CloudText.ErrorMessage("network");
            }
        }

        [RelayCommand]
        private void Retry()
        {
            try
            {
                var item = Item;
                if (item != null)
                {
                    // Retry starts a new generation, so an earlier load still running can no
                    // longer apply.
                    var ct = _gate.Begin(out var gen);
                    var stamp = _marks.Now;
                    ErrorText = string.Empty;
                    _ = LoadDetailAsync(item, ct, gen, stamp);
                }
                else if (!string.IsNullOrEmpty(_pendingId))
                {
                    // No item means the by-id open never got a family, so that path is retried
                    // with the id it asked for.
                    _ = ShowByIdAsync(_pendingId, ActiveTab);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Detail: retry failed");
                ErrorText = CloudText.L("Cloud_DetailLoadError");
            }
        }

        [RelayCommand]
        private async Task ToggleLike()
        {
            var item = Item;
            // One like request per family at a time. A second press while the first is out is
            // ignored, so the revert target below stays right.
            if (item == null || _likeInFlight.Contains(item.Id)) return;

            var before = new ToggleSnapshot(item.IsLiked, item.LikesCount);
            var after = SocialToggle.Flip(before);

            // Optimistic, and reverted on failure.
            item.IsLiked = after.On;
            item.LikesCount = after.Count;
            _likeInFlight.Add(item.Id);
            SocialErrorText = string.Empty;
            RaiseStats();

            try
            {
                var r = await _social.SetLikeAsync(item.Id, after.On);
                if (r.Ok)
                {
                    // The send endpoint returns the authoritative count — use it rather than
                    // trusting the local arithmetic, which another reader may have moved.
                    item.IsLiked = r.Value.Liked;
                    // A negative count from the backend is shown as zero.
                    item.LikesCount = Math.Max(0, r.Value.LikesCount);
                    _marks.Mark("like:" + item.Id);
                }
                else
                {
                    item.IsLiked = before.On;
                    item.LikesCount = before.Count;
                    if (ReferenceEquals(item, Item))
                        SocialErrorText = CloudText.ErrorMessage(r.ErrorCode);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Like failed for {Id}", item.Id);
                item.IsLiked = before.On;
                item.LikesCount = before.Count;
                if (ReferenceEquals(item, Item))
                    SocialErrorText = CloudText.ErrorMessage("network");
            }
            finally
            {
                // The in-flight entry is removed in finally so a failure never blocks later
                // presses. SocialChanged fires on failure too, so the host repaints the reverted
                // values.
                _likeInFlight.Remove(item.Id);
                RaiseStats();
                RaiseSocialChanged(item);
            }
        }

        [RelayCommand]
        private async Task ToggleSave()
        {
            var item = Item;
            // One save request per family at a time, for the same reason as likes.
            if (item == null || _saveInFlight.Contains(item.Id)) return;

            var before = item.IsSaved;
            item.IsSaved = !before;
            _saveInFlight.Add(item.Id);
            SocialErrorText = string.Empty;
            RaiseStats();

            try
            {
                var r = await _social.SetSaveAsync(item.Id, !before);
                if (r.Ok)
                {
                    // The backend's answer wins over the optimistic flip.
                    item.IsSaved = r.Value;
                    _marks.Mark("save:" + item.Id);
                }
                else
                {
                    item.IsSaved = before;
                    if (ReferenceEquals(item, Item))
                        SocialErrorText = CloudText.ErrorMessage(r.ErrorCode);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Save failed for {Id}", item.Id);
                item.IsSaved = before;
                if (ReferenceEquals(item, Item))
                    SocialErrorText = CloudText.ErrorMessage("network");
            }
            finally
            {
                _saveInFlight.Remove(item.Id);
                RaiseStats();
                RaiseSocialChanged(item);
            }
        }

        [RelayCommand]
        private async Task Rate(string? starsParam)
        {
            // A parameter that is not a whole number is ignored. Range checking happens in
            // RateAsync.
            if (!int.TryParse(starsParam, NumberStyles.Integer, CultureInfo.InvariantCulture, out var stars))
                return;
            try { await RateAsync(stars); }
            catch (Exception ex)
            {
                Log.Error(ex, "Detail: rate command failed");
                SocialErrorText = CloudText.ErrorMessage("network");
            }
        }

        private async Task RateAsync(int stars)
        {
            var item = Item;
            // Zero, negative and values over 5 are ignored without a request, and the bucket
            // arithmetic below relies on 1–5.
            if (item == null || RateHandler == null || stars is < 1 or > 5) return;
            var key = "rate:" + item.Id;
            // Each press gets its own sequence under the same key, so overlapping presses can be
            // told apart when their answers arrive out of order.
            var seq = _marks.BeginWrite(key);
            try
            {
                SocialErrorText = string.Empty;
                var result = await RateHandler(item.Id, stars);
                // The newest press to have completed owns the detail, not the newest to start:
                // an older vote's answer can land last, and taking its figures then would leave
                // stars and average describing different votes.
                if (!_marks.IsLatest(key, seq)) return;
                if (result == null)
                {
                    // Not recorded: say so.
                    if (ReferenceEquals(item, Item))
                        SocialErrorText = CloudText.ErrorMessage("network");
                    return;
                }
                // Only a recorded vote is marked. A null or thrown result leaves no mark, so a
                // later detail read is not blocked by a vote that never landed.
                _marks.Mark(key);
                _lastRate[item.Id] = new RateOutcome(stars, result.Value.Average, result.Value.Count);
                item.Model.RatingAverage = result.Value.Average;
                item.Model.RatingCount = result.Value.Count;
                item.RefreshRating();
                RaiseSocialChanged(item);

                // The tile keeps the new average either way; the dialog's own stars and
                // histogram only follow for the family still on screen.
                if (!ReferenceEquals(item, Item)) return;

                // The user's previous vote moves between buckets instead of adding a new one.
                // Example: previous 3, new 5 turns [0,0,2,0,1] into [0,0,1,0,2].
                var previous = MyStars;
                if (previous is >= 1 and <= 5 && _histogram[previous - 1] > 0)
                    _histogram[previous - 1]--;
                _histogram[stars - 1]++;

                MyStars = stars;
                Comments.UpdateRating(_histogram, result.Value.Average, result.Value.Count, stars);
                RaiseStats();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Rating failed for {Id}", item.Id);
                // The error is only shown when this was still the latest press and its family is
                // still on screen. Otherwise a stale failure would cover a newer result.
                if (_marks.IsLatest(key, seq) && ReferenceEquals(item, Item))
                    SocialErrorText = CloudText.ErrorMessage("network");
            }
        }

        private void OnCommentCountDelta(int delta)
        {
            var item = Item;
            if (item == null) return;
            // The count never drops below zero, whatever delta the thread reports.
            item.CommentsCount = Math.Max(0, item.CommentsCount + delta);
            // The thread's total is set back from the clamped count so both read the same number.
            Comments.TotalCount = item.CommentsCount;
            RaiseStats();
            RaiseSocialChanged(item);
        }

        private Action<string> ReportFor(CloudFamilyItemViewModel item)
            => msg => { if (ReferenceEquals(item, Item)) SocialErrorText = msg; };

        private async Task DownloadVersionAsync(string versionId)
        {
            var item = Item;
            if (item == null || DownloadHandler == null) return;
            try { await DownloadHandler(item, versionId); }
            catch (Exception ex)
            {
                Log.Error(ex, "Version download failed for {Id} {Version}", item.Id, versionId);
                if (ReferenceEquals(item, Item)) SocialErrorText = CloudText.ErrorMessage("network");
            }
        }

        private void OnItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A download or a like repaints the tile; the dialog's numbers must ride along.
            RaiseStats();
        }

        private void FillLinks(CloudFamilyItemViewModel item)
        {
            foreach (var tag in item.Model.Tags ?? new List<string>())
                if (!string.IsNullOrWhiteSpace(tag)) Tags.Add(tag);

            var reportTo = ReportFor(item);

            if (!string.IsNullOrWhiteSpace(item.Model.SourceUrl))
                Links.Add(new LinkRowViewModel("Cloud_LinkProductPage", item.Model.SourceUrl, reportTo));
            if (Manufacturer is { HasWebsite: true })
                Links.Add(new LinkRowViewModel("Cloud_LinkManufacturerSite", Manufacturer.Website, reportTo));
        }

        partial void OnItemChanged(CloudFamilyItemViewModel? oldValue, CloudFamilyItemViewModel? newValue)
        {
            // The old tile is unsubscribed so its later changes stop repainting this dialog.
            if (oldValue != null) oldValue.PropertyChanged -= OnItemPropertyChanged;
            if (newValue != null) newValue.PropertyChanged += OnItemPropertyChanged;
            OnPropertyChanged(nameof(HasFamily));
            RaiseAll();
        }
        partial void OnErrorTextChanged(string value) => OnPropertyChanged(nameof(HasError));
        partial void OnSocialErrorTextChanged(string value) => OnPropertyChanged(nameof(HasSocialError));
        partial void OnActiveTabChanged(DetailTab value)
        {
            OnPropertyChanged(nameof(IsOverviewTab));
            OnPropertyChanged(nameof(IsCommentsTab));
            OnPropertyChanged(nameof(IsVersionsTab));
        }
        partial void OnManufacturerChanged(ManufacturerCardViewModel? value)
            => OnPropertyChanged(nameof(HasManufacturer));

        partial void OnPublisherAvatarChanged(ImageSource? value)
            => OnPropertyChanged(nameof(HasPublisherAvatar));

        public bool HasPublisherAvatar => PublisherAvatar != null;

        public bool HasFamily => Item != null;

        /// <summary>Raised on a language switch: the cached rows hold strings this VM built,
        /// and the dialog's own stat glyphs/labels carry no x:Static of their own.</summary>
        public void RaiseLocalized()
        {
            Gallery.RaiseLocalized();
            Comments.RaiseLocalized();
            Versions.RaiseLocalized();
            foreach (var doc in Documents) doc.RaiseLocalized();
            foreach (var link in Links) link.RaiseLocalized();
            Manufacturer?.RaiseLocalized();
            RaiseAll();
        }

        private void RaiseStats()
        {
            OnPropertyChanged(nameof(RatingText));
            OnPropertyChanged(nameof(RatingsCountText));
            OnPropertyChanged(nameof(DownloadsText));
            OnPropertyChanged(nameof(LikesText));
            OnPropertyChanged(nameof(CommentsText));
            OnPropertyChanged(nameof(IsLiked));
            OnPropertyChanged(nameof(IsSaved));
            OnPropertyChanged(nameof(SaveLabel));
        }

        private void RaiseAll()
        {
            RaiseStats();
            OnPropertyChanged(nameof(HeaderText));
            OnPropertyChanged(nameof(TitleText));
            OnPropertyChanged(nameof(SubtitleText));
            OnPropertyChanged(nameof(Description));
            OnPropertyChanged(nameof(HasDescription));
            OnPropertyChanged(nameof(HasDocuments));
            OnPropertyChanged(nameof(DocumentsCountText));
            OnPropertyChanged(nameof(HasLinks));
            OnPropertyChanged(nameof(HasTags));
            OnPropertyChanged(nameof(HasSimilar));
            OnPropertyChanged(nameof(VersionsCountText));
            OnPropertyChanged(nameof(CanManage));
            OnPropertyChanged(nameof(ShowSocialActions));
            OnPropertyChanged(nameof(HasPublisher));
            OnPropertyChanged(nameof(PublisherName));
            OnPropertyChanged(nameof(PublisherHandle));
            OnPropertyChanged(nameof(HasPublisherHandle));
            OnPropertyChanged(nameof(PublisherInitials));
            OnPropertyChanged(nameof(CanOpenPublisher));
            // Every full refresh reloads the avatar for the current item, and clears it when there
            // is none.
            LoadPublisherAvatar(Item);
        }

        private readonly struct RateOutcome
        {
            public RateOutcome(int stars, double average, int count)
            {
                Stars = stars;
                Average = average;
                Count = count;
            }

            public int Stars { get; }
            public double Average { get; }
            public int Count { get; }
        }
    }
}
