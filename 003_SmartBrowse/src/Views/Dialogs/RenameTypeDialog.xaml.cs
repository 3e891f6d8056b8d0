using System;
using System.Windows;
using System.Windows.Input;
using Lordador.UI.Helpers;

namespace SmartBrowse.Views.Dialogs;

/// <summary>
/// Dialog that lets the user change the display name of a Revit element type. Code-behind
/// handles window dragging, input focus and standard dialog button wiring.
/// </summary>
public partial class RenameTypeDialog : Window
{
    /// <summary>
    /// DataContext must be a RenameTypeDialogViewModel, otherwise neither Enter nor Save can
    /// confirm.
    /// </summary>
    public RenameTypeDialog()
    {
        InitializeComponent();
    }

    private void NameInput_Loaded(object sender, RoutedEventArgs e)
    {
        // Focus and select-all are deferred to ApplicationIdle priority so they run
        // after the dialog has finished opening.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
            new Action(() =>
            {
                NameInput.Focus();
                // Focus() alone may give only logical focus. Keyboard.Focus makes typing go to the
                // box.
                System.Windows.Input.Keyboard.Focus(NameInput);
                NameInput.SelectAll();
            }));
    }

    /// <summary>Treat Enter as an implicit Save when the field has non-empty input.</summary>
    private void NameInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // With input that cannot be confirmed, Enter is left unhandled and the dialog stays open.
        if (e.Key == Key.Enter && DataContext is ViewModels.Shared.RenameTypeDialogViewModel vm
                               && vm.CanConfirm)
        {
            DialogResult = true;
            e.Handled = true;
        }
    }

    private void ConfirmBtn_Click(object sender, RoutedEventArgs e)
    {
        // This repeats the CanConfirm check behind the button's IsEnabled binding, in case the
        // click comes before the binding updates.
        if (DataContext is ViewModels.Shared.RenameTypeDialogViewModel vm && vm.CanConfirm)
            DialogResult = true;
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        DragMove();
    }
}
