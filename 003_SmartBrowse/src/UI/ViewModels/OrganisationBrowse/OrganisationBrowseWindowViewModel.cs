/*
 * Drives the organisation browse window. It owns one shared scope model that three section models
 * also receive. It fills the header with the organisation's name, plan, logo and member avatars.
 * It routes per-family download, place, local-save and publish actions to injected services.
 * Header loads and image fetches are tagged with a generation number, so results that arrive after
 * an account change or seat-lock purge are dropped. Account changes and access-gate checks reset
 * the library and header, then reload only when a user is signed in and the seat is not locked.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lordador.Auth.Supabase;
using Lordador.UI.Helpers;
using Serilog;
using SmartBrowse.Infrastructure.DI;
using SmartBrowse.Models;
using SmartBrowse.Services.Asset;
using SmartBrowse.Services.Load;
using SmartBrowse.Services.Licensing;
using SmartBrowse.Services.DalrebexBrowse;
using SmartBrowse.UI.Data;
using SmartBrowse.UI.Data.Mock;
using SmartBrowse.UI.ViewModels.Common;
using SmartBrowse.UI.ViewModels.DalrebexBrowse;

namespace SmartBrowse.UI.ViewModels.OrganisationBrowse;

public partial class OrganisationBrowseWindowViewModel : ShellViewModelBase
{
    /// <summary>
    /// The two shorter constructors leave these null, so the download methods log and return early
    /// instead of downloading.
    /// </summary>
    private readonly IDalrebexApiClient? _api;
    private readonly IFamilyCacheService? _cache;
    private readonly ISmartLoadService? _load;

    /// <summary>
    /// Service that supplies the header; when it is null, LoadOrgInfoAsync does nothing.
    /// </summary>
    private IOrgLibraryClient? _orgLibrary;
    /// <summary>
    /// Seat-lock latches: this one makes the purge run once per locked period, and the next one
    /// shows the locked dialog once. Both are cleared when the lock lifts or the account changes.
    /// </summary>
    private bool _seatLockPurged;
    private bool _seatLockSurfaceShown;

    [ObservableProperty] private ImageSource? _orgLogo;

    /// <summary>
    /// One client, shared by all instances, for every avatar and logo download.
    /// </summary>
    static readonly System.Net.Http.HttpClient LogoHttp = new();
    
    /// <summary>
    /// Preview constructor: it uses the mock source and fixed sample header data. No services are
    /// injected, so downloads only log and the header never loads from the network.
    /// </summary>
    public OrganisationBrowseWindowViewModel() : this(new MockOrgBrowseSource())
    {
        SeedMockHeader();
    }
    
    [ObservableProperty] private string _orgName = string.Empty;
    [ObservableProperty] private string _orgPlan = string.Empty;
    public ObservableCollection<OrgMemberAvatar> Members { get; } = new();
    [ObservableProperty] private int _memberCount;
    [ObservableProperty] private bool _hasOrgInfo;
    [ObservableProperty] private string _orgSlug = string.Empty;
    [ObservableProperty] private bool _isDownloading;
    public ObservableCollection<OrgMemberRow> OrgMembers { get; } = new();
    [ObservableProperty] private bool _isOrgAdmin;
    [ObservableProperty] private string _downloadStatus = string.Empty;

    /// <summary>
    /// Bumped on every identity clear and every header fill. Async header and image work captures
    /// it and applies its result only while it is still current.
    /// </summary>
    int _membersGeneration;

    partial void OnOrgNameChanged(string value) => OnPropertyChanged(nameof(OrgInitials));

    partial void OnOrgLogoChanged(ImageSource? value) => OnPropertyChanged(nameof(HasOrgLogo));

    /// <summary>
    /// Overflow and meta text are computed from MemberCount, so their bindings must be notified as
    /// well.
    /// </summary>
    partial void OnMemberCountChanged(int value)
    {
        OnPropertyChanged(nameof(OverflowCount));
        OnPropertyChanged(nameof(HasOverflow));
        OnPropertyChanged(nameof(OverflowText));
        OnPropertyChanged(nameof(OrgMetaText));
    }

    private void AddMockMember(string initials, string hex, string name)
    {
        Brush brush;
        try
        {
            // An unparsable hex string falls back to gray instead of throwing, and the parsed
            // brush is frozen so it can be shared.
            brush = (Brush)new BrushConverter().ConvertFromString(hex)!;
            brush.Freeze();
        }
        catch
        {
            brush = Brushes.Gray;
        }
        
        Members.Add(new OrgMemberAvatar {Initials = initials, Fill = brush, Name = name });
    }
    
    
    public OrganisationBrowseWindowViewModel(IOrgBrowseSource source)
    {
        // All three sections share this one scope model, so the library state loaded here is what
        // every section shows.
        Browse = new OrganisationScopeViewModel(source);
        Dashboard = new OrgDashboardSectionViewModel(Browse);
        Manage = new OrgManageSectionViewModel(Browse);
        Settings = new SettingsSectionViewModel(Browse);
        // The meta text comes from a localized format string, so it is re-raised when the culture
        // switches.
        LocalizationService.CultureChanged += (_, _) => OnPropertyChanged(nameof(OrgMetaText));

        // Reflect the loaded library footprint into the shared StatusBar counter.
        Browse.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(OrganisationScopeViewModel.FamilyCountText))
                OnPropertyChanged(nameof(StatusCounts));
        };
    }

    public OrganisationBrowseWindowViewModel(IOrgBrowseSource source,
        IOrgLibraryClient orgLibrary,
        IDalrebexApiClient api,
        IFamilyCacheService cache,
        ISmartLoadService load,
        IShellThumbnailService thumbs) : this(source)
    {
        _api = api;
        _cache = cache;
        _load = load;
        _orgLibrary = orgLibrary;
        // The scope model calls back through these handlers. A download reports the loaded type id
        // back, where 0 means there is nothing to place.
        Browse.OrgLibrary = orgLibrary;
        Browse.Thumbs = thumbs;
        Browse.DownloadHandler = fam => DownloadByIdAsync(fam?.Model?.Id, fam?.Name);
        Browse.PlaceHandler = typeId => _load.EnterPlacementAsync(typeId);
        Browse.DownloadLocalHandler = fam => DownloadLocalByIdAsync(fam?.Model?.Id, fam?.Name);
        Browse.PublishHandler = req => _api.PublishAsync(req);
        // Placeholder header text until LoadOrgInfoAsync replaces or clears it. Neither load is
        // awaited.
        OrgName = LocalizationService.GetString("Org_Loading");
        Browse.LoadAsync();
        LoadOrgInfoAsync();
    }

    public OrganisationScopeViewModel Browse { get; }
    public OrgDashboardSectionViewModel Dashboard { get; }
    public OrgManageSectionViewModel Manage { get; }
    public SettingsSectionViewModel Settings { get; }
    public override string BrowserTitle => L("TopBar_Org");
    public override string TopbarSubtitle => L("Sub_Org");
    public override string StatusCounts => Browse.FamilyCountText;
    public override void ReloadCloudContent() => Browse.LoadAsync();

    protected override void OnAccountChanged(string? previousUserId, string? newUserId)
    {
        
        // The purge runs first, so nothing from the previous account stays visible even when the
        // new account is signed out or locked.
        Browse?.ResetForAccountChange();
        
        ClearOrgIdentity();
        _seatLockPurged = false;
        _seatLockSurfaceShown = false;

        if (string.IsNullOrEmpty(newUserId)) return;

        // A locked seat leaves the window empty; RaiseAccessGates handles the purge and the locked
        // dialog.
        if (IsOrgSeatLocked()) return;

        OrgName = LocalizationService.GetString("Org_Loading");

        Browse?.LoadAsync();
        LoadOrgInfoAsync();
    }
    private static bool IsOrgSeatLocked()
    {
        // When no access service is registered, the seat counts as unlocked.
        var access = ServiceLocator.GetServiceOrDefault<BrowserAccessService>();
        return access is not null && access.IsLocked(BrowserId.OrgBrowse);
    }
    
    /// <summary>
    /// With no auth service registered this reads true, so only an explicitly unauthenticated state
    /// blocks the reload or the dialog.
    /// </summary>
    private static bool HasAuthSession =>
        ServiceLocator.GetServiceOrDefault<ISupabaseAuthService>()?.IsAuthenticated ?? true;
    protected override void RaiseAccessGates()
    {
        if (Browse is null) return;

        if (!IsOrgSeatLocked())
        {
            _seatLockPurged = false;
            _seatLockSurfaceShown = false;

            // Library never loaded this session — e.g. the lock was still
            // resolving at construction and the window's single LoadAsync
            // no-oped, stranding an authorised user on a cached/empty
            // library. Retry once the lock releases; gated on no-snapshot
            // so a warm window with a real org library still pays nothing
            // (refresh is manual).
            if (IsSignedIn && HasAuthSession && !Browse.HasSnapshot && !Browse.IsLoading)
            {
                OrgName = LocalizationService.GetString("Org_Loading");
                Browse.LoadAsync();
                LoadOrgInfoAsync();
            }
            return;
        }

        // The purge runs once per locked period; later gate raises during the same lock skip it.
        if (!_seatLockPurged)
        {
            _seatLockPurged = true;
            Browse.ResetForAccountChange();
            ClearOrgIdentity();
        }

        if (_seatLockSurfaceShown) return;
        // Only surface the modal once there's actually an authenticated
        // session that can be locked out. A signed-out window reads as
        // locked too but it's just showing the sign-in prompt — popping
        // the locked dialog on top of that sign-in is wrong UX, so
        // distinguish "no session" from "session without entitlement".
        if (!IsSignedIn || !HasAuthSession || IsOrgEntitlementResolving) return;

        _seatLockSurfaceShown = true;
        try
        {
            // If the dialog fails to open, the failure is only logged. The latch is already set,
            // so the dialog is not tried again until the lock lifts.
            OrgBrowseEntry.ShowLockedFromOpenWindow();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Org seat locked surface failed to open");
        }
    }
    void ClearOrgIdentity()
    {
        // Bumping the generation first invalidates any header, avatar or logo fetch still in
        // flight.
        _membersGeneration++;
        Members.Clear();
        OrgMembers.Clear();
        // HasOrgMembers is a computed property over the collection, so it needs this manual
        // notification.
        OnPropertyChanged(nameof(HasOrgMembers));
        OrgName = string.Empty;
        OrgSlug = string.Empty;
        OrgPlan = string.Empty;
        OrgLogo = null;
        MemberCount = 0;
        IsOrgAdmin = false;
        HasOrgInfo = false;
    }

    /// <summary>
    /// Example: MemberCount 8 with 4 avatars gives 4, HasOverflow true and the text "+4". The
    /// result never goes negative, even if there are more avatars than the count.
    /// </summary>
    public int OverflowCount => Math.Max(0, MemberCount - Members.Count);
    public bool HasOverflow => OverflowCount > 0;
    public string OverflowText => "+" + OverflowCount;
    public string OrgInitials
    {
        get
        {
            // Takes the first letters of the first two words, upper-cased: "acme steel works"
            // gives "AS" and "acme" gives "A". A blank name shows "O".
            if (string.IsNullOrWhiteSpace(OrgName)) return "O";
            var parts = OrgName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return (parts.Length >= 2
                       ? string.Concat(parts[0][0], parts[1][0])
                       : parts[0][0].ToString())
                .ToUpperInvariant();
        }
    }
    public bool HasOrgLogo => OrgLogo != null;
    public string OrgMetaText => string.Format(LocalizationService.GetString("Org_HeaderMeta"), MemberCount);

    /// <summary>
    /// Sample header for the preview constructor: 8 members against 4 avatars, so the overflow
    /// badge reads "+4".
    /// </summary>
    private void SeedMockHeader()
    {
        OrgName = "Northwind Steelworks";
        OrgPlan = "Team";
        MemberCount = 8;
        AddMockMember("JD", "#7B5CFF", "Jordan Drake");
        AddMockMember("ML", "#00C9A7", "Morgan Lee");
        AddMockMember("YA", "#F2B33D", "Yara Abbott");
        AddMockMember("RK", "#FF6B6B", "Riley Knox");
        HasOrgInfo = true;
    }
    public bool HasOrgMembers => OrgMembers.Count > 0;

    [RelayCommand]
    private void OpenOrgAdminWeb()
    {
        try
        {
            // UseShellExecute hands the link to the system's default handler; any failure is only
            // logged.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(SiteLinks.Organisation) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Open org admin web failed");
        }
    }
    private async Task LoadOrgInfoAsync()
    {
        if (_orgLibrary is null) return;
        
        
        // Captured before any await, so avatar work running off this thread can post its result
        // back to the thread that started the load.
        var uiDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        int entryGeneration = _membersGeneration;

        try
        {
            var org = await _orgLibrary.GetOrgAsync().ConfigureAwait(true);
            // Drops the result if an account change or purge bumped the generation while the
            // request was pending.
            if (entryGeneration != _membersGeneration)
                return;

            if (org is null)
            {
                OrgName = string.Empty;
                return;
            }
            // A blank name or plan leaves the current value, so the loading text can remain when
            // the organisation has no name.
            if (!string.IsNullOrWhiteSpace(org.Name)) OrgName = org.Name!;
            OrgSlug = org.Slug;
            if (!string.IsNullOrWhiteSpace(org.Plan))
                OrgPlan = PlanLabelOf(org.Plan);
            IsOrgAdmin = org.IsAdmin;
            // Admin status is also passed on to the scope model as its manager flag.
            Browse.IsManager = org.IsAdmin;

            // Starts a fresh generation for this fill; the avatar and logo fetches below are tied
            // to it.
            int generation = ++_membersGeneration;
            Members.Clear(); OrgMembers.Clear();
            foreach (var m in org.Members)
            {
                var brush = RoleBrush(m.Role);
                var initials = MemberInitials(m.Name);
                var name = string.IsNullOrWhiteSpace(m.Name) ? LocalizationService.GetString("Dash_Org_Unknown") : m.Name;
                // Only the first five members get header avatars, while every member gets a row.
                // With 12 members that is 5 avatars, 12 rows and an overflow of "+7".
                if (Members.Count < 5)
                {
                    var avatar = new OrgMemberAvatar { Initials = initials, Fill = brush, Name = name };
                    Members.Add(avatar);
                    if (!string.IsNullOrWhiteSpace(m.AvatarUrl))
                    {
                        // Not awaited; each image arrives later and is applied only if its
                        // generation is still current.
                        _ = LoadMemberAvatarAsync(avatar, m.AvatarUrl!, generation, uiDispatcher);
                    }
                }
                OrgMembers.Add(new OrgMemberRow { Name = name, Role = m.Role, RoleLabel = RoleLabel(m.Role), Initials = initials, Fill = brush });
            }
            MemberCount = org.Members.Count;
            OnPropertyChanged(nameof(HasOrgMembers));
            HasOrgInfo = true;

            // Not awaited; the logo is applied only if this generation is still current when it
            // arrives.
            _ = LoadLogoAsync(org.LogoUrl, generation);
        }
        catch (Exception ex)
        {
            // On any failure, whatever header state was already set stays in place.
            Log.Warning(ex, "LoadOrgInfo failed");
        }
    }
    private Task LoadMemberAvatarAsync(OrgMemberAvatar target, string url, int generation,
        System.Windows.Threading.Dispatcher uiDispatcher)
    {
        // Download and decoding run on the thread pool. OnLoad caching reads the whole stream
        // before it is disposed, and Freeze lets the bitmap be used from the UI thread.
        return Task.Run(async () =>
        {
            try
            {
                var bytes = await LogoHttp.GetByteArrayAsync(url).ConfigureAwait(false);

                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                using (var ms = new System.IO.MemoryStream(bytes))
                {
                    bmp.BeginInit();
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.DecodePixelWidth = 64;
                    bmp.EndInit();
                    bmp.Freeze();
                }

                // The assignment is posted to the captured dispatcher and skipped if a newer
                // generation has replaced the avatars.
                uiDispatcher.BeginInvoke(new Action(() =>
                {
                    if (generation == _membersGeneration)
                        target.Image = bmp; 
                }));
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Load member avatar failed");
            }
        });
    }
    private async Task LoadLogoAsync(string? url, int generation)
    {
        // Without a URL the logo is cleared right away, with no generation check.
        if (string.IsNullOrWhiteSpace(url))
        {
            OrgLogo = null;
            return;
        }

        try
        {
            // This resumes on the captured context, so decoding and the OrgLogo assignment happen
            // there. The logo is decoded at 256 pixels wide, against 64 for avatars.
            var bytes = await LogoHttp.GetByteArrayAsync(url).ConfigureAwait(true);
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            using (var ms = new System.IO.MemoryStream(bytes))
            {
                bmp.BeginInit();
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.DecodePixelWidth = 256;
                bmp.EndInit();
                bmp.Freeze();
            }
            if (generation == _membersGeneration) OrgLogo = bmp;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Load shared org logo failed");
            // A failed logo is cleared only for the current generation, so a stale failure cannot
            // blank a newer header.
            if (generation == _membersGeneration) OrgLogo = null;
        }
    }
    private static string Capitalize(string s)
        => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// "paid" in any letter case maps to a localized label; other plans are capitalised, so "team"
    /// becomes "Team". It is only called with non-blank plans.
    /// </summary>
    private static string PlanLabelOf(string? plan)
    {
        if (string.Equals(plan, "paid", StringComparison.OrdinalIgnoreCase))
            return LocalizationService.GetString("License_PaidLabel");
        return Capitalize(plan!);
    }

    /// <summary>
    /// Same rule as OrgInitials, except that blank names give "?".
    /// </summary>
    private static string MemberInitials(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "?";
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return (parts.Length >= 2 ? string.Concat(parts[0][0], parts[1][0]) : parts[0][0].ToString()).ToUpperInvariant();
    }
    /// <summary>
    /// Null or unknown roles fall through to the viewer label.
    /// </summary>
    private static string RoleLabel(string? role) => (role ?? "").ToLowerInvariant() switch
    {
        "admin" => LocalizationService.GetString("Role_Admin"),
        "editor" => LocalizationService.GetString("Role_Editor"),
        _ => LocalizationService.GetString("Role_Viewer"),
    };
    /// <summary>
    /// Null or unknown roles get the default hex value. A parse failure returns gray, and parsed
    /// brushes are frozen.
    /// </summary>
    private static Brush RoleBrush(string? role)
    {
        var hex = (role ?? "").ToLowerInvariant() switch
        {
            "admin" => "#7B5CFF",
            "editor" => "#00C9A7",
            _ => "#64748B",
        };
        try
        {
            var brush = (Brush)new BrushConverter().ConvertFromString(hex)!;
            brush.Freeze();
            return brush;
        }
        catch
        {
            return Brushes.Gray;
        }
    }

    /// <summary>
    /// Resolves a download URL, makes sure a cached copy exists, then loads that file. It returns
    /// the loaded type id, or 0 for a blank id, missing services, a cancelled or failed load, or an
    /// exception.
    /// </summary>
    async Task<long> DownloadByIdAsync(string? id, string? name)
    {
        if (string.IsNullOrWhiteSpace(id)) return 0;
        if (_api is null || _cache is null || _load is null)
        {
            Log.Information("Organisation: download non câblé (preview) — {Name}", name);
            return 0;
        }

        IsDownloading = true;
        long typeId = 0;
        try
        {
            DownloadStatus = string.Format(LocalizationService.GetString("MfgW_Downloading"), name);
            var url = await _api.GetDownloadUrlAsync(id).ConfigureAwait(true);
            var file = await _cache.EnsureCachedAsync(id, url).ConfigureAwait(true);
            var result = await _load.LoadFamilyAsync(new FamilyLoadRequest(file, false, familyName: name))
                .ConfigureAwait(true);

            // A cancelled load is reported as keeping the existing family rather than as a
            // failure.
            if (result is { Success: true })
            {
                DownloadStatus = LocalizationService.GetString("MfgW_Loaded");
                typeId = result.TypeId;
            }
            else if (result is { Cancelled: true })
            {
                DownloadStatus = LocalizationService.GetString("MfgW_LoadKept");
            }
            else
            {
                DownloadStatus = LocalizationService.GetString("MfgW_LoadFailed");
                Log.Warning("Download/load failed for {Name}: {Msg}", name, result?.Message);
            }

            return typeId;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Organisation: download failed for {Name}", name);
            DownloadStatus = string.Format(LocalizationService.GetString("Publish_MsgFailed"), ex.Message);
            return 0;
        }
        finally
        {
            IsDownloading = false;
            // Not awaited; the status clears about four seconds later.
            AutoClearStatusAsync();
        }
    }

    async Task DownloadLocalByIdAsync(string? id, string? name)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        if (_api is null || _cache is null)
        {
            Log.Information("Organisation: download local non câblé (preview) — {Name}", name);
            return;
        }

        // Default file name when the family has none. ".rfa" is appended unless already present in
        // any case, so "Door" becomes "Door.rfa".
        var suggested = string.IsNullOrWhiteSpace(name) ? "famille" : name!;
        var dlg = new SaveFileDialog
        {
            Title = LocalizationService.GetString("Org_DownloadLocal"),
            Filter = LocalizationService.GetString("Org_ImportFileFilter"),
            FileName = suggested.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase) ? suggested : suggested + ".rfa",
            DefaultExt = ".rfa",
            OverwritePrompt = true,
        };
        // Cancelling the dialog returns before any status change or download.
        if (dlg.ShowDialog() != true) return;

        IsDownloading = true;
        try
        {
            DownloadStatus = string.Format(LocalizationService.GetString("MfgW_Downloading"), name);
            var url = await _api.GetDownloadUrlAsync(id).ConfigureAwait(true);
            var file = await _cache.EnsureCachedAsync(id, url).ConfigureAwait(true);
            // Copies from the cache and replaces any existing file; the dialog has already asked
            // before overwriting.
            System.IO.File.Copy(file, dlg.FileName, overwrite: true);
            DownloadStatus = LocalizationService.GetString("Org_SavedLocally");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Organisation: download local failed for {Name}", name);
            DownloadStatus = string.Format(LocalizationService.GetString("Publish_MsgFailed"), ex.Message);
        }
        finally
        {
            IsDownloading = false;
            AutoClearStatusAsync();
        }
    }

    private async Task AutoClearStatusAsync()
    {
        // Clears only if no download is running and the text is unchanged after the delay, so a
        // newer message stays visible.
        var snapshot = DownloadStatus;
        await Task.Delay(4000).ConfigureAwait(true);
        if (!IsDownloading && DownloadStatus == snapshot) DownloadStatus = string.Empty;
    }
}
