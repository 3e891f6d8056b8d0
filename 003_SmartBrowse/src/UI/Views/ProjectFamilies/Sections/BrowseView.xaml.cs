/*
 * Code-behind for the browse section; it only loads its XAML markup.
 */
using System.Windows.Controls;
namespace SmartBrowse.UI.Views.ProjectFamilies.Sections
{
    public partial class BrowseView : UserControl
    {
        public BrowseView() => InitializeComponent();
    }
}
