/*
 * Collects the answer to deleting a library folder: confirm or cancel sets DialogResult, and after
 * a confirmed close the caller reads DeleteContents to learn whether the families inside are
 * deleted too.
 */
using System.Windows;
using System.Windows.Input;
using Lordador.UI.Helpers;
using SmartBrowse.ViewModels.Shared;

namespace SmartBrowse.Views.Dialogs;

public partial class DeleteFolderDialog : Window
{
    public DeleteFolderDialog()
    {
        InitializeComponent();
    }

    /// <summary>True when the user chose "delete all families" rather than "move them out".</summary>
    public bool DeleteContents => DeleteRadio.IsChecked == true;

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
        // Checked because DragMove throws unless the mouse button is down.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }
}
