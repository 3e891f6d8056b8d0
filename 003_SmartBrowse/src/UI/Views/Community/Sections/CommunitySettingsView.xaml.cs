/*
 * Community settings section where a checked nav item scrolls the element named in its Tag into
 * view. Lookup or scroll errors are logged, not thrown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Serilog;
using SmartBrowse.UI.Views.Shared;

namespace SmartBrowse.UI.Views.Community.Sections;

public partial class CommunitySettingsView : UserControl
{
    public CommunitySettingsView()
    {
        this.InitializeComponent();
    }

    private void OnSettingsNavChecked(object sender, RoutedEventArgs e)
    {
        try
        {
            // An unmatched or missing Tag name is ignored and nothing scrolls.
            if (sender is FrameworkElement fe && fe.Tag is string name
                && FindName(name) is FrameworkElement target)
            {
                target.BringIntoView();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Community settings nav scroll failed");
        }
    }
}
