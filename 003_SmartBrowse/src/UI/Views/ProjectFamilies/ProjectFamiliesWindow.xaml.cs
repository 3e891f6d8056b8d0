/*
 * Hosts the project families view-model as the window's data context and answers the browse
 * section's RequestPublish event by opening a Publish dialog, modal over this window, seeded with
 * the staged .rfa path and the selected family's name and category. Construction failures are
 * logged and rethrown, while a failure to open the dialog is only logged.
 */
using Serilog;
using System;
using System.Windows;
using SmartBrowse.Infrastructure.DI;
using SmartBrowse.Services.Dialog;
using SmartBrowse.Services.DalrebexBrowse;
using SmartBrowse.UI.ViewModels.ProjectFamilies;

namespace SmartBrowse.UI.Views.ProjectFamilies
{
    public partial class ProjectFamiliesWindow : BrowserWindowBase
    {
        public ProjectFamiliesWindow()
            : this(new ProjectFamiliesWindowViewModel())
        {
        }

        public ProjectFamiliesWindow(ProjectFamiliesWindowViewModel viewModel)
        {
            try
            {
                InitializeComponent();
                // OnRequestPublish later reads the view-model back from DataContext, so replacing
                // DataContext changes what gets published.
                DataContext = viewModel;
                // The browse section's publish action asks this window to open the Publish dialog.
                viewModel.Browse.RequestPublish += OnRequestPublish;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ProjectFamiliesWindow init failed");
                throw;
            }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>Opens the Publish dialog with the browse section's staged .rfa, plus the selected family's name and category.</summary>
        private void OnRequestPublish(object? sender, EventArgs e)
        {
            try
            {
                // Any missing link, such as no view-model or no selected family, yields nulls
                // passed straight into the dialog view-model rather than an early return.
                var vm = DataContext as ProjectFamiliesWindowViewModel;
                var rfaPath = vm?.Browse.PublishStagedRfaPath;
                var dalrebexClient = ServiceLocator.GetServiceOrDefault<IDalrebexApiClient>();
                var dialogs = ServiceLocator.GetServiceOrDefault<IDialogService>();
                var publish = new Publish.PublishDialog(new ViewModels.Publish.PublishDialogViewModel(rfaPath, vm?.Browse.SelectedFamily?.Name, vm?.Browse.SelectedFamily?.Category, string.Empty, dalrebexClient, dialogs))
                {
                    Owner = this,
                };
                // Modal over this window.
                publish.ShowDialog();
            }
            catch (Exception ex)
            {
                // Logged and swallowed, so a failed dialog does not propagate back into the browse
                // section's publish action.
                Log.Error(ex, "Publish dialog failed to open");
            }
        }
    }
}
