using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lordador.UI.Helpers;
using SmartBrowse.Infrastructure;
using SmartBrowse.Infrastructure.DI;
using Lordador.Auth.Supabase;
using Lordador.Licensing.Core;
using Serilog;

namespace SmartBrowse.UI.ViewModels.Common;

/// <summary>Shared shell chrome: top-bar account, top navigation (Browse / Dashboard / Manage / Settings), theme, language, and account actions.</summary>
public abstract partial class ShellViewModelBase : ObservableObject
{
    // Canonical nav ids / MainWindow section names — localize for display everywhere,
    // NEVER compare against these localized forms.
    public const string SectionBrowse = "Browse";
    public const string SectionDashboard = "Dashboard";
    public const string SectionManage = "Manage";
    public const string SectionSettings = "Settings";

    private readonly ISupabaseAuthService? _sharedAuth;
    private readonly EventHandler? _cultureHandler;
    private string _appliedAuthUserId = string.Empty;

    // Account-surface state (see panel XAML on both pages).
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSignedOut))]
    [NotifyPropertyChangedFor(nameof(ShowInitialsChip))]
    [NotifyPropertyChangedFor(nameof(StatusConnection))]
    [NotifyPropertyChangedFor(nameof(StatusOnline))]
    [NotifyPropertyChangedFor(nameof(StatusDotBrush))]
    private bool _isSignedIn;
    [ObservableProperty] private string _accountName = string.Empty;
    [ObservableProperty] private string _accountEmail = string.Empty;
    [ObservableProperty] private string _accountInitials = string.Empty;
    [ObservableProperty] private bool _isAccountOpen;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAvatar))]
    [NotifyPropertyChangedFor(nameof(ShowInitialsChip))]
    private ImageSource? _accountAvatarImage;
    private string? _loadedAvatarUrl;
    private readonly Dispatcher _uiDispatcher = Dispatcher.CurrentDispatcher;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TopbarTitle))]
    private string _activeSection;

    public abstract string BrowserTitle { get; }
    public abstract string TopbarSubtitle { get; }
    public abstract string StatusCounts { get; }

    protected ShellViewModelBase()
    {
        // The backing field is set directly so no change notification fires while construction is
        // still running.
        _activeSection = SectionBrowse;
        // The first option (3 columns) is the default density, matching the fallback in
        // GridColumns.
        _selectedDensity = DensityOptions[0];
        var auth = ServiceLocator.GetServiceOrDefault<ISupabaseAuthService>();
        if (auth is not null && auth.IsAuthenticated)
        {
            // The starting user id is recorded here so the first AuthStateChanged for the same
            // user does not look like an account switch.
            _appliedAuthUserId = auth.CurrentUser?.Id ?? string.Empty;
            ApplySignedIn(auth.CurrentUser?.DisplayName, auth.CurrentUser?.Email);
        }
        if (auth is not null)
        {
            _sharedAuth = auth;
            auth.AuthStateChanged += OnSharedAuthStateChanged;
        }
        // The handler is kept in a field because a lambda can only be unsubscribed through the
        // same delegate instance.
        _cultureHandler = (_, _) => RaiseLocalizedChrome();
        LocalizationService.CultureChanged += _cultureHandler;
    }

    /// <summary>Unhooks the shared auth and culture subscriptions.</summary>
    public void DetachSharedAuth()
    {
        try
        {
            // Each unsubscribe has its own try block, so a failure in the auth detach still lets
            // the culture handler be removed.
            if (_sharedAuth is not null)
                _sharedAuth.AuthStateChanged -= OnSharedAuthStateChanged;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Shared auth detach failed");
        }
        try
        {
            if (_cultureHandler is not null)
                LocalizationService.CultureChanged -= _cultureHandler;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Culture handler detach failed");
        }
    }

    private void OnSharedAuthStateChanged(object? sender, EventArgs e)
    {
        try
        {
            // Auth events can be raised on any thread, so the account state is updated on the
            // dispatcher captured at construction. If BeginInvoke itself throws, the failure is
            // only logged.
            _uiDispatcher.BeginInvoke(new System.Action(() =>
            {
                try
                {
                    if (_sharedAuth?.IsAuthenticated ?? false)
                    {
                        ApplySignedIn(_sharedAuth.CurrentUser?.DisplayName, _sharedAuth.CurrentUser?.Email);
                    }
                    else
                    {
                        // The sign-out path clears the account and refreshes the license display.
                        // The sign-in path refreshes the license through ApplySignedIn instead.
                        MarkSignedOut();
                        RefreshLicenseDisplay();
                    }
                    // The user id is read again after the sign-in state is applied. It becomes
                    // empty when signed out, so a sign-out counts as an account change from the
                    // old id to "".
                    var newUserId = (_sharedAuth?.IsAuthenticated ?? false)
                        ? _sharedAuth!.CurrentUser?.Id ?? string.Empty
                        : string.Empty;
                    // The comparison is ordinal, so OnAccountChanged fires only when the id really
                    // changes. A token refresh for the same user raises AuthStateChanged but
                    // leaves the id as it was.
                    if (!string.Equals(newUserId, _appliedAuthUserId, StringComparison.Ordinal))
                    {
                        // The stored id is updated before the override runs, so a re-entrant auth
                        // event inside OnAccountChanged compares against the new id.
                        var previousUserId = _appliedAuthUserId;
                        _appliedAuthUserId = newUserId;
                        OnAccountChanged(previousUserId, newUserId);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Shell refresh on auth state change failed");
                }
            }));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Auth state change dispatch failed");
        }
    }

    /// <summary>Called when the signed-in user id changes.</summary>
    protected virtual void OnAccountChanged(string previousUserId, string newUserId) { }

    /// <summary>Re-evaluates entitlement-dependent UI. Overridden by shells with gated features.</summary>
    protected virtual void RaiseAccessGates() { }

    /// <summary>
    /// L returns the localized string for the current culture. Callers never keep the result, so
    /// culture changes are picked up through RaiseLocalizedChrome.
    /// </summary>
    protected static string L(string key) => LocalizationService.GetString(key);

    protected static string LF(string key, params object[] args) =>
        string.Format(LocalizationService.GetString(key), args);

    /// <summary>Re-raises every localized chrome string after a culture change.</summary>
    protected virtual void RaiseLocalizedChrome()
    {
        // Every culture-dependent string property must be listed here. Any one left out keeps its
        // old language until something else raises it.
        OnPropertyChanged(nameof(BrowserTitle));
        OnPropertyChanged(nameof(TopbarTitle));
        OnPropertyChanged(nameof(TopbarSubtitle));
        OnPropertyChanged(nameof(StatusConnection));
        OnPropertyChanged(nameof(StatusCounts));
        OnPropertyChanged(nameof(StatusRevit));
        OnPropertyChanged(nameof(StatusEdition));
        OnPropertyChanged(nameof(LicenseEdition));
        OnPropertyChanged(nameof(LicenseStatus));
        OnPropertyChanged(nameof(LicenseTrialInfo));
        // Density labels are localized inside each option, so they need their own refresh.
        foreach (var density in DensityOptions)
            density.RefreshLabel();
    }

    [RelayCommand]
    private void ToggleAccount()
    {
        // Signed out: the account icon doubles as the sign-in entry (no dead control).
        if (IsSignedIn)
        {
            // When signed in, the icon only toggles the panel. When signed out, it falls through
            // to the sign-in request below.
            IsAccountOpen = !IsAccountOpen;
            return;
        }
        // The scrim (which closes the panel on a click) is hidden while signed out,
        // so keep the panel closed across sign-out → sign-in cycles as well.
        IsAccountOpen = false;
        SignIn();
    }

    /// <summary>Host (MainWindow) shows the sign-in page when a signed-out account icon is clicked.</summary>
    public event System.EventHandler? SignInRequested;

    public bool IsSignedOut => !IsSignedIn;

    /// <summary>Shows the signed-in account identity (panel + chip). Use when no session object is handy.</summary>
    public void ApplySignedIn(string? name, string? email)
    {
        // The display name falls back to the email when the name is blank.
        AccountName = string.IsNullOrWhiteSpace(name) ? email! : name!;
        AccountEmail = email ?? string.Empty;
        // Initials come from the first letter of up to two space-separated words. For example,
        // "ada mae king" gives "AM" and "solo" gives "S".
        AccountInitials = BuildInitials(AccountName);
        IsSignedIn = true;
        RefreshOrgEntitlement();
        RefreshAvatarAsync();
    }

    /// <summary>>0 while an org-entitlement resolve is in flight (then keep Browser edition-driven).</summary>
    private int _orgResolvesInFlight;
    protected bool IsOrgEntitlementResolving => Volatile.Read(ref _orgResolvesInFlight) > 0;

    /// <summary>
    /// A new account session must not keep the previous account's entitlement. Drop the
    /// in-memory org hold (bound to the old user id, so the service would ignore it anyway),
    /// refresh the UI immediately, then resolve this user's real enterprise seat, if any,
    /// off-thread and refresh again.
    /// </summary>
    private void RefreshOrgEntitlement()
    {
        var lic = ServiceLocator.GetServiceOrDefault<LicenseActivationService>();
        if (lic is null)
            return;
        var uid = ServiceLocator.GetServiceOrDefault<ISupabaseAuthService>()?.CurrentUser?.Id;
        // Any org hold tied to another user id is dropped before the refresh, so the UI never
        // briefly shows the previous account's seat.
        lic.ClearIfDifferentUser(uid);
        // The counter goes up before the first display refresh, so IsOrgEntitlementResolving is
        // already true while gates are first re-evaluated. It is a counter, not a flag, because
        // back-to-back sign-ins can overlap their resolves.
        Interlocked.Increment(ref _orgResolvesInFlight);
        RefreshLicenseDisplay();
        _ = Task.Run(async () =>
        {
            try
            {
                await lic.ResolveOrgEntitlementAsync();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Org entitlement refresh after sign-in failed");
            }
            finally
            {
                // The decrement sits in finally so a failed resolve never leaves the shell stuck
                // in the "resolving" state.
                Interlocked.Decrement(ref _orgResolvesInFlight);
            }
            try
            {
                // The second refresh runs after the decrement, so the gates see the resolved
                // entitlement with the in-flight count already lowered.
                _uiDispatcher.BeginInvoke(new System.Action(RefreshLicenseDisplay));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "License display refresh after org resolve failed");
            }
        });
    }

    /// <summary>Applies a successful authentication result as the signed-in account.</summary>
    public void ApplyAuthResult(Lordador.UI.Authentication.AuthResult? result)
    {
        if (result is null)
            return;
        ApplySignedIn(result.FullName, result.Email);
    }

    private static string BuildInitials(string name)
    {
        // A blank name gives the fixed placeholder "P" rather than an empty chip.
        if (string.IsNullOrWhiteSpace(name))
            return "P";
        var parts = name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        return string.Concat(parts.Take(2).Select(p => char.ToUpperInvariant(p[0])));
    }

    [RelayCommand]
    private void SignIn()
        => SignInRequested?.Invoke(this, System.EventArgs.Empty);

    [RelayCommand]
    private void SignOut()
    {
        IsAccountOpen = false;
        var authSvc = ServiceLocator.GetServiceOrDefault<Lordador.Auth.Supabase.ISupabaseAuthService>();
        try
        {
            // Sign-out blocks the UI thread until the auth service finishes. Any failure is logged
            // and the local sign-out still goes ahead.
            authSvc?.SignOutAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Sign-out failed");
        }
        // This machine's local license is a trial demo for the signing-out user, never a
        // transferable asset. Revert the cache + in-memory state now — independent of the
        // activation service's signed-out lifecycle handler, which also fires for a signed-out
        // normal launch, so correctness can't hinge on handler ordering.
        try
        {
            // The org entitlement is cleared here, not left to the activation service's own
            // signed-out handler, so the result does not depend on which handler runs first.
            ServiceLocator.GetServiceOrDefault<Lordador.Licensing.Core.LicenseActivationService>()?.ClearOrgEntitlementIfAny();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Org entitlement clear on sign-out failed");
        }
        // The license display is refreshed before the account fields are cleared, so the gates are
        // re-evaluated against the entitlement that was just cleared.
        RefreshLicenseDisplay();
        MarkSignedOut();
    }

    [RelayCommand]
    private void SignOutAndClose()
    {
        IsAccountOpen = false;
        // The panel is closed here before SignOut runs, and SignOut closes it again on its own.
        SignOut();
    }

    /// <summary>Loads the account avatar off-thread; keeps the initials chip until an image arrives.</summary>
    private void RefreshAvatarAsync()
    {
        var url = ServiceLocator.GetServiceOrDefault<Lordador.Auth.Supabase.ISupabaseAuthService>()
            ?.CurrentUser?.AvatarUrl;
        // No avatar on file (email/password accounts, no consent given) → initials chip.
        if (string.IsNullOrWhiteSpace(url))
        {
            AccountAvatarImage = null;
            _loadedAvatarUrl = null;
            return;
        }
        // Repeated sign-in notifications for the same picture skip the download. The cache key is
        // cleared on sign-out and when the URL is empty.
        if (string.Equals(url, _loadedAvatarUrl, StringComparison.Ordinal))
            return; // already showing this picture
        _ = Task.Run(async () =>
        {
            try
            {
                // The HTTP client is static and shared, with a 10-second timeout. A slow avatar
                // host just leaves the initials chip in place.
                var bytes = await s_avatarHttp.GetByteArrayAsync(url!).ConfigureAwait(false);
                // A sign-out or account switch may have landed meanwhile; never assign a stale avatar.
                if (!string.Equals(ServiceLocator.GetServiceOrDefault<Lordador.Auth.Supabase.ISupabaseAuthService>()
                        ?.CurrentUser?.AvatarUrl, url, StringComparison.Ordinal))
                    return;
                var image = new System.Windows.Media.Imaging.BitmapImage();
                using (var ms = new System.IO.MemoryStream(bytes))
                {
                    image.BeginInit();
                    // With OnLoad, the image is decoded fully during EndInit, so disposing the
                    // MemoryStream right after is allowed.
                    image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    image.StreamSource = ms;
                    image.EndInit();
                }
                // The bitmap is built on a pool thread. Without Freeze, it could not be used by
                // the UI-thread binding.
                image.Freeze(); // cross-thread safe
                try
                {
                    _uiDispatcher.BeginInvoke(new System.Action(() =>
                    {
                        // Final guard against a late completion landing after a sign-out/account
                        // switch — never show another user's avatar on this account.
                        if (!string.Equals(ServiceLocator.GetServiceOrDefault<Lordador.Auth.Supabase.ISupabaseAuthService>()
                                ?.CurrentUser?.AvatarUrl, url, StringComparison.Ordinal))
                            return;
                        // The loaded URL is recorded only once the image is shown. A failed
                        // download therefore gets retried on the next ApplySignedIn.
                        _loadedAvatarUrl = url;
                        AccountAvatarImage = image;
                    }));
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Avatar image assignment failed");
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Avatar image download failed for {Url}", url);
            }
        });
    }

    public void MarkSignedOut()
    {
        IsSignedIn = false;
        AccountName = string.Empty;
        AccountEmail = string.Empty;
        AccountInitials = string.Empty;
        AccountAvatarImage = null;
        _loadedAvatarUrl = null;
        IsAccountOpen = false;
    }

    /// <summary>Reloads tenant data into the shell. Overridden by views with data.</summary>
    public virtual void ReloadCloudContent() { }

    // The 20pt top-bar title tracks the active section, localized end to end.
    public string TopbarTitle => ActiveSection switch
    {
        SectionBrowse => BrowserTitle,
        SectionDashboard => L("Nav_Dashboard"),
        SectionManage => ManageSectionTitle,
        SectionSettings => L("Nav_Settings"),
        _ => ActiveSection
    };

    // Shells may override the Manage section's title.
    protected virtual string ManageSectionTitle => L("Nav_Manage");

    [RelayCommand]
    private void Navigate(string? section)
    {
        try
        {
            // A null or empty section is ignored, and ActiveSection keeps its last value. Unknown
            // ids are accepted and shown as-is by TopbarTitle.
            if (!string.IsNullOrEmpty(section))
                ActiveSection = section;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Navigation failed to section {Section}", section);
        }
    }

    public bool IsLightTheme => ThemeManager.CurrentTheme == Lordador.UI.Helpers.ThemeMode.Light;
    public bool IsDarkTheme => !IsLightTheme;

    [RelayCommand]
    private void SetTheme(string? mode)
    {
        try
        {
            // Any value other than "light" (case-insensitive), including null, selects the dark
            // theme.
            var resolved = string.Equals(mode, "light", StringComparison.OrdinalIgnoreCase)
                ? Lordador.UI.Helpers.ThemeMode.Light
                : Lordador.UI.Helpers.ThemeMode.Dark;
            ThemeManager.SetTheme(resolved);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Theme switch failed");
        }
    }

    public IReadOnlyList<Lordador.UI.Helpers.LanguageOption> AvailableLanguages =>
        Lordador.UI.Helpers.LocalizationService.AvailableLanguages;

    [ObservableProperty]
    private Lordador.UI.Helpers.LanguageOption _selectedLanguage =
        Lordador.UI.Helpers.LocalizationService.GetCurrentLanguage();

    partial void OnSelectedLanguageChanged(Lordador.UI.Helpers.LanguageOption value)
    {
        try
        {
            // A null selection is ignored, so clearing the combo box never changes the culture.
            if (value is not null)
                Lordador.UI.Helpers.LocalizationService.Apply(value.Code);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Language switch failed");
        }
    }

    /// <summary>
    /// The list order sets the picker order and the default, not the column count. The default is
    /// 3, then 4, then 2.
    /// </summary>
    public IReadOnlyList<DensityOption> DensityOptions { get; } = new[]
    {
        new DensityOption(3, "Settings_Density3"),
        new DensityOption(4, "Settings_Density4"),
        new DensityOption(2, "Settings_Density2")
    };

    [ObservableProperty]
    private DensityOption _selectedDensity;

    /// <summary>
    /// Falls back to 3 columns when there is no selection.
    /// </summary>
    public int GridColumns => SelectedDensity?.Columns ?? 3;

    partial void OnSelectedDensityChanged(DensityOption value) => OnPropertyChanged(nameof(GridColumns));

    // ------------------------------------------------------------------
    // Licensing surface (Settings). Reads the same ILicenseService as the ribbon;
    // refreshed on sign-in/out and after activation.
    // ------------------------------------------------------------------

    private static Entitlement? CurrentEntitlement =>
        ServiceLocator.GetServiceOrDefault<ILicenseService>()?.Current;

    /// <summary>Normalized edition for branding decisions.</summary>
    protected static Edition EditionKind => CurrentEntitlement?.Edition ?? Edition.Free;

    private static string EditionName(Entitlement? e) =>
        e is null || e.Edition == Edition.Free ? L("License_FreeLabel") : L("License_PaidLabel");

    // Virtual so hosts can report their own licensing state.
    public virtual string LicenseEdition => EditionName(CurrentEntitlement);

    public virtual string LicenseStatus
    {
        get
        {
            var e = CurrentEntitlement;
            // No entitlement is treated the same as the Free edition.
            if (e is null || e.Edition == Edition.Free)
                return L("License_FreeLocal");
            // The resource key is built from the status enum name, so each status value needs a
            // matching "License_State_" entry.
            var state = L("License_State_" + e.Status);
            // MaxValue marks a license with no expiry, which shows only the state. Any other
            // expiry is shown as year and month in invariant culture, for example 2031-04.
            return e.ExpiresAt == System.DateTimeOffset.MaxValue ? state
                : string.Format(L("License_StatusWithExpiry"), state, e.ExpiresAt.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    [RelayCommand]
    private void OpenLicensePortal()
    {
        try
        {
            var p = new System.Diagnostics.ProcessStartInfo(SiteLinks.LibraryPricing) { UseShellExecute = true };
            System.Diagnostics.Process.Start(p);
        }
        catch (System.Exception ex)
        {
            Log.Error(ex, "Open license portal failed");
        }
    }

    /// <summary>Localized trial window, "Trial • 12 days left"; empty for paid/self-hosted.</summary>
    public string LicenseTrialInfo
    {
        get
        {
            // A negative day count means there is no trial, which gives an empty string and hides
            // the badge through HasLicenseTrialInfo.
            int days = Lordador.Licensing.Core.EntitlementExtensions.TrialDaysLeft(CurrentEntitlement);
            return days >= 0 ? string.Format(Lordador.UI.Helpers.Localizer.Instance["License_TrialDaysLeft"], days) : string.Empty;
        }
    }

    /// <summary>True while a trial window is active (label shown on the badge).</summary>
    public bool HasLicenseTrialInfo => !string.IsNullOrEmpty(LicenseTrialInfo);

    [ObservableProperty] private string _licenseKeyInput = string.Empty;

    [ObservableProperty] private string _activationMessage = string.Empty;

    [RelayCommand]
    private async Task ActivateLicenseAsync()
    {
        var svc = ServiceLocator.GetServiceOrDefault<LicenseActivationService>();
        if (svc is null)
        {
            ActivationMessage = L("Lib_Err_ActivationUnavailable");
            return;
        }
        try
        {
            // The key is passed exactly as typed. The input is cleared only on success, so a
            // failed key stays in the box for editing.
            var result = await svc.ActivateAsync(LicenseKeyInput);
            ActivationMessage = result.Message;
            if (result.Success)
            {
                LicenseKeyInput = string.Empty;
                // The refresh runs only after a successful activation. A failure just shows the
                // service's message.
                RefreshLicenseDisplay();
            }
        }
        catch (System.Exception ex)
        {
            Log.Error(ex, "License activation failed");
            ActivationMessage = L("Lib_Err_ActivationFailed");
        }
    }

    protected void RefreshLicenseDisplay()
    {
        OnPropertyChanged(nameof(LicenseEdition));
        OnPropertyChanged(nameof(LicenseStatus));
        OnPropertyChanged(nameof(StatusEdition));
        OnPropertyChanged(nameof(LicenseTrialInfo));
        OnPropertyChanged(nameof(HasLicenseTrialInfo));
        // Gates are re-evaluated last, after the license strings have been raised.
        RaiseAccessGates();
    }

    // ------------------------------------------------------------------
    // Shared status bar. Virtual-led so the add-in can report Revit +
    // project state while Browser keeps the cloud session indicator.
    // ------------------------------------------------------------------

    /// <summary>True for the cloud shell (connection = login), false for Revit-connected hosts.</summary>
    protected virtual bool IsCloudBrowser => true;

    /// <summary>Green dot: signed in (cloud) or a project document is active (add-in).</summary>
    public bool StatusOnline => IsCloudBrowser ? IsSignedIn
        : RevitContext.HasActiveDocument;

    /// <summary>
    /// The cloud shell treats being signed in as being connected. Revit hosts report instead
    /// whether a document is open.
    /// </summary>
    public string StatusConnection => IsCloudBrowser
        ? (IsSignedIn ? L("Settings_SignedInLabel") : L("Status_Offline"))
        : (RevitContext.HasActiveDocument ? L("Status_DocActive") : L("Status_NoDoc"));

    private static readonly System.Windows.Media.Brush OnlineDot = FrozenBrush("#22C55E");
    private static readonly System.Windows.Media.Brush OfflineDot = FrozenBrush("#64748B");

    public System.Windows.Media.Brush StatusDotBrush => StatusOnline ? OnlineDot : OfflineDot;

    private static System.Windows.Media.Brush FrozenBrush(string hex)
    {
        try
        {
            var b = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!;
            // Frozen brushes can be shared across threads and by every instance of this static
            // field.
            b.Freeze();
            return b;
        }
        catch
        {
            // A bad color string falls back to gray instead of failing type initialization.
            return System.Windows.Media.Brushes.Gray;
        }
    }

    public virtual string StatusRevit =>
        string.IsNullOrEmpty(RevitContext.VersionNumber) ? "Revit" : "Revit " + RevitContext.VersionNumber;

    public virtual string StatusEdition => EditionName(CurrentEntitlement);

    private static readonly System.Net.Http.HttpClient s_avatarHttp = new() { Timeout = System.TimeSpan.FromSeconds(10) };
    public bool HasAvatar => AccountAvatarImage is not null;
    /// <summary>
    /// The chip is shown only while signed in with no avatar. Both avatar and initials are hidden
    /// when signed out.
    /// </summary>
    public bool ShowInitialsChip => IsSignedIn && AccountAvatarImage is null;

    /// <summary>
    /// Revit hosts call this when the active document changes, since no property here tracks the
    /// document.
    /// </summary>
    public void RefreshConnectionStatus()
    {
        OnPropertyChanged(nameof(StatusConnection));
        OnPropertyChanged(nameof(StatusOnline));
        OnPropertyChanged(nameof(StatusDotBrush));
    }
}
