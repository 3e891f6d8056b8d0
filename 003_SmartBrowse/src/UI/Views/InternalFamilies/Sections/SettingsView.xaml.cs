namespace SmartBrowse.UI.Views.InternalFamilies.Sections;

using System.Windows;
using System.Windows.Controls;
using Serilog;

/// <summary>
/// Internal settings: General, Appearance and Licence groups on one page.
/// The nav radios scroll their group into view when checked.
/// </summary>
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Scroll the page so the radio's target group (named by its Tag) is in view.
    /// </summary>
    private void OnSettingsNavChecked(object sender, RoutedEventArgs e)
    {
        try
        {
            // The radio's Tag must equal an x:Name in this view; an unknown or missing name simply
            // does not scroll.
            if (sender is FrameworkElement radio && radio.Tag is string name &&
                this.FindName(name) is FrameworkElement target)
            {
                // BringIntoView lets the enclosing ScrollViewer scroll just enough to show the
                // group.
                target.BringIntoView();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Settings nav scroll failed");
        }
    }
}
