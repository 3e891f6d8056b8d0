/*
 * Manage section; its code-behind only loads the content defined in XAML.
 */
using System.Windows.Controls;

namespace SmartBrowse.UI.Views.AssetBrowser.Sections;

/// <summary>Local asset management utilities.</summary>
public partial class ManageView : UserControl
{
    public ManageView()
    {
        this.InitializeComponent();
    }
}
