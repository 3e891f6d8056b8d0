using System.Linq;
using System.Windows;
using System.Windows.Input;
using Lordador.UI.Helpers;

namespace SmartBrowse.Views.Dialogs;

/// <summary>
/// Neutral yes/no confirmation dialog. Mirrors <see cref="ErrorDialog"/> structure
/// exactly: single ViewModel (<see cref="SmartBrowse.ViewModels.Shared.ConfirmDialogViewModel"/>),
/// modal hookpoint set by the host window, owner resolved from the first visible window.
///
/// Usage:
/// <code>
/// bool confirmed = ConfirmDialog.Confirm("Cancel", "Cancel exporting and delete the file already written?");
/// </code>
/// </summary>
public partial class ConfirmDialog : Window
{
    public ConfirmDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shows a modal confirmation dialog on top of all currently open windows and
    /// returns <c>true</c> when the user clicks Confirm, <c>false</c> otherwise.
    /// </summary>
    /// <param name="title">Dialog title bar text (e.g. "Cancel Export?").</param>
    /// <param name="message">Body text describing what the confirmation is about.</param>
    public static bool Confirm(string title, string message)
    {
        var dlg = new ConfirmDialog
        {
            DataContext = new ViewModels.Shared.ConfirmDialogViewModel(title, message)
        };

        // Owner is the first visible window other than this dialog. If there is no Application,
        // the null-conditional chain yields null and the dialog centres on screen instead.
        var owner = System.Windows.Application.Current?.Windows
            .OfType<Window>()
            .FirstOrDefault(w => w.IsVisible && w != dlg);

        if (owner != null)
        {
            dlg.Owner = owner;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // A failure to register the theme is ignored, so the dialog still opens without it.
        try { ThemeManager.Register(dlg); } catch { }

        // The modal scope stays entered for the whole ShowDialog call and is disposed when Confirm
        // returns.
        using var _ = SmartBrowse.UI.Views.Shared.ModalScope.Enter();
        // ShowDialog gives false or null for ✕, Cancel or Escape, so only the Confirm button
        // returns true.
        return dlg.ShowDialog() == true;
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void OnHeaderDrag(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, hence the check.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }
}
