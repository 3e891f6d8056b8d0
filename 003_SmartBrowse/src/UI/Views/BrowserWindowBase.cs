using System;
using System.Windows;
using Lordador.UI.Windows;
using Serilog;
using SmartBrowse.Infrastructure.DI;
using SmartBrowse.Services.Auth;
using SmartBrowse.UI.ViewModels.Common;
using Lordador.Auth.Supabase;

namespace SmartBrowse.UI.Views;

/// <summary>
/// Root host window for SmartBrowse. Every browser/UI shell window derives from this to pick up
/// the shared Lordador <see cref="ChromedWindowBase"/> chrome without re-implementing it per window.
/// </summary>
public class BrowserWindowBase : ChromedWindowBase
{
    public bool AllowClose { get; set; }

    public BrowserWindowBase()
        : base(defaultWidth: 1280, defaultHeight: 900, minWidth: 1100, minHeight: 640)
    {
        // Release this window's subscription to the shared auth service when it
        // closes, so the long-lived service can't keep ShellViewModels (and
        // their whole WPF visual tree) alive as subscribers.
        Closed += (_, _) =>
        {
            // The data context may be any type or null; the cast skips detaching when it is not a
            // shell view model.
            try { (DataContext as ShellViewModelBase)?.DetachSharedAuth(); }
            catch { /* best-effort cleanup */ }
        };
    }

    // ─── Mid-session re-auth ────────────────────────────────────────────────
    private ISupabaseAuthService? _reauthAuth;
    private ShellViewModelBase?   _reauthVm;
    private bool                  _reauthInProgress;

    /// <summary>
    /// Subscribes to the shared auth service's session-expiry event so a
    /// refresh failure re-opens sign-in instead of silently degrading to
    /// signed-out. Unsubscribes on close.
    /// </summary>
    protected void EnableSessionExpiryReauth(ShellViewModelBase vm)
    {
        _reauthVm   = vm;
        // A missing auth service or null view model leaves re-auth off; the stored view model is
        // then not used, since no handler is hooked.
        _reauthAuth = ServiceLocator.GetServiceOrDefault<ISupabaseAuthService>();
        if (_reauthAuth is null || vm is null) return;

        _reauthAuth.SessionExpired += OnAuthSessionExpired;
        // The handler is removed on close, so the shared service no longer holds this window.
        Closed += (_, _) => _reauthAuth.SessionExpired -= OnAuthSessionExpired;
    }

    private void OnAuthSessionExpired(object? sender, EventArgs e)
    {
        // The auth service can raise this from a background thread; WPF UI work
        // (dialogs, VM mutation) must happen on the dispatcher.
        Dispatcher.BeginInvoke(new Action(HandleSessionExpired));
    }

    private void HandleSessionExpired()
    {
        // Expiry events that arrive while the sign-in prompt is open are dropped instead of
        // stacking dialogs.
        if (_reauthInProgress) return;   // one prompt at a time
        _reauthInProgress = true;
        try
        {
            // The shell is marked signed out first, even when no prompt can be shown.
            _reauthVm!.MarkSignedOut();

            // The window may be closed/closing (or hidden) by the time the
            // refresh fails; don't pop a dialog on a dead/invisible window.
            if (!IsLoaded || !IsVisible) return;

            // Modal sign-in owned by THIS window.
            InteractiveAuth.ShowSignIn(_reauthAuth!, this, false);

            // If the user signed back in, flip the shell to signed-in and
            // refresh the cloud content that was reset by the sign-out.
            if (_reauthAuth!.IsAuthenticated)
            {
                // Only runs if sign-in succeeded; a cancelled prompt leaves the shell signed out.
                _reauthVm.ApplySignedIn(
                    _reauthAuth.CurrentUser?.DisplayName,
                    _reauthAuth.CurrentUser?.Email);
                _reauthVm.ReloadCloudContent();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Session-expiry re-auth failed");
        }
        finally
        {
            // Cleared even after an error, so a later expiry can prompt again.
            _reauthInProgress = false;
        }
    }
}
