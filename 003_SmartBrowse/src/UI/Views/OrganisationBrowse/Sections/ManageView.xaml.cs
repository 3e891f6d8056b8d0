/*
 * Code-behind for a manage section control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace SmartBrowse.UI.Views.OrganisationBrowse.Sections
{
    public partial class ManageView : UserControl
    {
        public ManageView()
        {
            InitializeComponent();
        }
    }
}
