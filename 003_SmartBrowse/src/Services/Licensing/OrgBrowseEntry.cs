/*
 * Decides, on each request for the Organisation browser, whether to open the window, sign in
 * first, show a suspended notice or show the showcase host. It gathers lock state, sign-in state,
 * the suspension flag and a verdict, and passes them to OrgShowcaseRouting.Decide. Static fields
 * hold the single open window, a one-time wiring flag, a sign-in guard, the user last routed and a
 * generation counter. Request and the showcase sign-in path block on a live resolve. Session
 * changes while the showcase is open re-route at once from the cached verdict, then start a
 * background resolve whose result applies only if nothing newer happened. Every public entry calls
 * Wire first so the event handlers are attached.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Lordador.Auth.Supabase;
using Lordador.Licensing.Core;
using Lordador.UI.Helpers;
using Serilog;
using SmartBrowse.Infrastructure;
using SmartBrowse.Infrastructure.DI;
using SmartBrowse.Services.Auth;
using SmartBrowse.UI.Logic.Showcase;
using SmartBrowse.UI.ViewModels.OrganisationBrowse;
using SmartBrowse.UI.Views.OrganisationBrowse;
using SmartBrowse.UI.Views.OrgShowcase;
using SmartBrowse.Views.Dialogs;

namespace SmartBrowse.Services.Licensing
{
    /// <summary>
    /// Single gated entry to the Organisation browser: shows the window only for an entitled seat once the verdict is known.
    /// Locked, signed-out, no-org and suspended seats route to the reusable showcase host instead.
    /// </summary>
    internal static class OrgBrowseEntry
    {
        /// <summary>
        /// The single Organisation window, or null. It is reused while set and cleared by
        /// CloseOrgWindow or by the window's Closed handler.
        /// </summary>
        private static OrganisationBrowseWindow? _instance;
        /// <summary>
        /// Set before subscribing, so later Wire calls return at once. It stays true even when the
        /// session subscription fails, so that subscription is not retried.
        /// </summary>
        private static bool _wired;
        /// <summary>
        /// True while OnShowcaseSignIn runs its interactive flow. Session-change handlers and
        /// background results return early while it is set, so they cannot re-route underneath the
        /// dialog.
        /// </summary>
        private static bool _signInInProgress;
        /// <summary>
        /// User id captured at the last routing decision. RecheckShowcase compares it with the
        /// current user to detect an account switch.
        /// </summary>
        private static string? _routedUserId;
        /// <summary>
        /// Bumped on every session change and every background resolve start. A background result
        /// applies only if the counter still equals the value it captured, so the newest change
        /// wins.
        /// </summary>
        private static int _authGeneration;

        public static void Request()
        {
            Wire();
            var access = ServiceLocator.GetServiceOrDefault<BrowserAccessService>();
            ISupabaseAuthService? auth = ServiceLocator.GetServiceOrDefault<ISupabaseAuthService>();

            // Silent restore covers a persisted valid session that simply has not completed async init yet.
            bool signedIn = auth is not null && (auth.IsAuthenticated || InteractiveAuth.TryRestoreSession());

            // Stays default when signed out, when the access service is missing or when the seat
            // is not locked, so no live call is made in those cases.
            OrgEntitlementVerdict verdict = default;
            if (signedIn && access is not null && access.IsLocked(BrowserId.OrgBrowse))
            {
                // Fresh shared-token path only; a cached LastOrgVerdict must never authorize opening this seat.
                verdict = TryLiveResolve();
            }

            // Route re-reads lock and sign-in state itself, so the value of signedIn above only
            // gates the live resolve.
            Route(verdict);
        }

        /// <summary>
        /// Swap the already-visible Organisation window (e.g. after seat-capacity or manual re-validation) for the
        /// locked/showcase surface, preserving the last activation verdict instead of forcing a demo open.
        /// </summary>
        public static void ShowLockedFromOpenWindow()
        {
            Wire();

            // Prefers the Organisation window's dispatcher so the close and re-route run on its UI
            // thread. It falls back to the application dispatcher, or runs inline when neither
            // exists.
            Dispatcher? dispatcher = _instance?.Dispatcher ?? Application.Current?.Dispatcher;
            Action action = () =>
            {
                try
                {
                    CloseOrgWindow();
                    // The cached verdict only picks the showcase state here. RouteLocked always
                    // passes locked as true and handles only the notice and showcase outcomes, so
                    // this path never reopens the window.
                    RouteLocked(LastVerdict());
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Org seat locked surface failed to open");
                }
            };

            if (dispatcher is not null)
                dispatcher.BeginInvoke(action);
            else
                action();
        }

        private static void CloseOrgWindow()
        {
            OrganisationBrowseWindow? window = _instance;
            // Cleared before Close, so the Closed handler's sender check fails and does nothing,
            // and re-entrant calls see no instance.
            _instance = null;
            if (window is null) return;
            try
            {
                window.AllowClose = true;
                window.Close();
            }
            catch (Exception ex)
            {
                // A failed close is only logged, and _instance is already null.
                Log.Debug(ex, "Closing the Organisation window after seat loss failed");
            }
        }

        private static void Route(OrgEntitlementVerdict verdict)
        {
            // Services are fetched on every call. A missing access service counts as unlocked, a
            // missing auth service as signed out and a missing license service as not suspended.
            BrowserAccessService? access = ServiceLocator.GetServiceOrDefault<BrowserAccessService>();
            ISupabaseAuthService? auth = ServiceLocator.GetServiceOrDefault<ISupabaseAuthService>();
            ILicenseService? license = ServiceLocator.GetServiceOrDefault<ILicenseService>();

            bool locked = access is not null && access.IsLocked(BrowserId.OrgBrowse);
            bool signedIn = auth is not null && auth.IsAuthenticated;

            OrgEntryDecision decision = OrgShowcaseRouting.Decide(locked, signedIn, license?.OrgSuspended == true, verdict);
            // Recorded before acting, so RecheckShowcase later compares against the user this
            // decision was made for.
            _routedUserId = CurrentUserId();

            switch (decision.Action)
            {
                case OrgEntryAction.OpenWindow:
                    OpenOrActivateWindow();
                    break;

                case OrgEntryAction.SignInThenOpen:
                    // Cancel/failure ends in the gate, never a crashed open.
                    if (!InteractiveAuth.EnsureSignedIn(null))
                        break;
                    // After a successful sign-in, routing re-runs with the new auth state and a
                    // live verdict instead of the cached one.
                    Route(TryLiveResolve());
                    break;

                case OrgEntryAction.ShowSuspendedNotice:
                    // The window and the showcase are both closed before the modal notice, so
                    // neither stays visible behind it.
                    CloseOrgWindow();
                    OrgShowcaseHost.CloseInstance();
                    ShowSuspendedNotice();
                    break;

                case OrgEntryAction.ShowShowcase:
                    CloseOrgWindow();
                    OrgShowcaseHost.ShowOrUpdate(null, decision.State);
                    break;
            }
        }

        private static void RouteLocked(OrgEntitlementVerdict verdict)
        {
            ISupabaseAuthService? auth = ServiceLocator.GetServiceOrDefault<ISupabaseAuthService>();
            ILicenseService? license = ServiceLocator.GetServiceOrDefault<ILicenseService>();
            _routedUserId = CurrentUserId();
            // Locked is forced to true, so Decide cannot return an open outcome based on live
            // access state here.
            OrgEntryDecision decision = OrgShowcaseRouting.Decide(
                true, auth is not null && auth.IsAuthenticated, license?.OrgSuspended == true, verdict);

            // The window is closed first whatever the decision. Any action other than the
            // suspended notice falls through to the showcase with decision.State.
            CloseOrgWindow();
            if (decision.Action == OrgEntryAction.ShowSuspendedNotice)
            {
                OrgShowcaseHost.CloseInstance();
                ShowSuspendedNotice();
                return;
            }
            OrgShowcaseHost.ShowOrUpdate(null, decision.State);
        }

        private static void OpenOrActivateWindow()
        {
            // The showcase closes first so that only one Organisation surface is visible.
            OrgShowcaseHost.CloseInstance();

            // An existing window is restored from minimized and activated rather than duplicated.
            if (_instance is not null)
            {
                if (_instance.WindowState == WindowState.Minimized) _instance.WindowState = WindowState.Normal;
                _instance.Activate();
                return;
            }

            // Uses the view model from the container, or builds a new one when it is not
            // registered.
            var vm = ServiceLocator.GetServiceOrDefault<OrganisationBrowseWindowViewModel>() ?? new OrganisationBrowseWindowViewModel();
            var window = new OrganisationBrowseWindow(vm);
            // Compares the sender so that a stale window closing later cannot clear a newer
            // instance.
            window.Closed += (s, _) => { if (_instance == s) _instance = null; };
            _instance = window;
            BrowserWindowManager.Register(window);
            window.Show();
        }

        private static void ShowSuspendedNotice()
        {
            string title = LocalizationService.GetString("Org_Suspended_Title");
            string message = string.Format(LocalizationService.GetString("Org_Suspended_Message"), "support@licensing.example");
            ErrorDialog.ShowMessage(title, message);
        }

        private static void Wire()
        {
            if (_wired) return;
            _wired = true;

            // The showcase owns the suite sign-in path; wiring it here keeps that flow and the entry's routing in one place.
            OrgShowcaseHost.SignInRequested += OnShowcaseSignIn;

            try
            {
                // Subscribes only when the shared auth is initialized. Otherwise session changes
                // never re-route the showcase.
                if (SharedAuth.IsInitialized)
                    SharedAuth.Service.AuthStateChanged += OnAuthStateChanged;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Organisation entry could not subscribe to the suite session");
            }
        }

        /// <summary>
        /// Handles the showcase's sign-in button. A signed-out seat goes through EnsureSignedIn, a
        /// signed-in seat through the account switcher. Routing re-runs only when a new or
        /// different account results.
        /// </summary>
        private static void OnShowcaseSignIn(Window? owner)
        {
            ISupabaseAuthService? auth = ServiceLocator.GetServiceOrDefault<ISupabaseAuthService>();
            if (auth is null) return;

            _signInInProgress = true;
            try
            {
                // Showcase flow: a never-signed-in seat signs in first. Once signed in, show the account switcher.
                if (!auth.IsAuthenticated)
                {
                    // Cancel/failure leaves the showcase as it is.
                    if (!InteractiveAuth.EnsureSignedIn(owner))
                        return;
                }
                else
                {
                    // Captured before the dialog so the account after the dialog can be compared
                    // with it. If user A reopens as A, nothing changes; switching to B falls
                    // through to a live resolve.
                    string? previousUser = auth.CurrentUser?.Id;
                    InteractiveAuth.ShowSignIn(auth, owner, false);
                    if (!auth.IsAuthenticated) return;               // signed out / cancelled
                    if (previousUser == auth.CurrentUser?.Id) return; // same account re-opened, nothing new to resolve
                }

                // Cold-cache authority: never decide locked/open from a cached verdict inside this window.
                Route(TryLiveResolve());
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Organisation showcase sign-in flow failed");
            }
            finally
            {
                // Clears the guard on every exit: early returns, exceptions and the normal path.
                _signInInProgress = false;
            }
        }

        // The showcase window can outlive the interaction that opened it, and AuthStateChanged has other emitters,
        // so a just-signed-in seat would stay on the showcase forever. Whenever the host is open and locks still
        // stand, re-run a fresh resolve in the background and hand the result to the already-routed surface.
        private static void OnAuthStateChanged(object? sender, EventArgs e)
        {
            Window? open = OrgShowcaseHost.Current;
            // Nothing to update when no showcase is open. A sign-in already in progress routes by
            // itself when it finishes.
            if (open is null || _signInInProgress) return;

            // Supersede any re-route already in flight: the latest session-change wins.
            System.Threading.Interlocked.Increment(ref _authGeneration);

            try
            {
                // AuthStateChanged may be raised on any thread, so the re-check is queued on the
                // showcase window's dispatcher.
                open.Dispatcher.BeginInvoke(new Action(RecheckShowcase));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Organisation showcase session-change dispatch failed");
            }
        }

        private static void RecheckShowcase()
        {
            try
            {
                // Checked again because the host can close, or a sign-in can start, between the
                // dispatch and this run.
                if (!OrgShowcaseHost.IsOpen || _signInInProgress) return;
                BrowserAccessService? access = ServiceLocator.GetServiceOrDefault<BrowserAccessService>();
                // If the seat is no longer locked, or access cannot be read, the showcase just
                // closes. The window is not opened from here.
                if (access is null || !access.IsLocked(BrowserId.OrgBrowse))
                {
                    OrgShowcaseHost.CloseInstance();
                    return;
                }
                // Both ids are read before RouteLocked, because RouteLocked overwrites
                // _routedUserId. Example: routed as A, now B, so the showcase updates at once from
                // the cached verdict and a background resolve runs for B.
                string? user = CurrentUserId();
                string? routedUser = _routedUserId;
                RouteLocked(LastVerdict());
                // Signed out (null or empty id) or the same user means no background resolve.
                if (!string.Equals(user, routedUser, StringComparison.Ordinal) && !string.IsNullOrEmpty(user))
                    ResolveInBackground(System.Threading.Interlocked.Increment(ref _authGeneration), user!);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Organisation showcase re-check failed");
            }
        }

        private static string? CurrentUserId()
        {
            try
            {
                // Any exception from the locator or the auth service yields null, which the
                // callers treat as no user.
                return ServiceLocator.GetServiceOrDefault<ISupabaseAuthService>()?.CurrentUser?.Id;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Resolves off the UI thread and posts the result back to the showcase's dispatcher. It
        /// returns early when no host is open or the activation service is missing.
        /// </summary>
        private static void ResolveInBackground(int generation, string userId)
        {
            Window? host = OrgShowcaseHost.Current;
            Dispatcher? dispatcher = host?.Dispatcher;
            LicenseActivationService? act = ServiceLocator.GetServiceOrDefault<LicenseActivationService>();
            if (dispatcher is null || act is null) return;

            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                // Stays default when the call throws or times out, and the seat is then routed as
                // locked with the default verdict.
                OrgEntitlementVerdict freshResult = default;
                try
                {
                    // A 6-second budget cancels a slow backend request.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                    freshResult = await act.ResolveOrgEntitlementAsync(cts.Token).ConfigureAwait(false);
                }
                catch { }

                try
                {
                    dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            // The result is dropped if a newer session change bumped the
                            // generation, a sign-in started or the host closed.
                            if (generation != _authGeneration || _signInInProgress || !OrgShowcaseHost.IsOpen) return;
                            // The result is also dropped if the account changed while the request
                            // was pending, since the verdict belongs to userId.
                            if (!string.Equals(CurrentUserId(), userId, StringComparison.Ordinal)) return;
                            // Access may have changed while this fresh request was waiting on the backend.
                            BrowserAccessService? postAccess = ServiceLocator.GetServiceOrDefault<BrowserAccessService>();
                            if (postAccess is null || !postAccess.IsLocked(BrowserId.OrgBrowse))
                            {
                                OrgShowcaseHost.CloseInstance();
                                return;
                            }
                            // The fresh verdict only picks the showcase state, because RouteLocked
                            // keeps the seat locked.
                            RouteLocked(freshResult);
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex, "Organisation showcase re-route failed");
                        }
                    }));
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Organisation showcase re-route dispatch failed");
                }
            });
        }

        /// <summary>
        /// Returns default when the activation service is missing or the chain yields null.
        /// </summary>
        private static OrgEntitlementVerdict LastVerdict()
            => ServiceLocator.GetServiceOrDefault<LicenseActivationService>()?.LastOrgVerdict ?? default(OrgEntitlementVerdict);

        /// <summary>
        /// Awaits a live seat resolution with a bounded budget. Returns the default verdict
        /// when no live answer is available.
        /// </summary>
        private static OrgEntitlementVerdict TryLiveResolve()
        {
            // Blocks the caller for up to 6.5 seconds. Task.Run keeps the async call off the
            // caller's synchronization context, and the 6-second token cancels the request before
            // the wait gives up.
            LicenseActivationService? act = ServiceLocator.GetServiceOrDefault<LicenseActivationService>();
            if (act is null) return default;

            try
            {
                var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                var task = System.Threading.Tasks.Task.Run(() => act.ResolveOrgEntitlementAsync(cts.Token));
                // On timeout, fault or a missing service, the result is default.
                if (task.Wait(6500))
                    return task.Result;
            }
            catch { }

            return default;
        }
    }
}
