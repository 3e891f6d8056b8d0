/*
 * Shows the internal families browser and handles publish requests from its browse section. The
 * selected family is exported through the Revit service to a temporary file, and a modal publish
 * dialog is then opened on that path. Closing the window only hides it unless the base class
 * allows a real close, so the same instance and its view model survive between openings.
 */
namespace SmartBrowse.UI.Views.InternalFamilies;

using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Serilog;
using SmartBrowse.Infrastructure.DI;
using SmartBrowse.Services.Dialog;
using SmartBrowse.Services.DalrebexBrowse;
using SmartBrowse.UI.ViewModels.InternalFamilies;
using Lordador.UI.Helpers;

/// <summary>
/// The internal families browser. Publish exports the selected family to a
/// temporary .rfa copy, then opens the publish dialog.
/// </summary>
public partial class InternalFamiliesWindow : BrowserWindowBase
{
    public InternalFamiliesWindow()
        : this(new InternalFamiliesWindowViewModel())
    {
    }

    public InternalFamiliesWindow(InternalFamiliesWindowViewModel viewModel)
    {
        try
        {
            this.InitializeComponent();
            this.DataContext = viewModel;
            // Publish requests arrive from the browse section as an event, and this handler
            // gathers the Revit and API services itself through the service locator.
            viewModel.Browse.RequestPublish += this.OnRequestPublish;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "InternalFamiliesWindow init failed");
            throw;
        }
    }

    /// <summary>
    /// Goes through Close, so OnClosing decides whether the window is really closed or only hidden.
    /// </summary>
    private void OnCloseClick(object sender, RoutedEventArgs e) => this.Close();

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!this.AllowClose)
        {
            // Hide instead of closing so the window keeps its state.
            e.Cancel = true;
            this.Hide();
            return;
        }

        base.OnClosing(e);
    }

    /// <summary>
    /// The method is async void because it is an event handler. Every failure, including one in the
    /// awaited export, is caught here, logged and shown as an error dialog rather than escaping to
    /// the dispatcher.
    /// </summary>
    private async void OnRequestPublish(object? sender, EventArgs e)
    {
        IDialogService? dialogs = ServiceLocator.GetServiceOrDefault<IDialogService>();
        try
        {
            if (this.DataContext is not InternalFamiliesWindowViewModel viewModel ||
                viewModel.Browse.SelectedFamily is not { } family)
            {
                return;
            }

            var revit = ServiceLocator.GetServiceOrDefault<SmartBrowse.Services.Revit.IRevitFamilyService>();
            var api = ServiceLocator.GetServiceOrDefault<IDalrebexApiClient>();
            // Both services are required; without either, the user gets a service-unavailable
            // error and nothing is exported.
            if (revit is null || api is null)
            {
                dialogs?.ShowError(
                    LocalizationService.GetString("Lib_Err_PublishFailedTitle"),
                    LocalizationService.GetString("Lib_Err_ServiceUnavailable"));
                return;
            }

            // The previous override cursor is saved and restored in finally, so a throwing export
            // never leaves the wait cursor stuck.
            var prevCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            SmartBrowse.Services.Revit.FamilyExportResult? export;
            try
            {
                export = await revit.ExportFamilyToTempAsync(family.Model.FamilyId);
            }
            finally
            {
                Mouse.OverrideCursor = prevCursor;
            }

            if (export is null || !export.Success)
            {
                // The export's own error text is preferred, and a null result or an empty Error
                // falls back to the generic export-failed message.
                dialogs?.ShowError(
                    LocalizationService.GetString("Lib_Err_ExportFailedTitle"),
                    string.IsNullOrEmpty(export?.Error)
                        ? LocalizationService.GetString("Lib_Err_ExportFamilyFailed")
                        : export.Error);
                return;
            }

            var dialog = new SmartBrowse.UI.Views.Publish.PublishDialog(
                new SmartBrowse.UI.ViewModels.Publish.PublishDialogViewModel(
                    export.Path,
                    family.Name,
                    family.Category,
                    revit.RevitVersion,
                    api,
                    dialogs))
            {
                Owner = this,
            };
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Publish dialog failed to open");
            dialogs?.ShowError(
                LocalizationService.GetString("Lib_Err_PublishFailedTitle"),
                ex.Message);
        }
    }
}
