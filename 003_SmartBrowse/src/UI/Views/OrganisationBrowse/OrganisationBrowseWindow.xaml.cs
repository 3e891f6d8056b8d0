using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Lordador.Auth.Supabase;
using SmartBrowse.Infrastructure;
using SmartBrowse.Infrastructure.DI;
using SmartBrowse.Services.Auth;
using SmartBrowse.UI.ViewModels.OrganisationBrowse;
using Serilog;

namespace SmartBrowse.UI.Views.OrganisationBrowse
{
    public partial class OrganisationBrowseWindow : BrowserWindowBase
    {
        private readonly OrganisationBrowseWindowViewModel _vm;

        /// <summary>
        /// Library-version poll, running only while the dialog is the foreground window.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _versionTimer;
        /// <summary>
        /// Set for the whole time an await is pending, so timer ticks and activation probes are
        /// skipped instead of stacking up.
        /// </summary>
        private bool _versionProbeInFlight;

        public OrganisationBrowseWindow()
            : this(new OrganisationBrowseWindowViewModel())
        {
        }

        public OrganisationBrowseWindow(OrganisationBrowseWindowViewModel viewModel)
        {
            try
            {
                InitializeComponent();
                _vm = viewModel;
                DataContext = viewModel;

                // A null view-model leaves the window with no sign-in, auto-refresh or version
                // poll wiring.
                if (_vm != null)
                {
                    _vm.SignInRequested += OnSignInRequested;
                    // Route the shared session-expiry prompt to a real sign-in handshake.
                    EnableSessionExpiryReauth(_vm);

                    // Refresh the grid in place when the organisation library changes
                    // (signalled through BrowserWindowManager). The subscription is static,
                    // so it must be unhooked at close.
                    BrowserWindowManager.OrgLibraryChanged += OnOrgLibraryChanged;
                    // The static event would otherwise keep a closed window alive and reload its
                    // grid.
                    Closed += (_, _) =>
                        BrowserWindowManager.OrgLibraryChanged -= OnOrgLibraryChanged;

                    // Poll once per 60 s, only while this window is the foreground one,
                    // and never overlapping itself.
                    _versionTimer = new System.Windows.Threading.DispatcherTimer
                        { Interval = TimeSpan.FromSeconds(60) };
                    _versionTimer.Tick += (_, _) => ProbeLibraryVersion();
                    Activated += OnWindowActivated;
                    Deactivated += OnWindowDeactivated;
                    Closed += (_, _) =>
                    {
                        _versionTimer.Stop();
                        Activated -= OnWindowActivated;
                        Deactivated -= OnWindowDeactivated;
                    };
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "OrganisationBrowseWindow init failed");
                throw;
            }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void AccountBackdrop_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_vm != null) _vm.IsAccountOpen = false;
        }

        /// <summary>
        /// The organisation library changed — reload the grid so newly added content appears.
        /// BeginInvoke marshals onto the UI thread (this event can fire on a thread-pool
        /// thread). No-op while the window is not loaded.
        /// </summary>
        private void OnOrgLibraryChanged()
        {
            try
            {
                // Only posts the reload; ReloadIfIdle checks IsLoaded on the UI thread at the
                // moment it actually runs.
                Dispatcher.BeginInvoke(new System.Action(ReloadIfIdle));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Organisation auto-refresh failed");
            }
        }

        private void ReloadIfIdle()
        {
            if (!IsLoaded) return;
            _vm?.Browse.ReloadCommand.Execute(null);
        }

        private void OnSignInRequested(object? sender, EventArgs e)
        {
            try
            {
                // Sign in through the interactive auth service so the session state is updated.
                var auth = ServiceLocator.GetServiceOrDefault<ISupabaseAuthService>();
                // The view-model is updated only if a session exists once the sign-in dialog
                // returns; a cancelled sign-in leaves it unchanged.
                InteractiveAuth.ShowSignIn(auth, this, false);
                if (auth is { IsAuthenticated: true })
                {
                    _vm?.ApplySignedIn(auth.CurrentUser?.DisplayName, auth.CurrentUser?.Email);
                    // Re-derive the cloud content from the live session.
                    _vm?.ReloadCloudContent();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Sign-in flow failed");
            }
        }

        // --- Library-version poll: visibility-gated (see _versionTimer) ---

        private void OnWindowActivated(object? sender, EventArgs e)
        {
            // Start has no effect on a timer that is already running, so repeated activations do
            // not create extra timers.
            _versionTimer?.Start();
            // Probe right away on activation as well.
            ProbeLibraryVersion();
        }

        private void OnWindowDeactivated(object? sender, EventArgs e) =>
            _versionTimer?.Stop();

        /// <summary>
        /// async void is used because this is called from event handlers; every exception is caught
        /// here, since an unhandled one would surface on the dispatcher.
        /// </summary>
        private async void ProbeLibraryVersion()
        {
            if (_versionProbeInFlight) return;
            if (!IsLoaded || _vm?.Browse == null) return;

            _versionProbeInFlight = true;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, so clearing the flag never races
                // with a tick that reads it.
                await _vm.Browse.CheckLibraryVersionAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Library version probe dispatch failed");
            }
            finally
            {
                _versionProbeInFlight = false;
            }
        }
    }
}
