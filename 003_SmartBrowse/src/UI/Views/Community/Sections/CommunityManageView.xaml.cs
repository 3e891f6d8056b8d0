/*
 * Community manage section; its code-behind only loads its XAML content.
 */
using System.Windows.Controls;

namespace SmartBrowse.UI.Views.Community.Sections;

public partial class CommunityManageView : UserControl
{
    public CommunityManageView()
    {
        this.InitializeComponent();
    }
}
