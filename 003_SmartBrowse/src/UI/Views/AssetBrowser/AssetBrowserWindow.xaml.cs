/*
 * Hosts the asset browser window and opens the publish dialog for the selected family. The
 * constructor loads the markup, binds the given view model and subscribes to its Browse section's
 * publish request. When that request fires, the handler reads the selected family's model, gets
 * services from the service locator and shows a modal dialog owned by this window. Errors during
 * construction are logged and rethrown; errors while opening the dialog are only logged.
 */
using System;
using System.Windows;
using SmartBrowse.Infrastructure.DI;
using SmartBrowse.Services.Dialog;
using SmartBrowse.Services.DalrebexBrowse;
using SmartBrowse.UI.ViewModels.AssetBrowser;
using SmartBrowse.UI.ViewModels.Publish;
using SmartBrowse.UI.Views.Publish;
using Serilog;

namespace SmartBrowse.UI.Views.AssetBrowser;

/// <summary>Asset Browser shell window. Its DataContext is the window view model, whose
/// Browse section can ask for the publish dialog.</summary>
public partial class AssetBrowserWindow : BrowserWindowBase
{
    /// <summary>
    /// Builds a new view model and hands it to the main constructor.
    /// </summary>
    public AssetBrowserWindow() : this(new AssetBrowserWindowViewModel()) { }

    public AssetBrowserWindow(AssetBrowserWindowViewModel viewModel)
    {
        try
        {
            InitializeComponent();
            DataContext = viewModel;
            viewModel.Browse.RequestPublish += OnRequestPublish;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "AssetBrowserWindow init failed");
            // Rethrowing keeps the original exception, so the caller still sees the failed
            // construction after it is logged.
            throw;
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>Opens the publish dialog prefilled from the selected family.</summary>
    private void OnRequestPublish(object sender, EventArgs e)
    {
        try
        {
            var model = (DataContext as AssetBrowserWindowViewModel)?.Browse.SelectedFamily?.Model;
            // With no selection or no model behind it, the handler returns and no dialog opens.
            if (model == null) return;

            var api = ServiceLocator.GetServiceOrDefault<IDalrebexApiClient>();
            var dialog = ServiceLocator.GetServiceOrDefault<IDialogService>();
            // A blank or whitespace-only RevitVersion falls back to MinRevitVersion; for example,
            // "  " becomes the minimum version.
            var revit = string.IsNullOrWhiteSpace(model.RevitVersion)
                ? model.MinRevitVersion : model.RevitVersion;

            var vm = new PublishDialogViewModel(model.FilePath, model.Name, model.Category,
                revit, api, dialog);
            // Setting Owner keeps the dialog above this window, and ShowDialog blocks until it
            // closes.
            new PublishDialog(vm) { Owner = this }.ShowDialog();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Publish dialog failed to open");
        }
    }
}
