using System.Windows;
using Serilog;

namespace SmartBrowse.UI.Views.OrganisationBrowse.Sections;

/// <summary>
/// Organisation Settings page code-behind: anchor nav — clicking an
/// anchor RadioButton brings its section into view within the
/// Settings ScrollViewer.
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
            if (sender is not System.Windows.FrameworkElement fe) return;
            if (fe.Tag is not string anchorName) return;
            // FindName looks in this view's XAML namescope, so the Tag must match an x:Name
            // declared there.
            if (FindName(anchorName) is System.Windows.FrameworkElement element)
            {
                // BringIntoView scrolls the nearest enclosing ScrollViewer just enough to show the
                // element.
                element.BringIntoView();
            }
        }
        catch (Exception ex)
        {
            // Errors are logged rather than rethrown so a failed scroll can't break the checked
            // event.
            Log.Error(ex, "Org Settings nav scroll failed");
        }
    }
}
