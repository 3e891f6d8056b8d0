using System.Linq;
using System.Windows;
using System.Windows.Input;
using Lordador.UI.Helpers;

namespace SmartBrowse.Views.Dialogs;

/// <summary>
/// Dialog pro zobrazení chybových zpráv.
/// </summary>
public partial class ErrorDialog : Window
{
    public ErrorDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Zobrazí modal error dialog s danou zprávou a nadpisem.
    /// </summary>
    /// <param name="title">Titulek dialogu.</param>
    /// <param name="message">Detailní chybová zpráva.</param>
    public static void ShowMessage(string title, string message)
    {
        var dlg = new ErrorDialog
        {
            DataContext = new ViewModels.Shared.ErrorDialogViewModel(title, message)
        };

        // Resolve an owner so WindowStartupLocation=CenterOwner actually works.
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

        // Theme registration errors are ignored so an error can still be shown.
        try { ThemeManager.Register(dlg); } catch { }
        // The scope is disposed only after ShowDialog returns.
        using var _ = SmartBrowse.UI.Views.Shared.ModalScope.Enter();
        // There is nothing to decide, so the dialog result is ignored.
        dlg.ShowDialog();
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // The Close button is both IsDefault and IsCancel, so Enter and Escape land here too.
        DialogResult = false;
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        DragMove();
    }
}
