namespace SmartBrowse.UI.Views.InternalFamilies.Sections;

using System.Windows.Controls;

/// <summary>
/// Internal "Manage" section.
/// </summary>
public partial class ManageView : UserControl
{
    /// <summary>
    /// No code-behind logic; everything is declared in XAML.
    /// </summary>
    public ManageView()
    {
        this.InitializeComponent();
    }
}
