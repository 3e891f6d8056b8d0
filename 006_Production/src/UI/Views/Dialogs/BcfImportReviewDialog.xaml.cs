using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Lordador.UI.Windows;
using Serilog;
using Production.UI.ViewModels.Import;

namespace Production.UI.Views.Dialogs;

/// <summary>
/// Reviews the "New Issues from BCFzip" and writes the ticked ones. A close
/// during the write asks first; the ViewModel's TryClose decides whether the
/// window may go.
/// </summary>
public partial class BcfImportReviewDialog : ChromedDialogBase
{
    private readonly BcfImportReviewViewModel _vm;

    internal BcfImportReviewDialog(BcfImportReviewViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        _vm.CloseRequested += OnCloseRequested;
    }

    /// <summary>Shows the review modally.</summary>
    internal static void ShowFor(Window? owner, BcfImportReviewViewModel vm)
    {
        var dialog = new BcfImportReviewDialog(vm);
        if (owner != null) dialog.Owner = owner;
        // Returns nothing; what was written is read from the ViewModel by the caller.
        dialog.ShowDialog();
    }

    /// <remarks>
    /// No DialogResult here: close requests also arrive from code while the
    /// write is still running.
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
        // A cancel already set by the base class wins; TryClose is not asked.
        if (e.Cancel) return;
        try
        {
            // Only a true answer lets the window go, so a close during the write can be refused.
            if (!_vm.TryClose()) e.Cancel = true;
        }
        catch (Exception ex)
        {
            // Answering nothing would leave the window closing on a decision
            // the member never heard asked.
            Log.Error(ex, "BCF import review: the window could not decide whether to close");
        }
    }

    /// <remarks>Unhooked because the ViewModel may outlive the window, and a
    /// retained handler would act on a closed dialog.</remarks>
    protected override void OnClosed(EventArgs e)
    {
        // Released because the ViewModel may outlive the dialog.
        _vm.CloseRequested -= OnCloseRequested;
        base.OnClosed(e);
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => BeginDrag(sender, e);
}
