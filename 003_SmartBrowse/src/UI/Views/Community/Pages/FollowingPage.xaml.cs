using System.Windows.Controls;
using SmartBrowse.UI.Views.Shared.Cloud;
namespace SmartBrowse.UI.Views.Community.Pages;

/// <summary>Following feed — families from followed creators.</summary>
public partial class FollowingPage : UserControl
{
    public FollowingPage()
    {
        // The font is set by resource reference, so it follows later changes to "FontSans".
        InitializeComponent();
        // cloud font explicitly, so the page keeps it regardless of theme-library re-merges
        SetResourceReference(Control.FontFamilyProperty, "FontSans");
        CloudViewScope.Attach(this);
    }
}
