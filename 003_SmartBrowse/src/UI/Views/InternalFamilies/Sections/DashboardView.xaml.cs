/*
 * Code-behind for the dashboard section that only loads its XAML.
 */
namespace SmartBrowse.UI.Views.InternalFamilies.Sections;

using System.Windows.Controls;

/// <summary>Icon-card launcher dashboard.</summary>
public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        this.InitializeComponent();
    }
}
