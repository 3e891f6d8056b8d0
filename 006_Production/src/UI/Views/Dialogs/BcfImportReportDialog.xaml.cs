using System;
using System.Windows;
using System.Windows.Input;
using Lordador.UI.Windows;
using Production.UI.ViewModels.Import;

namespace Production.UI.Views.Dialogs;

/// <summary>
/// The import report. Closed by its own button and the ✕ alone — there is no
/// keystroke for it.
/// </summary>
public partial class BcfImportReportDialog : ChromedDialogBase
{
    private readonly BcfImportReportViewModel _vm;

    internal BcfImportReportDialog(BcfImportReportViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        _vm.CloseRequested += OnCloseRequested;
    }

    /// <summary>Shows the report; true when the member chose to review what it describes.</summary>
    internal static bool ShowFor(Window? owner, BcfImportReportViewModel vm)
    {
        var dialog = new BcfImportReportDialog(vm);
        if (owner != null) dialog.Owner = owner;
        dialog.ShowDialog();
        // Read after the modal loop returns, so it reflects the member's last choice before
        // closing.
        return vm.ReviewRequested;
    }

    /// <remarks>
    /// No DialogResult here: the caller reads the ViewModel, not the result of ShowDialog().
    /// </remarks>
    private void OnCloseRequested(object? sender, EventArgs e)
    {
        // Unhooked before Close, so a repeated request during closing cannot call Close again.
        _vm.CloseRequested -= OnCloseRequested;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Also unhooked here for closes from the ✕, which never pass through OnCloseRequested.
        _vm.CloseRequested -= OnCloseRequested;
        base.OnClosed(e);
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => BeginDrag(sender, e);
}
