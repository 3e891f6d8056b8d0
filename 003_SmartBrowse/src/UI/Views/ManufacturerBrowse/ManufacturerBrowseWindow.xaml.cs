/*
 * Hosts the manufacturers cloud browser around a view model that it subscribes to at construction
 * and detaches when the window closes. The constructor sets the view model as DataContext, hooks
 * its sign-in request and session-expiry reauthentication, and registers the Closed handler that
 * undoes the subscription. Escape presses and clicks on the account and notification backdrops
 * only close overlays, through view-model state or commands. A sign-in request runs the shared
 * sign-in dialog and then passes the signed-in user's name and email back to the view model.
 */
using SmartBrowse.Infrastructure.DI;
using SmartBrowse.Services.Auth;
using SmartBrowse.UI.ViewModels.ManufacturerBrowse;
using SmartBrowse.UI.ViewModels.Shared.Cloud;
using Lordador.Auth.Supabase;
using Serilog;
using System.Windows;
using System.Windows.Input;

namespace SmartBrowse.UI.Views.ManufacturerBrowse;

/// <summary>
/// Manufacturers cloud browser window; holds its own
/// <see cref="ManufacturerBrowseWindowViewModel"/>.
/// </summary>
public partial class ManufacturerBrowseWindow : BrowserWindowBase
{
    private readonly ManufacturerBrowseWindowViewModel? _vm;

    /// <summary>
    /// Lets the window be created without supplying a view model by chaining to the main
    /// constructor with a freshly created one.
    /// </summary>
    public ManufacturerBrowseWindow()
        : this(new ManufacturerBrowseWindowViewModel())
    {
    }

    public ManufacturerBrowseWindow(ManufacturerBrowseWindowViewModel viewModel)
    {
        try
        {
            InitializeComponent();

            _vm = viewModel;
            DataContext = viewModel;

            // View owns the VM lifecycle: handlers are removed again when the window closes.
            if (_vm is not null)
            {
                _vm.SignInRequested += OnSignInRequested;
                EnableSessionExpiryReauth(_vm);
            }

            Closed += OnWindowClosed;
        }
        catch (Exception ex)
        {
            // The exception is logged and rethrown, so the caller still sees the construction
            // failure.
            Log.Error(ex, "ManufacturerBrowseWindow init failed");
            throw;
        }
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        try
        {
            // Mirrors the constructor's null check: without a view model nothing was subscribed,
            // so there is nothing to undo.
            if (_vm is null) return;
            // Removing the handler drops the view model's delegate that references this window
            // once it is closed.
            _vm.SignInRequested -= OnSignInRequested;
            _vm.Detach();
        }
        catch (Exception ex)
        {
            // Errors during detach are only logged as warnings and swallowed, so they cannot
            // interrupt the window closing.
            Log.Warning(ex, "ManufacturerBrowseWindow detach failed");
        }
    }

    private void AccountBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_vm is not null) _vm.IsAccountOpen = false;
    }

    private void NotifBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            _vm?.Notifications?.CloseCommand.Execute(null);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Closing notifications failed");
        }
    }

    /// <summary>
    /// Escape priority: open image viewer → notifications
    /// panel → account popover.
    /// </summary>
    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        try
        {
            // Each branch closes a single overlay and marks the key handled, so one press closes
            // only the highest-priority open overlay: with the image viewer and notifications both
            // open, the first Escape closes the viewer and the second closes the panel.
            if (e.Key != Key.Escape || _vm is null) return;

            var gallery = _vm.Browse?.Detail?.Gallery;
            if (gallery is not null && gallery.IsViewerOpen)
            {
                gallery.IsViewerOpen = false;
                e.Handled = true;
                return;
            }
            if (_vm.Notifications is not null && _vm.Notifications.IsPanelOpen)
            {
                _vm.Notifications.CloseCommand.Execute(null);
                e.Handled = true;
                return;
            }
            if (_vm.IsAccountOpen)
            {
                _vm.IsAccountOpen = false;
                e.Handled = true;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Manufacturers: Escape handling failed");
        }
    }

    /// <summary>
    /// Opens the shared interactive sign-in dialog over this browser and
    /// applies the signed-in user once the session is restored.
    /// </summary>
    private void OnSignInRequested(object? sender, EventArgs e)
    {
        try
        {
            // auth may be null here; the check after the dialog then skips applying a user.
            var auth = ServiceLocator.GetServiceOrDefault<ISupabaseAuthService>();
            InteractiveAuth.ShowSignIn(auth, this, false);
            // Authentication state is read after ShowSignIn returns, so a cancelled or failed
            // sign-in leaves the view model unchanged.
            if (auth is not null && auth.IsAuthenticated)
            {
                // A missing CurrentUser passes null for both name and email.
                _vm?.ApplySignedIn(auth.CurrentUser?.DisplayName, auth.CurrentUser?.Email);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Sign-in flow failed");
        }
    }
}
