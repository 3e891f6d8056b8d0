/*
 * Code-behind for the dashboard section; it only loads its XAML markup.
 */
using System.Windows.Controls;
namespace SmartBrowse.UI.Views.ProjectFamilies.Sections
{
    public partial class DashboardView : UserControl
    {
        public DashboardView() => InitializeComponent();
    }
}
