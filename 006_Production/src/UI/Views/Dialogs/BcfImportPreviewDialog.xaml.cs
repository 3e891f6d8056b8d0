using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Lordador.UI.Windows;
using Serilog;
using Production.UI.ViewModels.Import;
using Production.Services.Data.Bcfzip;

namespace Production.UI.Views.Dialogs;

/// <summary>
/// The "New Issues from BCFzip" preview window: a custom title bar, its own
/// close control, and an Esc hook. A close while the preview is writing asks
/// first; the ViewModel decides whether the window may go.
/// </summary>
public partial class BcfImportPreviewDialog : ChromedDialogBase
{
    private readonly BcfImportPreviewViewModel _vm;

    internal BcfImportPreviewDialog(BcfImportPreviewViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        _vm.CloseRequested += OnCloseRequested;
    }

    /// <summary>
    /// Shows the preview modally and returns the ViewModel's report of how it ended.
    /// </summary>
    internal static BcfImportReport? ShowFor(Window? owner, BcfImportPreviewViewModel vm)
    {
        var dialog = new BcfImportPreviewDialog(vm);
        // Without an owner the dialog is shown unowned and gets no relation to the host window.
        if (owner != null) dialog.Owner = owner;
        dialog.ShowDialog();
        // The window has been closed by now; the outcome is read only from the ViewModel, and may
        // be null.
        return vm.Report;
    }

    /// <remarks>
    /// The window closes on the ViewModel's request, never on a DialogResult:
    /// the caller reads the ViewModel, not the result of ShowDialog().
    /// </remarks>
    private void OnCloseRequested(object? sender, EventArgs e) => Close();

    /// <remarks>
    /// Every close, from the ViewModel, the title bar or the owner, goes
    /// through the ViewModel's TryClose, which decides whether the window
    /// goes at all.
    /// </remarks>
    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // A cancel already set by the base class is respected, and TryClose is not asked at all.
        if (e.Cancel) return;
        try
        {
            // A false answer keeps the window open; only a true answer lets the close go ahead.
            if (!_vm.TryClose()) e.Cancel = true;
        }
        catch (Exception ex)
        {
            // Answering nothing would leave the window closing on a decision
            // the member never heard asked.
            Log.Error(ex, "BCF import: the preview could not decide whether to close");
        }
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        // Esc asks for the same stop as the X while a stop is on offer. An
        // already handled event is skipped, so an open combo closes on the
        // first Esc and the stop is asked for on the second.
        if (e.Key != Key.Escape || e.Handled || !_vm.ShowsStop) return;
        e.Handled = true;
        try
        {
            _vm.TryClose();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "BCF import: Escape could not ask for the stop");
        }
    }

    /// <remarks>Unhooked because the ViewModel may outlive the window, and a
    /// retained handler would act on a closed dialog.</remarks>
    protected override void OnClosed(EventArgs e)
    {
        // Unhooked before the base call, so a close request raised afterwards cannot reach this
        // dialog.
        _vm.CloseRequested -= OnCloseRequested;
        base.OnClosed(e);
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => BeginDrag(sender, e);

    /// <summary>
    /// A closed dropdown hands the wheel to its parent, so scrolling over it
    /// moves the window instead of changing its selection; an open one keeps
    /// the wheel for its own list.
    /// </summary>
    private void Combo_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ComboBox combo || combo.IsDropDownOpen) return;
        // Handled even when there is no parent, so a closed dropdown never changes selection by
        // wheel.
        e.Handled = true;
        if (VisualTreeHelper.GetParent(combo) is not UIElement parent) return;
        // A fresh event is raised on the parent, because re-raising the handled one would stop it
        // from bubbling.
        parent.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = MouseWheelEvent,
            Source = combo,
        });
    }
}
