/*
 * Hosts the publish view-model in a window sized to the screen's work area, and closes itself
 * whenever the view-model raises RequestClose. The constructor subscribes to RequestClose, the
 * loaded handler registers the theme and hands off to the view-model, and OnClosed removes the
 * subscription. On close, the dialog also detaches the view-model and, when the view-model asks
 * for it, queues the Manage window for the new family. Exceptions in these handlers are logged and
 * swallowed, except in the constructor, which logs and rethrows.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Serilog;
using Lordador.UI.Helpers;
using SmartBrowse.UI.ViewModels.Publish;

namespace SmartBrowse.UI.Views.Publish;

public partial class PublishDialog : Window
{
    public PublishDialog() : this(new PublishDialogViewModel())
    {
    }

    public PublishDialog(PublishDialogViewModel viewModel)
    {
        try
        {
            InitializeComponent();

            var workArea = SystemParameters.WorkArea;
            // Caps the size at 800 by 600 and leaves a 40-pixel margin inside the work area, but
            // never goes below the XAML minimums: a 700-high work area gives min(800, 660) = 660,
            // while 1080 gives 800.
            Height = Math.Max(MinHeight, Math.Min(800, workArea.Height - 40));
            Width  = Math.Max(MinWidth,  Math.Min(600, workArea.Width  - 40));

            // A null argument gets a fresh view-model, so DataContext and ViewModel are non-null
            // after construction.
            var vm = viewModel ?? new PublishDialogViewModel();
            DataContext = vm;

            // This subscription is removed in OnClosed so the view-model does not keep a closed
            // window alive.
            vm.RequestClose += OnRequestClose;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "PublishDialog init failed");
            // The exception is rethrown after logging, so the caller still sees the dialog failed
            // to construct.
            throw;
        }
    }

    /// <summary>
    /// Returns null if DataContext has been replaced with something other than the publish
    /// view-model.
    /// </summary>
    public PublishDialogViewModel? ViewModel => DataContext as PublishDialogViewModel;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            ThemeManager.Register(this);
        }
        catch (System.Exception ex)
        {
            Log.Error(ex, "PublishDialog theme registration failed");
        }

        // Hand off to the view-model once the window has loaded.
        try { ViewModel?.OnDialogLoaded(); }
        catch (Exception ex) { Log.Error(ex, "PublishDialog loaded hand-off failed"); }
    }

    private void OnRequestClose(object? sender, EventArgs e)
    {
        try { Close(); }
        catch (Exception ex) { Log.Error(ex, "PublishDialog close failed"); }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private void OnHeaderDrag(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // Only drags while the button is still held, because DragMove throws if the button has
            // already been released.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
        }
        catch (InvalidOperationException) { /* drag release races */ }
    }

    private void OnLicenceTextClick(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // Clicking the licence text flips acceptance, as clicking a checkbox label would.
            if (ViewModel is not null) ViewModel.LicenceAccepted = !ViewModel.LicenceAccepted;
        }
        catch (Exception ex) { Log.Error(ex, "PublishDialog licence toggle failed"); }
    }

    private void OnDialogClosed(object? sender, EventArgs e)
    {
        // The view-model is captured before Detach, so the ShowManage flags are still read from it
        // afterwards.
        var detachVm = ViewModel;
        try { detachVm?.Detach(); }
        catch (Exception ex) { Log.Error(ex, "PublishDialog detach failed"); }

        // Publish's whole job is creating the family discover is about to show. Open on Manage then,
        // rather than leaving the author to find their own family under Browse.
        //
        // Posted to the dispatcher rather than run inside this dialog's Closed event, so the Manage
        // window is not created while the dialog is still closing.
        if (detachVm is null || !detachVm.ShowManageRequested) return;
        // The family id is copied into a local, so the queued action does not reach back into the
        // detached view-model.
        var familyId = detachVm.ShowManageFamilyId;
        try
        {
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    try { SmartBrowse.Infrastructure.CommunityWindowHost.ShowManage(familyId); }
                    catch (Exception ex) { Log.Error(ex, "PublishDialog: opening Manage failed"); }
                }),
                System.Array.Empty<object>());
        }
        catch (Exception ex) { Log.Error(ex, "PublishDialog: Manage hand-off failed"); }
    }

    protected override void OnClosed(EventArgs e)
    {
        try
        {
            // The pattern match skips the unsubscribe when DataContext is no longer the publish
            // view-model.
            if (DataContext is PublishDialogViewModel vm) vm.RequestClose -= OnRequestClose;
        }
        catch (Exception ex) { Log.Error(ex, "PublishDialog cleanup failed"); }
        // base.OnClosed sits outside the try, so the Closed event is raised even if cleanup
        // throws.
        base.OnClosed(e);
    }
}
