/*
 * Code-behind for the Appearance settings tab; it only loads its XAML.
 */
using System.Windows.Controls;

namespace SmartBrowse.UI.Views.Shared;

public partial class AppearanceSettings : System.Windows.Controls.UserControl
{
    public AppearanceSettings()
    {
        InitializeComponent();
    }
}
