using System;
using System.Windows;
using SmartBrowse.Infrastructure.DI;
using Serilog;
using SmartBrowse.Services.Auth;
using SmartBrowse.Services.Licensing;
using SmartBrowse.UI.Upgrade;
using SmartBrowse.UI.ViewModels.Community;
using SmartBrowse.UI.Views.Community;

namespace SmartBrowse.Infrastructure;

/// <summary>
/// Opens Community Browse as its own window. Mirrors
/// <see cref="SettingsWindowHost"/>: one instance, behind the entitlement gate.
/// The sign-in gate runs first, so no signed-in view is reachable without
/// authentication.
/// </summary>
internal static class CommunityWindowHost
{
    private static CommunityBrowseWindow? _instance;

    internal static void Show()
    {
        // Null means a gate refused; nothing to activate.
        try { OpenGated()?.Activate(); }
        catch (Exception ex)
        {
            Log.Error(ex, "Community window: show failed");
            // Rethrown, unlike ShowManage, which only logs.
            throw;
        }
    }

    /// <summary>
    /// Opens Community Browse straight on the Manage view for the given family.
    /// Same gates as <see cref="Show"/>; a locked window still leaves the
    /// upgrade window up.
    /// </summary>
    internal static void ShowManage(string familyId)
    {
        try
        {
            var window = OpenGated();
            // A gate refused; an upgrade or sign-in window may still be open.
            if (window is null) return;

            window.ViewModel?.NavigateToManage(familyId);
            window.Activate();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Community window: show Manage failed for {Id}", familyId);
        }
    }

    /// <summary>
    /// The shared sign-in + entitlement gate, identical for both entry points so
    /// neither can reach a signed-in view unauthenticated.
    /// </summary>
    private static CommunityBrowseWindow? OpenGated()
    {
        var access = ServiceLocator.GetServiceOrDefault<BrowserAccessService>();
        // Checked before sign-in so a locked user is not asked to sign in.
        if (IsLocked(access))
            return null;

        // Sign in first; false → not opened.
        if (!InteractiveAuth.EnsureSignedIn(owner: null))
            return null;

        // The license can change while the sign-in window is open, so
        // re-check before opening.
        if (IsLocked(access))
            return null;

        // Reuses the one instance; restores it from minimized so activation shows it.
        if (_instance is not null)
        {
            if (_instance.WindowState == WindowState.Minimized)
                _instance.WindowState = WindowState.Normal;
            return _instance;
        }

        _instance = new CommunityBrowseWindow(ServiceLocator.GetServiceOrDefault<CommunityBrowseWindowViewModel>()
            ?? new CommunityBrowseWindowViewModel());
        // Clears the field so the next open builds a new window.
        _instance.Closed += (_, _) => _instance = null;
        // Registered so CloseAll and placement minimising include it.
        BrowserWindowManager.Register(_instance);
        _instance.Show();
        return _instance;
    }

    /// <summary>
    /// If Community Browse is locked, shows the upgrade window and returns
    /// true so the caller skips the open.
    /// </summary>
    private static bool IsLocked(BrowserAccessService? access)
    {
        // No access service counts as unlocked.
        if (access is null || !access.IsLocked(BrowserId.CommunityBrowse))
            return false;

        Window upgrade = new UpgradeWindow(
            new UpgradeOverlayViewModel(BrowserId.CommunityBrowse, null));
        // Registered so CloseAll also closes the upgrade window.
        BrowserWindowManager.Register(upgrade);
        upgrade.Show();
        return true;
    }
}
