/*
 * Code-behind for the manage section; it only loads its XAML markup.
 */
using System.Windows.Controls;

namespace SmartBrowse.UI.Views.ProjectFamilies.Sections
{
    public partial class ManageView : UserControl
    {
        public ManageView() => InitializeComponent();
    }
}
