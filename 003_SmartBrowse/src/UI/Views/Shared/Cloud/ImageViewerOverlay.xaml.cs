/*
 * Image-viewer overlay control that follows the FontSans resource and registers with the theme
 * manager on load.
 */
using System.Windows.Controls;

namespace SmartBrowse.UI.Views.Shared.Cloud;

public partial class ImageViewerOverlay : UserControl
{
    public ImageViewerOverlay()
    {
        InitializeComponent();
        SetResourceReference(System.Windows.Controls.Control.FontFamilyProperty, "FontSans");
        CloudViewScope.Attach(this);
    }
}
