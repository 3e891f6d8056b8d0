using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SmartBrowse.UI.ViewModels.AssetBrowser.Sections;
using Serilog;

namespace SmartBrowse.UI.Views.AssetBrowser.Sections;

/// <summary>Card browse — folder tree and type list.</summary>
public partial class BrowseView : UserControl
{
    public BrowseView()
    {
        this.InitializeComponent();
    }

    /// <summary>TreeView has no view-model binding to <see cref="BrowseSectionViewModel.SelectFolderCommand"/>.</summary>
    private void OnFolderSelected(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Selections that are not FolderNode items, including cleared selection, are ignored.
        if (DataContext is BrowseSectionViewModel vm
            && e.NewValue is BrowseSectionViewModel.FolderNode node)
        {
            vm.SelectFolderCommand.Execute(node);
        }
    }

    /// <summary>Right-click shows the item menu — the ListBox must select the row first.</summary>
    private void OnTypesListRightClick(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // The click source is usually an element inside the row, so walk up the visual tree to
            // its ListBoxItem.
            var current = e.OriginalSource as DependencyObject;
            while (current != null && current is not ListBoxItem)
                current = VisualTreeHelper.GetParent(current);
            // Clicks outside any row leave the selection unchanged.
            if (current is ListBoxItem item)
                item.IsSelected = true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Type row right-click selection failed");
        }
    }
}
