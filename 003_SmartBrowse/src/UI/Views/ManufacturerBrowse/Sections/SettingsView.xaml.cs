using System.Windows;
using Serilog;

namespace SmartBrowse.UI.Views.ManufacturerBrowse.Sections;

/// <summary>
/// Manufacturers Settings page code-behind: anchor nav — clicking an
/// anchor RadioButton brings its group into view within the Settings ScrollViewer.
/// Same approach as the Organisations Settings page.
/// </summary>
public partial class SettingsView : System.Windows.Controls.UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Anchor nav: scroll the section identified by the RadioButton's Tag into view.
    /// </summary>
    private void OnSettingsNavChecked(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not FrameworkElement fe) return;
            if (fe.Tag is not string anchorName) return;
            // Names are resolved in this view's namescope; an unknown Tag is ignored without
            // error.
            if (FindName(anchorName) is FrameworkElement element)
            {
                // Scrolls the nearest enclosing ScrollViewer until the section is visible.
                element.BringIntoView();
            }
        }
        catch (Exception ex)
        {
            // Logged and swallowed so a bad anchor can't break the nav buttons.
            Log.Error(ex, "Manufacturer settings nav scroll failed");
        }
    }
}
