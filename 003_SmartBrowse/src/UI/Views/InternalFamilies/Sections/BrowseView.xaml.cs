/*
 * Adds mouse behaviour to the internal families types list on top of its bindings. A right-click
 * selects the row under the pointer, and a double-click opens type properties through the section
 * view model's command.
 */
namespace SmartBrowse.UI.Views.InternalFamilies.Sections;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Serilog;
using SmartBrowse.UI.ViewModels.InternalFamilies.Sections;

/// <summary>Internal families browse section.</summary>
public partial class BrowseView : UserControl
{
    public BrowseView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Select the row under a right-click before the type ContextMenu opens
    /// (bound commands would otherwise act on the previous selection).
    /// </summary>
    private void OnTypesListRightClick(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // Walks up the visual tree from the clicked element to its ListBoxItem. Clicks on
            // empty list space reach the root, yield null and change nothing.
            DependencyObject? source = e.OriginalSource as DependencyObject;
            while (source is not null and not ListBoxItem)
            {
                source = VisualTreeHelper.GetParent(source);
            }

            if (source is ListBoxItem item)
            {
                item.IsSelected = true;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Type row right-click selection failed");
        }
    }

    /// <summary>Double-click a type row → type properties.</summary>
    private void OnTypesListDoubleClick(object sender, MouseButtonEventArgs e)
    {
        try
        {
            DependencyObject? source = e.OriginalSource as DependencyObject;
            while (source is not null and not ListBoxItem)
            {
                source = VisualTreeHelper.GetParent(source);
            }

            // Double-clicks outside any row are ignored, and the command runs only if its
            // CanExecute allows it with no parameter.
            if (source is not ListBoxItem)
            {
                return;
            }

            if (this.DataContext is BrowseSectionViewModel vm &&
                vm.OpenTypePropertiesCommand.CanExecute(null))
            {
                vm.OpenTypePropertiesCommand.Execute(null);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Type row double-click failed");
        }
    }
}
