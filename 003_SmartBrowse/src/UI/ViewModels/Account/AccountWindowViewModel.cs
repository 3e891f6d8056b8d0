/*
 * Drives the account window: a tab string picks one of four panes, and the account pane fetches an
 * overview from a cloud client, turns its products into block view models and a fixed-order suite
 * list, then reads a header cover image. Every overview load and cover read is fenced by an
 * integer generation that ResetOverview bumps, so late results from an older load are dropped
 * instead of overwriting newer state. Opening the About tab fetches remote About details over
 * bundled defaults and asks the update service for its state, and the persisted check-for-updates
 * preference gates every update label. Culture changes re-raise all localized labels, including
 * those on child view models.
 */
namespace SmartBrowse.UI.ViewModels.Account;

using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lordador.UI.Helpers;
using SmartBrowse.Infrastructure.DI;
using SmartBrowse.UI.ViewModels.Common;
using SmartBrowse.UI.ViewModels.Shared.Cloud;

/// <summary>
/// The account window shell: tab selection (Account, About, Settings, Suite), the account
/// overview with its product blocks and suite list, the header cover, and the About details
/// with the update status.
/// </summary>
public partial class AccountWindowViewModel : ShellViewModelBase
{
    /// <summary>
    /// Subscribes before the first load so later sign-in and name changes are seen; the suite list
    /// is built once with a null overview so it shows before any fetch, and a user already signed
    /// in gets an immediate load.
    /// </summary>
    public AccountWindowViewModel()
    {
        LocalizationService.CultureChanged += (_, _) => RaiseLocalized();
        PropertyChanged += OnSelfPropertyChanged;
        RebuildSuite();

        if (IsSignedIn)
            LoadOverviewAsync();
    }

    /// <summary>
    /// Reacts to this view model's own change notifications, so properties such as AccountName and
    /// IsSignedIn that aren't declared in this file still drive the overview here.
    /// </summary>
    private void OnSelfPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(AccountName):
            case nameof(AccountEmail):
                OnPropertyChanged(nameof(ProfileName));   // re-prefer the web display name
                break;

            // Any sign-in change, in either direction, first fences and clears the old overview;
            // only a sign-in then starts a load, so a sign-out leaves no blocks and a suite list
            // built without data.
            case nameof(IsSignedIn):
                ResetOverview();
                OnPropertyChanged(nameof(ShowProducts));
                OnPropertyChanged(nameof(AccountStatusLeft));
                if (IsSignedIn)
                    LoadOverviewAsync();
                break;
        }
    }

    // A switch to a DIFFERENT user? clear and refetch — never render User B on User A's blocks.
    protected override void OnAccountChanged(string previousUserId, string newUserId)
    {
        // The bump inside ResetOverview happens before the new load captures its generation, so
        // the new user's result is accepted while a load still running for the previous user is
        // discarded. An empty new id fetches nothing.
        ResetOverview();
        if (!string.IsNullOrEmpty(newUserId))
            LoadOverviewAsync();
    }

    // ── window-level labels / status ──
    public override string BrowserTitle => Localizer.Instance["Title_Account"];
    public override string TopbarSubtitle => string.Empty;
    public override string StatusCounts => string.Empty;

    // ── tab selection ──
    public const string TabAccount = "Account";
    public const string TabAbout   = "About";
    public const string TabSettings = "Settings";
    public const string TabSuite = "Suite";

    /// <summary>
    /// Holds one of the four Tab constants; SelectTab accepts any non-empty string, so an unknown
    /// value leaves all four Is*Tab flags false.
    /// </summary>
    [ObservableProperty] private string _accountTab = TabAccount;
    public bool IsAccountTab  => AccountTab == TabAccount;
    public bool IsAboutTab    => AccountTab == TabAbout;
    public bool IsSettingsTab => AccountTab == TabSettings;
    public bool IsSuiteTab    => AccountTab == TabSuite;

    partial void OnAccountTabChanged(string value)
    {
        OnPropertyChanged(nameof(IsAccountTab));
        OnPropertyChanged(nameof(IsAboutTab));
        OnPropertyChanged(nameof(IsSettingsTab));
        OnPropertyChanged(nameof(IsSuiteTab));
        // Every entry into About refreshes both the About details and the update state; both tasks
        // are discarded and catch their own exceptions.
        if (value == TabAbout)
        {
            _ = LoadAboutInfoAsync();
            _ = LoadUpdateStateAsync();
        }
    }

    [RelayCommand]
    private void SelectTab(string? tab)
    {
        if (!string.IsNullOrEmpty(tab))
            AccountTab = tab;
    }

    // ── Account tab: account/products content (the Publish/Unpublish pattern) ──
    [ObservableProperty] private bool _isOverviewLoading;
    [ObservableProperty] private bool _overviewFailed;
    [ObservableProperty] private ImageSource? _coverImage;

    /// <summary>
    /// _overviewGeneration is the fence shared by the overview load, the product blocks and the
    /// cover read; only ResetOverview increments it. _overview stays null until a load succeeds and
    /// again after each reset.
    /// </summary>
    private CloudImageLoader? _images;
    private int _overviewGeneration;
    private SmartBrowse.Models.Cloud.AccountOverview? _overview;

    partial void OnOverviewFailedChanged(bool value) => OnPropertyChanged(nameof(ShowProducts));
    partial void OnCoverImageChanged(ImageSource? value) => OnPropertyChanged(nameof(HasCover));

    public bool HasCover => CoverImage != null;
    public ObservableCollection<ProductBlockViewModel> ProductBlocks { get; } = new();
    public ObservableCollection<SuiteProductViewModel> SuiteProducts { get; } = new();

    // the display name shown for the account
    public string ProfileName => Logic.Cloud.AccountBlockRules.ProfileName(_overview, AccountName, AccountEmail);

    public bool ShowProducts => IsSignedIn && !OverviewFailed;

    /// <summary>
    /// The loader is created on first use and bound to the dispatcher of whichever thread reads
    /// this property first.
    /// </summary>
    private CloudImageLoader Images =>
        _images ??= new CloudImageLoader(System.Windows.Threading.Dispatcher.CurrentDispatcher, 4);

    // (re)load the account overview; a newer generation discards stale results
    private async Task LoadOverviewAsync()
    {
        var client = ServiceLocator.GetServiceOrDefault<Services.Cloud.IAccountOverviewClient>();
        if (client is null)
            return;

        // Example: a load captures generation 3, the user signs out, ResetOverview moves the
        // counter to 4, and when the fetch returns 3 != 4, so the result, the failure flag and the
        // spinner are all left alone.
        var generation = _overviewGeneration;
        IsOverviewLoading = true;
        OverviewFailed = false;

        try
        {
            var result = await client.GetAsync();
            if (generation != _overviewGeneration)
                return;

            // A non-Ok result or a null value counts as failure; OverviewFailed hides the products
            // through ShowProducts while the suite list stays.
            if (!result.Ok || result.Value is null)
            {
                Serilog.Log.Warning("Account: overview load failed ({Code})", result.ErrorCode);
                OverviewFailed = true;
                return;
            }

            _overview = result.Value;
            BuildBlocks();
            // Passes the generation captured before the fetch, so a reset during the cover read
            // discards the cover too.
            LoadCover(generation); // not awaited — the cover pops in when it arrives
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Account: overview load failed");
            if (generation == _overviewGeneration)
                OverviewFailed = true;
        }
        finally
        {
            // Only a load that still owns the current generation clears the spinner; a superseded
            // one leaves it to ResetOverview, which already set it false.
            if (generation == _overviewGeneration)
                IsOverviewLoading = false;
        }
    }

    /// <summary>
    /// Replaces every product block from _overview, which must be non-null here; each block gets a
    /// stale callback that turns true once ResetOverview bumps the generation.
    /// </summary>
    private void BuildBlocks()
    {
        ProductBlocks.Clear();
        var generation = _overviewGeneration;
        var stale = new Func<bool>(() => generation != _overviewGeneration);

        foreach (var product in _overview!.Products)
        {
            ProductBlocks.Add(new ProductBlockViewModel(
                product, Images, stale,
                OpenSite));
        }

        // The suite list is rebuilt here because its access values come from the new overview.
        RebuildSuite();
        OnPropertyChanged(nameof(ProfileName));
    }

    private void RebuildSuite()
    {
        SuiteProducts.Clear();
        // Order and count follow AccountProductCatalog.SuiteOrder rather than the overview, so the
        // suite shows the same entries with or without data and only the access value differs.
        foreach (var slug in AccountProductCatalog.SuiteOrder)
        {
            SuiteProducts.Add(new SuiteProductViewModel(
                slug, Logic.Cloud.AccountBlockRules.SuiteAccess(_overview, slug), OpenSite));
        }
    }

    // the header cover, read from the creator profile; any failure leaves the gradient
    private async void LoadCover(int generation)
    {
        // Every exception stops here because nothing awaits this method; a missing user id or
        // profile client returns quietly and the header keeps its gradient.
        try
        {
            var userId = ServiceLocator.GetServiceOrDefault<Lordador.Auth.Supabase.ISupabaseAuthService>()
                ?.CurrentUser?.Id;
            var client = ServiceLocator.GetServiceOrDefault<Services.Cloud.ICreatorProfilesClient>();
            if (string.IsNullOrEmpty(userId) || client is null)
                return;

            var result = await client.GetAsync(userId, null);
            // The generation is checked again after the await: a reset during the profile read
            // drops the result, as do a failed read and a profile with no cover URL.
            if (generation != _overviewGeneration || !result.Ok || string.IsNullOrEmpty(result.Value?.CoverUrl))
                return;

            // The cache key is per user, and the callback rechecks the generation when the image
            // arrives, so a cover fetched for a previous account never lands on the current one.
            Images.Load($"cover:{userId}", result.Value.CoverUrl!, 1200,
                img => { if (generation == _overviewGeneration) CoverImage = img; },
                () => generation != _overviewGeneration);
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Account: cover load failed (gradient shown)");
        }
    }

    /// <summary>
    /// Clears every piece of overview-derived state and rebuilds the suite with a null overview,
    /// leaving the tab as it looks before any load.
    /// </summary>
    private void ResetOverview()
    {
        _overviewGeneration++;     // fence any in-flight load / cover read
        _overview = null;
        ProductBlocks.Clear();
        RebuildSuite();
        CoverImage = null;         // the gradient returns until the next cover read
        OnPropertyChanged(nameof(ProfileName));
        OverviewFailed = false;
        IsOverviewLoading = false;
    }

    [RelayCommand]
    private void RetryOverview()
    {
        // Retry keeps the current generation and resets nothing first, so existing blocks stay
        // visible until a successful result replaces them.
        if (IsSignedIn)
            LoadOverviewAsync();
    }

    [RelayCommand]
    private void EditOnWeb() => OpenSite("/app/account");

    private static void OpenSite(string path)
    {
        try
        {
            // SiteLinks.For turns the relative path into the link to open, UseShellExecute hands
            // it to the shell's default handler, and a failure is only logged.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(SiteLinks.For(path)) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Open site page failed ({Path})", path);
        }
    }

    // About: the privacy link shows only when a URL is set
    public bool HasPrivacyUrl => !string.IsNullOrWhiteSpace(PrivacyUrl);

    partial void OnPrivacyUrlChanged(string value) => OnPropertyChanged(nameof(HasPrivacyUrl));

    // Check-for-updates — the persisted preference drives the whole About status block
    public bool CheckForUpdates
    {
        // Read from UpdatePreferences on every get, so no cached copy can drift from the stored
        // preference.
        get => SmartBrowse.Infrastructure.UpdatePreferences.CheckOnStartup;
        set
        {
            // An unchanged value returns early, so setting true again neither re-raises the labels
            // nor starts another update check.
            if (value == SmartBrowse.Infrastructure.UpdatePreferences.CheckOnStartup) return;
            SmartBrowse.Infrastructure.UpdatePreferences.CheckOnStartup = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(UpdateStatusText));
            OnPropertyChanged(nameof(IsUpToDate));
            OnPropertyChanged(nameof(ShowUpdateAvailable));
            OnPropertyChanged(nameof(IsUpdateCheckDisabled));
            // turning it on checks now
            if (value) _ = LoadUpdateStateAsync();
        }
    }

    // computed About labels
    public string ProductName   => "Lordador Library";
    /// <summary>
    /// Installed may be null, which the concatenation turns into an empty part, leaving just "v"
    /// before the separator.
    /// </summary>
    public string AppVersion    => "v" + SmartBrowse.Services.Updates.AppVersionInfo.Installed?.ToString() + " · Revit " + SmartBrowse.Infrastructure.RevitContext.VersionNumber;
    /// <summary>
    /// Disabled wins: with checks off the label says so even if HasUpdate is still true from an
    /// earlier check.
    /// </summary>
    public string UpdateStatusText => !CheckForUpdates
        ? Localizer.Instance["Update_Disabled"]
        : HasUpdate
            ? Localizer.Instance["Update_Available"]
            : Localizer.Instance["Update_UpToDate"];
    public bool   IsUpToDate    => CheckForUpdates && !HasUpdate;
    public bool   ShowUpdateAvailable => CheckForUpdates && HasUpdate;
    public bool   IsUpdateCheckDisabled => !CheckForUpdates;

    [ObservableProperty] private bool _hasUpdate;

    partial void OnHasUpdateChanged(bool value)
    {
        OnPropertyChanged(nameof(UpdateStatusText));
        OnPropertyChanged(nameof(IsUpToDate));
        OnPropertyChanged(nameof(ShowUpdateAvailable));
    }

    /// <summary>
    /// Stores the notes URL before setting HasUpdate, so the notes command already has the URL when
    /// the available-update label appears; any failure leaves both values as they were.
    /// </summary>
    private async Task LoadUpdateStateAsync()
    {
        try
        {
            var svc = SmartBrowse.Infrastructure.DI.ServiceLocator.GetService<SmartBrowse.Services.Updates.IUpdateCheckService>();
            if (svc is null) return;
            await svc.CheckAsync();
            _updateNotesUrl = svc.PendingNotesUrl;
            HasUpdate = svc.HasPendingUpdate;
        }
        catch (Exception ex) { Serilog.Log.Debug(ex, "About: update state unavailable"); }
    }

    [RelayCommand]
    private void OpenUpdateNotes()
    {
        // Only a real http(s) release-notes URL is honored
        try
        {
            // TryCreate also fails on an empty string, so this does nothing until a check has
            // supplied an absolute http or https URL; other schemes are refused.
            if (!Uri.TryCreate(_updateNotesUrl, UriKind.Absolute, out var uri) ||
                (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) return;
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
        }
        catch (Exception ex) { Serilog.Log.Warning(ex, "Opening the release notes failed"); }
    }

    private async Task LoadAboutInfoAsync()
    {
        try
        {
            // The bundled record is the fallback handed to the provider; the assignments below run
            // only if GetAsync returns, so a throw keeps the current values, which are the
            // defaults on the first visit.
            var bundled = new Models.AboutInfo(DefaultBrandName, DefaultTagline,
                DefaultWebsiteUrl, DefaultSupportEmail, DefaultContactEmail,
                DefaultLinkedinUrl, DefaultAddress, DefaultCopyright, DefaultPrivacyUrl);

            var provider = new Services.Config.SupabaseAboutInfoProvider(
                _aboutHttp,
                Lordador.Auth.Supabase.CloudEndpoint.Resolve("https://backend.example").TrimEnd('/') + "/functions/v1",
                "<SUPABASE_PUBLISHABLE_KEY>",
                bundled);

            var info = await provider.GetAsync();

            // Each assignment raises its own change notification, and PrivacyUrl also refreshes
            // HasPrivacyUrl through OnPrivacyUrlChanged.
            BrandName    = info.BrandName;
            Tagline      = info.Tagline;
            WebsiteUrl   = info.WebsiteUrl;
            SupportEmail = info.SupportEmail;
            ContactEmail = info.ContactEmail;
            LinkedinUrl  = info.LinkedInUrl;
            Address      = info.Address;
            Copyright    = info.Copyright;
            PrivacyUrl   = info.PrivacyUrl;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "About: remote config load failed — using bundled defaults");
        }
    }
    [RelayCommand]
    private void OpenAboutLink(string kind)
    {
        // An unknown kind maps to null and returns early; the two mail kinds become mailto links
        // and the three web kinds get a scheme through NormalizeUrl.
        var url = kind switch
        {
            "website"  => NormalizeUrl(WebsiteUrl),
            "linkedin" => NormalizeUrl(LinkedinUrl),
            "support"  => MailTo(SupportEmail),
            "contact"  => MailTo(ContactEmail),
            "privacy"  => NormalizeUrl(PrivacyUrl),
            _          => null
        };

        if (string.IsNullOrWhiteSpace(url))
            return;

        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "About: open link failed ({Kind})", kind);
        }
    }

    private static string? NormalizeUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;

        url = url.Trim();

        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            url = "https://" + url;
        }

        return url;
    }

    /// <summary>
    /// Blank input gives null so OpenAboutLink skips it; otherwise the trimmed address follows the
    /// mailto: prefix.
    /// </summary>
    private static string? MailTo(string? email) =>
        string.IsNullOrWhiteSpace(email) ? null : "mailto:" + email.Trim();

    // The About fallback values, used when the remote config is unreachable.
    private const string DefaultBrandName    = "Lordador";
    private const string DefaultTagline      = "BIM production tools for Revit";
    private const string DefaultWebsiteUrl   = "company.example";
    private const string DefaultSupportEmail = "support@company.example";
    private const string DefaultContactEmail = "hello@company.example";
    private const string DefaultLinkedinUrl  = "linkedin.com/company/company-example";
    private const string DefaultAddress      = "Example City, Example Country";
    private const string DefaultCopyright    = "© 2026 Lordador";
    private const string DefaultPrivacyUrl   = ""; // empty → the Privacy policy link hides entirely

    [ObservableProperty] private string _brandName    = DefaultBrandName;
    [ObservableProperty] private string _tagline      = DefaultTagline;
    [ObservableProperty] private string _websiteUrl   = DefaultWebsiteUrl;
    [ObservableProperty] private string _supportEmail = DefaultSupportEmail;
    [ObservableProperty] private string _contactEmail = DefaultContactEmail;
    [ObservableProperty] private string _linkedinUrl  = DefaultLinkedinUrl;
    [ObservableProperty] private string _address      = DefaultAddress;
    [ObservableProperty] private string _copyright    = DefaultCopyright;
    [ObservableProperty] private string _privacyUrl   = DefaultPrivacyUrl;

    private string _updateNotesUrl = string.Empty; // set per check; may stay empty
    
    // ── Account tab ──
    public bool IsConnected => IsSignedIn;
    public string AccountStatusLeft =>
        IsSignedIn ? Localizer.Instance["Account_Connected"] : Localizer.Instance["Settings_NotSignedIn"];
    /// <summary>
    /// Falls back to StatusRevit when RevitContext has no version name.
    /// </summary>
    public string AccountStatusRight =>
        !string.IsNullOrWhiteSpace(SmartBrowse.Infrastructure.RevitContext.VersionName)
            ? SmartBrowse.Infrastructure.RevitContext.VersionName!
            : StatusRevit;

    /// <summary>
    /// Raised by the SignUp command; the view model only signals, and whoever subscribes decides
    /// what happens next.
    /// </summary>
    public event EventHandler? SignUpRequested;

    [RelayCommand]
    private void SignUp() => SignUpRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Also pushed into every product block and suite item, since each raises its own localized
    /// labels.
    /// </summary>
    private void RaiseLocalized()
    {
        OnPropertyChanged(nameof(BrowserTitle));
        OnPropertyChanged(nameof(AccountStatusLeft));
        OnPropertyChanged(nameof(AccountStatusRight));
        OnPropertyChanged(nameof(UpdateStatusText));
        foreach (var p in ProductBlocks) p.RaiseLocalized();
        foreach (var s in SuiteProducts) s.RaiseLocalized();
    }

    /// <summary>
    /// One static client serves every About load across all instances of this view model.
    /// </summary>
    private static readonly System.Net.Http.HttpClient _aboutHttp = new();
}
