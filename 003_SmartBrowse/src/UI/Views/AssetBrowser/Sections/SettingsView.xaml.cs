/*
 * Settings section whose nav items scroll the panel. A checked item's Tag names an element in this
 * view, FindName looks it up, and the element is brought into view. Errors are logged, not thrown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Serilog;
using SmartBrowse.UI.Views.Shared;

namespace SmartBrowse.UI.Views.AssetBrowser.Sections;

/// <summary>Settings section.</summary>
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        this.InitializeComponent();
    }

    /// <summary>Left group nav — scroll the panel to that settings group.</summary>
    private void OnSettingsNavChecked(object sender, RoutedEventArgs e)
    {
        try
        {
            // Nothing happens when the sender has no string Tag or no element in this namescope
            // has that name.
            if (sender is FrameworkElement fe && fe.Tag is string name
                && FindName(name) is FrameworkElement target)
            {
                target.BringIntoView();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Settings nav scroll failed");
        }
    }
}
