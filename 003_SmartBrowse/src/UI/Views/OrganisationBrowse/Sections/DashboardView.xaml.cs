/*
 * Code-behind for a dashboard section control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace SmartBrowse.UI.Views.OrganisationBrowse.Sections
{
    public partial class DashboardView : UserControl
    {
        public DashboardView()
        {
            InitializeComponent();
        }
    }
}
