using System;
using System.Windows;
using System.Windows.Controls;
using Production.UI.ViewModels.Bcf;
using Serilog;

namespace Production.UI.Views.Bcf;

/// <summary>
/// The viewpoint panel of the selected topic: the large image with its chips and the thumbnail
/// strip with their Revit actions. Image files dropped on the panel are imported as viewpoints.
/// </summary>
public partial class ViewpointPanel : UserControl
{
    public ViewpointPanel()
    {
        InitializeComponent();
    }

    private void Panel_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) && DataContext is ViewpointPanelViewModel { CanImport: true }
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private async void Panel_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (DataContext is not ViewpointPanelViewModel vm) return;
        try
        {
            await vm.ImportPathsAsync(e.Data.GetData(DataFormats.FileDrop) as string[]);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Viewpoint panel: the dropped files could not be imported");
        }
    }
}
