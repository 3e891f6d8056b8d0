/*
 * Dashboard section; its code-behind only loads the content defined in XAML.
 */
using System.Windows.Controls;

namespace SmartBrowse.UI.Views.AssetBrowser.Sections;

/// <summary>Workspace overview dashboard.</summary>
public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        this.InitializeComponent();
    }
}
