/*
 * Hosts the community catalog as a top-level window that turns view-model request events into
 * dialogs and handles its overlay layers itself. The constructor wires five view-model events to
 * handlers that open either the sign-in window or the publish dialog in one of its create,
 * new-version, corrected-version or resume forms, always passing this window as owner. Activation
 * refreshes document statuses, and Escape and backdrop clicks close overlay layers in a fixed
 * order. On close, the request handlers are unhooked and the view model is detached, after which
 * this window no longer reacts to its requests.
 */
namespace SmartBrowse.UI.Views.Community;

using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Serilog;
using SmartBrowse.Infrastructure.DI;
using SmartBrowse.Models.Cloud;
using SmartBrowse.UI.ViewModels.Community;
using SmartBrowse.UI.ViewModels.Shared.Cloud;
using SmartBrowse.UI.Views.Shared.Cloud;

/// <summary>
/// The community catalog browser — a standalone top-level window. It
/// unsubscribes from its view model when closed and refreshes the document
/// status on activation.
/// </summary>
public partial class CommunityBrowseWindow : BrowserWindowBase
{
    /// <summary>
    /// Null only if a caller passes null despite the non-nullable parameter; every use below is
    /// guarded for that case.
    /// </summary>
    private readonly CommunityBrowseWindowViewModel? _vm;

    public CommunityBrowseWindow()
        : this(new CommunityBrowseWindowViewModel())
    {
    }

    public CommunityBrowseWindow(CommunityBrowseWindowViewModel viewModel)
    {
        try
        {
            this.InitializeComponent();
            this._vm = viewModel;
            this.DataContext = viewModel;
            if (this._vm is not null)
            {
                this._vm.SignInRequested += this.OnSignInRequested;
                this._vm.PublishRequested += this.OnPublishRequested;
                this._vm.NewVersionRequested += this.OnNewVersionRequested;
                this._vm.CorrectedVersionRequested += this.OnCorrectedVersionRequested;
                this._vm.ResumeUploadRequested += this.OnResumeUploadRequested;
                this.EnableSessionExpiryReauth(this._vm);
            }

            // Closed and Activated are hooked whether or not a view model exists, and both
            // handlers cope with a null one.
            this.Closed += this.OnWindowClosed;
            this.Activated += this.OnWindowActivated;
        }
        catch (Exception ex)
        {
            // Construction failures are logged and rethrown, so the caller never receives a
            // half-built window.
            Log.Error(ex, "CommunityBrowseWindow init failed");
            throw;
        }
    }

    public CommunityBrowseWindowViewModel? ViewModel => this._vm;

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        try
        {
            // The Activated handler and the five request handlers are removed so the view model
            // holds no references back to the closed window before it is detached.
            this.Activated -= this.OnWindowActivated;
            if (this._vm is not null)
            {
                this._vm.SignInRequested -= this.OnSignInRequested;
                this._vm.PublishRequested -= this.OnPublishRequested;
                this._vm.NewVersionRequested -= this.OnNewVersionRequested;
                this._vm.CorrectedVersionRequested -= this.OnCorrectedVersionRequested;
                this._vm.ResumeUploadRequested -= this.OnResumeUploadRequested;
            }

            this._vm?.Detach();
        }
        catch (Exception ex)
        {
            // Teardown errors are only logged as warnings, because the window is already closed
            // and nothing rethrows.
            Log.Warning(ex, "CommunityBrowseWindow detach failed");
        }
    }

    private void OnWindowActivated(object? sender, EventArgs e)
    {
        try
        {
            // Families can change in Revit while this window stays open, so
            // refresh the local document statuses whenever it is activated.
            this._vm?.RefreshDocumentStatus();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Community: status bar refresh failed");
        }
    }

    private void OnPublishRequested(object? sender, EventArgs e)
    {
        SmartBrowse.UI.Views.Publish.PublishDialogLauncher.OpenFromCommunityWindow(this, this._vm);
    }

    private void OnNewVersionRequested(CommunityContribution family)
    {
        SmartBrowse.UI.Views.Publish.PublishDialogLauncher.OpenUpdate(
            this,
            this._vm,
            family,
            SmartBrowse.UI.Logic.Cloud.PublishMode.NewVersion);
    }

    private void OnCorrectedVersionRequested(
        CommunityContribution family, CommunitySubmission rejected)
    {
        SmartBrowse.UI.Views.Publish.PublishDialogLauncher.OpenUpdate(
            this,
            this._vm,
            family,
            SmartBrowse.UI.Logic.Cloud.PublishMode.CorrectedVersion,
            rejected);
    }

    private void OnResumeUploadRequested(CommunityContribution family)
    {
        SmartBrowse.UI.Views.Publish.PublishDialogLauncher.OpenResume(
            this,
            this._vm,
            family);
    }

    // ═══════════ Account / Notifications chrome ══════════
    // Escape closes the innermost open layer:
    //   - full-screen image viewer open → close the viewer
    //   - notifications panel open → close it
    //   - account popover open → close it
    //   - nothing open → the key propagates.
    // A click on a backdrop closes its layer.
    private void AccountBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (this._vm is not null)
        {
            this._vm.IsAccountOpen = false;
        }
    }

    private void NotifBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // A missing notifications view model means there is no panel to close, so the click is
            // ignored.
            var n = this._vm?.Notifications;
            if (n is null)
            {
                return;
            }

            n.CloseCommand.Execute(null);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Community: closing notifications failed");
        }
    }

    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        try
        {
            // Only Escape is handled, and each press closes at most one layer, topmost first. With
            // the image viewer and the notifications panel both open, the first Escape closes the
            // viewer, the second closes the panel, and a third falls through if the account
            // popover is shut.
            if (e.Key != Key.Escape || this._vm is null)
            {
                return;
            }

            // The image viewer is the topmost layer: close it first.
            var vm = this._vm.Browse?.Detail?.Gallery;
            if (vm is not null && vm.IsViewerOpen)
            {
                vm.IsViewerOpen = false;
                e.Handled = true;
                return;
            }

            if (this._vm.Notifications is not null &&
                this._vm.Notifications.IsPanelOpen)
            {
                this._vm.Notifications.CloseCommand.Execute(null);
                e.Handled = true;
                return;
            }

            // When no layer is open, Handled stays false and Escape propagates to other handlers.
            if (this._vm.IsAccountOpen)
            {
                this._vm.IsAccountOpen = false;
                e.Handled = true;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Community: Escape handling failed");
        }
    }

    // ═══════════ Interactive sign-in ══════════
    private void OnSignInRequested(object? sender, EventArgs e)
    {
        try
        {
            // The auth service may be absent. It is still handed to ShowSignIn, and the null check
            // afterwards keeps a missing service from being treated as signed in.
            var auth = ServiceLocator.GetServiceOrDefault<Lordador.Auth.Supabase.ISupabaseAuthService>();
            // Dismissing the sign-in window just returns here.
            SmartBrowse.Services.Auth.InteractiveAuth.ShowSignIn(auth, this);
            // The result is read from the service state after the sign-in window returns, so a
            // dismissed sign-in leaves the view model untouched. A missing CurrentUser passes a
            // null name and email.
            if (auth is not null && auth.IsAuthenticated)
            {
                this._vm?.ApplySignedIn(auth.CurrentUser?.DisplayName, auth.CurrentUser?.Email);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Community: sign-in flow failed");
        }
    }
}
