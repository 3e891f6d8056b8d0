/*
 * Asks the user how to handle one family whose name is already taken during an import, and returns
 * the choice as an ImportConflictResult. Resolve fills the window's texts from localization, picks
 * an owner and shows the window modally. Each answer button stores its action in _action and
 * closes with DialogResult true, while abort closes with false. Resolve maps any other outcome,
 * including closing the window some other way, to Abort with ApplyToAll off.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Lordador.UI.Helpers;
using SmartBrowse.ViewModels.Shared;

namespace SmartBrowse.Views.Dialogs;

/// <summary>What the user chose for one import conflict.</summary>
public struct ImportConflictResult
{
    public ImportConflictAction Action;
    public bool ApplyToAll;

    public ImportConflictResult(ImportConflictAction action, bool applyToAll)
    {
        Action = action;
        ApplyToAll = applyToAll;
    }
}

public partial class ImportConflictDialog : Window
{
    /// <summary>
    /// Starts as Abort. Resolve reads it only when the dialog returned true, which happens only
    /// through Close, so by then it has always been overwritten.
    /// </summary>
    private ImportConflictAction _action = ImportConflictAction.Abort;

    public ImportConflictDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Asks what to do with a replacement family whose target folder already holds a family
    /// with the same name. Modal on the current owner so the "abort" answer reads as belonging
    /// to the import wizard, not to a stray window.
    /// </summary>
    public static ImportConflictResult Resolve(string familyName, string folderName)
    {
        var dlg = new ImportConflictDialog();
        dlg.TitleText.Text = LocalizationService.GetString("Org_ConflictTitle");
        dlg.MessageText.Text = string.Format(
            LocalizationService.GetString("Org_ConflictMsg"), familyName, folderName);
        dlg.ApplyAllCheck.Content = LocalizationService.GetString("Org_ConflictApplyAll");
        dlg.SkipBtn.Content = LocalizationService.GetString("Action_Skip");
        dlg.KeepBtn.Content = LocalizationService.GetString("Org_KeepBoth");
        dlg.ReplaceBtn.Content = LocalizationService.GetString("Action_Replace");

        // The owner is the first visible window in the application's list other than this dialog.
        // With none, the dialog is centred on the screen instead.
        var owner = Application.Current?.Windows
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

        // Any exception from theme registration is ignored so the dialog still opens.
        try { ThemeManager.Register(dlg); } catch { }

        bool? result = dlg.ShowDialog();
        // The checkbox counts only for a confirmed answer. For example, ticking it and then
        // pressing abort gives Abort with ApplyToAll false.
        bool applyToAll = result == true && dlg.ApplyAllCheck.IsChecked == true;
        return new ImportConflictResult(
            result == true ? dlg._action : ImportConflictAction.Abort, applyToAll);
    }

    private void Close(ImportConflictAction action)
    {
        _action = action;
        DialogResult = true;
    }

    private void OnReplace(object sender, RoutedEventArgs e) => Close(ImportConflictAction.Replace);
    private void OnKeepBoth(object sender, RoutedEventArgs e) => Close(ImportConflictAction.KeepBoth);
    private void OnSkip(object sender, RoutedEventArgs e) => Close(ImportConflictAction.Skip);
    private void OnAbort(object sender, RoutedEventArgs e) => DialogResult = false;

    private void OnHeaderDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }
}
