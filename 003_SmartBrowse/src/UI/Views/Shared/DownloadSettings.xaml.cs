/*
 * Download settings tab that loads its XAML, then binds to its own new DownloadSettingsViewModel
 * instead of an inherited data context.
 */
using System.Windows.Controls;
using SmartBrowse.UI.ViewModels.Shared.Cloud;

namespace SmartBrowse.UI.Views.Shared;

public partial class DownloadSettings : System.Windows.Controls.UserControl
{
    public DownloadSettings()
    {
        InitializeComponent();
        DataContext = new DownloadSettingsViewModel();
    }
}
