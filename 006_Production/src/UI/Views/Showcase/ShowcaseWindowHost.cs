using System;
using System.Windows.Interop;
using System.Windows.Threading;
using Lordador.Auth.Supabase;
using Serilog;
using Production.UI.ViewModels.Showcase;
using Production.Services.Data.Access;

namespace Production.UI.Views.Showcase;

/// <summary>
/// Opens the Showcase as a chromed window (screenshot panel + chapter list).
/// </summary>
/// <remarks>
/// A singleton, deliberately: the panel must not stack a second window over one
/// the user is already looking at.
/// </remarks>
internal static class ShowcaseWindowHost
{
    /// <summary>
    /// Holds at most one window; cleared by OnClosed or CloseInstance.
    /// </summary>
    private static ShowcaseWindow? _instance;
    /// <summary>
    /// The entry point of the latest call, passed to RecheckRequested handlers.
    /// </summary>
    private static ProductionEntryPoint _origin;

    /// <summary>
    /// Raised when the suite session changes while the panel is open, or after a
    /// sign-in from the panel, so a caller with the entry point in hand can
    /// re-run its entitlement check.
    /// </summary>
    public static event Action<ProductionEntryPoint>? RecheckRequested;

    /// <summary>Shows the panel, or brings the open one forward.</summary>
    public static void ShowOrUpdate(IntPtr revitHandle, ProductionEntryPoint origin, ProductionAccessKind kind)
    {
        // Stored before the reuse check, so a later recheck reports the entry point of the latest
        // call, even for a reused window.
        _origin = origin;
        if (_instance is not null)
        {
            try
            {
                _instance.ViewModel.Update(origin, kind);
                // A hidden but still-registered window is shown again instead of being rebuilt.
                if (!_instance.IsVisible) _instance.Show();
                _instance.Activate();
                return;
            }
            catch (Exception ex)
            {
                // A surviving window whose content cannot be refreshed is still
                // better than a dead menu item: close it and build a fresh one.
                Log.Warning(ex, "Updating the showcase window failed; recreating it");
                CloseInstance();
            }
        }

        ShowcaseWindow? window = null;
        try
        {
            window = new ShowcaseWindow(new ShowcaseViewModel(origin, kind));
            if (revitHandle != IntPtr.Zero) new WindowInteropHelper(window).Owner = revitHandle;
            window.Closed += OnClosed;
            window.SignInStarting += OnSignInStarting;
            window.SignedIn += OnSignedIn;
            // Registered before Subscribe, so a session change arriving during Show finds the
            // window.
            _instance = window;
            Subscribe();
            window.Show();
        }
        catch (Exception ex)
        {
            // A half-built window that was never registered has no Closed to
            // unwind it, but its sign-in subscription has already been taken —
            // release both, or a later session reopens into a stale window.
            if (ReferenceEquals(_instance, window)) _instance = null;
            // Unsubscribe is safe to call even if Subscribe never ran, since removing an absent
            // handler does nothing.
            Unsubscribe();
            if (window is not null)
            {
                Detach(window);
                try { window.Close(); } catch (Exception closeEx) { Log.Debug(closeEx, "Showcase cleanup close failed"); }
            }
            Log.Error(ex, "Opening the Production showcase failed");
            // Rethrown after cleanup, so the caller still learns the panel did not open.
            throw;
        }
    }

    /// <summary>Closes the open panel, e.g. when Revit begins unloading.</summary>
    public static void CloseInstance()
    {
        var window = _instance;
        if (window == null) return;
        // Cleared before closing, so the Closed handler finds a different instance and does not
        // unsubscribe a second time.
        _instance = null;
        Unsubscribe();
        try
        {
            // Handlers are removed before Close, so closing does not call back into the host.
            Detach(window);
            window.Close();
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Showcase close failed");
        }
    }

    private static void OnClosed(object? sender, EventArgs e)
    {
        Detach(sender as ShowcaseWindow);
        // A Closed from a window that has already been replaced must not clear the newer instance
        // or its subscription.
        if (!ReferenceEquals(_instance, sender)) return;
        _instance = null;
        Unsubscribe();
    }

    /// <remarks>
    /// <see cref="OnClosed"/> is the terminal handler: it drops the reference and
    /// ends the subscription, so a window must not survive it in a half-detached
    /// state. Keeping the removal list identical to the subscription list in
    /// <see cref="ShowOrUpdate"/> is what makes the pair auditable at a glance.
    /// </remarks>
    private static void Detach(ShowcaseWindow? window)
    {
        if (window is null) return;
        window.Closed -= OnClosed;
        window.SignInStarting -= OnSignInStarting;
        window.SignedIn -= OnSignedIn;
    }

    // -- sign-in from inside the panel ----------------------------------

    /// <summary>
    /// The window is about to open the sign-in flow. Any session change seen
    /// before it is forgotten, so <see cref="OnSignedIn"/> can tell whether the
    /// session already announced the result.
    /// </summary>
    private static void OnSignInStarting(object? sender, EventArgs e)
    {
        // Reset on every sign-in attempt; only a session change after this point suppresses the
        // recheck from OnSignedIn.
        _authRaisedDuringSignIn = false;
    }

    private static bool _authRaisedDuringSignIn;

    /// <summary>
    /// Fired only when the sign-in completed. Asks for a recheck unless a
    /// session change during the sign-in already did.
    /// </summary>
    private static void OnSignedIn(object? sender, EventArgs e)
    {
        if (!_authRaisedDuringSignIn)
            Raise();
    }

    private static void Subscribe()
    {
        try
        {
            SharedAuth.Service.AuthStateChanged += OnAuthStateChanged;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Showcase could not subscribe to the suite session");
        }
    }

    private static void Unsubscribe()
    {
        try
        {
            SharedAuth.Service.AuthStateChanged -= OnAuthStateChanged;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Showcase could not unsubscribe from the suite session");
        }
    }

    /// <summary>A session change while the panel is open asks callers to recheck, on the window's thread.</summary>
    private static void OnAuthStateChanged(object? sender, EventArgs e)
    {
        var window = _instance;
        if (window is null) return;
        try
        {
            window.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                // The instance is checked again on the dispatcher, because the window may have
                // closed or been replaced since the post.
                if (!ReferenceEquals(_instance, window)) return;
                // Recorded so a successful sign-in that also changed the session asks for one
                // recheck, not two.
                _authRaisedDuringSignIn = true;
                Raise();
            }));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Showcase session-change dispatch failed");
        }
    }

    private static void Raise()
    {
        // Copied to a local, so a handler removed between the check and the call cannot leave a
        // null to invoke.
        var handler = RecheckRequested;
        if (handler is null) return;
        // A failing subscriber is logged and swallowed, so it cannot break the window's event
        // handling.
        try { handler(_origin); }
        catch (Exception ex) { Log.Error(ex, "Showcase recheck handler failed"); }
    }
}
