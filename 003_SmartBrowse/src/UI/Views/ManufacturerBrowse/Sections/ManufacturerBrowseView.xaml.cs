using SmartBrowse.UI.Views.Shared.Cloud;
using System.Windows;
using System.Windows.Controls;

namespace SmartBrowse.UI.Views.ManufacturerBrowse.Sections;

/// <summary>
/// Cloud Manufacturers page code-behind (theme resources + cloud view scope).
/// </summary>
public partial class ManufacturerBrowseView : UserControl
{
    public ManufacturerBrowseView()
    {
        InitializeComponent();
        // Bundled sans font resource.
        SetResourceReference(System.Windows.Controls.Control.FontFamilyProperty, "FontSans");
        // Attached after InitializeComponent so the named XAML elements already exist.
        CloudViewScope.Attach(this);
    }
}
