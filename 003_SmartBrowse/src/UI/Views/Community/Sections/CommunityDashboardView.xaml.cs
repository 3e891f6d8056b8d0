/*
 * Community dashboard view that tracks which chart bar the pointer is over. Entering a bar passes
 * that bar's data point to the view model, and leaving a bar clears the hover with null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SmartBrowse.UI.ViewModels.Community;

namespace SmartBrowse.UI.Views.Community.Sections;

/// <summary>The Community Dashboard canvas. Hovering a chart bar reports it to the view model.</summary>
public partial class CommunityDashboardView : UserControl
{
    public CommunityDashboardView()
    {
        this.InitializeComponent();
    }

    private void Bar_MouseEnter(object sender, MouseEventArgs e)
    {
        // Acts only when the hovered element is bound to a bar point and this view's DataContext
        // is the dashboard view model.
        if (sender is FrameworkElement element
            && element.DataContext is DashboardBarPoint bar
            && DataContext is CommunityDashboardViewModel vm)
        {
            vm.SetHoveredBar(bar);
        }
    }

    private void Bar_MouseLeave(object sender, MouseEventArgs e)
    {
        if (DataContext is CommunityDashboardViewModel vm)
            vm.SetHoveredBar(null);
    }
}
